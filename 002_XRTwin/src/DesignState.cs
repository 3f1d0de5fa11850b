/*
 * Design mode state. On entry it switches the camera to design, prepares the player and sends
 * screenshots to the current project's folder. On exit it restores the camera and player.
 * Initialize must supply its controllers before the first entry.
 */
using System.Threading.Tasks;
using Interact.Simulation;
using XRTwin.AppLogic.Scene.Cameras;
using XRTwin.UI.Tooltips.LayoutInfo;

namespace XRTwin
{
    public class DesignState : ApplicationState
    {
        private XRApplication m_application;
        private PlayerController m_playerController;
        private SceneObjectController m_sceneController;
        private XRTwinProjectManager m_projectManager;
        private SceneCameraManager m_sceneCameraManager;

        public DesignState(XRApplicationMode p_mode) : base(p_mode)
        {
        }

        public void Initialize(XRApplication p_application, PlayerController p_playerController, SceneObjectController p_sceneController, XRTwinProjectManager p_projectManager, SceneCameraManager p_sceneCameraManager)
        {
            m_application = p_application;
            m_playerController = p_playerController;
            m_sceneController = p_sceneController;
            m_projectManager = p_projectManager;
            m_sceneCameraManager = p_sceneCameraManager;
        }

        public override async Task OnEnterAsync()
        {
            m_sceneCameraManager.OnDesignEnter();
            // Set Player for Design
            m_playerController.PreparePlayerForDesign();
            // This needs a current project to exist when design mode is entered.
            InteractPhysicsManager.Instance.Screener.FolderPath = m_projectManager.CurrentProject.ScreenshotsPath;

            base.OnEnterAsync();
        }

        public override async Task OnExitAsync()
        {
            // The camera exit runs first, then the player reset undoes what PreparePlayerForDesign
            // set on entry.
            m_sceneCameraManager.OnStateExit();
            m_playerController.ResetPlayerFromDesign();

            base.OnExitAsync();
        }
    }
}
