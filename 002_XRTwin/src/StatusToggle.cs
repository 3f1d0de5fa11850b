/*
 * Shows a check or uncheck object and a matching label for the public m_isOn flag. Update calls
 * SetUI every frame, so changing the field in code or in the inspector shows up on the next frame
 * without any other call.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace XRTwin
{
    public class StatusToggle : MonoBehaviour
    {
        [Header("UI Elements")]
        [SerializeField] private Text m_label;
        [SerializeField] private GameObject m_check;
        [SerializeField] private GameObject m_uncheck;

        [Header("Parameters")]
        public bool m_isOn;

        /// <summary>
        /// Both labels are assigned only in Start, so SetUI before Start writes an unset label.
        /// </summary>
        private string m_checkLabel;
        private string m_uncheckLabel;

        private void Start()
        {
            m_checkLabel = "rated";
            m_uncheckLabel = "Unrated";
            SetUI();
        }

        private void Update()
        {
            SetUI();
        }

        public void SetUI()
        {
            m_check.SetActive(m_isOn);
            m_uncheck.SetActive(!m_isOn);
            if (m_isOn)
            {
                m_label.text = m_checkLabel;
            }
            else
            {
                m_label.text = m_uncheckLabel;
            }
        }
    }
}
