/*
 * Shows and edits trajectory recorders and their displayers, and changes behaviour with the
 * application mode. In preparation mode the selected recorder and displayer follow the object
 * manager's current target, and the user can add or remove a recorder on that target. In
 * simulation mode the user steps through every recorder found in the scene by a 1-based index kept
 * in the title label. UI handlers read the fields, forward the values to the trajectory manager,
 * and then refresh the panels or only the record buttons. Awake must cache the child references
 * before OnEnable subscribes to target changes and picks the first recorder.
 */
using System.Collections;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using RalmeTor.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zenject;

namespace RalmeTor.Studio.UI
{
	public class TrajectoryPopup : Popup
	{
		private ObjectManager objectManager;
		private TrajectoryManager trajManager;
		/// <summary>
		/// Snapshot from FindObjectsOfType, addressed by the 1-based index shown in currentValue,
		/// so index 1 maps to trajs[0].
		/// </summary>
		private TrajectoryRecorder[] trajs;
		/// <summary>
		/// Shared selection that every handler reads and null-checks. RefreshPanels sets it from
		/// the target in preparation mode, and SetCurrentInternal sets it from the index otherwise.
		/// </summary>
		private TrajectoryRecorder currentTraj;
		private TrajectoryDisplayer currentDisplayer;

		/// <summary>
		/// The label's text is the only record of the selected index, and the scroll handlers parse
		/// it back.
		/// </summary>
		private Text currentValue;
		private Text countValue;

		private GameObject targetPanel;
		private GameObject titlePanel;
		private GameObject nonePanel;
		private GameObject validPanel;
		private GameObject trajPanel;
		private GameObject trajCreatePanel;
		private GameObject trajRecordPanel;

		private Text targetName;
		private Text targetInfo;

		private InputField trajWidth;
		private InputField trajColorR;
		private InputField trajColorG;
		private InputField trajColorB;
		private InputField trajColorA;

		private Toggle showTraj;
		private Toggle showTrajFrames;
		private Toggle showTrajVel;

		private GameObject startTrajRecordButton;
		private GameObject pauseTrajRecordButton;
		private GameObject resumeTrajRecordButton;
		private GameObject stopTrajRecordButton;

		private Toggle recordAtStartToggle;
		private InputField exportFile;

		private Text warningMessage;

		/// <summary>
		/// Invariant culture makes '.' the decimal separator on every system locale, so "0.5"
		/// parses the same everywhere.
		/// </summary>
		private NumberStyles numberStyle = NumberStyles.Number;
		private CultureInfo cultureInfo = CultureInfo.InvariantCulture;

		private void Awake()
		{
			objectManager = FindObjectOfType<ObjectManager>();
			trajManager = FindObjectOfType<TrajectoryManager>();

			// Children are found by name, so renaming one makes Find return null and the
			// .gameObject access throws here.
			targetPanel = transform.Find("Target").gameObject;
			nonePanel = transform.Find("None").gameObject;
			validPanel = transform.Find("Valid").gameObject;
			titlePanel = transform.Find("TitlePanel").gameObject;

			currentValue = titlePanel.transform.Find("TrajId").GetComponent<Text>();
			countValue = titlePanel.transform.Find("TrajCount").GetComponent<Text>();

			targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
			targetInfo = targetPanel.transform.Find("TargetInfo").gameObject.GetComponentInChildren<Text>();

			trajPanel = validPanel.transform.Find("Trajectory").gameObject;
			trajRecordPanel = trajPanel.transform.Find("Record").gameObject;
			trajCreatePanel = validPanel.transform.Find("Create").gameObject;

			trajWidth = trajPanel.transform.Find("Width").GetComponentInChildren<InputField>();

			trajColorR = trajPanel.transform.Find("ColorR").GetComponentInChildren<InputField>();
			trajColorG = trajPanel.transform.Find("ColorG").GetComponentInChildren<InputField>();
			trajColorB = trajPanel.transform.Find("ColorB").GetComponentInChildren<InputField>();
			trajColorA = trajPanel.transform.Find("ColorA").GetComponentInChildren<InputField>();

			showTraj = trajPanel.transform.Find("ShowTraj").GetComponent<Toggle>();
			showTrajFrames = trajPanel.transform.Find("ShowTrajFrames").GetComponent<Toggle>();
			showTrajVel = trajPanel.transform.Find("ShowTrajVel").GetComponent<Toggle>();

			startTrajRecordButton = trajRecordPanel.transform.Find("StartRecordButton").gameObject;
			pauseTrajRecordButton = trajRecordPanel.transform.Find("PauseRecordButton").gameObject;
			resumeTrajRecordButton = trajRecordPanel.transform.Find("ResumeRecordButton").gameObject;
			stopTrajRecordButton = trajRecordPanel.transform.Find("StopRecordButton").gameObject;

			recordAtStartToggle = trajCreatePanel.transform.Find("RecordAtStartToggle").GetComponent<Toggle>();

			exportFile = trajPanel.transform.Find("FileName").GetComponent<InputField>();
			warningMessage = validPanel.transform.Find("WarningMessage").GetComponent<Text>();

			// Recorders are gathered when the popup wakes, and gathered again when it is shown
			// and when the panels refresh in preparation mode.
			trajs = FindObjectsOfType<TrajectoryRecorder>();
		}

		private void OnEnable()
		{
			// Subscribing here and unsubscribing in OnDisable means only a visible popup reacts to
			// target changes.
			objectManager.TargetChanged += RefreshPanels;
			// Selects the first recorder gathered here. When none were found, SetCurrent
			// rejects index 1 and the label and current recorder stay as they were.
			trajs = FindObjectsOfType<TrajectoryRecorder>();
			SetCurrent(1);
			RefreshPanels();
		}

		private void OnDisable()
		{
			objectManager.TargetChanged -= RefreshPanels;
		}

		private void RefreshPanels()
		{
			// The index and count title only has meaning in simulation, where recorders are
			// browsed by number.
			titlePanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION);
			var target = objectManager.CurrentTarget;

			if (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION)
			{
				trajs = FindObjectsOfType<TrajectoryRecorder>();
				bool targetExist = target != null;
				bool trajExist = TrajectoryManager.IsPartTrajectoryRecorderValid(target);

				// Shows the add panel when the target has no valid recorder and the edit panel
				// when it has one. Without a target, both panels are hidden.
				nonePanel.SetActive(targetExist && !trajExist);
				validPanel.SetActive(targetExist && trajExist);

				targetPanel.SetActive(targetExist);
				targetName.text = target == null ? "" : target.name;
				targetInfo.text = !targetExist ? "Target must be valid to add a trajectory recorder" : "";

				// May be null when the target carries no such component, and the checks further
				// down then skip filling the fields.
				currentTraj = targetExist ? target.GetComponent<TrajectoryRecorder>() : null;
				currentDisplayer = targetExist ? target.GetComponent<TrajectoryDisplayer>() : null;
			}
			else
			{
				// Keeps the selection made by SetCurrent and does not gather recorders again. With
				// an empty snapshot the edit panel hides and the count reads "0".
				validPanel.SetActive(trajs.Length > 0);
				countValue.text = trajs.Length.ToString();

				targetPanel.SetActive(currentTraj != null);
				targetName.text = currentTraj == null ? "" : currentTraj.name;
			}

			trajCreatePanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION);
			trajRecordPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION);

			// Unity's bool conversion is false for both null and destroyed objects, so a recorder
			// removed since the last refresh is skipped.
			if (currentTraj)
			{
				recordAtStartToggle.isOn = currentTraj.recordAtStart;
				exportFile.text = Path.GetFileName(currentTraj.data.exportFile);
			}

			if (currentDisplayer)
			{
				// "F2" gives two decimals, so a width of 0.5 shows as "0.50".
				trajWidth.text = currentDisplayer.trajWidth.ToString("F2", CultureInfo.InvariantCulture.NumberFormat);

				var col = currentDisplayer.trajColor;
				trajColorR.text = col.r.ToString(CultureInfo.InvariantCulture.NumberFormat);
				trajColorG.text = col.g.ToString(CultureInfo.InvariantCulture.NumberFormat);
				trajColorB.text = col.b.ToString(CultureInfo.InvariantCulture.NumberFormat);
				trajColorA.text = col.a.ToString(CultureInfo.InvariantCulture.NumberFormat);

				showTraj.isOn = currentDisplayer.showTrajectory;
				showTrajFrames.isOn = currentDisplayer.showOrientations;
				showTrajVel.isOn = currentDisplayer.showVelocities;
			}

			RefreshRecordButtons();
		}

		private void RefreshRecordButtons()
		{
			// A recorder that is recording and not paused shows Pause and Stop. One that is
			// recording and paused shows Resume and Stop. Otherwise only Start shows.
			startTrajRecordButton.SetActive(currentTraj != null && !currentTraj.IsRecording);
			pauseTrajRecordButton.SetActive(currentTraj != null && currentTraj.IsRecording && !currentTraj.IsPaused);
			resumeTrajRecordButton.SetActive(currentTraj != null && currentTraj.IsRecording && currentTraj.IsPaused);
			stopTrajRecordButton.SetActive(currentTraj != null && currentTraj.IsRecording);
		}

		/// <summary>
		/// Set the warning message for 2 seconds and then deletes it
		/// </summary>
		/// <param name="message">Warning message</param>
		private void SetWarningMessage(string message)
		{
			warningMessage.text = message;
			StartCoroutine(SetWarningMessageInDt(2f, ""));
		}

		/// <summary>
		/// WaitForSeconds counts scaled time. Disabling the popup stops the coroutine, so a message
		/// shown at that moment stays until it is next overwritten.
		/// </summary>
		private IEnumerator SetWarningMessageInDt(float dt, string message)
		{
			yield return new WaitForSeconds(dt);
			warningMessage.text = message;
		}

		#region UI methods

		public void OnScrollDownTraj()
		{
			var id = int.Parse(currentValue.text, CultureInfo.InvariantCulture.NumberFormat);
			// Steps down but never below index 1. Panels refresh even when the index stays the
			// same.
			if (id > 1)
			{
				SetCurrent(id - 1);
			}
			RefreshPanels();
		}

		public void OnScrollUpTraj()
		{
			var id = int.Parse(currentValue.text, CultureInfo.InvariantCulture.NumberFormat);
			// With 3 recorders and the label at 3, this passes, SetCurrent(4) is rejected, and the
			// label stays at 3.
			if (id > trajs.Length)
			{
				return;
			}
			SetCurrent(id + 1);
			RefreshPanels();
		}

		/// <summary>
		/// The label changes only when the index is accepted, so a rejected index leaves it and the
		/// selection as they were.
		/// </summary>
		protected void SetCurrent(int index)
		{
			if (SetCurrentInternal(index))
			{
				currentValue.text = index.ToString();
			}
		}

		private bool SetCurrentInternal(int index)
		{
			// Accepts 1 to Length only, e.g. 1, 2 or 3 when there are 3 recorders. Zero, negative
			// or larger values are rejected.
			var foundKey = index > 0 && index <= trajs.Length;
			if (foundKey)
			{
				currentTraj = trajs[index - 1];
				// Null when the recorder has no displayer, which makes the display handlers return
				// early.
				currentDisplayer = currentTraj.GetComponent<TrajectoryDisplayer>();
			}
			return foundKey;
		}

		public void OnAddTrajectoryRecorder()
		{
			// Acts on the current target rather than currentTraj, then refreshes so the panel
			// shown switches between add and edit.
			trajManager.CreateTrajectoryRecorder(objectManager.CurrentTarget);
			RefreshPanels();
		}

		public void OnRemoveTrajectoryRecorder()
		{
			trajManager.RemoveTrajectoryRecorder(objectManager.CurrentTarget);
			RefreshPanels();
		}

		public void OnSetTrajWidth()
		{
			if (currentDisplayer == null) return;
			// Text that does not parse is ignored, and the typed text stays in the field until the
			// next refresh.
			if (float.TryParse(trajWidth.text, numberStyle, cultureInfo, out var f))
			{
				trajManager.SetTrajWidth(currentDisplayer, f);
			}
		}

		public void OnSetTrajColor()
		{
			if (currentDisplayer == null) return;
			// All four components must parse, otherwise nothing is sent.
			if (float.TryParse(trajColorR.text, numberStyle, cultureInfo, out var x) && float.TryParse(trajColorG.text, numberStyle, cultureInfo, out var y) && float.TryParse(trajColorB.text, numberStyle, cultureInfo, out var z) && float.TryParse(trajColorA.text, numberStyle, cultureInfo, out var w))
			{
				// Each value is cast to a byte, so the fraction is dropped (127.9 becomes 127),
				// and only 0 to 255 map directly to a channel.
				trajManager.SetTrajColor(currentDisplayer, new Color32((byte)x, (byte)y, (byte)z, (byte)w));
			}
		}

		public void OnSetTrajRecordAtStart()
		{
			if (currentTraj == null) return;
			trajManager.SetTrajRecordAtStart(currentTraj, recordAtStartToggle.isOn);
		}

		public void OnSwitchShowTraj()
		{
			if (currentDisplayer == null) return;
			trajManager.ShowTraj(currentDisplayer, showTraj.isOn);
		}

		public void OnSwitchShowTrajFrames()
		{
			if (currentDisplayer == null) return;
			trajManager.ShowFrames(currentDisplayer, showTrajFrames.isOn);
		}

		public void OnSwitchShowTrajVel()
		{
			if (currentDisplayer == null) return;
			trajManager.ShowVelocities(currentDisplayer, showTrajVel.isOn);
		}

		public void OnStartRecording()
		{
			if (currentTraj == null) return;
			trajManager.StartRecording(currentTraj);
			// Only the buttons change state here, so a full panel refresh is not needed.
			RefreshRecordButtons();
		}

		public void OnPauseRecording()
		{
			if (currentTraj == null) return;
			trajManager.PauseRecording(currentTraj);
			RefreshRecordButtons();
		}

		public void OnResumeRecording()
		{
			if (currentTraj == null) return;
			trajManager.ResumeRecording(currentTraj);
			RefreshRecordButtons();
		}

		public void OnStopRecording()
		{
			if (currentTraj == null) return;
			trajManager.StopRecording(currentTraj);
			RefreshRecordButtons();
		}

		public void OnClearRecording()
		{
			if (currentTraj == null) return;
			trajManager.ClearRecording(currentTraj);
		}

		public void OnExportFileBrowse()
		{
			if (currentTraj == null) return;
			BrowseExportFile();
			// The field shows only the file name, while the full path stays in the recorder's
			// data.
			exportFile.text = Path.GetFileName(currentTraj.data.exportFile);
		}

		public void OnExportTrajectory()
		{
			if (currentTraj == null) return;
			// An empty path means no file was chosen yet. The warning clears itself after two
			// seconds.
			if (currentTraj.data.exportFile.Length == 0)
			{
				SetWarningMessage("Please specify a valid export file.");
				return;
			}

			trajManager.ExportTrajectory(currentTraj);
		}

		/// <summary>
		/// Uses currentTraj without a null check, so callers must make sure one is selected. The
		/// browse handler passes the default false, which lets the user type a new file name.
		/// </summary>
		public void BrowseExportFile(bool checkFile = false)
		{
			var openFileDialog = new System.Windows.Forms.OpenFileDialog();
			openFileDialog.AutoUpgradeEnabled = false;
			openFileDialog.RestoreDirectory = true;
			openFileDialog.CheckFileExists = checkFile;

			// Opens in the application's data folder the first time, and otherwise in the folder
			// of the path already chosen.
			if (currentTraj.data.exportFile.Length == 0)
			{
				openFileDialog.InitialDirectory = Application.dataPath;
			}
			else
			{
				openFileDialog.InitialDirectory = Path.GetDirectoryName(currentTraj.data.exportFile);
			}

			openFileDialog.Filter = "Csv files (*.csv) | *.csv";
			// ShowDialog blocks until the dialog closes. Only OK stores the path, so cancelling
			// keeps the previous file.
			var res = openFileDialog.ShowDialog();
			if (res == System.Windows.Forms.DialogResult.OK)
			{
				currentTraj.data.exportFile = openFileDialog.FileName;
			}
		}

		#endregion
	}
}
