/*
 * Dialog body with an Optimize confirm button, a cancel button and two text fields that callers
 * fill in.
 */
using GARTATRO.RuntimeEditor;
using TMPro;
using UnityEngine;

namespace XRTwin
{
    public class OptimizeDialog : DialogContent
    {
        [SerializeField] private TextMeshProUGUI m_mainText;
        [SerializeField] private TextMeshProUGUI m_description;

        private bool m_isOkDisabled;

        protected override void InitDialog() 
        {
            m_parent.IsOkVisible = !m_isOkDisabled;
            m_parent.OkText = "Optimize";
            m_parent.IsCancelVisible = true;
        }

        /// <summary>
        /// m_isOkDisabled is read only in InitDialog, so this hides OK only when it is called
        /// before InitDialog runs.
        /// </summary>
        public void DisableOkButton()
        {
            m_isOkDisabled = true;
        }

        public void SetMainText(string p_text)
        {
            m_mainText.text = p_text;
        }

        public void SetDescription(string p_description)
        {
            m_description.text = p_description;
        }
    }
}
