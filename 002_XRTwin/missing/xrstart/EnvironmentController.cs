using System.Linq;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using XRTwin.UI;

namespace XRTwin
{
    /// <summary>
    /// The "environment" command: opens the environment popup on the current environment and
    /// makes the chosen one the scene's environment.
    /// </summary>
    public class EnvironmentController : MonoBehaviour, ICommandHandler
    {
        private const string ENVIRONMENT_CMD = "environment";

        [SerializeField] private XRApplication m_application;

        public string[] Commands => new[] { ENVIRONMENT_CMD };

        private void Start() => m_application.RegisterHandler(this);
        private void OnDestroy() => m_application.UnregisterHandler(this);

        public bool Validate(MenuItemValidationArgs p_args) => true;

        public void Execute(string p_cmd)
        {
            Dialog l_dialog = m_application.WindowManager.CreateDialogWindow(ENVIRONMENT_CMD);
            EnvironmentDialog l_content = l_dialog?.GetComponentInChildren<EnvironmentDialog>(true);
            if (l_content == null)
                return;
            var l_environments = m_application.DataModel.Managers.Environments;
            if (l_environments.Current != null && l_environments.Current.TryGetBehaviour(Data.Feature.ENVIRONMENT, out Data.EnvironmentBehaviour l_current))
                l_content.FinishedInitDialog += p_dialog => p_dialog.InitDialog(l_current.identifier);
            l_content.OkButtonClicked += p_identifier =>
            {
                if (l_environments.Current != null)
                    l_environments.RemoveEntity(l_environments.Current);
                l_environments.CreateEnvironment(p_identifier);
                l_dialog.Close();
            };
        }
    }
}
