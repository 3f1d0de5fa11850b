/*
 * Builds the application state machine from four mode states (launcher, design, simulation and
 * reporting), wires each state to its controllers and registers eight directed transitions between
 * them. The machine starts in the launcher state. SwitchMode records the requested target and
 * awaits the base evaluation, then clears the target. Every transition gets IsStateTargeted as its
 * targeting check, so a transition counts as targeted only toward the state that SwitchMode asked
 * for. Initialize must run before SwitchMode or AddToTransition, because the transitions are
 * created and registered only there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Object = System.Object;
using XRTwin.AppLogic.Scene.Cameras;

namespace XRTwin
{
    public class ApplicationStateMachine : BaseStateMachine<ApplicationState, ApplicationTransition>
    {
        /// <summary>
        /// One state instance per mode, filled once in the constructor and never changed
        /// afterwards.
        /// </summary>
        private readonly Dictionary<XRApplicationMode, ApplicationState> m_states;
        /// <summary>
        /// Set only while SwitchMode is running, and null at all other times.
        /// </summary>
        private ApplicationState m_targetState;

        /// <summary>
        /// Looking up a mode that is not one of the four keys throws KeyNotFoundException.
        /// </summary>
        public ApplicationState this[XRApplicationMode p_mode]
        {
            get { return m_states[p_mode]; }
        }

        public ApplicationStateMachine()
        {
            var launcherState = new LauncherState(XRApplicationMode.LAUNCHER);
            var designState = new DesignState(XRApplicationMode.DESIGN);
            var simulationState = new SimulationState(XRApplicationMode.SIMULATION);
            // The REPORTING mode is served by ReplayState.
            var replayState = new ReplayState(XRApplicationMode.REPORTING);


            m_states = new Dictionary<XRApplicationMode, ApplicationState>
            {
                { XRApplicationMode.LAUNCHER, launcherState },
                { XRApplicationMode.DESIGN, designState },
                { XRApplicationMode.SIMULATION, simulationState },
                { XRApplicationMode.REPORTING,replayState}

            };
            

        }

        /// <summary>
        /// The casts hold because the constructor stores exactly these state types under these
        /// keys. Each state receives only the controllers its enter and exit steps use.
        /// </summary>
        public void Initialize(XRApplication p_application, PlayerController p_playerController, SimulationController p_simulationController, XRTwin.Physics.UI.ScenarioController p_scenarioController, SceneObjectController p_sceneController, ReplayController p_replayController, XRTwin.Data.ResourceController p_resourceController, XRTwinProjectManager p_projectManager, ToolsController p_toolsController, SceneCameraManager p_sceneCameraManager, Func<bool> p_canStartSimulationFunc)
        {
            ((LauncherState)m_states[XRApplicationMode.LAUNCHER]).Initialize(p_application, p_replayController, p_sceneCameraManager);
            ((DesignState)m_states[XRApplicationMode.DESIGN]).Initialize(p_application, p_playerController, p_sceneController, p_projectManager, p_sceneCameraManager);
            ((SimulationState)m_states[XRApplicationMode.SIMULATION]).Initialize(p_playerController, p_sceneController, p_simulationController, p_scenarioController, p_application, p_toolsController, p_sceneCameraManager);
            ((ReplayState)m_states[XRApplicationMode.REPORTING]).Initialize(p_playerController, p_sceneController, p_replayController, p_sceneCameraManager);

            var launcherToDesignTransition = new LauncherToDesignTransition(m_states[XRApplicationMode.LAUNCHER], m_states[XRApplicationMode.DESIGN],
                                                                            IsStateTargeted, p_application, p_resourceController);
            var designToLauncherTransition = new DesignToLauncherTransition(m_states[XRApplicationMode.DESIGN], m_states[XRApplicationMode.LAUNCHER],
                                                                            IsStateTargeted, p_resourceController);

            var launcherToSimulationTransition = new LauncherToSimulationTransition(m_states[XRApplicationMode.LAUNCHER], m_states[XRApplicationMode.SIMULATION],
                                                                                    IsStateTargeted, p_application, p_canStartSimulationFunc);
            // Leaving simulation uses the plain ToLauncherTransition, while design uses the
            // subclass that also unsubscribes the resource controller.
            var simulationToLauncherTransition = new ToLauncherTransition(m_states[XRApplicationMode.SIMULATION], m_states[XRApplicationMode.LAUNCHER], IsStateTargeted);

            var designToSimulationTransition = new DesignToSimulationTransition(m_states[XRApplicationMode.DESIGN], m_states[XRApplicationMode.SIMULATION],
                                                                                IsStateTargeted, p_application, p_canStartSimulationFunc);
            var simulationToDesign = new SimulationToDesignTransition(m_states[XRApplicationMode.SIMULATION], m_states[XRApplicationMode.DESIGN],
                                                                      IsStateTargeted, p_application);
            // Launcher to reporting does no extra work of its own; ReplayState's enter step does
            // the setup.
            var launcherToReplayTransition = new ApplicationTransition(m_states[XRApplicationMode.LAUNCHER], m_states[XRApplicationMode.REPORTING], IsStateTargeted);
            var replayToLauncherTransition = new ToLauncherTransition(m_states[XRApplicationMode.REPORTING], m_states[XRApplicationMode.LAUNCHER], IsStateTargeted);
            
            // No transition links design or simulation directly with reporting, so reaching
            // reporting from either means passing through the launcher.
            AddTransition(launcherToDesignTransition);
            AddTransition(designToLauncherTransition);
            AddTransition(launcherToSimulationTransition);
            AddTransition(simulationToLauncherTransition);
            AddTransition(designToSimulationTransition);
            AddTransition(simulationToDesign);
            AddTransition(launcherToReplayTransition);
            AddTransition(replayToLauncherTransition);

            var initState = (LauncherState)m_states[XRApplicationMode.LAUNCHER];
            StartWithInitialState(initState);
        }

        public async Task SwitchMode(XRApplicationMode p_targetMode)
        {
            // An unknown mode throws here, before any evaluation runs.
            m_targetState = m_states[p_targetMode];
            await EvaluateAsync();
            // Clearing the target stops a later evaluation from treating a past request as still
            // pending.
            m_targetState = null;
        }

        /// <summary>
        /// Attaches a handler to the Processed event of the transition between two modes. Asking
        /// for a pair with no registered transition, such as DESIGN to REPORTING, makes First throw
        /// InvalidOperationException.
        /// </summary>
        public void AddToTransition(XRApplicationMode p_from, XRApplicationMode p_to, ApplicationTransition.ProcessedHandler p_handler)
        {
            if (!m_states.ContainsKey(p_from))
                throw new Exception("This state doesn't exist: " + p_from);
            if (!m_states.ContainsKey(p_to))
                throw new Exception("This state doesn't exist: " + p_to);

            // Origin and target are matched by reference against the shared instances in m_states.
            var transition = Transitions.First(p_transition => p_transition.OriginState == m_states[p_from] && p_transition.TargetState == m_states[p_to]);

            transition.Processed += p_handler;
        }

        /// <summary>
        /// The origin is ignored. Example: during SwitchMode(DESIGN) from the launcher,
        /// launcher-to-design returns true and launcher-to-simulation returns false.
        /// </summary>
        private bool IsStateTargeted(ApplicationState p_origin, ApplicationState p_target)
        {
            return m_targetState != null && m_targetState == p_target;
        }
    }
}
