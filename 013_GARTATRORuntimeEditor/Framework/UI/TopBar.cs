/*
 * Connects the top bar's controls to the rest of the editor. In Start, TopBar turns button clicks
 * and play-toggle changes into its own events, and in OnDestroy it removes the button listeners.
 * The project name and the saved flag both feed one title label through RefreshTitle. Callers push
 * state back into the bar with SetPlayButton, PlayText and the RecordButton's Label and IsOn.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>The record toggle of the top bar; its label shows "Record" or the recorded time.</summary>
    public class RecordButton : Toggle
    {
        [SerializeField] private TMP_Text m_label = null;

        /// <summary>
        /// Returns null when no label is assigned; setting it then does nothing.
        /// </summary>
        public string Label
        {
            get => m_label != null ? m_label.text : null;
            set { if (m_label != null) m_label.text = value; }
        }

        /// <summary>
        /// Goes through Toggle.isOn, so setting it raises the toggle's onValueChanged just as a
        /// user click does.
        /// </summary>
        public bool IsOn
        {
            get => isOn;
            set => isOn = value;
        }
    }

    /// <summary>
    /// The application's top bar: project name (with a mark while unsaved), home, save, play,
    /// screenshot and record buttons. Its buttons raise SaveRequested, ApplicationModeChanged
    /// (play on/off) and ApplicationModeChangedToLauncher (home).
    /// </summary>
    public class TopBar : MonoBehaviour
    {
        [SerializeField] private Button m_saveButton = null;
        [SerializeField] private Toggle m_playButton = null;
        [SerializeField] private Button m_homeButton = null;
        [SerializeField] private Button m_screenshotButton = null;
        [SerializeField] private RecordButton m_recordButton = null;
        [SerializeField] private TMP_Text m_projectName = null;
        [SerializeField] private TMP_Text m_playText = null;

        private string m_project;
        private bool m_isProjectSaved = true;

        public event Action SaveRequested;
        public event Action<bool> ApplicationModeChanged;
        public event Action ApplicationModeChangedToLauncher;

        public Button SaveButton => m_saveButton;
        public Toggle PlayButton => m_playButton;
        public Button HomeButton => m_homeButton;
        public Button ScreenshotButton => m_screenshotButton;
        public RecordButton RecordButton => m_recordButton;

        public string PlayText
        {
            get => m_playText != null ? m_playText.text : null;
            set { if (m_playText != null) m_playText.text = value; }
        }

        /// <summary>
        /// Setting either this or IsProjectSaved rebuilds the title, so the two may be set in any
        /// order.
        /// </summary>
        public string ProjectName
        {
            get => m_project;
            set
            {
                m_project = value;
                RefreshTitle();
            }
        }

        /// <summary>False while the project has unsaved changes: the name then ends with '*'.</summary>
        public bool IsProjectSaved
        {
            get => m_isProjectSaved;
            set
            {
                m_isProjectSaved = value;
                RefreshTitle();
            }
        }

        protected virtual void Start()
        {
            // Each lambda reads the event when the click happens, so handlers subscribed after
            // Start still run.
            if (m_saveButton != null) m_saveButton.onClick.AddListener(() => SaveRequested?.Invoke());
            if (m_homeButton != null) m_homeButton.onClick.AddListener(OnApplicationModeChangedToLauncher);
            if (m_playButton != null) m_playButton.onValueChanged.AddListener(p_value => ApplicationModeChanged?.Invoke(p_value));
        }

        protected virtual void OnDestroy()
        {
            // RemoveAllListeners also drops listeners that other code added through the public
            // button properties.
            if (m_saveButton != null) m_saveButton.onClick.RemoveAllListeners();
            if (m_homeButton != null) m_homeButton.onClick.RemoveAllListeners();
            if (m_playButton != null) m_playButton.onValueChanged.RemoveAllListeners();
        }

        /// <summary>Shows the play toggle on or off without raising ApplicationModeChanged.</summary>
        public void SetPlayButton(bool p_isOn)
        {
            // SetIsOnWithoutNotify keeps this from raising ApplicationModeChanged, so code that
            // reflects a mode change back onto the bar does not start another change.
            if (m_playButton != null)
                m_playButton.SetIsOnWithoutNotify(p_isOn);
        }

        protected void OnApplicationModeChangedToLauncher() => ApplicationModeChangedToLauncher?.Invoke();

        private void RefreshTitle()
        {
            // With m_project null and the project unsaved, the title is just "*", because
            // concatenating null yields the empty string.
            if (m_projectName != null)
                m_projectName.text = m_isProjectSaved ? m_project : m_project + "*";
        }
    }
}
