/*
 * Simulation mode state. On entry it saves the player postures and prepares the player and camera.
 * It then picks the active tool from the network mode and display device, and sets up the
 * webservice duplicates and assembly colour layers. After that it records the scenario's current
 * state as the initial state and then starts the simulation. Exit reverses this: it stops the
 * simulation first, then restores the player, scenarios, layers and webservices and clears the
 * paintings and measures.
 */
using System.Threading.Tasks;
using Interact.Simulation;
using XRTwin.AppLogic.Scene.Cameras;
using XRTwin.Data;
using XRTwin.Titan;
using XRTwin.UI;
using XRTwin.UI.Tooltips.LayoutInfo;
using RalmeTor.Studio;

namespace XRTwin
{
    public class SimulationState : ApplicationState
    {
        private PlayerController m_playerController;
        private SceneObjectController m_sceneController;
        private XRTwin.Physics.UI.ScenarioController m_scenarioController;
        private SimulationController m_simulationController;
        private XRApplication m_application;
        private ToolsController m_toolsController;
        private SceneCameraManager m_sceneCameraManager;

        public SimulationState(XRApplicationMode p_mode) : base(p_mode)
        {
        }

        public void Initialize(PlayerController p_playerController, SceneObjectController p_sceneController, SimulationController p_simulationController, XRTwin.Physics.UI.ScenarioController p_scenarioController, XRApplication p_application, ToolsController p_toolsController, SceneCameraManager p_sceneCameraManager)
        {
            m_application = p_application;
            m_playerController = p_playerController;
            m_sceneController = p_sceneController;
            m_simulationController = p_simulationController;
            m_scenarioController = p_scenarioController;
            m_application = p_application;
            m_toolsController = p_toolsController;
            m_sceneCameraManager = p_sceneCameraManager;
        }

        public override async Task OnEnterAsync()
        {
            // Saved before the player is changed for simulation, so ResetPlayersPostures on exit
            // can restore them.
            m_playerController.SavePlayersPostures();
            m_playerController.PreparePlayerForSimulation();
            m_sceneCameraManager.OnSimulationEnter();

            // Initialize tools controller
            if (m_application.CurrentNetworkMode == NetworkMode.HOST || m_application.CurrentNetworkMode == NetworkMode.OFFLINE)
            {
                if (m_playerController.PlayerDisplayDevice == PlayerDevice.DisplayDevice.DESKTOP)
                {
                    m_toolsController.ActiveToolDesktopManipulator();
                }
                else
                {
                    m_toolsController.BackToSelection();
                }
            }
            else
            {
                m_toolsController.BackToSelection();
            }

            // initialize ws color to 0
            WebserviceManager.CreateAllWsDuplicates();


            // Initialize color layers for movement
            ScenarioManager.SeparateAssemblyLayers();

            // Awaited so the initial state is captured before the simulation starts.
            // ResetAllAssemblyScenarios on exit then works against that state.
            await m_scenarioController.SetCurrentStateAsInitStateAsync();
            m_simulationController.StartSimulationWhenReady();

            base.OnEnterAsync();
        }

        public override async Task OnExitAsync()
        {
            // First exit simulation
            await m_simulationController.StopSimulation();
            // The camera exit and player reset run only after StopSimulation has completed.
            m_sceneCameraManager.OnStateExit();

            m_playerController.ResetPlayerFromSimulation();
            m_playerController.ResetPlayersPostures();

            // Cleanup after the simulation is finished
            await m_scenarioController.ResetAllAssemblyScenarios();

            // Restore Color Layers And other things modified during the simulation
            ScenarioManager.CleanAssemblyLayers();

            // Delete all color WS
            WebserviceManager.DeleteAllWsDuplicates();

            //Clean all painting
            InteractPhysicsManager.Instance.Painter.CleanAllPaintings();

            // Clean all mesures
            InteractPhysicsManager.Instance.Ruler.DeleteAllMeasures();

            base.OnExitAsync();
        }
    }
}
