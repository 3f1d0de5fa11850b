// XRTwin's scene view manager, missing from the first commit: switches the editing components of
// the main window's scene views (selection, object handles, navigation gizmo) by mode, as
// MainWindowController asks: on in DESIGN, off in SIMULATION and REPORTING, cleared in LAUNCHER.
using Battlehub.RTCommon;
using GARTATRO.RuntimeEditor;
using XRTwin.UI.Scene;

namespace XRTwin
{
    public class SceneViewManager
    {
        private readonly WindowReference m_windowData;

        public SceneViewManager(WindowReference p_windowData)
        {
            m_windowData = p_windowData;
        }

        public void EnableComponents() => SetComponents(true);

        public void DisableComponents() => SetComponents(false);

        /// <summary>Turns the components off and empties the editor's selection, as the launcher shows no scene.</summary>
        public void ClearSceneComponents()
        {
            SetComponents(false);
            IRTE l_editor = IOC.Resolve<IRTE>();
            if (l_editor != null && l_editor.Selection != null)
                l_editor.Selection.gameObjects = null;
        }

        private void SetComponents(bool p_enabled)
        {
            if (m_windowData == null || m_windowData.manager == null)
                return;
            foreach (XRSceneView l_view in m_windowData.manager.GetComponentsInChildren<XRSceneView>(true))
            {
                if (l_view.SelectionController != null) l_view.SelectionController.enabled = p_enabled;
                if (l_view.HandlesController != null) l_view.HandlesController.enabled = p_enabled;
                if (l_view.NavigationGizmo != null) l_view.NavigationGizmo.enabled = p_enabled;
            }
        }
    }
}
