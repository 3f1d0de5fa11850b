/*
 * Drives a popup that shows and edits the calibration tool of one selected player at a time. Awake
 * resolves the two managers and every panel, label and field by child name, and OnEnable
 * subscribes to each player's tool so the point counter label follows CalibrationPoint events.
 * Each button handler re-resolves the tool for playerId through GetCalibrationTool and forwards
 * the action; some then call RefreshCalibrationToolPanel, which derives panel visibility from the
 * tool's mode and from the application's PREPARATION or SIMULATION mode. The calibration file path
 * is stored on the tool, and the input field only mirrors it.
 */
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using System.Windows.Forms;
using RalmeTor.Core.Utils;
using Debug = UnityEngine.Debug;
using Application = UnityEngine.Application;

namespace RalmeTor.Studio.UI
{
    public class PlayerCalibrationPopup : Popup
    {
        private PlayerManager playerManager;
        private ObjectManager objectManager;

        private GameObject titlePanel;
        private GameObject nonePanel;
        private GameObject validPanel;
        private GameObject modePanel;
        private GameObject calibPointsPanel;
        private GameObject calibPointsPrepaPanel;
        private GameObject calibPointsSimuPanel;
        private GameObject calibFramePanel;
        private GameObject calibFramePrepaPanel;
        private GameObject calibFrameSimuPanel;
        private GameObject modelSelectPanel;
        private GameObject modelShowHidePanel;

        private Text modelText;
        private Text worldNodeName;
        private Text calibPointId;
        private Dropdown calibMode;
        private Transform calibEnableButton;
        private Transform calibDisableButton;
        private InputField calibFile;
        private Text playerIdTxt;
        /// <summary>
        /// Zero-based index of the player shown; the title displays it plus one, so index 0 appears
        /// as 1.
        /// </summary>
        private int playerId = 0;

        private void Awake()
        {
            // Both managers are looked up once here and used by every handler afterwards, so they
            // must already exist in the scene when this popup wakes.
            playerManager = FindObjectOfType<PlayerManager>();
            objectManager = FindObjectOfType<ObjectManager>();
            
            titlePanel = transform.Find("PlayerTitle").gameObject;
            nonePanel = transform.Find("None").gameObject;
            validPanel = transform.Find("Valid").gameObject;
            modePanel = validPanel.transform.Find("ModePanel").gameObject;
            calibPointsPanel = validPanel.transform.Find("Points").gameObject;
            calibPointsPrepaPanel = calibPointsPanel.transform.Find("Prepa").gameObject;
            calibPointsSimuPanel = calibPointsPanel.transform.Find("Simu").gameObject;
            calibFramePanel = validPanel.transform.Find("Frame").gameObject;
            calibFramePrepaPanel = calibFramePanel.transform.Find("Prepa").gameObject;
            calibFrameSimuPanel = calibFramePanel.transform.Find("Simu").gameObject;

            calibMode = modePanel.transform.Find("Mode").GetComponent<Dropdown>();
            calibEnableButton = validPanel.transform.Find("EnableButton");
            calibDisableButton = validPanel.transform.Find("DisableButton");
            worldNodeName = calibFramePrepaPanel.transform.Find("WorldNodeName").gameObject.GetComponentInChildren<Text>();
            // Fills worldNodeNames with the labels under children WorldNodeName1 to
            // WorldNodeName3, in that order, so list index i shows the tool's worldNodes[i] in
            // points mode.
            for (int i = 0; i < 3; i++)
            {
                worldNodeNames.Add(calibPointsPrepaPanel.transform.Find("WorldNodeName" + (i + 1)).gameObject.GetComponentInChildren<Text>());
            }
            calibPointId = calibPointsSimuPanel.transform.Find("CalibPointId").gameObject.GetComponentInChildren<Text>();
            calibFile = validPanel.transform.Find("FileName").GetComponent<InputField>();
            // Cleared at startup; RefreshCalibrationToolPanel later copies the selected tool's
            // calibFile into it.
            calibFile.text = "";
            modelSelectPanel = validPanel.transform.Find("Model").Find("Select").gameObject;
            modelShowHidePanel = validPanel.transform.Find("Model").Find("ShowHide").gameObject;
            modelText = modelSelectPanel.transform.Find("TargetName").GetComponentInChildren<Text>();
            playerIdTxt = titlePanel.transform.Find("PlayerId").GetComponent<Text>();
        }

        private void OnEnable()
        {
            // Subscribes to the point event of every existing player's tool, not only the shown
            // one, so any of them firing updates the counter label; players without a tool are
            // skipped.
            for (int i = 0; i < playerManager.PlayerCount; i++)
            {
                XdeCalibrationTool calibTool = GetCalibrationTool(i);
                if (calibTool != null)
                {
                    calibTool.CalibrationPoint += RefreshCalibrationPointId;
                }
            }
            RefreshPanels();
        }

        private void OnDisable()
        {
            // Mirrors OnEnable, removing the handler from each tool found now so the hidden popup
            // stops receiving point updates.
            for (int i = 0; i < playerManager.PlayerCount; i++)
            {
                XdeCalibrationTool calibTool = GetCalibrationTool(i);
                if (calibTool != null)
                {
                    calibTool.CalibrationPoint -= RefreshCalibrationPointId;
                }
            }
        }

        private void RefreshPanels()
        {
            RefreshPlayerPanel();
            RefreshCalibrationToolPanel();
        }

        private void RefreshPlayerPanel()
        {
            int playerCount = playerManager.PlayerCount;
            // Clamps the index when players were removed while the popup was closed: with 2
            // players and playerId 4, it becomes 1 and the title shows 2.
            playerId = Mathf.Min(playerId, playerCount - 1);
            playerIdTxt.text = (playerId + 1).ToString();
        }

        private void RefreshCalibrationToolPanel()
        {
            XdeCalibrationTool calibTool = GetCalibrationTool(playerId);
            // Exactly one of the two panels is active: the none panel when the selected player has
            // no tool, the valid panel otherwise.
            nonePanel.SetActive(calibTool == null);
            validPanel.SetActive(calibTool != null);

            if (calibTool == null)
                return;

            // The dropdown index is the numeric value of the tool's CalibrationMode, so the
            // dropdown options must follow the enum order; OnSetCalibToolMode casts the index back
            // the same way.
            calibMode.value = (int)calibTool.mode;
            if (calibEnableButton != null)
                calibEnableButton.gameObject.SetActive(!calibTool.IsEnabled);
            if (calibDisableButton != null)
                calibDisableButton.gameObject.SetActive(calibTool.IsEnabled);
            calibFile.text = calibTool.calibFile;
            // Points and frame panels follow the tool mode, while the mode selector, each Prepa or
            // Simu subpanel and the model select or show/hide panels follow the application mode,
            // so editing controls appear in PREPARATION and runtime controls in SIMULATION.
            modePanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION);
            calibPointsPanel.SetActive(calibTool.mode == XdeCalibrationTool.CalibrationMode.POINTS);
            calibFramePanel.SetActive(calibTool.mode == XdeCalibrationTool.CalibrationMode.FRAME);
            calibPointsPrepaPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION);
            calibPointsSimuPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION);
            calibFramePrepaPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION);
            calibFrameSimuPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION);
            // NA marks an unassigned world node.
            worldNodeName.text = calibTool.worldNode == null ? "NA" : calibTool.worldNode.name;
            // Reads the first three entries of the tool's worldNodes to match the three labels
            // collected in Awake, so the tool must hold at least three entries there.
            for (int i = 0; i < 3; i++)
            {
                if (calibTool.worldNodes[i] == null)
                    worldNodeNames[i].text = "NA";
                else
                    worldNodeNames[i].text = calibTool.worldNodes[i].name;
            }
            // Seeds the counter with the tool's current point id; later changes arrive through the
            // CalibrationPoint event.
            RefreshCalibrationPointId(calibTool.CalibrationPointId);
            modelSelectPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION);
            modelShowHidePanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION);
            modelText.text = calibTool?.model != null ? calibTool.model.name : "";
        }

        private void RefreshCalibrationPointId(int id)
        {
            // Formats with the invariant culture, so the counter text does not depend on the
            // user's locale settings.
            calibPointId.text = id.ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        private XdeCalibrationTool GetCalibrationTool(int id)
        {
            // Returns null for a player slot that has not been created.
            if (!playerManager.PlayerIsCreated(id))
                return null;

            // First looks for a tool anywhere under the player; GetComponentInChildren without
            // arguments skips inactive objects, whereas Transform.Find below also reaches inactive
            // children, so the fallback can still find a tool on a disabled device object.
            XdeCalibrationTool calibTool = playerManager.Player(id).GetComponentInChildren<XdeCalibrationTool>();
            if (calibTool == null)
            {
                // Tries the device paths in fixed order, HTCVive then SteamVR then OpenVR; the
                // first path present is used even if it carries no tool, in which case the result
                // is null.
                Transform device = playerManager.Player(id).transform.Find("Devices/HTCVive");
                if (device == null)
                    device = playerManager.Player(id).transform.Find("Devices/SteamVR");
                if (device == null)
                    device = playerManager.Player(id).transform.Find("Devices/OpenVR");

                if (device == null)
                    return null;

                return device.GetComponent<XdeCalibrationTool>();
            }
            return calibTool;
        }

        public void OnScrollPlayerIdUp()
        {
            // Moves to the next player only while one exists: with 3 players, index 2 stays 2.
            if (playerId + 1 < playerManager.PlayerCount)
            {
                playerId ++;
                playerIdTxt.text = (playerId + 1).ToString();
                RefreshPanels();
            }
        }

        public void OnScrollPlayerIdDown()
        {
            // Stops at the first player, index 0.
            if (playerId > 0)
            {
                playerId --;
                playerIdTxt.text = (playerId + 1).ToString();
                RefreshPanels();
            }
        }

        public void OnSetCalibToolMode()
        {
            XdeCalibrationTool calibTool = GetCalibrationTool(playerId);
            if (calibTool == null)
                return;
            // Writes the mode straight to the tool, then refreshes so the points or frame panel
            // matching the new mode is shown.
            calibTool.mode = (XdeCalibrationTool.CalibrationMode)calibMode.value;
            RefreshCalibrationToolPanel();
        }

        public void OnSetWorldNodeToCurrentTarget()
        {
            XdeCalibrationTool calibTool = GetCalibrationTool(playerId);
            if (calibTool == null)
                return;
            // The frame mode world node takes the object currently targeted in the object manager;
            // the refresh then shows its name or NA.
            calibTool.worldNode = objectManager.CurrentTarget;
            RefreshCalibrationToolPanel();
        }

        public void OnTiltWorldNode()
        {
            XdeCalibrationTool calibTool = GetCalibrationTool(playerId);
            if (calibTool == null)
                return;
            // Only highlights the stored world node with the secondary target color; the tool
            // itself is unchanged, so no refresh follows.
            objectManager.TiltTarget(calibTool.worldNode, objectManager.SecondaryTargetColor);
        }

        public void OnSetWorldNodeToCurrentTarget(int worldNodeId)
        {
            XdeCalibrationTool calibTool = GetCalibrationTool(playerId);
            if (calibTool == null)
                return;
            // worldNodeId picks one of the three points mode world nodes and must lie in 0 to 2 to
            // match the labels.
            calibTool.worldNodes[worldNodeId] = objectManager.CurrentTarget;
            RefreshCalibrationToolPanel();
        }

        public void OnTiltWorldNode(int worldNodeId)
        {
            XdeCalibrationTool calibTool = GetCalibrationTool(playerId);
            if (calibTool == null)
                return;
            objectManager.TiltTarget(calibTool.worldNodes[worldNodeId], objectManager.SecondaryTargetColor);
        }

        public void OnResetCalibrationTool()
        {
            XdeCalibrationTool calibTool = GetCalibrationTool(playerId);
            if (calibTool == null)
                return;
            calibTool.ResetCalibrationPoints();
        }

        public void OnNewCalibrationPoint()
        {
            XdeCalibrationTool calibTool = GetCalibrationTool(playerId);
            if (calibTool == null)
                return;
            calibTool.NewCalibrationPoint();
        }

        public void OnCalibrate()
        {
            XdeCalibrationTool calibTool = GetCalibrationTool(playerId);
            if (calibTool == null)
                return;
            calibTool.Calibrate();
        }

        public void OnFileBrowse() 
        {
            XdeCalibrationTool calibTool = GetCalibrationTool(playerId);
            if (calibTool == null)
                return;
            // Passing false lets the dialog accept a name for a file that does not exist yet; the
            // dialog writes the choice to the tool, and the field is then copied back from the
            // tool.
            BrowseCalibFile(false);
            calibFile.text = calibTool.calibFile;
        }

        public void OnSaveCalibration() 
        {
            XdeCalibrationTool calibTool = GetCalibrationTool(playerId);
            if (calibTool == null)
                return;
            calibTool.ExportCalibration();
        }

        public void OnLoadCalibration() 
        {
            XdeCalibrationTool calibTool = GetCalibrationTool(playerId);
            if (calibTool == null)
                return;
            calibTool.ImportCalibration();
        }

        public void OnSelectModel() 
        {
            XdeCalibrationTool calibTool = GetCalibrationTool(playerId);
            calibTool.model = objectManager.CurrentTarget;
            modelText.text = calibTool?.model != null ? calibTool.model.name : "";
        }

        public void OnShowModel() 
        {
            XdeCalibrationTool calibTool = GetCalibrationTool(playerId);
            calibTool?.ShowModel(true);
        }

        public void OnHideModel() 
        {
            XdeCalibrationTool calibTool = GetCalibrationTool(playerId);
            calibTool?.ShowModel(false);
        }

        public void OnEnableCalibrationTool()
        {
            XdeCalibrationTool calibTool = GetCalibrationTool(playerId);
            // The refresh swaps the enable and disable buttons to match the tool's new IsEnabled
            // state.
            calibTool?.EnableCalibration(true);
            RefreshCalibrationToolPanel();
        }

        public void OnDisableCalibrationTool()
        {
            XdeCalibrationTool calibTool = GetCalibrationTool(playerId);
            calibTool?.EnableCalibration(false);
            RefreshCalibrationToolPanel();
        }

        public void BrowseCalibFile(bool checkFileExists)
        {
            XdeCalibrationTool calibTool = GetCalibrationTool(playerId);
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.AutoUpgradeEnabled = false; // otherwise file dialog appears with a tiny window and then move to top left of Studio ...
            openFileDialog.RestoreDirectory = true;
            openFileDialog.CheckFileExists = checkFileExists;
            // Starts browsing in the folder of the current calibration file, or in the
            // application's data folder when none is set.
            if (string.IsNullOrEmpty(calibTool.calibFile))
            {
                openFileDialog.InitialDirectory = Application.dataPath;
            }
            else
            {
                openFileDialog.InitialDirectory = Path.GetDirectoryName(calibTool.calibFile);
            }
            openFileDialog.Filter = "Calibration files (*.xml)|*.xml";
            // The tool's calibFile changes only when the user confirms; cancelling keeps the
            // previous path.
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                calibTool.calibFile = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Holds the three points mode world node labels, filled in Awake and indexed like the
        /// tool's worldNodes.
        /// </summary>
        private List<Text> worldNodeNames = new List<Text>();
    }
}
