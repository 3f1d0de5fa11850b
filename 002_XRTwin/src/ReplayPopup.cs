/*
 * Replay popup driven by a SceneRecorder located in the scene. On enable it subscribes to the
 * replay, record-end, load and web-fetch events and chooses a panel from m_replayStates by
 * priority. From then on, those events switch panels and freeze the menu during replay and web
 * fetching. Each frame the time label and slider are refreshed from the recorder. Buttons load a
 * file through a Windows dialog, start, stop, pause and resume the replay, and seek to the
 * slider's frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using UnityEngine;
using UnityEngine.UI;
using Application = UnityEngine.Application;
using Studio = RalmeTor.Studio;

namespace XRTwin
{
    /// <summary>
    /// Popup for replaying a recorded scene
    /// </summary>
    public class ReplayPopup : Studio.UI.Popup
    {
        private Studio.SceneRecorder m_sceneRecorder;

        /// <summary>
        /// Each value is used as an index into m_replayStates: IDLE 0, REPLAY 1, PAUSE 2,
        /// WEB_FETCHING 3, UNKNOWN 4.
        /// </summary>
        private enum State
        {
            IDLE,
            REPLAY,
            PAUSE,
            WEB_FETCHING,
            UNKNOWN
        }

        /// <summary>
        /// Entries follow the order of State and may be null. SetState skips null entries.
        /// </summary>
        [SerializeField] private List<GameObject> m_replayStates;

        [SerializeField] private Text m_warningMessage;
        [SerializeField] private InputField m_replayFileBrowseInput;
        [SerializeField] private Text m_replayTime;
        [SerializeField] private Text m_replayMaxTime;
        [SerializeField] private Slider m_replaySlider;

        [SerializeField] private Text m_replayWebFetchingMessage;

        private void Awake()
        {
            m_sceneRecorder = FindObjectOfType<Studio.SceneRecorder>();
            // The list needs at least four entries, or this indexing throws. A null web-fetching
            // entry only logs a warning.
            if (m_replayStates[(int)State.WEB_FETCHING] == null)
            {
                Debug.LogWarning("Scene Recorder Replay Popup: missing web fetching files panel.");
            }
        }

        private void OnEnable()
        {
            // Events
            m_sceneRecorder.ReplayStarted += ReplayStarted;
            m_sceneRecorder.ReplayPaused += ReplayPaused;
            m_sceneRecorder.ReplayResumed += ReplayResumed;
            m_sceneRecorder.ReplayEnded += OperationEnded;
            m_sceneRecorder.RecordEnded += OperationEnded;
            // A finished load reinitialises the file name, the slider range and both time labels.
            m_sceneRecorder.ReplayLoaded += InitRecorder; // Load + Init
            m_sceneRecorder.FetchingWebFilesStarted += FetchingWebFilesStarted;
            m_sceneRecorder.FetchingWebFilesEnded += FetchingWebFilesEnded;

            // State
            if (m_sceneRecorder.IsRecording)
            {
                SetState(State.UNKNOWN);
            }
            else if (m_sceneRecorder.IsFetchingFilesFromWeb)
            {
                SetState(State.WEB_FETCHING);
            }
            else if (!m_sceneRecorder.IsReplaying)
            {
                SetState(State.IDLE);
            }
            else if (m_sceneRecorder.IsPaused)
            {
                SetState(State.PAUSE);
            }
            else
            {
                SetState(State.REPLAY);
            }

            // Runs even when nothing is loaded, so the labels and slider match the recorder's
            // current path and frame count.
            InitRecorder();
        }

        private void OnDisable()
        {
            // Mirrors OnEnable, so re-enabling does not add handlers twice.
            m_sceneRecorder.ReplayStarted -= ReplayStarted;
            m_sceneRecorder.ReplayPaused -= ReplayPaused;
            m_sceneRecorder.ReplayResumed -= ReplayResumed;
            m_sceneRecorder.ReplayEnded -= OperationEnded;
            m_sceneRecorder.RecordEnded -= OperationEnded;
            m_sceneRecorder.ReplayLoaded -= InitRecorder;
            m_sceneRecorder.FetchingWebFilesStarted -= FetchingWebFilesStarted;
            m_sceneRecorder.FetchingWebFilesEnded -= FetchingWebFilesEnded;
        }

        private void Update()
        {
            RefreshRecorder();
        }

        private void SetState(State p_state)
        {
            // Update state active
            for (int l_i = 0; l_i < m_replayStates.Count; ++l_i)
            {
                if (m_replayStates[l_i] == null)
                {
                    continue; // There's no panel for Web Fetching panel. 
                }
                m_replayStates[l_i].SetActive(l_i == (int)p_state);
            }
        }

        private void ReplayStarted()
        {
            // A replay can start already paused, so the PAUSE or REPLAY panel is chosen from the
            // recorder's flag.
            SetState(m_sceneRecorder.IsPaused ? State.PAUSE : State.REPLAY);
            FreezeMenu(true);
        }

        private void ReplayPaused()
        {
            SetState(State.PAUSE);
        }

        private void ReplayResumed()
        {
            SetState(State.REPLAY);
        }

        /// <summary>
        /// Shared by ReplayEnded and RecordEnded, so a recording that ends also brings this popup
        /// back from UNKNOWN to IDLE.
        /// </summary>
        private void OperationEnded()
        {
            SetState(State.IDLE);
            FreezeMenu(false);
            RefreshTime();
        }

        private void FetchingWebFilesStarted()
        {
            SetState(State.WEB_FETCHING);
            RefreshFileName();
            FreezeMenu(true);
        }
        
        private void FetchingWebFilesEnded(bool p_success)
        {
            // Success and failure both return to IDLE and release the menu. Only failure adds a
            // warning, which clears after two seconds.
            SetState(State.IDLE);
            FreezeMenu(false);
            if (!p_success)
            {
                SetWarningMessage("Fetching from Web failed.");
            }
        }
        
        private void RefreshRecorder()
        {
            // Runs every frame in every state, so the time label and slider follow the recorder
            // even while idle or paused.
            RefreshTime();
            RefreshSlider();
        }

        private void RefreshFileName()
        {
            m_replayFileBrowseInput.text = Path.GetFileNameWithoutExtension(m_sceneRecorder.recordPath);
            if (m_replayWebFetchingMessage != null)
            {
                // This message shows the file name with its extension, while the input field shows
                // it without.
                m_replayWebFetchingMessage.text = "Fetching file from Web . . . Please wait . . .\n"
                                                  + Path.GetFileName(m_sceneRecorder.recordPath);
            }
        }

        private void RefreshTime()
        {
            m_replayTime.text = TimeString(m_sceneRecorder.ReplayTime);
        }

        private void InitRecorder()
        {
            // File name
            RefreshFileName();

            // Slider
            InitSlider();
            RefreshTime();
        }

        private void InitSlider()
        {
            if (m_replaySlider != null)
            {
                m_replaySlider.minValue = 0;
                // For example, 250 frames give a range of 0..249, so each slider value is a frame
                // index. No frames gives a maximum of -1.
                m_replaySlider.maxValue = m_sceneRecorder.FrameCount - 1;
            }

            if (m_replayMaxTime != null)
            {
                m_replayMaxTime.text = TimeString(m_sceneRecorder.LastFrameTime);
            }
        }

        private void RefreshSlider()
        {
            if (m_replaySlider != null)
            {
                m_replaySlider.value = m_sceneRecorder.CurrentFrame;
            }
        }

        private string TimeString(float p_t)
        {
            // Worked example: 125.7 s gives "02:05". Minutes are not capped, so 3725 s gives
            // "62:05".
            int l_sec = ((int)p_t) % 60;
            int l_min = ((int)p_t) / 60;

            return $"{l_min:00}:{l_sec:00}";
        }

        private void SetWarningMessage(string p_message)
        {
            m_warningMessage.text = p_message;
            StartCoroutine(SetWarningMessageInDt(2.0f, ""));
        }

        private IEnumerator SetWarningMessageInDt(float p_dt, string p_message)
        {
            yield return new WaitForSeconds(p_dt);
            m_warningMessage.text = p_message;
        }

        public void OnLoadReplayFile()
        {
            LoadRecordingFile();
            InitRecorder();
        }

        public async void OnStartReplay()
        {
            // Awaits the recorder's asynchronous replay start with false as its argument. A false
            // result shows a warning, and that warning is the only outcome of a failed start here.
            if (!await m_sceneRecorder.ReplaySceneAsync(false))
            {
                SetWarningMessage("Please specify a valid replay file.");
            }
        }

        public void OnStopReplay()
        {
            m_sceneRecorder.StopCurrentOperation();
        }

        public void OnPauseReplay()
        {
            m_sceneRecorder.PauseCurrentOperation();
        }

        public void OnResumeReplay()
        {
            m_sceneRecorder.ResumeCurrentOperation();
        }

        public void OnGoToFrame()
        {
            if (m_replaySlider == null)
            {
                return;
            }

            // The slider value is truncated to a whole frame index.
            int l_f = (int)m_replaySlider.value;
            // A value equal to the current frame triggers no seek, so setting the slider from
            // RefreshSlider does not cause a jump.
            if (l_f != m_sceneRecorder.CurrentFrame)
            {
                m_sceneRecorder.GoToFrame(l_f);
            }
        }

        private void LoadRecordingFile()
        {
            OpenFileDialog l_selectFileWindow = new OpenFileDialog();
            l_selectFileWindow.AutoUpgradeEnabled = false;
            l_selectFileWindow.RestoreDirectory = true;
            // The dialog opens in the folder of the current record path, or in
            // Application.dataPath when no path is set.
            l_selectFileWindow.InitialDirectory = m_sceneRecorder.recordPath.Length == 0 ? Application.dataPath : Path.GetDirectoryName(m_sceneRecorder.recordPath);
            //Filter record
            l_selectFileWindow.Filter = "Record files (*.xrreplay)|*.xrreplay";
            // CheckFileExists is left at OpenFileDialog's default, which requires an existing
            // file, and no extension is added here.
            if (l_selectFileWindow.ShowDialog() == DialogResult.OK)
            {
                // The path is set before LoadReplayScene so the load reads the chosen file.
                // Cancelling leaves both the path and the loaded replay unchanged.
                m_sceneRecorder.recordPath = l_selectFileWindow.FileName;
                m_sceneRecorder.LoadReplayScene();
            }
        }
    }
}
