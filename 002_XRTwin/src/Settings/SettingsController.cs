using System;
using System.Linq;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.DesignSystem.Runtime;
using UnityEngine;
using Interact;
using RalmeTor.Core;
using RalmeTor.Core.Collision;
using RalmeTor.Core.Collision.Monitoring;

using XRTwin.AppLogic.Scene;

namespace XRTwin.Settings
{
    /// <summary>
    /// Controller of setting sub-application.
    /// Loads, stores and applies the application settings and the settings of the open project.
    /// </summary>
    public class SettingsController : MonoBehaviour, ICommandHandler
    {
        /// <summary>
        /// The observed commands.
        /// </summary>
        public string[] Commands
        {
            // A fresh array is built on every read, so a caller that modifies it cannot change the
            // handled commands.
            get
            {
                return new[] { SETTINGS_CMD };
            }
        }

        /// <summary>
        /// The observed command used to open the Settings dialog.
        /// </summary>
        private const string SETTINGS_CMD = "settings";

        /// <summary>
        /// Event invoked when the physics engine was changed.
        /// </summary>
        public event Action PhysicsEngineChanged;

        /// <summary>
        /// The preset of the physics engine settings.
        /// </summary>
        public int PhysicPreset
        {
            // The preset is exposed as an int, so a value outside the preset enum is cast through
            // unchanged and handed to the physics settings as is.
            get { return (int)m_physicsEngineSettings.GetPresetValues(); }
            set { m_physicsEngineSettings.SetPresetValues((PhysicsEngineSettings.PhysicsEnginePreset)value); }
        }

        /// <summary>
        /// Settings of the open project.
        /// </summary>
        public ProjectSettings CurrentProjectSettings { get { return m_currentProjectSettings; } }

        /// <summary>
        /// Settings of the application.
        /// </summary>
        public ApplicationSettings ApplicationSettings { get { return m_applicationSettings; } }

        /// <summary>
        /// CompanyLogoService 
        /// </summary>
        public CompanyLogoService LogoService { get { return m_logoService; } }

        [Header("XR Twin settings")]
        /// <summary>
        /// Main application class of XR Twin settings sub-application.
        /// </summary>
        [SerializeField]
        private XRApplication m_application;

        /// <summary>
        /// The Project Manager object.
        /// </summary>
        [SerializeField]
        private XRTwinProjectManager m_project;

        /// <summary>
        /// The default project settings
        /// </summary>
        [SerializeField]
        private ProjectSettings m_defaultProjectSettings;

        [Header("XDE / Studio settings")]
        /// <summary>
        /// The Xde Scene of the application
        /// </summary>
        [SerializeField]
        private XdeScene m_xdeScene;

        /// <summary>
        /// The rule set
        /// </summary>
        [SerializeField]
        private XdeCollisionRuleSet m_xdeRules;

        /// <summary>
        /// The monitor (CollisionGroupsMonitor)
        /// </summary>
        [SerializeField]
        private XdeCollisionGroupsMonitor m_monitor;

        /// <summary>
        /// The contacts display
        /// </summary>
        [SerializeField]
        private XdeContactsDisplay m_xdeArrowDisplay;

        /// <summary>
        /// The scene serialization controller of the application
        /// </summary>
        [SerializeField]
        private SceneSerializationController m_serializationController;

        [Header("Interact settings")]
        /// <summary>
        /// The interact settings
        /// </summary>
        [SerializeField]
        private InteractSettings m_interactSettings;

        /// <summary>
        /// Flag for controlling the Project settings dialog closing.
        /// </summary>
        private bool m_canOpenProjectSettings;

        /// <summary>
        /// The Project settings dialog window.
        /// </summary>
        private ProjectSettingsDialog m_projectSettingDialog;

        /// <summary>
        /// The current project settings.
        /// </summary>
        private ProjectSettings m_currentProjectSettings;

        /// <summary>
        /// Custom physics engine settings for xde.
        /// </summary>
        private PhysicsEngineSettings m_physicsEngineSettings;

        /// <summary>
        /// The general settings value of the application.
        /// </summary>
        private ApplicationSettings m_applicationSettings;

        /// <summary>
        /// Delegate for 'player settings imported' event.
        /// </summary>
        public delegate void PlayerSettingsImportedHandler(ProjectSettings p_settings);

        /// <summary>
        /// Delegate for the Project Settings applied 
        /// </summary>
        public delegate void ProjectSettingsAppliedHandler(ProjectSettings p_settings);

        /// <summary>
        /// Delegate for the Application Settings changed 
        /// </summary>
        public delegate void ApplicationSettingsChangedHandler(ApplicationSettings p_settings);

        /// <summary>
        /// Event fired when project settings are imported.
        /// </summary>
        public event PlayerSettingsImportedHandler ProjectSettingsImported;

        /// <summary>
        /// Event fired when project settings are applied (by user).
        /// </summary>
        public event ProjectSettingsAppliedHandler ProjectSettingsApplied;

        /// <summary>
        /// Event invoked when new Application Settings is applied
        /// </summary>
        public event ApplicationSettingsChangedHandler ApplicationSettingsChanged;

        /// <summary>
        /// The service handling the company logo.
        /// </summary>
        private CompanyLogoService m_logoService;

        /// <summary>
        /// Setting up this monobehaviour.
        /// </summary>
        private void Awake()
        {
            // The logo service must exist before LoadApplicationSettings runs, because
            // OnApplicationSettingsChanged may ask it to load the logo texture.
            m_logoService = new CompanyLogoService();
            // No project settings exist until a project starts loading; OnProjectLoaded depends on
            // OnProjectLoadingStarted having set them first.
            m_currentProjectSettings = null;
            m_canOpenProjectSettings = false;
            // Load setting from storage.
            LoadApplicationSettings();
        }

        /// <summary>
        /// Initialize this monobehaviour.
        /// </summary>
        void Start()
        {
            // Create physics engine settings.
            m_physicsEngineSettings = new PhysicsEngineSettings(m_xdeScene, m_xdeArrowDisplay, m_monitor, m_xdeRules);
            // Physics settings are built in Start rather than Awake because they need the
            // serialized scene, contacts display, monitor and rule set, and any handler relies on
            // them existing only from here on.
            m_physicsEngineSettings.PhysicsEngineChanged += OnPhysicsEngineEngineChanged;
            // Register for show settings command.
            m_application.RegisterHandler(this);            
            // Loading fires first so the metadata settings are applied before the scene content
            // arrives; Loaded then applies the preset again to the loaded scene.
            m_serializationController.SceneLoading += OnProjectLoadingStarted;
            m_serializationController.SceneLoaded += OnProjectLoaded;

            // assign default delegates to camera render settings
            var cameraSettings = m_application.SceneCameraManager.CameraRenderSettings;
            // The default background colour is read lazily through this delegate, so later changes
            // to the default settings asset are still picked up.
            cameraSettings.GetDefaultBackgroundColor = () => m_defaultProjectSettings.CurrentGraphicsSettings.backgroundColor;
        }

        /// <summary>
        /// Destroy this monobehaviour.
        /// </summary>
        private void OnDestroy()
        {
            // Remove the show command handler.
            m_application.UnregisterHandler(this);
            // These unsubscriptions assume Start has run; if the object is destroyed before Start,
            // the physics settings are still null and the last line throws.
            m_serializationController.SceneLoading -= OnProjectLoadingStarted;
            m_serializationController.SceneLoaded -= OnProjectLoaded;
            m_physicsEngineSettings.PhysicsEngineChanged -= OnPhysicsEngineEngineChanged;
        }

        /// <summary>
        /// Validates if the settings contoller can execute the specified command.
        /// </summary>
        /// <param name="p_args">The menu item and validation args.</param>
        /// <returns>True if can execute the specified command, false otherwise.</returns>
        public bool Validate(MenuItemValidationArgs p_args)
        {
            // Returns always true, the application manager manage the access.
            return true;
        }

        /// <summary>
        /// Executes the command given by the RTE.
        /// </summary>
        /// <param name="p_cmd">The command to execute.</param>
        public void Execute(string p_cmd)
        {
            // Only the settings command opens the dialog; every other string is ignored even
            // though Validate accepts everything.
            if (p_cmd == SETTINGS_CMD)
            {
                OpenProjectSettingsDialog();
            }
        }
        
        /// <summary>
        /// Getter for the Interact settings
        /// </summary>
        /// <returns>The Interact's settings.</returns>
        public InteractSettings GetInteractSettings()
        {
            return m_interactSettings;
        }

        /// <summary>
        /// Setter for application settings
        /// </summary>
        /// <param name="p_newSettings">The new settings</param>
        public void SetApplicationSettings(ApplicationSettings p_newSettings)
        {
            // This is a reference comparison, so passing back the same object after changing its
            // fields counts as no change and nothing is saved or notified. The page callers that
            // do this rely on ApplicationSettings behaving otherwise.
            if(m_applicationSettings != p_newSettings)
            {
                m_applicationSettings = p_newSettings;
                // Notification runs before saving so that a failed logo load can clear
                // UseCompanyLogo, and the save then stores the corrected flag.
                OnApplicationSettingsChanged();
                SaveApplicationSettings();
            }
        }

        /// <summary>
        /// Load application settings from storage (like Unity PlayerPrefs).
        /// </summary>
        private void LoadApplicationSettings()
        {
            // Defaults are applied first, and each stored key falls back to them when missing; for
            // example, a first run with no keys keeps every default.
            m_applicationSettings = ApplicationSettings.Default;
            m_applicationSettings.RootProjectFolder = PlayerPrefs.GetString("ProjectsRootDirectory", 
                ApplicationSettings.Default.RootProjectFolder);
            m_applicationSettings.ComputeShapeOnImport = PlayerPrefs.GetInt("ComputeOnImport", m_applicationSettings.ComputeShapeOnImport ? 1 : 0) == 1;
            m_applicationSettings.ShowPhysicsConsole = PlayerPrefs.GetInt("ShowConsole", 
                m_applicationSettings.ShowPhysicsConsole ? 1 : 0) == 1;
            // The stored int is cast to the enum without range checks, so an out-of-range stored
            // value survives as an undefined NavigationSoftware.
            var navigation = PlayerPrefs.GetInt("Navigation", (int) m_applicationSettings.Navigation);
            m_applicationSettings.Navigation = (NavigationSoftware) navigation;
            // The key name says path, but it only stores the on/off flag as 0 or 1; the logo file
            // itself is located by the logo service.
            m_applicationSettings.UseCompanyLogo = PlayerPrefs.GetInt("CompanyLogoPath", m_applicationSettings.UseCompanyLogo ? 1 : 0) == 1;
            // The colour is stored as RGBA hex without '#', for example red as FF0000FF, so the
            // '#' is added back before parsing; an empty or unparsable value keeps the default
            // colour.
            var outfitColorHex = PlayerPrefs.GetString("AvatarOutfitColor", "");
            Color parsedColor;
            if (!string.IsNullOrEmpty(outfitColorHex) && ColorUtility.TryParseHtmlString("#" + outfitColorHex, out parsedColor))
                m_applicationSettings.AvatarOutfitColor = parsedColor;
            // This runs during Awake, before other components' Start, so only handlers subscribed
            // by that point receive this first notification.
            OnApplicationSettingsChanged();
        }

        private void SaveApplicationSettings()
        {
            PlayerPrefs.SetString("ProjectsRootDirectory", m_applicationSettings.RootProjectFolder);
            PlayerPrefs.SetInt("ComputeOnImport", m_applicationSettings.ComputeShapeOnImport ? 1 : 0);
            PlayerPrefs.SetInt("ShowConsole", m_applicationSettings.ShowPhysicsConsole ? 1 : 0);
            PlayerPrefs.SetInt("Navigation", (int)m_applicationSettings.Navigation);
            PlayerPrefs.SetInt("CompanyLogoPath", m_applicationSettings.UseCompanyLogo ? 1 : 0);
            // ToHtmlStringRGBA writes no leading '#', which matches the '#' prefix added when
            // loading.
            PlayerPrefs.SetString("AvatarOutfitColor", ColorUtility.ToHtmlStringRGBA(m_applicationSettings.AvatarOutfitColor));
        }

        /// <summary>
        /// OnApplicationSettingsChanged event receiver
        /// </summary>
        private void OnApplicationSettingsChanged()
        {
            m_project.RootDirectory = m_applicationSettings.RootProjectFolder;
            // if use company logo option is selected, load new logo file from path
            if (m_applicationSettings.UseCompanyLogo && !m_logoService.LoadLogoTexture())
            {
                // The flag is cleared so that the UI and the saved preferences never claim a logo
                // that could not be loaded.
                Debug.LogWarning("[SettingsController] Failed to load company logo, reset " + 
                                 "ApplicationSettings.UseCompanyLogo to false");
                m_applicationSettings.UseCompanyLogo = false;
            }

            ApplicationSettingsChanged?.Invoke(m_applicationSettings);
        }

        /// <summary>
        /// Display the Project settings dialog.
        /// </summary>
        private void OpenProjectSettingsDialog()
        {
            var settingsDialog = m_application.WindowManager.CreateDialogWindow(SETTINGS_CMD);
            settingsDialog.HeaderText = "Preferences";
            
            // This assumes the dialog content holds a ProjectSettingsDialog; if none is found the
            // next line throws.
            m_projectSettingDialog = settingsDialog.GetDialogContent<ProjectSettingsDialog>().FirstOrDefault();
            m_projectSettingDialog.InitValues(m_application.CurrentMode, m_currentProjectSettings, m_defaultProjectSettings);
            // The dialog instance is new on every open, so this subscription is tied to that
            // dialog.
            m_projectSettingDialog.SettingsApplied += OnProjectSettingsApplied;
        }

        /// <summary>
        /// OnProjectSettingsApplied event receiver
        /// </summary>
        /// <param name="p_projectSettings"></param>
        private void OnProjectSettingsApplied(ProjectSettings p_projectSettings)
        {
            // The settings are applied to the scene before being copied into the metadata, so the
            // saved file matches what is shown.
            ApplyProjectSettings(p_projectSettings);
            // This needs an open project; without one the metadata writes throw after the scene
            // has already been updated.
            XRTwinProject project = m_project.CurrentProject;
            project.Metadata.ShowContactArrows = p_projectSettings.CurrentPhysicsSettings.showContactArrows;
            project.Metadata.Preset = p_projectSettings.CurrentPhysicsSettings.preset;
            project.Metadata.LOD = p_projectSettings.CurrentGraphicsSettings.levelOfDetail;
            project.Metadata.MeasureDetailed = p_projectSettings.CurrentGraphicsSettings.measureDetail;
            project.Metadata.ShadowsEnabled = p_projectSettings.CurrentGraphicsSettings.shadowsEnabled;
            project.Metadata.SnapMeasure = p_projectSettings.CurrentGraphicsSettings.snapMeasure;
            project.Metadata.BackgroundColor = p_projectSettings.CurrentGraphicsSettings.backgroundColor;
            project.Metadata.DefaultLocomotionMode = p_projectSettings.CurrentVRSettings.defaultLocomotionMode;
            project.Metadata.TeleportationRange = p_projectSettings.CurrentVRSettings.teleportationRange;
            project.Metadata.MoveSpeed = p_projectSettings.CurrentVRSettings.moveSpeed;
            project.Metadata.AccelerationFactor = p_projectSettings.CurrentVRSettings.accelerationFactor;
            project.Metadata.TurnStep = p_projectSettings.CurrentVRSettings.turnStep;
            project.Metadata.FillCuttingPlane = p_projectSettings.CurrentGraphicsSettings.fillCuttingPlane;

            // Each field must be copied explicitly, so a new setting that is not added here is
            // applied to the scene but never persisted.
            project.SaveMetadata();
        }

        /// <summary>
        /// Apply the specified project settings.
        /// </summary>
        /// <param name="p_projectSettings">The settings to apply.</param>
        private void ApplyProjectSettings(ProjectSettings p_projectSettings, bool p_notify = true)
        {
            m_currentProjectSettings = p_projectSettings;
            // The preset is applied at once and again in OnProjectLoaded, because a scene loaded
            // afterwards needs the values set again.
            m_physicsEngineSettings.SetPresetValues(p_projectSettings.CurrentPhysicsSettings.preset);
            m_physicsEngineSettings.ShowContacts = p_projectSettings.CurrentPhysicsSettings.showContactArrows;
            m_application.SceneCameraManager.CameraRenderSettings.ShadowsEnabled = p_projectSettings.CurrentGraphicsSettings.shadowsEnabled;

            m_application.SceneCameraManager.CameraRenderSettings.BackgroundColor = p_projectSettings.CurrentGraphicsSettings.backgroundColor;
            
            // Update Interact settings
            var vrSettings = p_projectSettings.CurrentVRSettings;
            m_interactSettings.DefaultLocomotionMode = vrSettings.defaultLocomotionMode;
            m_interactSettings.TeleportationRange = vrSettings.teleportationRange;
            m_interactSettings.MoveSpeed = vrSettings.moveSpeed;
            m_interactSettings.AccelerationFactor = vrSettings.accelerationFactor;
            m_interactSettings.TurnStep = vrSettings.turnStep;
            
            Debug.Log($"ApplicationSettings::ApplySettings: New settings applied {p_projectSettings}");
            // Loading passes false so that only a change made by the user raises
            // ProjectSettingsApplied; importing raises ProjectSettingsImported instead.
            if(p_notify) ProjectSettingsApplied?.Invoke(p_projectSettings);
        }

        /// <summary>
        /// OnProjectLoadingStarted event receiver
        /// </summary>
        private void OnProjectLoadingStarted()
        {
            // Settings are rebuilt from the project metadata, the reverse of the copy made in
            // OnProjectSettingsApplied; both lists must stay in step.
            XRTwinProjectMetadata metadata = m_project.CurrentProject.Metadata;
            var graphicsSettings = new ProjectSettings.GraphicsSettings
            {
                levelOfDetail = metadata.LOD,
                measureDetail = metadata.MeasureDetailed,
                shadowsEnabled = metadata.ShadowsEnabled,
                snapMeasure = metadata.SnapMeasure,
                backgroundColor = metadata.BackgroundColor,
                fillCuttingPlane = metadata.FillCuttingPlane
            };

            var physicSettings = new ProjectSettings.PhysicsSettings
            {
                preset = metadata.Preset,
                showContactArrows = metadata.ShowContactArrows
            };
            
            var vrSettings = new ProjectSettings.VRSettings
            {
                defaultLocomotionMode = metadata.DefaultLocomotionMode,
                teleportationRange = metadata.TeleportationRange,
                moveSpeed = metadata.MoveSpeed,
                accelerationFactor = metadata.AccelerationFactor,
                turnStep = metadata.TurnStep
            };
            
            var newSettings = ProjectSettings.CreateFromValues(physicSettings, graphicsSettings, vrSettings);
            
            // The settings are applied before the import event fires, so listeners see the current
            // settings already in place.
            ApplyProjectSettings(newSettings, false);
            ProjectSettingsImported?.Invoke(newSettings);
        }

        /// <summary>
        /// Triggered when the scene has loaded
        /// </summary>
        private void OnProjectLoaded()
        {
            // This reuses the settings applied when loading started; it throws if a load completes
            // without that event having fired.
            m_physicsEngineSettings.SetPresetValues(m_currentProjectSettings.CurrentPhysicsSettings.preset);
        }

        /// <summary>
        /// Invoked when the physics engine is changed
        /// </summary>
        private void OnPhysicsEngineEngineChanged()
        {
            PhysicsEngineChanged?.Invoke();
        }
    }
}
