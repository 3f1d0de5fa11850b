/*
 * Drives a microphone toggle button. A user click flows from the Toggle through EnableMicro, which
 * stores the state, swaps the icon sprite and raises ValueChanged. SetToggleWithoutNotify lets
 * code set the state and icon without raising ValueChanged, and Reset drops all ValueChanged
 * subscribers.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using GARTATRO.RuntimeEditor;

namespace XRTwin.Network
{
    public class MicroToggle : MonoBehaviour
    {
        [SerializeField]
        private Toggle m_toggle = null;

        [SerializeField]
        private UIControl m_control = null;

        [SerializeField]
        private Image m_icon = null;

        [SerializeField]
        private Sprite m_microEnabled = null;
        
        [SerializeField]
        private Sprite m_microDisabled = null;

        private bool m_isMicroEnabled;

        public event Action<bool> ValueChanged;

        private void Awake()
        {
            m_toggle.onValueChanged.AddListener(EnableMicro);
        }

        public void EnableMicro(bool p_value)
        {
            m_isMicroEnabled = p_value;
            RefreshAppearance();
            OnValueChanged(p_value);
        }

        public void RefreshAppearance()
        {
            m_icon.sprite = m_isMicroEnabled ? m_microEnabled : m_microDisabled;
        }

        /// <summary>
        /// Passes the state to the UIControl only; the toggle, icon and stored microphone state are
        /// left as they are.
        /// </summary>
        public void SetControlState(bool p_value)
        {
            m_control.SetState(p_value);
        }

        /// <summary>
        /// SetIsOnWithoutNotify keeps the Toggle from calling EnableMicro, so ValueChanged stays
        /// silent when the state is pushed from code.
        /// </summary>
        public void SetToggleWithoutNotify(bool p_value)
        {
            m_isMicroEnabled = p_value;
            m_toggle.SetIsOnWithoutNotify(p_value);
            RefreshAppearance();
        }

        public void Reset()
        {
            ValueChanged = null;
        }

        private void OnValueChanged(bool p_value)
        {
            ValueChanged?.Invoke(p_value);
        }
    }
}
