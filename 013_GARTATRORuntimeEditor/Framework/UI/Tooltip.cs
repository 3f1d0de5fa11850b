using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>
    /// Hover text of a UI element: while the pointer is over it and the component is enabled,
    /// its panel shows Text. A disabled Tooltip shows nothing.
    /// </summary>
    public class Tooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private string m_text = string.Empty;
        [SerializeField] private GameObject m_panel = null;
        [SerializeField] private TMP_Text m_label = null;

        public string Text
        {
            get => m_text;
            set
            {
                m_text = value;
                if (m_label != null)
                    m_label.text = value;
            }
        }

        public bool IsShown => m_panel != null && m_panel.activeSelf;

        public void OnPointerEnter(PointerEventData p_eventData)
        {
            if (!isActiveAndEnabled || string.IsNullOrEmpty(m_text) || m_panel == null)
                return;
            if (m_label != null)
                m_label.text = m_text;
            m_panel.SetActive(true);
        }

        public void OnPointerExit(PointerEventData p_eventData) => Hide();

        private void OnDisable() => Hide();

        private void Hide()
        {
            if (m_panel != null)
                m_panel.SetActive(false);
        }
    }
}
