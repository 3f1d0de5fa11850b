/*
 * Shows a message dialog. Init stores the texts, and InitDialog pushes them to the parent dialog's
 * OK and Cancel buttons.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>
    /// Message dialog: icon, main and second message, an OK button with the given text and a
    /// Cancel button that is shown only when a cancel text is given.
    /// </summary>
    public class WarningDialog : DialogContent
    {
        [SerializeField] private Image m_icon = null;
        [SerializeField] private TMP_Text m_message = null;
        [SerializeField] private TMP_Text m_secondMessage = null;

        /// <summary>
        /// Used only until Init overwrites it with p_okText.
        /// </summary>
        private string m_okText = "OK";
        private string m_cancelText;
        private string m_text;
        private string m_secondText;

        public string Text
        {
            get => m_text;
            set { m_text = value; if (m_message != null) m_message.text = value; }
        }

        public string SecondText
        {
            get => m_secondText;
            set
            {
                m_secondText = value;
                if (m_secondMessage != null)
                {
                    m_secondMessage.text = value;
                    // The second message line is hidden when its text is null or empty.
                    m_secondMessage.gameObject.SetActive(!string.IsNullOrEmpty(value));
                }
            }
        }

        public void Init(Sprite p_icon, string p_okText, string p_cancelText, string p_message, string p_secondMessage = null)
        {
            if (m_icon != null)
                m_icon.sprite = p_icon;
            m_okText = p_okText;
            m_cancelText = p_cancelText;
            Text = p_message;
            SecondText = p_secondMessage;
            // When the dialog already has a parent, its buttons are updated now; otherwise the
            // stored texts wait until InitDialog runs.
            if (m_parent != null)
                InitDialog();
        }

        protected override void InitDialog()
        {
            m_parent.IsOkVisible = true;
            m_parent.OkText = m_okText;
            // A null or empty cancel text hides Cancel, leaving a dialog with only OK.
            m_parent.IsCancelVisible = !string.IsNullOrEmpty(m_cancelText);
            m_parent.CancelText = m_cancelText;
        }
    }
}
