using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace XRTwin
{
    /// <summary>
    /// Add this component to any element that needs to transmit mouse double click events
    /// </summary>
    public class DoubleClickHandler : MonoBehaviour, IPointerClickHandler
    {

        // --

        [SerializeField] UnityEvent m_onDoubleClick;

        /// <summary>
        /// clickCount is 2 only on the second click of a sequence; third and later clicks do not
        /// fire again.
        /// </summary>
        public void OnPointerClick(PointerEventData p_eventData)
        {
            if (p_eventData.clickCount == 2)
            {
                m_onDoubleClick.Invoke();
            }
        }
    }
}
