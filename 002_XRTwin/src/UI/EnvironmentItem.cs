/*
 * List entry for one environment. When its toggle turns on, it raises EnvironmentSelected with the
 * identifier held in Environment.
 */
using System;
using Interact;
using UnityEngine;
using UnityEngine.UI;

namespace XRTwin.UI
{
    public class EnvironmentItem : MonoBehaviour
    {
        [SerializeField] private Toggle m_toggle;

        [SerializeField] private Image m_image;
        
        public ushort Environment { get; set; }
        
        public Toggle Toggle { get { return m_toggle; } }
        
        public Image Image { get { return m_image; } }
        
        /// <summary>
        /// Event called when an environment was selected
        /// </summary>
        public event Action<ushort> EnvironmentSelected;
        
        private void Start()
        {
            // Only a switch to on raises the event, so a toggle turning off as another one turns
            // on stays silent.
            m_toggle.onValueChanged.AddListener((p_isActive) =>
            {
                if (p_isActive)
                {
                    // Environment is read when the toggle changes, not when Start runs.
                    OnEnvironmentSelected(Environment);
                }
            });
        }

        private void OnEnvironmentSelected(ushort p_identifier)
        {
            EnvironmentSelected?.Invoke(p_identifier);
        }
    }
}
