/*
 * Lets the user step through players and manage the selected player's trajectory recorders through
 * a scene PlayerTrajectoryManager. It covers one recorder per trajectory node, recording start,
 * pause, resume and stop, display toggles, and export to a file. Awake resolves every widget by a
 * fixed child path. On enable and after each change, refresh methods reread all state from the
 * player and trajectory managers and show or hide panels and buttons to match. Each recorder,
 * recording, setting and export callback returns at once when no trajectory manager was found.
 */
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;
using RalmeTor.Core.Utils;

using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace RalmeTor.Studio.UI
{
    public class PlayerTrajectoryPopup : Popup
    {
        #region VARIABLE

        /// <summary>
        /// Both managers are resolved once in Awake with FindObjectOfType, which returns null when
        /// the scene has none. The trajectory manager is checked against null before any use.
        /// </summary>
        private PlayerManager playerManager;
        private PlayerTrajectoryManager playerTrajManager;
        private GameObject titlePanel;
        private GameObject nonePanel;
        private GameObject validPanel;
        private GameObject trajPanel;
        private GameObject trajCreatePanel;
        private GameObject trajRecordPanel;
        private Text warningMessage;
        /// <summary>
        /// Holds one create and one remove button per trajectory node. Index i matches the child
        /// named with i + 1, so index 0 is CreateButton1.
        /// </summary>
        private List<GameObject> createButtons = new List<GameObject>();
        private List<GameObject> removeButtons = new List<GameObject>();

        private Text playerIdTxt;
        /// <summary>
        /// Zero-based index of the player being edited. It is shown to the user as playerId + 1 and
        /// clamped to the player count on every refresh.
        /// </summary>
        private int playerId;

        // UI
        private Toggle showTraj;
        private Toggle showTrajFrames;
        private GameObject startTrajRecordButton, pauseTrajRecordButton, resumeTrajRecordButton, stopTrajRecordButton;
        private Toggle recordAtStartToggle;
        private InputField exportFile;
        private int numTrajNodes = 3;

        #endregion VARIABLE

        #region MONO

        /// <summary>
        /// Looks up every widget by a fixed child path. transform.Find returns null for a missing
        /// name, so a renamed child makes Awake throw on the following .gameObject or GetComponent
        /// access.
        /// </summary>
        void Awake()
        {
            // Components
            playerManager = FindObjectOfType<PlayerManager>();
            playerTrajManager = FindObjectOfType<PlayerTrajectoryManager>();

            // UI panels
            titlePanel = transform.Find("PlayerTitle").gameObject;
            nonePanel = transform.Find("None").gameObject;
            validPanel = transform.Find("Valid").gameObject;
            trajPanel = validPanel.transform.Find("Trajectory").gameObject;
            trajRecordPanel = trajPanel.transform.Find("Record").gameObject;
            trajCreatePanel = validPanel.transform.Find("Create").gameObject;

            // Create/Remove buttons
            for (int i = 0; i < numTrajNodes; i++)
            {
                createButtons.Add(trajCreatePanel.transform.Find("CreateButton" + (i + 1)).gameObject);
                removeButtons.Add(trajCreatePanel.transform.Find("RemoveButton" + (i + 1)).gameObject);
            }

            // Show traj a frames
            showTraj = trajPanel.transform.Find("ShowTraj").GetComponent<Toggle>();
            showTrajFrames = trajPanel.transform.Find("ShowTrajFrames").GetComponent<Toggle>();

            // Start/Stop buttons
            startTrajRecordButton = trajRecordPanel.transform.Find("StartRecordButton").gameObject;
            pauseTrajRecordButton = trajRecordPanel.transform.Find("PauseRecordButton").gameObject;
            resumeTrajRecordButton = trajRecordPanel.transform.Find("ResumeRecordButton").gameObject;
            stopTrajRecordButton = trajRecordPanel.transform.Find("StopRecordButton").gameObject;

            // Record at start toggle
            recordAtStartToggle = trajCreatePanel.transform.Find("RecordAtStartToggle").GetComponent<Toggle>();

            // Export stuff
            exportFile = trajPanel.transform.Find("FileName").GetComponent<InputField>();

            // Texts
            playerIdTxt = titlePanel.transform.Find("PlayerId").GetComponent<Text>();
            warningMessage = validPanel.transform.Find("WarningMessage").GetComponent<Text>();
        }

        /// <summary>
        /// Runs each time the popup GameObject is activated, including through Popup.OpenPopup, so
        /// the panels reflect the managers' current state whenever the popup is shown.
        /// </summary>
        void OnEnable()
        {
            RefreshPanels();
        }

        #endregion MONO

        #region REFRESH

        private void RefreshPanels()
        {
            RefreshPlayerPanel();
            RefreshRecorders();
            RefreshCreateButtons();
            RefreshRecordButtons();
        }

        private void RefreshRecorders()
        {
            // Exactly one of these two panels is visible: None when the selected player has not
            // been created, Valid otherwise.
            nonePanel.SetActive(!playerManager.PlayerIsCreated(playerId));
            validPanel.SetActive(playerManager.PlayerIsCreated(playerId));

            // The create panel appears only in PREPARATION mode and the record panel only in
            // SIMULATION mode; in any other mode both are hidden.
            trajCreatePanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION);
            trajRecordPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION);

            if (playerTrajManager)
            {
                recordAtStartToggle.isOn = playerTrajManager.GetRecordAtStartForPlayer(playerId);
                // Only the file-name part is displayed. The full path stays in the manager and is
                // read back from there for export.
                exportFile.text = Path.GetFileName(playerTrajManager.GetExportFileForPlayer(playerId));
                showTraj.isOn = playerTrajManager.GetShowTrajForPlayer(playerId);
                showTrajFrames.isOn = playerTrajManager.GetShowFramesForPlayer(playerId);
            }
        }

        private void RefreshPlayerPanel()
        {
            int playerCount = playerManager.PlayerCount;
            // This clamps downward only: a stored id of 4 with three players becomes 2, and the
            // label reads 3.
            playerId = Mathf.Min(playerId, playerCount - 1);
            playerIdTxt.text = (playerId + 1).ToString();
        }

        private void RefreshCreateButtons()
        {
            // Holds one flag per trajectory node telling whether a recorder exists. The list must
            // have at least numTrajNodes entries for the indexing below.
            List<bool> playerTrajRecorders = playerTrajManager?.GetTrajectoryRecordersForPlayer(playerId);
            for (int i = 0; i < numTrajNodes; i++)
            {
                // For each node the create and remove buttons are mutually exclusive, and both are
                // hidden when no trajectory manager exists.
                createButtons[i].SetActive(playerTrajManager ? !playerTrajRecorders[i] : false);
                removeButtons[i].SetActive(playerTrajManager ? playerTrajRecorders[i] : false);
            }
        }

        private void RefreshRecordButtons()
        {
            // Visible buttons by state: not recording shows Start only; recording and running
            // shows Pause and Stop; recording and paused shows Resume and Stop. With no manager
            // all four are hidden.
            startTrajRecordButton.SetActive(playerTrajManager != null && !playerTrajManager.IsRecording(playerId));
            pauseTrajRecordButton.SetActive(playerTrajManager != null && playerTrajManager.IsRecording(playerId) && !playerTrajManager.IsPaused(playerId));
            resumeTrajRecordButton.SetActive(playerTrajManager != null && playerTrajManager.IsRecording(playerId) && playerTrajManager.IsPaused(playerId));
            stopTrajRecordButton.SetActive(playerTrajManager != null && playerTrajManager.IsRecording(playerId));
        }

        #endregion REFRESH

        #region UTILS

        /// <summary>
        /// Shows the message, then starts a coroutine that blanks it after two seconds.
        /// </summary>
        private void SetWarningMessage(string message)
        {
            warningMessage.text = message;
            StartCoroutine(SetWarningMessageInDt(2.0f, ""));
        }

        private IEnumerator SetWarningMessageInDt(float dt, string message)
        {
            yield return new WaitForSeconds(dt);
            warningMessage.text = message;
        }

        #endregion UTILS

        #region CALLBACKS

        /// <summary>
        /// With three players the ids run 0 to 2, so this steps up only while playerId + 1 is below
        /// 3. It then refreshes every panel for the newly selected player.
        /// </summary>
        public void OnScrollPlayerIdUp()
        {
            if (playerId + 1 < playerManager.PlayerCount)
            {
                ++playerId;
                playerIdTxt.text = (playerId + 1).ToString();
                RefreshPanels();
            }
        }

        public void OnScrollPlayerIdDown()
        {
            if (playerId > 0)
            {
                --playerId;
                playerIdTxt.text = (playerId + 1).ToString();
                RefreshPanels();
            }
        }

        #endregion CALLBACLS

        #region CREATE & REMOVE

        public void OnCreateRecorder(int trajNodeId)
        {
            if (playerTrajManager == null)
            {
                return;
            }

            playerTrajManager.CreateTrajectoryRecorderForPlayer(playerId, trajNodeId);
            // A full refresh is needed because creating a recorder changes which create and remove
            // buttons apply.
            RefreshPanels();
        }

        public void OnRemoveRecorder(int trajNodeId)
        {
            if (playerTrajManager == null)
            {
                return;
            }

            playerTrajManager.RemoveTrajectoryRecordersForPlayer(playerId, trajNodeId);
            RefreshPanels();
        }

        #endregion CREATE & REMOVE

        #region RECORD

        public void OnStartRecording()
        {
            if (playerTrajManager == null)
            {
                return;
            }
            playerTrajManager.StartRecordingForPlayer(playerId);
            // Only the recording state changes here, so only the record buttons are refreshed.
            RefreshRecordButtons();
        }

        public void OnPauseRecording()
        {
            if (playerTrajManager == null)
            {
                return;
            }
            playerTrajManager.PauseRecordingForPlayer(playerId);
            RefreshRecordButtons();
        }

        public void OnResumeRecording()
        {
            if (playerTrajManager == null)
            {
                return;
            }
            playerTrajManager.ResumeRecordingForPlayer(playerId);
            RefreshRecordButtons();
        }

        public void OnStopRecording()
        {
            if (playerTrajManager == null)
            {
                return;
            }
            playerTrajManager.StopRecordingForPlayer(playerId);
            RefreshRecordButtons();
        }

        public void OnClearRecording()
        {
            if (playerTrajManager == null)
            {
                return;
            }
            playerTrajManager.ClearRecordingForPlayer(playerId);
        }

        #endregion RECORD

        #region SETTINGS

        public void OnSetRecordAtStart()
        {
            if (playerTrajManager == null)
            {
                return;
            }
            // Reads the toggle's state at call time instead of taking it as an argument, then
            // pushes the widget value to the manager for the selected player.
            playerTrajManager.SetRecordAtStartForPlayer(playerId, recordAtStartToggle.isOn);
        }

        public void OnShowTrajectory()
        {
            if (playerTrajManager == null)
            {
                return;
            }
            playerTrajManager.ShowTrajectoryForPlayer(playerId, showTraj.isOn);
        }

        public void OnShowFrames()
        {
            if (playerTrajManager == null)
            {
                return;
            }
            playerTrajManager.ShowFramesForPlayer(playerId, showTrajFrames.isOn);
        }

        #endregion SETTINGS

        #region EXPORT

        public void OnExportFileBrowse()
        {
            if (playerTrajManager == null)
            {
                return;
            }
            playerTrajManager.BrowseExportFileForPlayer(playerId);
            // Reads the path back from the manager after browsing, so the field shows what the
            // manager now holds.
            exportFile.text = Path.GetFileName(playerTrajManager.GetExportFileForPlayer(playerId));
        }

        public void OnExportTrajectory()
        {
            if (playerTrajManager == null)
            {
                return;
            }

            // An empty path blocks the export and shows a two-second warning instead.
            if (playerTrajManager.GetExportFileForPlayer(playerId).Length == 0)
            {
                SetWarningMessage("Please specify a valid export file.");
                return;
            }

            playerTrajManager.ExportTrajectoryForPlayer(playerId);
        }

        #endregion EXPORT
    }
}
