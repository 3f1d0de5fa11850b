/*
 * Once InitializeWindowControl has run, Unity's Application.wantsToQuit passes every quit request
 * through OnWantsToQuit, which reads a dirty flag kept current by the project manager's status
 * events; the dialog's buttons end in Quit, which marks the quit as confirmed so the request it
 * raises is let through.
 */
using System.Linq;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using XRTwin.AppLogic.Scene;

namespace XRTwin
{
    /// <summary>
    /// Guards closing the application window: while the current project has unsaved changes,
    /// quitting is held back and a warning offers to save first (then quit) or to quit anyway.
    /// </summary>
    public class XRNativeWindowController : MonoBehaviour
    {
        [SerializeField] private XRApplication m_application;

        private SceneSerializationController m_serialization;
        private XRTwinProjectManager m_projectManager;
        private bool m_isDirty;
        private bool m_quitConfirmed;

        public void InitializeWindowControl(SceneSerializationController p_serialization, XRTwinProjectManager p_projectManager)
        {
            m_serialization = p_serialization;
            m_projectManager = p_projectManager;
            // Before the first status event the flag is false, so quitting is not held back.
            m_projectManager.ProjectStatusChanged += p_isDirty => m_isDirty = p_isDirty;
            Application.wantsToQuit += OnWantsToQuit;
        }

        private void OnDestroy() => Application.wantsToQuit -= OnWantsToQuit;

        private bool OnWantsToQuit()
        {
            if (m_quitConfirmed || !m_isDirty)
                return true;
            Dialog l_dialog = m_application.WindowManager.CreateDialogWindow("warning");
            l_dialog.HeaderText = "Unsaved changes";
            WarningDialog l_warning = l_dialog.GetDialogContent<WarningDialog>().FirstOrDefault();
            l_warning.Init(m_application.IconLibrary.FetchDialog("warning").icon, "Save and quit", "Quit without saving",
                "The project has unsaved changes.", "");
            // Quit runs only when SaveScene calls it back.
            l_warning.Accepted += p_content => m_serialization.SaveScene(Quit);
            l_warning.Rejected += p_content => Quit();
            // Returning false cancels this request; the window stays open until a dialog button is
            // pressed.
            return false;
        }

        private void Quit()
        {
            m_quitConfirmed = true;
            Application.Quit();
        }
    }
}
