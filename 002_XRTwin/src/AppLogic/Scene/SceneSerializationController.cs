/*
 * Drives scene loading and saving for the current project. It wraps a SceneLoaderService and a
 * SceneSaverService built in Awake, exposes the load and save menu commands to the application,
 * and relays the services' events as its own. Saving from the editor is allowed only while the
 * application is in DESIGN or REPORTING mode, which is tracked through the mode machine's enter
 * and exit events. Update ticks each service's progress while it works. A loaded legacy scene is
 * saved into the current project automatically, and a newly created project gets its scene saved
 * once the project manager reports that the creation finished.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using RalmeTor.Core.Collision;
using RalmeTor.Studio;
using XRSuite.Core.IO;
using XRTwin.AppLogic.Scene.OfflineProvenance;

namespace XRTwin.AppLogic.Scene
{
    /// <summary>
    /// Initialize the scene serivce to load/save a new project.
    /// It handle the loading/saving progress with the central service <see cref="SceneLoaderService"/> and <see cref="SceneSaverService"/>.
    /// </summary>
    public class SceneSerializationController : MonoBehaviour, ICommandHandler
    {
        // Command used to trigger the loading from the main editor.
        private const string LOAD_SCENE_CMD = "loadscene";
        public const string SAVE_SCENE_CMD = "savescene";
        /// <summary>
        /// Both command names above are returned by Commands; PROGRESS_CMD is not, and is only
        /// handed to the two services.
        /// </summary>
        private const string PROGRESS_CMD = "progress";

        [SerializeField] private XRApplication m_application;
        [SerializeField] private XRTwinProjectManager m_projectManager;
        [SerializeField] private SceneLoader m_sceneLoader;
        [SerializeField] private List<PluginSerializer> m_pluginSerializers;
        /// <summary>
        /// Second serializer list, handed to the loader alongside m_pluginSerializers; which list
        /// applies is decided inside SceneLoaderService.
        /// </summary>
        [SerializeField] private List<PluginSerializer> m_noPhysicsPluginSerializers;
        [SerializeField] private XdeCollisionRuleSet m_collisions;
        [SerializeField] private ushort m_defaultEnvironmentIdentifier;
        [SerializeField] private CameraCaptureThumbnailController m_cameraCaptureThumbnail;
        [SerializeField] private GameObject m_sceneObjectsRoot;
        [SerializeField] private ReplayController m_replayController;

        /// <summary>
        /// Both services are created in Awake from the serialized references, which Unity runs
        /// before OnEnable, so the subscriptions there can rely on them existing.
        /// </summary>
        private SceneLoaderService m_sceneLoaderService;
        private SceneSaverService m_sceneSaverService;

        /// <summary>
        /// True only between entering and leaving DESIGN or REPORTING mode, and it starts false. It
        /// gates both SaveScene and the menu validation of the save command.
        /// </summary>
        private bool m_canSaveScene;

        // Event triggered when the saving begin.
        public event Action SceneSaving;
        // Event triggered when the saving stop.
        public event Action SceneSaved;
        // Event triggered when the loading begin.
        public event Action SceneLoading;
        // Event triggered when the loading stop.
        public event Action SceneLoaded;

        /// <summary>
        /// Caller's callback for the save in progress; OnSaveEnded invokes it once and then clears
        /// it, so each callback fires at most once.
        /// </summary>
        private Action m_saveEndedCallback;

        /// <inheritdoc cref="ICommandHandler"/>
        public string[] Commands
        {
            get
            {
                // A fresh array is built on each read, so callers cannot alter the handled
                // commands.
                return new string[]
                {
                    LOAD_SCENE_CMD,
                    SAVE_SCENE_CMD
                };
            }
        }

        private void Awake()
        {
            m_sceneLoaderService = new SceneLoaderService(m_application,
                m_sceneLoader,
                m_pluginSerializers,
                m_noPhysicsPluginSerializers,
                PROGRESS_CMD,
                m_defaultEnvironmentIdentifier,
                m_sceneObjectsRoot,
                m_collisions);

            m_sceneSaverService = new SceneSaverService(m_application,
                m_projectManager,
                m_sceneLoader,
                m_cameraCaptureThumbnail,
                PROGRESS_CMD);
        }

        private void OnEnable()
        {
            // Registering makes Execute and Validate reachable for the two commands. OnDisable
            // mirrors every subscription made here, so a disabled controller receives no events.
            m_application.RegisterHandler(this);

            // Register loader
            m_sceneLoaderService.SceneLoading += OnSceneLoading;
            m_sceneLoaderService.SceneLoaded += OnSceneLoaded;

            // Register saver.
            m_sceneSaverService.SubscribeEvents();
            m_sceneSaverService.SceneSaved += OnSaveEnded;

            // Register to machine state event to bypass the scene state.
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered += OnDesignEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Exited += OnDesignExited;
            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Entered += OnReportingEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Exited += OnReportingExited;

            // Only CreateProject completions act on this; see OnProjectManagerTaskEnded.
            m_projectManager.ProjectTaskEnded += OnProjectManagerTaskEnded;
        }

        private void OnDisable()
        {
            m_application.UnregisterHandler(this);

            // Unregister loader.
            m_sceneLoaderService.SceneLoading -= OnSceneLoading;
            m_sceneLoaderService.SceneLoaded -= OnSceneLoaded;

            // Unregister saver.
            m_sceneSaverService.UnsubscribeEvents();
            m_sceneSaverService.SceneSaved -= OnSaveEnded;

            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered -= OnDesignEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Exited -= OnDesignExited;
            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Entered -= OnReportingEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Exited -= OnReportingExited;

            m_projectManager.ProjectTaskEnded -= OnProjectManagerTaskEnded;
        }

        private void Update()
        {
            // Handle progress updating.
            if (m_sceneSaverService.IsWorking)
            {
                // Progress is pushed once per frame, and only while a service reports that it is
                // working; both services can tick in the same frame.
                m_sceneSaverService.TickProgress();
            }

            if (m_sceneLoaderService.IsWorking)
            {
                m_sceneLoaderService.TickProgress();
            }
        }

        /// <inheritdoc cref="ICommandHandler" />
        public bool Validate(MenuItemValidationArgs p_args)
        {
            // Any command other than save is always enabled, while save is enabled only while
            // m_canSaveScene is true.
            return p_args.Command != SAVE_SCENE_CMD || m_canSaveScene;
        }

        /// <inheritdoc cref="ICommandHandler" />
        public async void Execute(string p_cmd)
        {
            switch (p_cmd)
            {
                case SAVE_SCENE_CMD:
                    // In REPORTING mode the save command stores the replay instead of the scene.
                    // In any other mode SaveScene applies its own checks, and its boolean result
                    // is ignored here.
                    if (m_application.CurrentMode == XRApplicationMode.REPORTING)
                    {
                        m_replayController.SaveReplay();
                    }
                    else
                    {
                        SaveScene();
                    }

                    break;
                case LOAD_SCENE_CMD:
                    // Reloads the current project's scene, always into DESIGN mode and as a
                    // non-legacy load.
                    m_sceneLoaderService.LoadScene(m_projectManager.CurrentProject.ScenePath,
                        m_projectManager.CurrentProject.DataPath,
                        m_projectManager.CurrentProject.Version,
                        XRApplicationMode.DESIGN,
                        false);
                    break;

            }
        }

        /// <summary>
        /// The current project with the given mode.
        /// </summary>
        /// <param name="p_targetMode">The mode of the editor to open the project into.</param>
        public void OpenCurrentProject(XRApplicationMode p_targetMode)
        {
            // Same load as the load command, except that the caller picks the target mode.
            m_sceneLoaderService.LoadScene(m_projectManager.CurrentProject.ScenePath,
                m_projectManager.CurrentProject.DataPath,
                m_projectManager.CurrentProject.Version,
                p_targetMode,
                false);
        }

        /// <summary>
        /// Load a legacy scene in design mode, it is saved into the current project once loaded.
        /// </summary>
        /// <param name="p_scenePath">The path of the legacy scene.</param>
        public void ImportLegacyScene(string p_scenePath)
        {
            // No data path or version is given for a legacy scene. The final true marks the load
            // as legacy, which makes OnSceneLoaded trigger an automatic save.
            m_sceneLoaderService.LoadScene(p_scenePath,
                string.Empty,
                null,
                XRApplicationMode.DESIGN,
                true);
        }

        /// <summary>
        /// Save the current edited scene.
        /// </summary>
        /// <param name="p_callback">Optional function callback called when the evnironment is done saving.</param>
        /// <returns>True if we can an the saving could begin, false otherwise.</returns>
        public bool SaveScene(Action p_callback = null)
        {
            if (!m_canSaveScene)
            {
                // We are not in a state (state machine) where the save could occur.
                return false;
            }

            // A second request while a save runs is refused rather than queued, so the stored
            // callback cannot be overwritten mid-save.
            if (m_sceneSaverService.IsWorking)
            {
                return false;
            }

            if (p_callback != null)
            {
                m_saveEndedCallback = p_callback;
            }

            // SceneSaving is raised before the service starts. The save call is not awaited, so
            // this returns true while the save is still running, and completion arrives through
            // OnSaveEnded.
            SceneSaving?.Invoke();

            m_sceneSaverService.SaveScene(m_projectManager.CurrentProject, true);
            return true;
        }

        private void OnSceneLoading(bool p_isLegacyScene)
        {
            SceneLoading?.Invoke();
        }

        private void OnSceneLoaded(bool p_isLegacyScene)
        {
            if (p_isLegacyScene)
            {
                // Not awaited: the method yields at its first await, so SceneLoaded below is
                // raised before the legacy save begins.
                OnLegacySceneLoadedAsync();
            }

            SceneLoaded?.Invoke();
        }

        private async void OnLegacySceneLoadedAsync()
        {
            // Task.Yield moves the save into a later continuation that runs after the SceneLoaded
            // handlers.
            await Task.Yield();
            Debug.Log($"[{GetType().Name}] Legacy scene loaded, proceed to save");
            // This save goes straight to the service, without the m_canSaveScene check, the busy
            // check or the SceneSaving event.
            await m_sceneSaverService.SaveScene(m_projectManager.CurrentProject, true);
        }

        private void OnSaveEnded()
        {
            SceneSaved?.Invoke();
            // The controller event fires before the caller's callback. The callback is then
            // cleared, so the next save starts without one.
            m_saveEndedCallback?.Invoke();
            m_saveEndedCallback = null;
            
        }

        /// <summary>
        /// The four mode handlers keep m_canSaveScene in step with the mode machine: entering
        /// DESIGN or REPORTING enables saving, and leaving either one disables it.
        /// </summary>
        private void OnDesignEntered()
        {
            m_canSaveScene = true;
        }

        private void OnDesignExited()
        {
            m_canSaveScene = false;
        }

        private void OnReportingEntered()
        {
            m_canSaveScene = true;
        }

        private void OnReportingExited()
        {
            m_canSaveScene = false;
        }

        private void OnProjectManagerTaskEnded(object p_sender, ProjectTaskEventArgs p_args)
        {
            // All other project tasks are ignored.
            if (p_args.TaskMode != DesktopProjectManager.ProjectTask.CreateProject)
                return;
            
            // If the created project cannot be resolved by its id, nothing is saved.
            if (m_projectManager.TryGetProjectInstance(p_args.ProjectTask.ProjectId, out var v_project))
            {
                // Saves the new project's scene with false as the second argument, unlike the
                // editor-driven saves, which pass true; no SceneSaving event is raised for it.
                m_sceneSaverService.SaveScene(v_project, false);
            }
        }
    }
}
