// XRTwin's physics engine settings, missing from the first commit: the presets the project
// metadata stores and the device controller switches to (HAPTIC while a haptic arm is bound,
// REALITY for plain simulation), applied to the scene's XDE parameters, and the contact arrows.
using System;
using RalmeTor.Core;
using RalmeTor.Core.Collision;
using RalmeTor.Core.Collision.Monitoring;

namespace XRTwin
{
    public class PhysicsEngineSettings
    {
        public enum PhysicsEnginePreset
        {
            DEFAULT,
            HAPTIC,
            REALITY
        }

        private readonly XdeScene m_xdeScene;
        private readonly XdeCollisionGroupsMonitor m_monitor;
        private PhysicsEnginePreset m_preset = PhysicsEnginePreset.DEFAULT;

        public event Action PhysicsEngineChanged;

        public PhysicsEngineSettings(XdeScene p_xdeScene, XdeContactsDisplay p_contactsDisplay, XdeCollisionGroupsMonitor p_monitor, XdeCollisionRuleSet p_rules)
        {
            m_xdeScene = p_xdeScene;
            m_monitor = p_monitor;
        }

        /// <summary>Contact monitoring (the arrows); false without a monitor.</summary>
        public bool ShowContacts
        {
            get => m_monitor != null && m_monitor.enableMonitoring;
            set
            {
                if (m_monitor == null) return;
                m_monitor.enableMonitoring = value;
                _ = m_monitor.EnableMonitoringAsync(value);
            }
        }

        public PhysicsEnginePreset GetPresetValues() => m_preset;

        /// <summary>
        /// DEFAULT restores the scene's default parameters; HAPTIC runs at the 1 kHz rate a haptic
        /// loop needs; REALITY keeps the defaults with a finer time step (guess: the names only
        /// say "device loop" and "realistic"). Raises PhysicsEngineChanged when the preset changes.
        /// </summary>
        public void SetPresetValues(PhysicsEnginePreset p_preset)
        {
            if (m_xdeScene != null)
            {
                m_xdeScene.SetDefaultParameters();
                if (p_preset == PhysicsEnginePreset.HAPTIC) m_xdeScene.timeStep = 1e-3;
                else if (p_preset == PhysicsEnginePreset.REALITY) m_xdeScene.timeStep = 5e-3;
            }
            bool l_changed = m_preset != p_preset;
            m_preset = p_preset;
            if (l_changed) PhysicsEngineChanged?.Invoke();
        }
    }
}
