/*
 * Drives a popup that attaches trajectory players to the selected robot, reads a trajectory file
 * through a TrajectoryParser, checks its dof count against the robot, and either sends it to a
 * player or shows it as a preview path. Selection changes and every button handler end in
 * RefreshPanels. RefreshPanels reloads the target's players from RobotManager and rebuilds which
 * panels are visible from controller, targetTrajectoryPlayer, addStep, parser and displayer. The
 * parser component is shared state: the summary handler fills its filename, player and summary,
 * and the refresh and the later handlers read them back. The summary input fields also serve as
 * storage, since the refresh parses the dof count back out of them.
 */
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Robots;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace RalmeTor.Studio.UI
{
    public class RobotTrajectoryReaderPopup : Popup
    {
        ObjectManager objectManager;
        RobotManager robotManager;
        ScenarioManager scenarioManager;

        /// <summary>
        /// PD controller found on the selected part or on one of its ancestors; it is null when the
        /// selection is not part of a controlled robot, and most handlers depend on it.
        /// </summary>
        XdeRobotPDController controller;
        Transform targetTrajectoryPlayer;
        /// <summary>
        /// Parser component on the popup's own object, shared by all handlers; its filename,
        /// player, summary and displayer persist between calls.
        /// </summary>
        TrajectoryParser parser;
        TrajectoryManager trajManager;
        /// <summary>
        /// Stays null until a preview is created and is cleared again on removal. Its null state
        /// decides whether the Preview button or the preview settings panel is shown.
        /// </summary>
        TrajectoryDisplayer displayer;

        GameObject targetPanel,
            validPanel,
            nonePanel,
            trajectoryPreview;

        /// <summary>
        /// True when the selected player is, or is about to be, a trajectory reader step. Loop and
        /// play-at-startup are locked while it is set.
        /// </summary>
        bool addStep;

        GameObject notStepPanel;
        Text targetName,
            targetInfo;

        GameObject trajectoryPanel;
        InputField trajectoryFile;

        GameObject readTrajectoryPanel;
        InputField readTrajectoryNumSteps,
            readTrajectoryNumDofs,
            readTrajectoryDuration;
        Toggle readTrajectoryInputIsYup;
        GameObject displayButton,
            assignButton,
            assignInitialPosButton;

        GameObject trajectoryReaderTitlePanel,
            trajectoryReaderTitleValidPanel,
            trajectoryReaderTitleNewPanel;
        Text trajectoryRunInfo;
        Toggle trajectoryPlayAtStartup,
            trajectoryLoop,
            trajectorySmoothing;
        InputField trajectoryNumSteps,
            trajectoryDuration;

        Toggle isAStepToggle;

        InputField trajWidth,
            trajColorR,
            trajColorG,
            trajColorB,
            trajColorA;
        Toggle showTraj;

        #region Robot Trajectory Reader Step Title
        Text trajectoryReaderIdTxt;
        /// <summary>
        /// Index into targetTrajectoryPlayers. It may equal the list's Count, which selects no
        /// player and shows the "new" slot, so it ranges from 0 to Count inclusive.
        /// </summary>
        int trajectoryPlayerId = 0;
        List<Transform> targetTrajectoryPlayers = new List<Transform>();
        Text trajectoryPlayerCountTxt;
        InputField trajectoryPlayerName;
        #endregion

        void Awake()
        {
            // Managers are looked up once by type in the scene. The child panels below are found
            // by exact hierarchy names, so renaming one makes Find return null and the following
            // .gameObject or GetComponent call throws.
            objectManager = FindObjectOfType<ObjectManager>();
            robotManager = FindObjectOfType<RobotManager>();
            trajManager = FindObjectOfType<TrajectoryManager>();
            scenarioManager = FindObjectOfType<ScenarioManager>();

            parser = GetComponent<TrajectoryParser>();

            targetPanel = transform.Find("Target").gameObject;
            validPanel = transform.Find("Valid").gameObject;
            nonePanel = transform.Find("None").gameObject;

            trajectoryReaderTitlePanel = transform.Find("TrajectoryReaderTitle").gameObject;
            trajectoryReaderTitleValidPanel = trajectoryReaderTitlePanel
                .transform.Find("TrajectoryReaderTitleValid")
                .gameObject;

            trajectoryReaderTitleNewPanel = trajectoryReaderTitlePanel
                .transform.Find("TrajectoryReaderTitleNew")
                .gameObject;

            targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
            targetInfo = targetPanel.transform.Find("TargetInfo").gameObject.GetComponentInChildren<Text>();

            trajectoryPanel = validPanel.transform.Find("Loader").gameObject;
            trajectoryFile = trajectoryPanel.transform.Find("FileName").GetComponent<InputField>();
            // The path starts empty, so the first browse opens in the application data folder.
            trajectoryFile.text = "";

            readTrajectoryPanel = validPanel.transform.Find("Summary").gameObject;
            readTrajectoryNumSteps = readTrajectoryPanel.transform.Find("NumSteps").GetComponent<InputField>();
            readTrajectoryNumDofs = readTrajectoryPanel.transform.Find("NumDofs").GetComponent<InputField>();
            readTrajectoryDuration = readTrajectoryPanel.transform.Find("Duration").GetComponent<InputField>();
            readTrajectoryInputIsYup = readTrajectoryPanel.transform.Find("InputIsYup").GetComponent<Toggle>();
            readTrajectoryInputIsYup.isOn = false;

            displayButton = readTrajectoryPanel.transform.Find("DisplayButton").gameObject;
            assignButton = readTrajectoryPanel.transform.Find("AssignButton").gameObject;
            assignInitialPosButton = readTrajectoryPanel.transform
                .Find("AssignInitialPositionButton")
                .gameObject;

            GameObject runTrajectoryPanel = validPanel.transform.Find("Run").gameObject;

            notStepPanel = runTrajectoryPanel.transform.Find("NotAStepPanel").gameObject;
            trajectoryRunInfo = runTrajectoryPanel.transform.Find("Info").GetComponent<Text>();
            trajectorySmoothing = runTrajectoryPanel.transform.Find("Smoothing").GetComponent<Toggle>();

            isAStepToggle = nonePanel.transform.Find("AddStep").GetComponent<Toggle>();

            trajectorySmoothing = runTrajectoryPanel.transform.Find("Smoothing").GetComponent<Toggle>();
            trajectoryLoop = notStepPanel.transform.Find("Loop").GetComponent<Toggle>();
            trajectoryPlayAtStartup = notStepPanel.transform.Find("PlayAtStartup").GetComponent<Toggle>();

            // Default run settings: no smoothing, looping on and play at startup on. A refresh
            // overwrites them with the selected player's real values.
            trajectorySmoothing.isOn = false;
            trajectoryLoop.isOn = true;
            trajectoryPlayAtStartup.isOn = true;
            trajectoryNumSteps = runTrajectoryPanel.transform.Find("NumSteps").GetComponent<InputField>();
            trajectoryDuration = runTrajectoryPanel.transform.Find("Duration").GetComponent<InputField>();

            trajectoryPreview = validPanel.transform.Find("Preview").gameObject;

            trajWidth = trajectoryPreview.transform.Find("Width").GetComponentInChildren<InputField>();
            trajColorR = trajectoryPreview.transform.Find("ColorR").GetComponentInChildren<InputField>();
            trajColorG = trajectoryPreview.transform.Find("ColorG").GetComponentInChildren<InputField>();
            trajColorB = trajectoryPreview.transform.Find("ColorB").GetComponentInChildren<InputField>();
            trajColorA = trajectoryPreview.transform.Find("ColorA").GetComponentInChildren<InputField>();
            showTraj = trajectoryPreview.transform.Find("ShowTraj").GetComponent<Toggle>();

            #region Robot Trajectory Reader Step Title
            trajectoryReaderIdTxt = trajectoryReaderTitlePanel.transform
                .Find("TrajectoryReaderId")
                .GetComponent<Text>();
            trajectoryPlayerCountTxt = trajectoryReaderTitleValidPanel.transform
                .Find("TrajectoryReaderCount")
                .GetComponent<Text>();
            trajectoryPlayerName = trajectoryReaderTitleValidPanel.transform
                .Find("TrajetoryReaderName")
                .GetComponent<InputField>();
            #endregion
        }

        void OnEnable()
        {
            // Subscribed here and removed in OnDisable, so selection changes only refresh the
            // panels while the popup is enabled. The immediate call shows the current target
            // straight away.
            objectManager.TargetChanged += RefreshPanels;
            RefreshPanels();
        }

        void OnDisable()
        {
            objectManager.TargetChanged -= RefreshPanels;
        }

        void RefreshPanels()
        {
            RefreshTargetPanel(objectManager.CurrentTarget);
        }

        /// <summary>
        /// Rebuilds the target header and the player list for a new selection, then hands on to the
        /// step refresh. The controller is looked up with GetComponentInParent, so clicking any
        /// child part of a robot still finds the controller placed higher up.
        /// </summary>
        void RefreshTargetPanel(Transform target)
        {
            targetPanel.SetActive(target != null);

            controller = target
                ? target.gameObject.GetComponentInParent<XdeRobotPDController>()
                : null;

            // For example, selecting part "Link3" of robot "Arm" shows "Link3(Arm)"; a part with
            // no controller shows just its name.
            targetName.text = (target == null ? "" : target.name) +
                (controller ? "(" + controller.name + ")" : "");

            targetInfo.text = controller
                ? ""
                : "Selected part must be a robot with a pd controller";

            // The step toggle and title panel are shown only for a controlled robot; Unity's
            // implicit bool conversion of the controller drives SetActive.
            isAStepToggle.gameObject.SetActive(controller);

            trajectoryReaderTitlePanel.SetActive(controller);
            // The player list is reloaded on every refresh, so players added or removed through
            // RobotManager show up here immediately.
            targetTrajectoryPlayers = robotManager.GetTargetTrajectoryPlayers(target);
            RefreshTrajectoryReaderStep();
        }

        #region Trajectory Reader Steps
        /// <summary>
        /// Picks the player at trajectoryPlayerId, or none when the index is past the end. The
        /// "new" title panel appears when nothing is selected, and the valid panels appear when a
        /// player is selected.
        /// </summary>
        void RefreshTrajectoryReaderStep()
        {
            int numTrajectoryPlayers = targetTrajectoryPlayers.Count;
            targetTrajectoryPlayer = trajectoryPlayerId < numTrajectoryPlayers ?
                targetTrajectoryPlayers[trajectoryPlayerId] :
                null;

            // The index is clamped to Count rather than Count - 1, so after players are removed it
            // lands on the "new" slot. For example, with 3 players and index 5 it becomes 3 and
            // reads "4" of "3".
            trajectoryPlayerId = Mathf.Min(trajectoryPlayerId, numTrajectoryPlayers);
            trajectoryReaderIdTxt.text = (trajectoryPlayerId + 1).ToString();
            trajectoryPlayerCountTxt.text = numTrajectoryPlayers.ToString();

            trajectoryReaderTitleNewPanel.SetActive(targetTrajectoryPlayer == null);

            XdeAsbTrajectoryReader trajectoryReaderStep = targetTrajectoryPlayer?.GetComponent<XdeAsbTrajectoryReader>();
            // addStep becomes true when the player already has a reader step component. With no
            // player selected, the user's previous choice is kept for the next creation. An
            // existing player without that component forces it to false.
            addStep = trajectoryReaderStep != null || (addStep && targetTrajectoryPlayer == null);
            isAStepToggle.isOn = addStep;

            // Loop and play-at-startup are locked in step mode; the matching change handlers also
            // ignore them while addStep is set.
            trajectoryLoop.interactable = !addStep;
            trajectoryPlayAtStartup.interactable = !addStep;

            trajectoryPlayerName.text = RobotManager.GetTrajectoryReaderStepName(targetTrajectoryPlayer);

            trajectoryReaderTitleValidPanel.SetActive(targetTrajectoryPlayer != null);
            validPanel.SetActive(targetTrajectoryPlayer != null);

            if (targetTrajectoryPlayer != null) RefreshTrajectoryReaderStepTrajectory();
        }
        #endregion

        #region Trajectory
        /// <summary>
        /// Copies the player's run summary into the run fields and shows the file summary only once
        /// a file name is set on the parser. It enables the Assign buttons when the dof counts
        /// agree, and then picks between the Preview button and the preview panel.
        /// </summary>
        void RefreshTrajectoryReaderStepTrajectory()
        {
            if (!controller)
            {
                return;
            }

            bool trackerPresent = targetTrajectoryPlayer != null;
            trajectorySmoothing.gameObject.SetActive(trackerPresent);
            if (trackerPresent)
            {
                robotManager.GetTrajectorySummary(
                    targetTrajectoryPlayer,
                    out var trajNumSteps,
                    out var trajDuration,
                    out var trajLoop,
                    out var trajStart,
                    out var trajSmooth);

                trajectoryNumSteps.text = trajNumSteps.ToString();
                // The invariant culture makes the decimal separator a dot whatever the system
                // locale is, which matches the invariant float parsing used in the setters.
                trajectoryDuration.text = trajDuration.ToString(CultureInfo.InvariantCulture.NumberFormat);
                trajectoryLoop.isOn = trajLoop;
                trajectoryPlayAtStartup.isOn = trajStart;
                trajectorySmoothing.isOn = trajSmooth;
            }

            if (parser == null || string.IsNullOrWhiteSpace(parser.filename))
            {
                trajectoryPreview.SetActive(false);
                assignButton.SetActive(false);
                assignInitialPosButton.SetActive(false);
                readTrajectoryPanel.SetActive(false);
            }
            else
            {
                readTrajectoryPanel.SetActive(true);

                // These fields were filled by OnLoadTrajectorySummary; on a failed read they hold
                // "0", so the parse still succeeds.
                int numSteps = int.Parse(readTrajectoryNumSteps.text,
                    CultureInfo.InvariantCulture.NumberFormat);
                int numDofs = int.Parse(readTrajectoryNumDofs.text,
                    CultureInfo.InvariantCulture.NumberFormat);
                int numDofsRobot = GetNumDofs(controller?.robot);

                // The file's dof count, plus one when the summary's isRecor flag is set, must
                // equal the dofs of the robot and all its connected child robots. For example, 6
                // file dofs with isRecor set match a 7-dof robot.
                bool validDofs = numDofs + (parser.summary.isRecor ? 1 : 0) == numDofsRobot;

                if (parser != null &&
                    parser.player != null &&
                    parser.player.controller == null)
                {
                    // Gives the parser's player a controller from its own object when it has none
                    // yet, before any assign action runs on it.
                    parser.player.controller = parser.player.GetComponent<XdeRobotPDController>();
                }

                int numDofsControlled = GetNumControlledDofs(controller?.robot);
                // Even when the counts match, every dof must also be driven by a PD controller.
                // For example, a 6-dof controlled arm with an uncontrolled 2-dof child gripper
                // totals 8 dofs but only 6 controlled ones, so assigning is blocked and the
                // message explains why.
                if (validDofs && numDofsRobot != numDofsControlled)
                {
                    validDofs = false;
                    trajectoryRunInfo.text = $"The robot has {numDofsRobot} dofs but only {numDofsControlled} are controlled. Is a controller missing?";
                }

                assignButton.SetActive(validDofs);
                assignInitialPosButton.SetActive(validDofs);
            }

            // Without a displayer the Preview button is shown. A tcpStart of -1 in the summary
            // disables it and relabels it, widening it from 85 to 190 so the longer label fits;
            // both states use the same position.
            displayButton.SetActive(displayer == null);
            if (displayer == null)
            {
                if (parser.summary.tcpStart == -1)
                {
                    displayButton.GetComponent<UnityEngine.UI.Button>().interactable = false;
                    displayButton.GetComponentInChildren<Text>().text = "NO PREVIEW AVAILABLE";
                    displayButton.GetComponent<RectTransform>().sizeDelta =
                        new Vector2(190, 30);
                    displayButton.GetComponent<RectTransform>().localPosition =
                        new Vector3(-178, 145, 0);
                }
                else
                {
                    displayButton.GetComponent<UnityEngine.UI.Button>().interactable = true;
                    displayButton.GetComponentInChildren<Text>().text = "PREVIEW";
                    displayButton.GetComponent<RectTransform>().sizeDelta =
                        new Vector2(85, 30);
                    displayButton.GetComponent<RectTransform>().localPosition =
                        new Vector3(-178, 145, 0);
                }
            }
            trajectoryPreview.SetActive(displayer != null);
        }

        /// <summary>
        /// Adds a player to the controller's object, marked as a step when the toggle is set. The
        /// refresh then lists it and selects it if the index points at it.
        /// </summary>
        public void OnAddTrajectoryTracker()
        {
            robotManager.AddTrajectoryTrackerToTarget(controller?.transform, addStep);
            RefreshPanels();
        }

        public void OnRemoveTrajectoryTracker()
        {
            robotManager.RemoveTrajectoryTrackerFromTarget(targetTrajectoryPlayer);
            RefreshPanels();
        }

        public void OnFileBrowse()
        {
            string trajectoryPath = trajectoryFile.text;
            BrowseExcelFile(ref trajectoryPath);
            trajectoryFile.text = trajectoryPath;
        }

        /// <summary>
        /// The path is only replaced when the dialog returns OK, so cancelling keeps the previous
        /// text. CheckFileExists is off, so a typed name is accepted here and its existence is
        /// checked only when loading.
        /// </summary>
        void BrowseExcelFile(ref string path)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();

            fileDialog.AutoUpgradeEnabled = false;
            fileDialog.RestoreDirectory = true;
            fileDialog.CheckFileExists = false;
            if (string.IsNullOrEmpty(path))
            {
                // With no current path the dialog opens in the application data folder; otherwise
                // it opens in the folder of the current path.
                fileDialog.InitialDirectory = UnityEngine.Application.dataPath;
            }
            else
            {
                fileDialog.InitialDirectory = Path.GetDirectoryName(path);
            }

            fileDialog.Filter = "Excel files (*.xlsx); csv files (*.csv); Recor files (*.txt)|*.xlsx;*.csv;*.txt";

            if (fileDialog.ShowDialog() == global::System.Windows.Forms.DialogResult.OK)
            {
                path = fileDialog.FileName;
            }
        }

        /// <summary>
        /// Reads only the file header. The parser's player and filename are set first because
        /// ReadFileHeader works from them. The summary fields are then filled, or zeroed on error,
        /// so the refresh can parse them, and setting the filename is what makes the refresh show
        /// the summary panel.
        /// </summary>
        public void OnLoadTrajectorySummary()
        {
            var fname = trajectoryFile.text;
            if (string.IsNullOrEmpty(fname) || !File.Exists(fname))
            {
                trajectoryRunInfo.text = TrajectoryParser.GetErrorMessage(
                    TrajectoryParser.PARSE_ERROR.FILE_NOT_FOUND);
                return;
            }

            // The summary step takes the player from the controller's object, whereas
            // OnLoadTrajectory takes it from the selected trajectory player.
            parser.player = controller.GetComponent<XdeRobotArticularTrajectoryPlayer>();
            parser.filename = fname;
            var err = parser.ReadFileHeader();

            trajectoryRunInfo.text = TrajectoryParser.GetErrorMessage(err);
            if (err == TrajectoryParser.PARSE_ERROR.NONE)
            {
                readTrajectoryNumSteps.text = parser.summary.numSteps.ToString();
                readTrajectoryNumDofs.text = parser.summary.numDofs.ToString();
                readTrajectoryInputIsYup.isOn = parser.summary.inputIsYUp;
                readTrajectoryDuration.text = parser.summary.duration.ToString();
            }
            else
            {
                readTrajectoryNumSteps.text = "0";
                readTrajectoryNumDofs.text = "0";
                readTrajectoryDuration.text = "0";
            }
            RefreshPanels();
        }

        /// <summary>
        /// Reads the full articular trajectory and draws it. When the manager returns no new
        /// displayer, a TrajectoryDisplayer already on the controller object is used instead. The
        /// preview fields are then filled from the displayer's current width and color.
        /// </summary>
        public void OnAddTrajectoryDisplayer()
        {
            var fname = trajectoryFile.text;
            if (string.IsNullOrEmpty(fname) || !File.Exists(fname))
            {
                return;
            }
            parser.filename = fname;
            parser.ReadFileArticular();

            displayer = trajManager.CreateTrajectoryDisplayer(controller?.transform);

            if (displayer == null)
            {
                displayer = controller.GetComponent<TrajectoryDisplayer>();
            }

            parser.displayer = displayer;

            parser.DisplayTrajectory();

            trajWidth.text = displayer.trajWidth.ToString(CultureInfo.InvariantCulture.NumberFormat);
            trajColorR.text = displayer.trajColor.r.ToString();
            trajColorG.text = displayer.trajColor.g.ToString();
            trajColorB.text = displayer.trajColor.b.ToString();
            trajColorA.text = displayer.trajColor.a.ToString();
            RefreshPanels();
        }

        public void OnRemoveTrajectoryDisplayer()
        {
            // The displayer is removed through the manager, then both references are cleared, so
            // the refresh shows the Preview button again.
            trajManager.RemoveTrajectoryDisplayer(controller.transform);
            parser.displayer = null;
            displayer = null;
            RefreshPanels();
        }

        /// <summary>
        /// Reads the whole file and pushes it into the selected player. SendToTrajectoryPlayer
        /// returning false is reported to the user as a dof count mismatch.
        /// </summary>
        public void OnLoadTrajectory()
        {
            var fname = trajectoryFile.text;
            if (string.IsNullOrEmpty(fname) || !File.Exists(fname))
            {
                return;
            }
            parser.filename = fname;
            parser.player = targetTrajectoryPlayer.GetComponent<XdeRobotArticularTrajectoryPlayer>();

            parser.ReadFileArticular();

            bool ok = parser.SendToTrajectoryPlayer();

            trajectoryRunInfo.text = ok ? "Done" : "Number of dofs of robot and trajectory does not match.";
            RefreshPanels();
        }

        public void OnResetInitialRobotPosition()
        {
            // Stores the robot's current pose as keypoint 0 of the parser's player. It does
            // nothing when no parser or player is set.
            parser?.player?.SetRobotInitialPositionAsKeypoint(0);
        }

        public void OnChangeYUp()
        {
            if (controller != null)
            {
                // The toggle only updates the parser's summary, so the choice takes effect on the
                // next full read of the file.
                parser.summary.inputIsYUp = readTrajectoryInputIsYup.isOn;
            }
        }

        public void OnChangePlayAtStartup()
        {
            // Ignored for reader steps, whose loop and startup settings are locked in the refresh.
            if (targetTrajectoryPlayer != null && !addStep)
            {
                robotManager.OnChangeTrajectoryPlayAtStartup(
                    targetTrajectoryPlayer,
                    trajectoryPlayAtStartup.isOn);
            }
        }

        public void OnChangeLoopTrajectory()
        {
            if (targetTrajectoryPlayer != null && !addStep)
            {
                robotManager.OnChangeTrajectoryLoop(
                    targetTrajectoryPlayer,
                    trajectoryLoop.isOn);
            }
        }

        public void OnChangeTrajectorySmoothing()
        {
            if (targetTrajectoryPlayer != null)
            {
                robotManager?.OnChangeTrajectorySmoothing(
                    targetTrajectoryPlayer.transform,
                    trajectorySmoothing.isOn);
            }
        }

        public void OnChangeAddStep()
        {
            // Turning the toggle on or off adds or removes the step component on an existing
            // player. With no player selected, only the flag is stored, and the refresh keeps it
            // for the next player created.
            addStep = isAStepToggle.isOn;

            if (addStep)
            {
                if (targetTrajectoryPlayer)
                {
                    robotManager.AddTargetTrajectoryReaderStep(targetTrajectoryPlayer);
                }
            }
            else
            {
                if (targetTrajectoryPlayer)
                {
                    robotManager.RemoveTargetTrajectoryReaderStep(targetTrajectoryPlayer);
                }
            }

            RefreshPanels();
        }

        public void OnSetTrajectoryReaderStepName()
        {
            // The name is written straight from the input field onto the selected player through
            // RobotManager's static helper.
            RobotManager.SetTrajectoryReaderStepName(
                targetTrajectoryPlayer,
                trajectoryPlayerName.text);
        }

        public void OnSetTrajWidth()
        {
            if (displayer == null)
            {
                return;
            }
            // The width is parsed with the invariant culture, so "0.5" is read as one half
            // whatever the system locale is.
            trajManager.SetTrajWidth(
                displayer,
                float.Parse(
                    trajWidth.text,
                    CultureInfo.InvariantCulture.NumberFormat));
        }

        public void OnSetTrajColor()
        {
            if (displayer == null)
            {
                Debug.Log("displayer is null");
                return;
            }
            // Each channel is parsed as a float and cast to a byte, so the fractional part is
            // dropped: "127.9" gives 127. Channels are expected in the 0 to 255 range of Color32.
            var col = new Color32(
                (byte)float.Parse(
                    trajColorR.text,
                    CultureInfo.InvariantCulture.NumberFormat),
                (byte)float.Parse(
                    trajColorG.text,
                    CultureInfo.InvariantCulture.NumberFormat),
                (byte)float.Parse(
                    trajColorB.text,
                    CultureInfo.InvariantCulture.NumberFormat),
                (byte)float.Parse(
                    trajColorA.text,
                    CultureInfo.InvariantCulture.NumberFormat));
            trajManager.SetTrajColor(displayer, col);
        }

        public void OnSwitchShowTraj()
        {
            if (displayer == null)
            {
                return;
            }
            trajManager.ShowTraj(displayer, showTraj.isOn);
        }
        #endregion

        #region Utilities
        /// <summary>
        /// Sums the dofs of the robot and, recursively, of every child robot attached through its
        /// runtime connections. A null child adds 0 and ends that branch. For example, a 6-dof arm
        /// carrying a 2-dof gripper gives 8.
        /// </summary>
        int GetNumDofs(XdeRobot robot)
        {
            if (robot == null)
            {
                return 0;
            }

            int numDofs = robot.NumDofs;
            foreach (var link in robot.semanticLayer.runtimeConnections)
            {
                numDofs += GetNumDofs(link.childRobot);
            }
            return numDofs;
        }

        /// <summary>
        /// Same walk as GetNumDofs, but a robot's dofs count only when that robot has its own PD
        /// controller; its children are still visited either way.
        /// </summary>
        int GetNumControlledDofs(XdeRobot robot)
        {
            if (robot == null)
            {
                return 0;
            }

            int numDofs = robot.GetComponent<XdeRobotPDController>() != null ?
                robot.NumDofs :
                0;
            foreach (var link in robot.semanticLayer.runtimeConnections)
            {
                numDofs += GetNumControlledDofs(link.childRobot);
            }
            return numDofs;
        }
        #endregion

        #region Internal GUI
        public void OnScrollTrajectoryReaderStepIdUp()
        {
            // The index may go one past the last player, to the "new" slot. For example, with 2
            // players the ids 0, 1 and 2 are shown as 1, 2 and 3.
            if (trajectoryPlayerId + 1 <= targetTrajectoryPlayers.Count)
            {
                trajectoryPlayerId++;
                trajectoryReaderIdTxt.text = (trajectoryPlayerId + 1).ToString();
                RefreshPanels();
            }
        }

        public void OnScrollTrajectoryReaderStepIdDown()
        {
            if (trajectoryPlayerId > 0)
            {
                trajectoryPlayerId--;
                trajectoryReaderIdTxt.text = (trajectoryPlayerId + 1).ToString();
                RefreshPanels();
            }
        }
        #endregion
    }
}
