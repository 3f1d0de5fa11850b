/*
 * Runs the project settings dialog, which has four toggles that each show one panel, plus tab
 * components for physics, graphics, VR and navigation. InitValues must run before Start, because
 * only Start passes the stored settings to the tabs. Whether the physics preset can be edited
 * follows the application mode: it starts from the mode given to InitValues, then follows DESIGN
 * Entered/Exited events while the dialog is enabled. Apply writes navigation straight into the
 * application settings. It then raises SettingsApplied with a new ProjectSettings built from the
 * physics, graphics and VR tabs.
 */
using Battlehub.RTEditor;
using Interact;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using UnityEngine.UI;

namespace XRTwin.Settings
{
    /// <summary>
    /// Control the project settings dialog.
    /// </summary>
    public class ProjectSettingsDialog : DialogContent
    {
        [SerializeField] XRApplication m_application;
        [SerializeField] Toggle        m_physicsToggle;
        [SerializeField] Toggle        m_graphicsToggle;
        [SerializeField] Toggle        m_navigationToggle;
        [SerializeField] Toggle        m_vrToggle;
        [SerializeField] GameObject    m_physicsComponent;
        [SerializeField] GameObject    m_graphicsComponent;
        [SerializeField] GameObject    m_navigationComponent;
        [SerializeField] GameObject    m_vrComponent;

        [SerializeField] PhysicsSettingsTab  m_physicsTab;
        [SerializeField] GraphicsSettingsTab m_graphicsTab;
        [SerializeField] VRSettingsTab       m_vrTab;
        [SerializeField] NavigationSettings  m_navigationSettings;

        ProjectSettings m_defaultProjectSettings;
        ProjectSettings m_settings;
        XRApplicationMode m_currentMode;
        bool m_initialized;

        public event System.Action<ProjectSettings> SettingsApplied;

        protected override void Start()
        {
            base.Start();
            // Any toggle change, on or off, re-syncs all four panels instead of only the one that
            // changed.
            m_physicsToggle.onValueChanged.AddListener(p_data => ToggleUI());
            m_graphicsToggle.onValueChanged.AddListener(p_data => ToggleUI());
            m_navigationToggle.onValueChanged.AddListener(p_data => ToggleUI());
            m_vrToggle.onValueChanged.AddListener(p_data => ToggleUI());

            // Setting isOn fires the listener only when the value actually changes, so the
            // explicit ToggleUI call is still needed to sync the panels when the toggle was
            // already on.
            m_navigationToggle.isOn = true;
            ToggleUI();

            // If InitValues has not stored settings by now, the tabs are never initialized, since
            // InitTabs is called nowhere else.
            if (m_settings)
            {
                InitTabs(m_settings);
            }

            m_initialized = true;
        }

        void OnEnable()
        {
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered += OnDesignEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Exited += OnDesignExited;

            // OnEnable runs before Start the first time, when the tabs are not yet set up. On
            // later enables this refreshes the preset's interactability, because mode events that
            // fire while the dialog is disabled are not received.
            if (m_initialized)
            {
                m_physicsTab.CanSetPhysicsPreset = m_application.CurrentMode == XRApplicationMode.DESIGN;
            }
        }

        void OnDisable()
        {
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered -= OnDesignEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Exited -= OnDesignExited;
        }

        protected override void InitDialog()
        {
            // The OK button becomes "Apply" and runs OnSettingsApplied; the cancel button is
            // hidden.
            m_parent.IsOkVisible    = true;
            m_parent.OkText         = "Apply";
            m_parent.OkAction       = OnSettingsApplied;

            m_parent.IsCancelVisible = false;
        }

        protected override void Close()
        {
            base.Close();
        }

        public void InitValues(XRApplicationMode p_currentMode, ProjectSettings p_projectSettings, ProjectSettings p_defaultSettings)
        {
            m_defaultProjectSettings    = p_defaultSettings;
            m_settings                  = p_projectSettings;
            m_currentMode               = p_currentMode;
        }

        void InitTabs(ProjectSettings p_projectSettings)
        {
            // The physics preset is editable only if the mode passed to InitValues was DESIGN;
            // afterwards the design-mode events toggle it.
            m_physicsTab.Initialize(p_projectSettings.CurrentPhysicsSettings, m_defaultProjectSettings.CurrentPhysicsSettings, m_currentMode == XRApplicationMode.DESIGN);
            m_graphicsTab.Initialize(p_projectSettings.CurrentGraphicsSettings, m_defaultProjectSettings.CurrentGraphicsSettings);
            m_vrTab.Initialize(p_projectSettings.CurrentVRSettings, m_defaultProjectSettings.CurrentVRSettings);
        }

        void ToggleUI()
        {
            m_physicsComponent.SetActive(m_physicsToggle.isOn);
            m_graphicsComponent.SetActive(m_graphicsToggle.isOn);
            m_navigationComponent.SetActive(m_navigationToggle.isOn);
            m_vrComponent.SetActive(m_vrToggle.isOn);
        }

        void OnDesignEntered()
        {
            m_physicsTab.CanSetPhysicsPreset = true;
        }

        void OnDesignExited()
        {
            m_physicsTab.CanSetPhysicsPreset = false;
        }

        /// <summary>
        /// Only navigation is applied here. Physics, graphics and VR values reach nothing unless
        /// something subscribes to SettingsApplied.
        /// </summary>
        void OnSettingsApplied(Dialog p_sender, DialogCancelArgs p_args)
        {
            // Apply Navigation settings
            ApplicationSettings l_appSettings   = m_application.SettingsController.ApplicationSettings;
            // The application settings are fetched, their Navigation is replaced, and the result
            // is passed back through SetApplicationSettings.
            l_appSettings.Navigation            = m_navigationSettings.CurrentValue;
            m_application.SettingsController.SetApplicationSettings(l_appSettings);

            SettingsApplied?.Invoke(ProjectSettings.CreateFromValues(m_physicsTab.CurrentValue, m_graphicsTab.CurrentValue, m_vrTab.CurrentValue));
        }
    }
}
