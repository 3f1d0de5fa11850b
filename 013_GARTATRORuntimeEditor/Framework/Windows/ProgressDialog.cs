using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>A progress bar with a counter message: progress goes from 0 to its maximum.</summary>
    public class ProgressBarManager : MonoBehaviour
    {
        [SerializeField] private Image m_fill = null;
        [SerializeField] private TMP_Text m_message = null;

        public float Max { get; set; } = 1f;
        /// <summary>Factor applied to the values given to SetProgress.</summary>
        public float Scale { get; set; } = 1f;
        public float Progress { get; private set; }
        public string Message { get; private set; }

        public void SetProgress(float p_value)
        {
            Progress = Mathf.Clamp(p_value * Scale, 0f, Max);
            if (m_fill != null)
                m_fill.fillAmount = Max > 0f ? Progress / Max : 0f;
        }

        public void SetMessage(string p_message)
        {
            Message = p_message;
            if (m_message != null)
                m_message.text = p_message;
        }

        public void Reset() => SetProgress(0f);
    }

    /// <summary>
    /// Dialog content showing a long operation: what runs, a text, and a progress bar. It has no
    /// buttons; the operation closes it with CloseDialog.
    /// </summary>
    public class ProgressDialog : DialogContent
    {
        [SerializeField] private TMP_Text m_action = null;
        [SerializeField] private TMP_Text m_text = null;
        [SerializeField] private ProgressBarManager m_progressBar = null;

        public ProgressBarManager ProgressBarManager
        {
            get
            {
                if (m_progressBar == null)
                    m_progressBar = GetComponentInChildren<ProgressBarManager>(true) ?? gameObject.AddComponent<ProgressBarManager>();
                return m_progressBar;
            }
        }

        /// <summary>p_fileCount items are processed; the bar runs from 0 to p_max, values scaled by p_scale.</summary>
        public void Init(string p_action, string p_text, int p_fileCount = 0, float p_max = 1f, float p_scale = 1f)
        {
            if (m_action != null) m_action.text = p_action;
            if (m_text != null) m_text.text = p_text;
            ProgressBarManager.Max = p_max;
            ProgressBarManager.SetMessage(p_fileCount > 0 ? p_fileCount.ToString() : string.Empty);
            ProgressBarManager.Scale = p_scale;
            ProgressBarManager.Reset();
        }

        protected override void InitDialog()
        {
            m_parent.IsOkVisible = false;
            m_parent.IsCancelVisible = false;
        }

        public void CloseDialog() => Close();
    }
}
