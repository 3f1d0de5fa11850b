/*
 * Drives the scene-recording popup: it finds the scene's SceneRecorder, shows either an idle or a
 * recording child panel, displays the record file's name and the elapsed time, and passes button
 * presses on to the recorder. OnEnable subscribes to the recorder's start and end events and picks
 * the first panel from the recorder's current flags. OnDisable removes the same handlers. While a
 * recording runs, Update writes the elapsed time every frame. The static BrowseRecordingFile
 * dialog is shared with the replay popup.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Application = UnityEngine.Application;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
    public class RecordPopup : Popup
    {
        private SceneRecorder sceneRecorder;
        private Text warningMessage;
        private InputField recordFileBrowseInput;
        private Text recordTime;

        /// <summary>
        /// Panels indexed by State: Awake adds the idle panel first and the recording panel second,
        /// so the enum values IDLE and RECORD line up with the list positions.
        /// </summary>
        private List<GameObject> recordStates = new List<GameObject>();

        /// <summary>
        /// UNKNOWN has value 2, one past the last panel, so selecting it hides every panel;
        /// OnEnable uses it while a replay is running.
        /// </summary>
        enum State
        {
            IDLE,
            RECORD,
            UNKNOWN
        }

        private void Awake()
        {
            sceneRecorder = FindObjectOfType<SceneRecorder>();

            recordStates.Add(transform.Find("RecorderIdle").gameObject);
            recordStates.Add(transform.Find("RecorderRecord").gameObject);
            warningMessage = transform.Find("WarningMessage").GetComponent<Text>();
            recordFileBrowseInput = transform.Find("RecordBrowseInput").GetComponent<InputField>();
            recordTime = transform.Find("RecordTime").GetComponent<Text>();
        }
        
        private void OnEnable()
        {
            // ReplayEnded is also routed to OperationEnded, so the popup goes back to idle when a
            // replay finishes as well as when a recording does.
            sceneRecorder.RecordStarted += OperationStarted;
            sceneRecorder.RecordEnded += OperationEnded;
            sceneRecorder.ReplayEnded += OperationEnded;

            if (sceneRecorder.IsReplaying)
                SetState(State.UNKNOWN);
            else if (sceneRecorder.IsRecording)
                SetState(State.RECORD);
            else
                SetState(State.IDLE);

            RefreshFileName();
        }

        private void OnDisable()
        {
            // Removes exactly the handlers added in OnEnable, so enabling the popup again does not
            // attach them twice.
            sceneRecorder.RecordStarted -= OperationStarted;
            sceneRecorder.RecordEnded -= OperationEnded;
            sceneRecorder.ReplayEnded -= OperationEnded;
        }
        
        private void Update()
        {
            RefreshRecorder();
        }

        /// <summary>
        /// Activates only the panel whose list index equals the enum value and deactivates all the
        /// others.
        /// </summary>
        private void SetState(State state)
        {
            for (int i = 0; i < recordStates.Count; i++)
            {
                if (i == (int)state)
                    recordStates[i].SetActive(true);
                else
                    recordStates[i].SetActive(false);
            }
        }

        private void OperationStarted()
        {
            SetState(State.RECORD);
            FreezeMenu(true);
        }
        
        private void OperationEnded()
        {
            SetState(State.IDLE);
            FreezeMenu(false);
        }

        /// <summary>
        /// Updates only while recording, so after a stop the last elapsed time stays on screen.
        /// </summary>
        private void RefreshRecorder()
        {
            if (sceneRecorder.IsRecording)
                SetRecordTime(sceneRecorder.RecordTime);
        }

        private void RefreshFileName()
        {
            SetFileName(Path.GetFileNameWithoutExtension(sceneRecorder.recordPath));
        }
        private void SetFileName(string name)
        {
            recordFileBrowseInput.text = name;
        }

        private void SetRecordTime(float t)
        {
            recordTime.text = TimeString(t);
        }

        /// <summary>
        /// Formats the time as minutes:seconds:hundredths with no zero padding; for example 61.5
        /// gives ms = 6150 % 100 = 50, s = 1, m = 1, shown as "1:1:50".
        /// </summary>
        private string TimeString(float t)
        {
            int ms = ((int)(t * 100))%100;
            int s = ((int)(t)) % 60;
            int m = ((int)(t)) / 60;

            return (m.ToString() + ":" + s.ToString() + ":" + ms.ToString());
        }

        IEnumerator SetWarningMessageInDt(float dt, string message)
        {
            yield return new WaitForSeconds(dt);
            warningMessage.text = message;
        }
        /// <summary>
        /// Shows the message at once, then starts a coroutine that blanks it two seconds later.
        /// </summary>
        private void SetWarningMessage(string message)
        {
            warningMessage.text = message;
            StartCoroutine(SetWarningMessageInDt(2, ""));
        }

        public void OnRecordFileBrowse()
        {
            // The return value is not used; RefreshFileName runs either way, and on cancel the
            // path is unchanged, so the same name is shown again.
            BrowseRecordingFile(false, sceneRecorder);

            RefreshFileName();
        }

        /// <summary>
        /// Opens a Windows Forms file dialog filtered to .xrf and .xrreplay files. It starts in the
        /// folder of the current record path with backslashes turned into forward slashes, or in
        /// Application.dataPath when the path is empty. On OK it stores the chosen path on the
        /// recorder and, when checkFileExists is true, also calls LoadReplayScene; it returns true
        /// only on OK.
        /// </summary>
        public static bool BrowseRecordingFile(bool checkFileExists, SceneRecorder sceneRecorder)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.AutoUpgradeEnabled = false;
            fileDialog.RestoreDirectory = true;
            fileDialog.CheckFileExists = checkFileExists;
            if (sceneRecorder.recordPath.Length == 0)
                fileDialog.InitialDirectory = Application.dataPath;
            else
                fileDialog.InitialDirectory = Path.GetDirectoryName(sceneRecorder.recordPath).Replace('\\', '/');
            fileDialog.Filter = "Record files (*.xrf)|*.xrf|XR files (*.xrreplay)|*.xrreplay";
            if (fileDialog.ShowDialog() == DialogResult.OK)
            {
                sceneRecorder.recordPath = fileDialog.FileName;

                if(checkFileExists)
                    sceneRecorder.LoadReplayScene();

                return true;
            }

            return false;
        }

        public void OnStartRecording()
        {
            // An empty record path blocks recording and shows a two-second warning instead.
            if (sceneRecorder.recordPath.Length == 0)
            {
                SetWarningMessage("Please specify a valid record file.");
                return;
            }

            sceneRecorder.RecordScene();
        }
        
        public void OnStopRecording()
        {
            sceneRecorder.StopCurrentOperation();
        }
    }
}
