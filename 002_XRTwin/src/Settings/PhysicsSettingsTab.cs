/*
 * Shows the physics settings in a preset dropdown and a contact-arrows toggle. Initialize stores
 * the defaults, sets whether the preset may be edited, hooks the reset button and writes the
 * current values into the widgets. CurrentValue builds a fresh settings object from whatever the
 * widgets show at the moment it is read.
 */
using Battlehub.RTEditor;
using Battlehub.Utils;
using GARTATRO.RuntimeEditor;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace XRTwin.Settings
{
    /// <summary>
    /// Control the Physics tab in the project settings.
    /// </summary>
    public class PhysicsSettingsTab : MonoBehaviour
    {
        [SerializeField] TMP_Dropdown m_preset;
        [SerializeField] Toggle      m_showContactArrows;
        [SerializeField] Button      m_resetButton;

        ProjectSettings.PhysicsSettings m_defaultSettings;

        public bool CanSetPhysicsPreset
        {
            get => m_preset.interactable;
            set => m_preset.interactable = value;
        }

        public ProjectSettings.PhysicsSettings CurrentValue
        {
            // The dropdown index is cast straight to the preset enum, so the dropdown's option
            // order must follow the enum's numeric values.
            get => new ProjectSettings.PhysicsSettings()
            {
                preset = (PhysicsEngineSettings.PhysicsEnginePreset)m_preset.value,
                showContactArrows = m_showContactArrows.isOn
            };
        }

        public void Initialize(ProjectSettings.PhysicsSettings p_current, ProjectSettings.PhysicsSettings p_default, bool p_presetInteractable)
        {
            m_defaultSettings        = p_default;
            CanSetPhysicsPreset       = p_presetInteractable;
            // Each call to Initialize adds another listener; OnDestroy removes every listener on
            // the button.
            m_resetButton.onClick.AddListener(ResetSettings);
            ApplyValues(p_current);
        }

        void OnDestroy()
        {
            m_resetButton.onClick.RemoveAllListeners();
        }

        void ApplyValues(ProjectSettings.PhysicsSettings p_settings)
        {
            m_preset.value              = (int) p_settings.preset;
            m_showContactArrows.isOn    = p_settings.showContactArrows;
        }

        void ResetSettings()
        {
            // Reset only changes the widgets; the defaults take effect once a caller reads
            // CurrentValue.
            ApplyValues(m_defaultSettings);
        }
    }
}
