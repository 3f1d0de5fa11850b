using System.Collections.Generic;
using System.Linq;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using UnityEngine.SceneManagement;
using XRTwin.Data;
using XRTwin.UI;

namespace XRTwin
{
    /// <summary>
    /// The "environment" command: opens the environment popup on the current environment and
    /// makes the chosen one (OK or a double click) the scene's environment. It is also the
    /// environment manager's ScenePartProvider (which a project's load calls too): an
    /// environment's scene part is the root of its library entry's scene, loaded beside the main
    /// scene in place of the previous environment's, which the launcher's clear also unloads. The
    /// part's arrival leaves the project's unsaved state as it was.
    /// </summary>
    public class EnvironmentController : MonoBehaviour, ICommandHandler
    {
        private const string ENVIRONMENT_CMD = "environment";

        [SerializeField] private XRApplication m_application;
        [SerializeField] private XRTwinProjectManager m_projectManager;

        private Scene m_scene;

        public string[] Commands => new[] { ENVIRONMENT_CMD };

        private void Start()
        {
            m_application.RegisterHandler(this);
            m_application.DataModel.Managers.Environments.ScenePartProvider = LoadScenePart;
            m_application.DataModel.EndDataDeserialization += OnEndDataDeserialization;
            m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Entered += UnloadScenePart;
        }

        private void OnDestroy()
        {
            m_application.UnregisterHandler(this);
            m_application.DataModel.EndDataDeserialization -= OnEndDataDeserialization;
            m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Entered -= UnloadScenePart;
        }

        /// <summary>A saved project's data read restores its environment without a scene part: the provider gives it.</summary>
        private void OnEndDataDeserialization(IEnumerable<SceneEntity> p_entities)
        {
            EnvironmentEntityManager l_environments = m_application.DataModel.Managers.Environments;
            l_environments.ScenePartProvider?.Invoke(l_environments.Current);
        }

        public bool Validate(MenuItemValidationArgs p_args) => true;

        public void Execute(string p_cmd)
        {
            Dialog l_dialog = m_application.WindowManager.CreateDialogWindow(ENVIRONMENT_CMD);
            EnvironmentDialog l_content = l_dialog?.GetComponentInChildren<EnvironmentDialog>(true);
            if (l_content == null)
                return;
            var l_environments = m_application.DataModel.Managers.Environments;
            if (l_environments.Current != null && l_environments.Current.TryGetBehaviour(Feature.ENVIRONMENT, out EnvironmentBehaviour l_current))
                l_content.FinishedInitDialog += p_dialog => p_dialog.InitDialog(l_current.identifier);
            l_content.OkButtonClicked += p_identifier => Choose(l_dialog, p_identifier);
            l_content.DoubleClicked += p_identifier => Choose(l_dialog, p_identifier);
        }

        /// <summary>The chosen environment replaces the current one, with its scene part.</summary>
        private void Choose(Dialog p_dialog, ushort p_identifier)
        {
            EnvironmentEntityManager l_environments = m_application.DataModel.Managers.Environments;
            if (l_environments.Current != null)
                l_environments.RemoveEntity(l_environments.Current);
            l_environments.ScenePartProvider?.Invoke(l_environments.CreateEnvironment(p_identifier));
            p_dialog.Close();
        }

        /// <summary>
        /// Unloads the previous environment's scene and loads p_environment's library entry's one;
        /// once loaded, its root is the scene part of the environment, if that is still the current one.
        /// </summary>
        private void LoadScenePart(SceneEntity p_environment)
        {
            UnloadScenePart();
            EnvironmentBehaviour l_behaviour = null;
            EnvironmentLibrary.Environment l_entry = p_environment != null && p_environment.TryGetBehaviour(Feature.ENVIRONMENT, out l_behaviour)
                ? m_application.EnvironmentLibrary.GetEnvironment(l_behaviour.identifier) : null;
            if (string.IsNullOrEmpty(l_entry?.Scene))
                return;
            AsyncOperation l_load = SceneManager.LoadSceneAsync(l_entry.Scene, LoadSceneMode.Additive);
            Scene l_scene = m_scene = SceneManager.GetSceneAt(SceneManager.sceneCount - 1);
            l_load.completed += p_operation =>
            {
                EnvironmentEntityManager l_environments = m_application.DataModel.Managers.Environments;
                if (l_environments.Current != p_environment || !l_scene.isLoaded)
                    return;
                bool l_dirty = m_projectManager.IsDirty;
                p_environment.BindScenePart(l_scene.GetRootGameObjects().FirstOrDefault());
                l_environments.UpdateScenePart(p_environment);
                m_projectManager.IsDirty = l_dirty;
            };
        }

        private void UnloadScenePart()
        {
            if (m_scene.IsValid())
                SceneManager.UnloadSceneAsync(m_scene);
            m_scene = default(Scene);
        }
    }
}
