using GARTATRO.RuntimeEditor;
using UnityEngine;

namespace XRTwin
{
    /// <summary>
    /// Opens the popups that are their own command, as the scene lists them: the command opens
    /// the window manager's dialog of the same name. ("scenario" is ScenarioController's.)
    /// </summary>
    public class DialogManager : MonoBehaviour, ICommandHandler
    {
        [SerializeField] private XRApplication m_application;
        [SerializeField] private string[] m_dialogCommands = new string[0];

        public string[] Commands => (string[])m_dialogCommands.Clone();

        private void Start() => m_application.RegisterHandler(this);
        private void OnDestroy() => m_application.UnregisterHandler(this);

        public bool Validate(MenuItemValidationArgs p_args) => true;

        public void Execute(string p_cmd) => m_application.WindowManager.CreateDialogWindow(p_cmd);
    }
}
