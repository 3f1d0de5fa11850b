/*
 * Edits the VR settings. The four float properties hold the range values and are bound to their
 * RangeEditor widgets through the property member info. The locomotion dropdown is filled from the
 * LocomotionMode enum names. Initialize binds the editors, hooks reset, fills the dropdown and
 * only then applies the current values, so the dropdown index is set against populated options.
 * CurrentValue reads the properties and the dropdown index back into a new settings object.
 */
using Battlehub.RTEditor;
using Battlehub.Utils;
using Interact;
using GARTATRO.RuntimeEditor;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XRTwin.Settings
{
    public class VRSettingsTab : MonoBehaviour
    {
        [SerializeField] TMP_Dropdown  m_locomotionModeDropdown;
        [SerializeField] RangeEditor   m_teleportationRange;
        [SerializeField] RangeEditor   m_moveSpeed;
        [SerializeField] RangeEditor   m_accelerationFactor;
        [SerializeField] RangeEditor   m_turnStep;
        [SerializeField] Button        m_resetButton;

        ProjectSettings.VRSettings     m_defaultSettings;

        /// <summary>
        /// These properties, not the widgets, hold the values that CurrentValue returns; the
        /// RangeEditors are bound to them by member info.
        /// </summary>
        public float TeleportationRange { get; set; }

        public float MoveSpeed { get; set; }

        public float AccelerationFactor { get; set; }

        public float TurnStep { get; set; }

        public ProjectSettings.VRSettings CurrentValue
        {
            get
            {
                return new ProjectSettings.VRSettings()
                {
                    defaultLocomotionMode   = (LocomotionMode)m_locomotionModeDropdown.value,
                    teleportationRange      = this.TeleportationRange,
                    moveSpeed               = this.MoveSpeed,
                    accelerationFactor      = this.AccelerationFactor,
                    turnStep                = this.TurnStep
                };
            }
        }

        public void Initialize(ProjectSettings.VRSettings p_current, ProjectSettings.VRSettings p_default)
        {
            m_defaultSettings = p_default;

            // Each editor gets this tab and the member info of one property, so it edits that
            // property by name.
            m_teleportationRange.Init(this, this, Strong.MemberInfo((VRSettingsTab p_x) => p_x.TeleportationRange));
            m_moveSpeed.Init(this, this, Strong.MemberInfo((VRSettingsTab p_x) => p_x.MoveSpeed));
            m_accelerationFactor.Init(this, this, Strong.MemberInfo((VRSettingsTab p_x) => p_x.AccelerationFactor));
            m_turnStep.Init(this, this, Strong.MemberInfo((VRSettingsTab p_x) => p_x.TurnStep));

            m_resetButton.onClick.AddListener(ResetSettings);

            // The options must exist before ApplyValues assigns the dropdown index.
            PopulateLocomotionModeDropdown();
            ApplyValues(p_current);
        }

        void OnDestroy()
        {
            m_resetButton.onClick.RemoveAllListeners();
        }

        void ApplyValues(ProjectSettings.VRSettings p_settings)
        {
            TeleportationRange      = p_settings.teleportationRange;
            MoveSpeed               = p_settings.moveSpeed;
            AccelerationFactor      = p_settings.accelerationFactor;
            TurnStep                = p_settings.turnStep;

            // The enum's numeric value is used as the option index. Enum.GetValues lists the
            // values in ascending order, so the index matches only while the enum values run 0, 1,
            // 2 and so on without gaps.
            m_locomotionModeDropdown.value = (int)p_settings.defaultLocomotionMode;
        }

        void PopulateLocomotionModeDropdown()
        {
            // Clearing first discards any options set in the editor, so the list holds exactly the
            // enum names.
            m_locomotionModeDropdown.ClearOptions();

            List<string> l_options = new List<string>();
            foreach (LocomotionMode l_locomotionMode in Enum.GetValues(typeof(LocomotionMode)))
            {
                l_options.Add(l_locomotionMode.ToString());
            }
            m_locomotionModeDropdown.AddOptions(l_options);
        }

        void ResetSettings()
        {
            ApplyValues(m_defaultSettings);
        }
    }
}
