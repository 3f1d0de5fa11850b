/*
 * Fills the dialog's version label with the product name and version, and makes its two buttons
 * open the URLs given to Init. Any reference left unset is skipped.
 */
using GARTATRO.RuntimeEditor;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XRTwin
{
    /// <summary>The "about" popup: product and version, with links to the release note and documentation.</summary>
    public class AboutDialog : DialogContent
    {
        [SerializeField] private TextMeshProUGUI m_versionText;
        [SerializeField] private Button m_releaseNoteButton;
        [SerializeField] private Button m_documentationButton;

        public void Init(string p_releaseNoteUrl, string p_documentationUrl)
        {
            if (m_versionText != null)
                m_versionText.text = Application.productName + " " + Application.version;
            // AddListener adds to any listeners already there, so calling Init twice makes each
            // click open its URL twice.
            m_releaseNoteButton?.onClick.AddListener(() => Application.OpenURL(p_releaseNoteUrl));
            m_documentationButton?.onClick.AddListener(() => Application.OpenURL(p_documentationUrl));
        }
    }
}
