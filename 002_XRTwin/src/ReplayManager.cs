/*
 * Opens the "replay" dialog window, sets its header and passes the selected scene and replay file
 * paths to its ReplayDialog content.
 */
using GARTATRO.RuntimeEditor;
using System.Linq;

namespace XRTwin
{
    public static class ReplayManager
    {
        private const string REPLAY_VIEW = "replay";

        public static void OpenReplayDialog(XRApplication p_application, string p_selectedScene, string[] p_replayFiles)
        {
            Dialog p_dialog = p_application.WindowManager.CreateDialogWindow(REPLAY_VIEW);
            p_dialog.HeaderText = "Replay";
            // A window without ReplayDialog content makes Init throw.
            ReplayDialog dialogContent = p_dialog.GetDialogContent<ReplayDialog>().FirstOrDefault();
            dialogContent.Init(p_selectedScene, p_replayFiles);
        }
    }
}
