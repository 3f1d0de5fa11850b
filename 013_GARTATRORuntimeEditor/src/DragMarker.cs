/*
 * Shows a UI marker with an icon, a label and an optional message tooltip; a non-empty message
 * reveals the tooltip and turns the label red, while an empty one hides it and restores white.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GARTATRO.RuntimeEditor
{
    public class DragMarker : MonoBehaviour
    {
        [SerializeField] private Image m_icon = null;
        public Sprite Icon
        {
            get { return m_icon.sprite; }
            set { m_icon.sprite = value; }
        }

        [SerializeField] private TextMeshProUGUI m_label = null;
        public string Label
        {
            set { m_label.text = value; }
        }

        [SerializeField] private GameObject m_tooltip = null;
        [SerializeField] private TextMeshProUGUI m_message = null;
        public string Message
        {
            set
            {
                m_message.text = value;
                // Null and empty count alike, so the empty string from ClearMessage hides the
                // tooltip just as null would.
                if (string.IsNullOrEmpty(value))
                {
                    m_tooltip.SetActive(false);
                    m_label.color = Color.white;
                }
                else
                {
                    m_tooltip.SetActive(true);
                    m_label.color = Color.red;
                }
            }
        }

        public void ClearMessage()
        {
            Message = string.Empty;
        }

        public void SetEnabled(bool p_enable)
        {
            // Toggles the whole marker object, so icon, label and tooltip appear or vanish
            // together.
            gameObject.SetActive(p_enable);
        }
    }
}
