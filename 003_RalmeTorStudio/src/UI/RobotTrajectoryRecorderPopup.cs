/*
 * Drives a popup that attaches articular trajectory recorders to robots and controls their
 * recording. In preparation mode the recorder comes from the robot that owns the object manager's
 * current target, and the popup offers add and remove plus the recorder's parameters. In other
 * modes it steps through the recorders found in the scene at Awake, using a 1-based index.
 * RefreshPanels sets which panels are visible and copies the recorder's settings into the fields.
 * The On... handlers write field values back to the recorder, or await its async start, stop, save
 * and reset calls before redrawing the record buttons. The TargetChanged subscription lasts only
 * from OnEnable to OnDisable.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;
using RalmeTor.Robots;

namespace RalmeTor.Studio.UI
{
    public class RobotTrajectoryRecorderPopup : Popup
    {
        ObjectManager objectManager;
        RobotManager robotManager;

        [UnityEngine.SerializeField]
        [UnityEngine.HideInInspector]
        int currentIndex = 1;

        XdeRobot robot;
        /// <summary>
        /// Filled once in Awake with the recorders present at that moment. The shown code does not
        /// add recorders created later through OnAddRecorder to this array.
        /// </summary>
        XdeRobotArticularTrajectoryRecorder[] recorders;
        /// <summary>
        /// The recorder every handler acts on. In preparation it is the target robot's own
        /// recorder; otherwise it is recorders[currentIndex - 1] as chosen by SetCurrent.
        /// </summary>
        XdeRobotArticularTrajectoryRecorder recorder;

        int NumRecorders => recorders == null ? 0 : recorders.Length;

        Text recorderName;

        GameObject targetPreparationPanel;
        GameObject targetSimulationPanel;
        GameObject nonePanel;
        GameObject validPanel;

        GameObject trajPanel;
        GameObject trajCreatePanel;
        GameObject trajRecordPanel;
        GameObject buttonPanel;

        Text targetName;
        Text robotName;
        Text targetInfo;

        /// <summary>
        /// The invariant culture gives the period text a dot decimal separator whatever the system
        /// locale, for both display and parsing.
        /// </summary>
        CultureInfo cultureInfo = CultureInfo.InvariantCulture;

        GameObject exportButton;

        GameObject startTrajRecordButton;
        GameObject pauseTrajRecordButton;
        GameObject resumeTrajRecordButton;
        GameObject stopTrajRecordButton;
        InputField periodValue;
        Toggle recordAtStartToggle;
        Toggle saveAtStopToggle;
        InputField exportFile;

        Text warningMessage;

        #region Unity Callback

        void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();
            robotManager = FindObjectOfType<RobotManager>();

            targetPreparationPanel = transform.Find("TargetPreparation").gameObject;
            nonePanel = transform.Find("None").gameObject;
            validPanel = transform.Find("Valid").gameObject;

            targetSimulationPanel = transform.Find("TargetSimulation").gameObject;
            recorderName = targetSimulationPanel.transform.Find("RecorderName").GetComponent<Text>();

            targetName = targetPreparationPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
            targetInfo = targetPreparationPanel.transform.Find("TargetInfo").gameObject.GetComponentInChildren<Text>();
            robotName = targetPreparationPanel.transform.Find("RobotName").gameObject.GetComponentInChildren<Text>();

            trajCreatePanel = validPanel.transform.Find("Create").gameObject;
            buttonPanel = validPanel.transform.Find("Buttons").gameObject;
            var paramPanel = validPanel.transform.Find("Params").gameObject;
            trajRecordPanel = buttonPanel.transform.Find("Record").gameObject;

            periodValue = paramPanel.transform.Find("Period").GetComponentInChildren<InputField>();
            recordAtStartToggle = paramPanel.transform.Find("RecordAtStartToggle").GetComponent<Toggle>();
            saveAtStopToggle = paramPanel.transform.Find("SaveAtStopToggle").GetComponent<Toggle>();
            exportFile = paramPanel.transform.Find("FileName").GetComponent<InputField>();

            startTrajRecordButton = trajRecordPanel.transform.Find("StartRecordButton").gameObject;
            pauseTrajRecordButton = trajRecordPanel.transform.Find("PauseRecordButton").gameObject;
            resumeTrajRecordButton = trajRecordPanel.transform.Find("ResumeRecordButton").gameObject;
            stopTrajRecordButton = trajRecordPanel.transform.Find("StopRecordButton").gameObject;

            exportButton = buttonPanel.transform.Find("ExportButton").gameObject;

            warningMessage = validPanel.transform.Find("WarningMessage").GetComponent<Text>();
            recorders = FindObjectsOfType<XdeRobotArticularTrajectoryRecorder>();
        }

        void OnEnable()
        {
            objectManager.TargetChanged += RefreshPanels;

            // Each opening starts again at the first recorder. With no recorders, SetCurrent
            // leaves recorder unchanged.
            SetCurrent(1);
            RefreshPanels();
        }

        void OnDisable()
        {
            objectManager.TargetChanged -= RefreshPanels;
        }

        #endregion

        #region UI

        void RefreshPanels()
        {
            var prepa = ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION;
            targetPreparationPanel.SetActive(prepa);
            targetSimulationPanel.SetActive(!prepa);
            buttonPanel.SetActive(!prepa);

            var target = objectManager.CurrentTarget;
            if (prepa)
            {
                // Searching parents means that selecting any child part of a robot finds that
                // robot. With no target, both robot and recorder become null.
                robot = target?.GetComponentInParent<XdeRobot>();

                var validRobot = robot != null;
                recorder = robot?.GetComponent<XdeRobotArticularTrajectoryRecorder>();
                var validRecorder = recorder != null;

                // A robot without a recorder shows the None panel, and a robot with one shows the
                // Valid panel. With no robot both are hidden and targetPreparationPanel is
                // switched off again, overriding the SetActive above.
                nonePanel.SetActive(validRobot && !validRecorder);
                validPanel.SetActive(validRobot && validRecorder);
                targetPreparationPanel.SetActive(validRobot);

                targetName.text = target == null ? "" : target.name;
                robotName.text = validRobot ? robot.name : "";
                targetInfo.text = !validRobot ? "Target must be part of a robot to add a robot recorder" : "";
            }
            else
            {
                nonePanel.SetActive(false);
                validPanel.SetActive(NumRecorders > 0);

                if (NumRecorders == 0)
                {
                    recorderName.text = "No recorder";
                }
                else
                {
                    // For example, the second of three recorders reads "Recorder n°2 / 3 :"
                    // followed by its name on the next line.
                    recorderName.text = "Recorder n°" + currentIndex + " / " + NumRecorders + " :\n"
                        + (recorder != null ? recorder.name : "");
                }

                targetName.text = recorder == null ? "" : recorder.name;
            }

            trajCreatePanel.SetActive(prepa);
            trajRecordPanel.SetActive(!prepa);

            if (recorder != null)
            {
                // Converting to decimal prints the value in plain notation; a double such as
                // 0.00001 would print as 1E-05.
                periodValue.text = ((decimal)recorder.period).ToString(cultureInfo.NumberFormat);
                recordAtStartToggle.isOn = recorder.recordAtStart;
                saveAtStopToggle.isOn = recorder.saveAtStop;
                // Only the file name is shown. The full path stays on the recorder and sets the
                // browse dialog's starting folder.
                exportFile.text = Path.GetFileName(recorder.filename);
            }

            // Period and record-at-start are editable only in preparation. Save-at-stop and the
            // file name field are not changed here.
            periodValue.interactable = prepa;
            recordAtStartToggle.interactable = prepa;
            RefreshRecordButtons();
        }

        void RefreshRecordButtons()
        {
            var isRecording = recorder != null && recorder.state == RecordState.RECORDING;
            // isPause is fixed at false, so resume is never shown and pause appears whenever the
            // recorder is recording. Start shows when a recorder exists and is not recording; stop
            // shows only while it records.
            var isPause = false;

            startTrajRecordButton.SetActive(recorder != null && !isRecording);
            pauseTrajRecordButton.SetActive(recorder != null && isRecording && !isPause);
            resumeTrajRecordButton.SetActive(recorder != null && isRecording && isPause);
            stopTrajRecordButton.SetActive(recorder != null && isRecording);

            // Export is offered only in simulation mode, and only while no recording is in
            // progress.
            exportButton.SetActive(
                ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION
                && recorder != null
                && recorder.state != RecordState.RECORDING);
        }

        private void SetWarningMessage(string message)
        {
            warningMessage.text = message;
            // Each call starts its own two-second timer that blanks the text. Timers are not
            // cancelled, so an older one can blank a newer message early.
            StartCoroutine(SetWarningMessageInDt(2.0f, ""));
        }

        private IEnumerator SetWarningMessageInDt(float dt, string message)
        {
            yield return new WaitForSeconds(dt);
            warningMessage.text = message;
        }

        #endregion

        #region Event

        public void OnScrollDownTraj()
        {
            // Stops at the first recorder, index 1.
            if (currentIndex <= 1)
                return;
            SetCurrent(currentIndex - 1);
            RefreshPanels();
        }

        public void OnScrollUpTraj()
        {
            // Stops at the last recorder. With none, NumRecorders is 0, so nothing happens.
            if (currentIndex >= NumRecorders)
                return;
            SetCurrent(currentIndex + 1);
            RefreshPanels();
        }

        protected bool SetCurrent(int index)
        {
            // currentIndex is assigned whether or not the index is accepted, but recorder changes
            // only for an index in 1..NumRecorders. For example, with 3 recorders index 3 selects
            // recorders[2], while index 4 keeps the previous recorder.
            bool rt = SetCurrentInternal(index);
            currentIndex = index;
            return rt;
        }

        bool SetCurrentInternal(int index)
        {
            bool rt = index > 0 && index <= NumRecorders;
            if (rt)
            {
                recorder = recorders[index - 1];
            }
            return rt;
        }

        public void OnAddRecorder()
        {
            if (robot != null)
            {
                robotManager.AddArticularTrajectoryRecorderToTarget(robot.transform);
                // Re-reads the robot's recorder so the None and Valid panels match the change.
                RefreshPanels();
            }
        }

        public void OnRemoveRecorder()
        {
            if (robot != null)
            {
                robotManager.RemoveArticularTrajectoryRecorderToTarget(robot.transform);
                RefreshPanels();
            }
        }

        public void OnSetPeriod()
        {
            if (recorder != null)
            {
                double p;
                // A failed parse leaves p at 0, and the clamp raises anything at or below 0.001 to
                // 0.001. So "abc" and "-5" both give 0.001, while "0.02" gives 0.02.
                double.TryParse(periodValue.text, NumberStyles.Number,
                    cultureInfo, out p);
                recorder.period = p > 0.001 ? p : 0.001;
            }
        }

        public void OnSetTrajRecordAtStart()
        {
            if (recorder != null)
            {
                recorder.recordAtStart = recordAtStartToggle.isOn;
            }
        }

        public void OnSetTrajSaveAtStop()
        {
            if (recorder != null)
            {
                // The call is not awaited, so the handler returns before the recorder has applied
                // the setting.
                recorder.EnableSaveAtStopAsync(saveAtStopToggle.isOn);
            }
        }

        public async void OnStartRecording()
        {
            if (recorder == null)
                return;

            await recorder.StartRecordingAsync();
            // Buttons are redrawn only after the recorder has finished starting, so they show its
            // new state.
            RefreshRecordButtons();
        }

        public async void OnPauseRecording()
        {
            if (recorder == null)
                return;

            // Pause calls the same StopRecordingAsync as OnStopRecording. Resume restarts by
            // passing true to StartRecordingAsync.
            await recorder.StopRecordingAsync();
            RefreshRecordButtons();
        }

        public async void OnResumeRecording()
        {
            if (recorder == null)
                return;

            await recorder.StartRecordingAsync(true);
            RefreshRecordButtons();
        }

        public async void OnStopRecording()
        {
            if (recorder == null)
                return;

            await recorder.StopRecordingAsync();
            RefreshRecordButtons();
        }

        public async void OnClearRecording()
        {
            // Unlike the other recording handlers, this one does not redraw the record buttons
            // afterwards.
            await recorder?.ResetRecordingAsync();
        }

        public async void OnBrowseExportFile()
        {
            if (recorder == null)
                return;

            // Passing false for checkFile lets the user name a file that does not exist yet. A
            // cancelled dialog returns null and leaves the filename unchanged.
            string newFile = BrowseExportFile(recorder.filename, false);
            if (!string.IsNullOrEmpty(newFile))
            {
                await recorder.SetFilenameAsync(newFile);
                exportFile.text = Path.GetFileName(newFile);
            }
        }

        public async void OnExportTrajectory()
        {
            if (recorder == null)
                return;

            if (string.IsNullOrEmpty(recorder.filename))
            {
                SetWarningMessage("Please specify a valid export file.");
                return;
            }

            try
            {
                // The button is disabled while saving and enabled again after the try, whether the
                // save succeeded or threw. A failure shows the full exception text for two
                // seconds.
                exportButton.GetComponent<Button>().interactable = false;
                await recorder.SaveRecordingAsync();
            }
            catch (System.Exception e)
            {
                SetWarningMessage(e.ToString());
            }

            exportButton.GetComponent<Button>().interactable = true;
        }

        private string BrowseExportFile(string exportFile, bool checkFile)
        {
            System.Windows.Forms.OpenFileDialog fd = new System.Windows.Forms.OpenFileDialog();
            fd.AutoUpgradeEnabled = false;
            fd.RestoreDirectory = true;
            fd.CheckFileExists = checkFile;
            // An empty path opens the dialog in Application.dataPath; otherwise it opens in the
            // folder of the current file.
            if (exportFile.Length == 0)
                fd.InitialDirectory = Application.dataPath;
            else
                fd.InitialDirectory = Path.GetDirectoryName(exportFile);
            fd.Filter = "Csv files (*.csv) | *.csv";
            if (fd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                return fd.FileName;
            }
            return null;
        }

        #endregion
    }
}
