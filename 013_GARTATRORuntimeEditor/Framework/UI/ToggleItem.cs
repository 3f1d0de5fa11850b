using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>
    /// One button of a WidgetToggle. Clicking it asks its widget to make it the current item;
    /// the "on" marker shows which item is current.
    /// </summary>
    public class ToggleItem : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField] private GameObject m_onMarker = null;
        [SerializeField] private bool m_interactable = true;

        private bool m_isOn;

        internal event Action<ToggleItem> Clicked;

        public bool IsOn
        {
            get => m_isOn;
            internal set
            {
                m_isOn = value;
                if (m_onMarker != null)
                    m_onMarker.SetActive(value);
            }
        }

        public bool Interactable
        {
            get => m_interactable;
            set => m_interactable = value;
        }

        public void OnPointerClick(PointerEventData p_eventData)
        {
            if (m_interactable && isActiveAndEnabled)
                Clicked?.Invoke(this);
        }
    }
}
