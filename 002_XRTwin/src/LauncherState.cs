/*
 * Launcher state. On entry it clears the application data model, listens for loaded replays,
 * switches the camera to the launcher and releases unused assets. On exit it stops listening and
 * leaves the camera state.
 */
using System.Threading.Tasks;
using UnityEngine;
using XRTwin.AppLogic.Scene.Cameras;

namespace XRTwin
{
    public class LauncherState : ApplicationState
    {
        private XRApplication m_application;
        private ReplayController m_replayController;
        private SceneCameraManager m_sceneCameraManager;

        public LauncherState(XRApplicationMode p_mode) : base(p_mode)
        {
        }

        public void Initialize(XRApplication p_application, ReplayController p_replayController, SceneCameraManager p_sceneCameraManager)
        {
            m_application = p_application;
            m_replayController = p_replayController;
            m_sceneCameraManager = p_sceneCameraManager;
        }

        public override async Task OnEnterAsync()
        {
            // Handle clear of all
            m_application.DataModel.Clear();
            // Paired with the unsubscribe in OnExitAsync, so replay-loaded handling is active only
            // while the launcher is the current state.
            m_replayController.SubscribeReplayLoaded();

            m_sceneCameraManager.OnLauncherEnter();

            // Runs after the data model is cleared, so assets that only the cleared content
            // referenced can be released.
            Resources.UnloadUnusedAssets();

            base.OnEnterAsync();
        }

        public override async Task OnExitAsync()
        {
            m_replayController.UnsubscribeReplayLoaded();
            m_sceneCameraManager.OnStateExit();

            base.OnExitAsync();
        }
    }
}
