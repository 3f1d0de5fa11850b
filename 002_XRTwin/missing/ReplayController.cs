using GARTATRO.RuntimeEditor;
using RalmeTor.Studio;
using UnityEngine;

namespace XRTwin
{
    /// <summary>
    /// REPORTING mode: the "loadreplay" command opens the current project (the replay plays over
    /// its scene, and its load gives the data model its player) while staying in the launcher,
    /// then loads the replay chosen on the launcher (XRTwinProjectManager.SelectedReplay) into
    /// the scene recorder; once it is loaded (heard only while the launcher is active) the
    /// application enters REPORTING. A replay file that does not exist is refused with a warning.
    /// Leaving stops the replay and goes back to the launcher. "refreshselecteditem", which a
    /// replay card's deletion runs, shows the launcher's project panel again (its replay count).
    /// </summary>
    public class ReplayController : MonoBehaviour, ICommandHandler
    {
        private const string LOADREPLAY_CMD = "loadreplay";
        private const string REFRESH_CMD = "refreshselecteditem";

        [SerializeField] private XRApplication m_application;
        [SerializeField] private XRTwinProjectManager m_projectManager;
        [SerializeField] private SceneRecorder m_sceneRecorder;
        [SerializeField] private XRTwin.AppLogic.Scene.SceneSerializationController m_sceneSerializationController;
        [SerializeField] private UI.XRTwinLauncherItemInfo m_itemInfo;

        public string[] Commands => new[] { LOADREPLAY_CMD, REFRESH_CMD };

        private void Start() => m_application.RegisterHandler(this);
        private void OnDestroy() => m_application.UnregisterHandler(this);

        public bool Validate(MenuItemValidationArgs p_args) => p_args.Command == REFRESH_CMD || !string.IsNullOrEmpty(m_projectManager.SelectedReplay);

        public void Execute(string p_cmd)
        {
            if (p_cmd == REFRESH_CMD)
            {
                m_itemInfo.RefreshView();
                return;
            }
            // A replay file that is gone is refused before the project opens: the launcher stays as it was.
            if (!System.IO.File.Exists(m_projectManager.SelectedReplay))
            {
                new Data.WarningManager(m_application).OpenWarningDialog(m_application.IconLibrary.FetchDialog("warning").icon, "Load replay",
                    "The replay file could not be found.", m_projectManager.SelectedReplay);
                return;
            }
            m_sceneRecorder.recordPath = m_projectManager.SelectedReplay;
            m_sceneSerializationController.SceneLoaded += OnProjectLoaded;
            m_sceneSerializationController.OpenCurrentProject(XRApplicationMode.LAUNCHER);
        }

        /// <summary>
        /// The replay loads once the project's load has ended: its switch to the load's target mode
        /// (the launcher) comes after SceneLoaded, and a replay loaded at once (a small file is read
        /// before the await) would enter REPORTING before that switch takes the application back.
        /// </summary>
        private async void OnProjectLoaded()
        {
            m_sceneSerializationController.SceneLoaded -= OnProjectLoaded;
            await System.Threading.Tasks.Task.Yield();
            m_sceneRecorder.LoadReplayScene();
        }

        public void SubscribeReplayLoaded() => m_sceneRecorder.ReplayLoaded += OnReplayLoaded;
        public void UnsubscribeReplayLoaded() => m_sceneRecorder.ReplayLoaded -= OnReplayLoaded;

        private void OnReplayLoaded() => m_application.SwitchMode(XRApplicationMode.REPORTING);

        public void ApplyReplayLayout() => m_application.WindowManager.SetDefaultLayout();

        public void StopReplay() => m_sceneRecorder.StopCurrentOperation();

        /// <summary>Writes the replay's edits (notes, ...) back to its record file.</summary>
        public void SaveReplay() => m_sceneRecorder.UpdateRecordFile();

        public void ExitReportingMode() => m_application.SwitchMode(XRApplicationMode.LAUNCHER);
    }
}
