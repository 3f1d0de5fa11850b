// XRTwin's own UI code, missing from the first commit: the "Add User" dialog of the player
// command. It shows the current rule; OK hands the chosen rule to OkButtonClicked. Body tracking
// can be chosen only when the licence has the ergonomic player feature.
using System;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.Data;
using XRTwin.PlayerDevice;
using DialogContent = GARTATRO.RuntimeEditor.DialogContent;

namespace XRTwin.UI
{
    public class PlayerDialog : DialogContent
    {
        [SerializeField] private Toggle m_vrToggle;
        [SerializeField] private Toggle m_controllersToggle;
        [SerializeField] private Toggle m_bodyTrackerToggle;

        /// <summary>
        /// These three hold the rule being edited: seeded by Initialize, changed by the toggle
        /// listeners, read when OK is pressed.
        /// </summary>
        private DisplayDevice m_displayDevice;
        private ManipulationDevice m_manipulationDevice;
        private BodyTracker m_bodyTracker;

        public event Action<PlayerRule> OkButtonClicked;

        public void Initialize(DisplayDevice p_displayDevice, ManipulationDevice p_manipulationDevice, BodyTracker p_bodyTracker, bool p_bodyTrackingAvailable)
        {
            m_displayDevice = p_displayDevice;
            m_manipulationDevice = p_manipulationDevice;
            // Without the feature the tracker is forced to NONE whatever was passed, and the
            // toggle below is made non-interactive, so OK yields NONE.
            m_bodyTracker = p_bodyTrackingAvailable ? p_bodyTracker : BodyTracker.NONE;
            // Each toggle is optional; a missing one leaves its value as Initialize received it.
            if (m_vrToggle != null)
            {
                m_vrToggle.SetIsOnWithoutNotify(m_displayDevice == DisplayDevice.VR);
                // Turning VR off always gives DESKTOP, even if another display device was passed
                // in.
                m_vrToggle.onValueChanged.AddListener(p_on => m_displayDevice = p_on ? DisplayDevice.VR : DisplayDevice.DESKTOP);
            }
            if (m_controllersToggle != null)
            {
                m_controllersToggle.SetIsOnWithoutNotify(m_manipulationDevice == ManipulationDevice.CONTROLLERS);
                // Likewise, turning controllers off always gives NO_MANIPULATOR.
                m_controllersToggle.onValueChanged.AddListener(p_on => m_manipulationDevice = p_on ? ManipulationDevice.CONTROLLERS : ManipulationDevice.NO_MANIPULATOR);
            }
            if (m_bodyTrackerToggle != null)
            {
                m_bodyTrackerToggle.interactable = p_bodyTrackingAvailable;
                m_bodyTrackerToggle.SetIsOnWithoutNotify(m_bodyTracker != BodyTracker.NONE);
                m_bodyTrackerToggle.onValueChanged.AddListener(p_on => m_bodyTracker = p_on ? BodyTracker.TRACKERS : BodyTracker.NONE);
            }
            // Removed before adding so that calling Initialize again keeps a single OnAccepted
            // handler.
            Accepted -= OnAccepted;
            Accepted += OnAccepted;
        }

        private void OnAccepted(DialogContent p_content)
        {
            // A new PlayerRule is built from the values current at acceptance.
            OkButtonClicked?.Invoke(new PlayerRule(m_displayDevice, m_manipulationDevice, m_bodyTracker));
        }
    }
}
