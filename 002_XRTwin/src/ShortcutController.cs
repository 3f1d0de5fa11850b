/*
 * Drives the shortcut settings every frame from a component. Start resolves the editor and window
 * manager and resets all cooldowns. Update gathers the active window and input-focus state into a
 * context and hands it to the settings.
 */
using Battlehub.RTCommon;
using UnityEngine;

namespace XRTwin
{
    public class ShortcutController : MonoBehaviour
    {
        [SerializeField]
        protected ShortcutSettings m_shortcutSettings;
        [SerializeField]
        private XRApplication m_application;

        private IRTE m_editor;
        private global::GARTATRO.RuntimeEditor.IWindowManager m_windowManager;


        private void Start()
        {
            m_editor = IOC.Resolve<IRTE>();
            m_windowManager = IOC.Resolve<global::GARTATRO.RuntimeEditor.IWindowManager>();
            m_shortcutSettings.Init();
        }


        private void Update()
        {
            Shortcut.ExecutingContext context = new Shortcut.ExecutingContext(
                m_windowManager.ActiveWindowGameObject != null ? m_windowManager.ActiveWindowGameObject.name : string.Empty,
                m_editor.IsInputFieldFocused,
                m_application);
            m_shortcutSettings.DetectAndExecuteAll(context);
        }
    }
}
