// RalmeTor.Studio's own code, missing from the first commit: the scenario check run before a
// simulation starts (XRTwin's SimulationCheckerService) and the clean-up it offers ("Auto Fix").
using System.Collections.Generic;
using RalmeTor.Assembly;

namespace RalmeTor.Studio
{
    public partial class ScenarioManager
    {
        /// <summary>The steps of the scene's scenarios that cannot run and would be removed by CleanScenario.</summary>
        public class CheckScenarioResult
        {
            public List<XdeAsbStep> stepsToDelete = new List<XdeAsbStep>();

            public bool ShouldPreventSimulation() => stepsToDelete.Count > 0;
        }

        /// <summary>
        /// A placing step needs a part (interest point) and a keypoint to place it on; a robot move
        /// needs a robot coupling and a keypoint. Any other step can run.
        /// </summary>
        public static CheckScenarioResult CheckScenario()
        {
            CheckScenarioResult result = new CheckScenarioResult();
            ScenarioManager manager = FindObjectOfType<ScenarioManager>();
            if (manager == null || manager.sceneObjects == null)
                return result;
            foreach (XdeAsbScenario scenario in manager.GetRelevantScenarios())
            {
                foreach (XdeAsbStep step in scenario.steps)
                {
                    if (step != null && !IsStepRunnable(step) && !result.stepsToDelete.Contains(step))
                        result.stepsToDelete.Add(step);
                }
            }
            return result;
        }

        /// <summary>Deletes every step CheckScenario reports.</summary>
        public static void CleanScenario()
        {
            foreach (XdeAsbStep step in CheckScenario().stepsToDelete)
                DeleteAssemblyStep(step);
        }

        private static bool IsStepRunnable(XdeAsbStep step)
        {
            if (step is XdeAsbPlacing placing)
                return placing.interestPoints.Count > 0 && placing.interestPoints[0] != null
                    && placing.keypoints.Count > 0 && placing.keypoints[0] != null;
            if (step is XdeAsbRobotMove move)
                return move.robotCoupling != null && move.keypoints.Count > 0 && move.keypoints[0] != null;
            return true;
        }
    }
}
