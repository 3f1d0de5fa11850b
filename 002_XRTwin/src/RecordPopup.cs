/*
 * Recording popup driven by a SceneRecorder located in the scene. On enable it subscribes to the
 * recorder's record and replay events and chooses which entry of m_recordStates to show. From then
 * on, those events switch panels and freeze or release the menu. Each frame the elapsed-time label
 * is refreshed while recording. Buttons pick the output file through a Windows file dialog, start
 * recording only once a path is set, and stop the current operation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using UnityEngine;
using UnityEngine.UI;
using Studio = RalmeTor.Studio;

using Application = UnityEngine.Application;
using Directory = System.IO.Directory;
using Debug = UnityEngine.Debug;

namespace XRTwin
{
    /// <summary>
    /// Popup for recording a scene
    /// </summary>
    public class RecordPopup : Studio.UI.Popup
    {
        /// <summary>
        /// Looked up in Awake, which runs before OnEnable, so the subscriptions there have a
        /// recorder to attach to.
        /// </summary>
        private Studio.SceneRecorder m_sceneRecorder;

        /// <summary>
        /// Each value is used as an index into m_recordStates: IDLE 0, RECORD 1, UNKNOWN 2.
        /// </summary>
        private enum State
        {
            IDLE,
            RECORD,
            UNKNOWN
        }

        /// <summary>
        /// Panels must follow the order of State. A state whose index is past the end of the list
        /// shows no panel.
        /// </summary>
        [SerializeField] private List<GameObject> m_recordStates;

        [SerializeField] private Text m_warningMessage;
        [SerializeField] private InputField m_recordFileBrowseInput;
        [SerializeField] private Text m_recordTime;

        private void Awake()
        {
            m_sceneRecorder = FindObjectOfType<Studio.SceneRecorder>();
        }

        private void OnEnable()
        {
            m_sceneRecorder.RecordStarted += OperationStarted;
            m_sceneRecorder.RecordEnded += OperationEnded;
            // An ongoing replay puts this popup in UNKNOWN, so ReplayEnded is also routed here to
            // bring it back to idle.
            m_sceneRecorder.ReplayEnded += OperationEnded;

            // State
            if (m_sceneRecorder.IsReplaying)
            {
                SetState(State.UNKNOWN);
            }
            else if (m_sceneRecorder.IsRecording)
            {
                SetState(State.RECORD);
            }
            else
            {
                SetState(State.IDLE);
            }

            RefreshFileName();
        }

        private void OnDisable()
        {
            // Mirrors OnEnable, so a disabled popup receives no events and re-enabling does not
            // add handlers twice.
            m_sceneRecorder.RecordStarted -= OperationStarted;
            m_sceneRecorder.RecordEnded -= OperationEnded;
            m_sceneRecorder.ReplayEnded -= OperationEnded;
        }

        private void Update()
        {
            RefreshRecorder();
        }

        private void SetState(State p_state)
        {
            // Update state active
            for (int l_i = 0; l_i < m_recordStates.Count; ++l_i)
            {
                // Only the panel at the state's index stays active. For example, UNKNOWN (2) with
                // three panels shows only the third.
                m_recordStates[l_i].SetActive(l_i == (int)p_state);
            }
        }

        private void OperationStarted()
        {
            SetState(State.RECORD);
            // The menu stays frozen while recording and is released in OperationEnded.
            FreezeMenu(true);
        }

        private void OperationEnded()
        {
            SetState(State.IDLE);
            FreezeMenu(false);
        }

        private void RefreshRecorder()
        {
            // The label only changes while recording, so after stopping it keeps the last elapsed
            // time.
            if (m_sceneRecorder.IsRecording)
            {
                SetRecordTime(m_sceneRecorder.RecordTime);
            }
        }

        private void RefreshFileName()
        {
            SetFileName(Path.GetFileNameWithoutExtension(m_sceneRecorder.recordPath));
        }

        private void SetFileName(string p_name)
        {
            m_recordFileBrowseInput.text = p_name;
        }

        private void SetRecordTime(float p_t)
        {
            m_recordTime.text = TimeString(p_t);
        }

        private string TimeString(float p_t)
        {
            // Worked example: 125.678 s gives centi 12567 % 100 = 67, sec 5 and min 2, which
            // prints as "2:5:67" with no zero padding.
            int l_centi = ((int)(p_t * 100.0f)) % 100;
            int l_sec = ((int)p_t) % 60;
            int l_min =  ((int)p_t) / 60;

            return $"{l_min}:{l_sec}:{l_centi}";
        }

        private void SetWarningMessage(string p_message)
        {
            m_warningMessage.text = p_message;
            // The message is cleared after two seconds by a coroutine on this popup.
            StartCoroutine(SetWarningMessageInDt(2.0f, ""));
        }

        private IEnumerator SetWarningMessageInDt(float p_dt, string p_message)
        {
            yield return new WaitForSeconds(p_dt);
            m_warningMessage.text = p_message;
        }

        public void OnSaveRecordingFile()
        {
            SaveRecordingFile();
            // Refreshing afterwards shows the chosen file's name, or the unchanged one if the
            // dialog was cancelled.
            RefreshFileName();
        }

        public void OnStartRecording()
        {
            // An empty path only shows a warning, and recording is not started.
            if (m_sceneRecorder.recordPath.Length == 0)
            {
                SetWarningMessage("Please specify a valid record file.");
                return;
            }

            m_sceneRecorder.RecordScene();
        }

        public void OnStopRecording()
        {
            m_sceneRecorder.StopCurrentOperation();
        }

        private void SaveRecordingFile()
        {
            OpenFileDialog l_selectFileWindow = new OpenFileDialog();
            l_selectFileWindow.AutoUpgradeEnabled = false;
            l_selectFileWindow.RestoreDirectory = true;
            // Turning off the existence check lets a new file name be typed for the recording.
            l_selectFileWindow.CheckFileExists = false;
            // The dialog opens in the folder of the current record path, or in
            // Application.dataPath when no path is set.
            l_selectFileWindow.InitialDirectory = m_sceneRecorder.recordPath.Length == 0 ? Application.dataPath : Path.GetDirectoryName(m_sceneRecorder.recordPath);
            l_selectFileWindow.Filter =  "Record files (*.xrreplay)|*.xrreplay";
            
            if (l_selectFileWindow.ShowDialog() == DialogResult.OK)
            {
                // Adding record extension if none is provided
                string l_ext = Path.GetExtension(l_selectFileWindow.FileName).TrimStart('.');
                // Examples: "take1" becomes "take1.xrreplay", "take1.xrf" is kept, and "take1.txt"
                // becomes "take1.txt.xrreplay".
                if (l_ext != "xrreplay" &&
                    l_ext != "xrf")
                {
                    l_selectFileWindow.FileName += ".xrreplay";
                }

                m_sceneRecorder.recordPath = l_selectFileWindow.FileName;
            }
        }
    }
}
