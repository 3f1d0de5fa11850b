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
            CheckScenarioResult l_result = new CheckScenarioResult();
            ScenarioManager l_manager = FindObjectOfType<ScenarioManager>();
            if (l_manager == null || l_manager.sceneObjects == null)
                return l_result;
            foreach (XdeAsbScenario l_scenario in l_manager.GetRelevantScenarios())
            {
                foreach (XdeAsbStep l_step in l_scenario.steps)
                {
                    if (l_step != null && !IsStepRunnable(l_step) && !l_result.stepsToDelete.Contains(l_step))
                        l_result.stepsToDelete.Add(l_step);
                }
            }
            return l_result;
        }

        /// <summary>Deletes every step CheckScenario reports.</summary>
        public static void CleanScenario()
        {
            foreach (XdeAsbStep l_step in CheckScenario().stepsToDelete)
                DeleteAssemblyStep(l_step);
        }

        private static bool IsStepRunnable(XdeAsbStep p_step)
        {
            if (p_step is XdeAsbPlacing l_placing)
                return l_placing.interestPoints.Count > 0 && l_placing.interestPoints[0] != null
                    && l_placing.keypoints.Count > 0 && l_placing.keypoints[0] != null;
            if (p_step is XdeAsbRobotMove l_move)
                return l_move.robotCoupling != null && l_move.keypoints.Count > 0 && l_move.keypoints[0] != null;
            return true;
        }
    }
}
