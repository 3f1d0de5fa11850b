/*
 * Reporting (replay) state. On entry it creates the webservice duplicates, applies the replay
 * layout, prepares the player for reporting and switches the camera. On exit it deletes the
 * duplicates, stops the replay, leaves the camera state and clears the paintings and measures made
 * in the physics manager.
 */
using System.Threading.Tasks;
using Interact.Simulation;
using XRTwin.AppLogic.Scene.Cameras;
using XRTwin.Data;
using RalmeTor.Studio;


namespace XRTwin
{
    public class ReplayState : ApplicationState
    {
        private PlayerController m_playerController;
        private SceneObjectController m_sceneController;
        private ReplayController m_replayController;
        private SceneCameraManager m_sceneCameraManager;

        public ReplayState(XRApplicationMode p_mode) : base(p_mode)
        {
        }

        public void Initialize(PlayerController p_playerController, SceneObjectController p_sceneController, ReplayController p_replayController, SceneCameraManager p_sceneCameraManager)
        {
            m_playerController = p_playerController;
            m_sceneController = p_sceneController;
            m_replayController = p_replayController;
            m_sceneCameraManager = p_sceneCameraManager;
        }

        public override async Task OnEnterAsync()
        {
            // initialize ws color to 0
            WebserviceManager.CreateAllWsDuplicates();

            // Go in replay layout
            m_replayController.ApplyReplayLayout();

            // Enable PlayerModel
            m_playerController.PreparePlayerForReporting();
            m_sceneCameraManager.OnReportingEnter();

            base.OnEnterAsync();
        }

        public override async Task OnExitAsync()
        {
            // Undoes the CreateAllWsDuplicates call made on entry.
            WebserviceManager.DeleteAllWsDuplicates();
            // The replay is stopped before the camera exit and the cleanup of paintings and
            // measures.
            m_replayController.StopReplay();
            m_sceneCameraManager.OnStateExit();

            // Paintings and measures made during the replay do not carry over into the next mode.
            InteractPhysicsManager.Instance.Painter.CleanAllPaintings();
            InteractPhysicsManager.Instance.Ruler.DeleteAllMeasures();


            base.OnExitAsync();
        }
    }
}
