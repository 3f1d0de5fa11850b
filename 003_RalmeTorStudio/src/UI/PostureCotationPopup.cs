/*
 * Shows per-player panels for cotation, object weight, muscle and force options, and recording and
 * replay export. Non-human players get a None panel and human players a Valid panel. Awake
 * resolves all widgets by fixed child paths. OnEnable subscribes the export-button refresh to the
 * record and replay events of every human player's XdeMultiCustomExporter, and OnDisable removes
 * the same handlers, so the buttons follow state changes made elsewhere. Update redraws the
 * cotation widgets and the export clock each frame, and destroying the popup stops whatever
 * operation the exporters are running.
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
    public class PostureCotationPopup : Popup
    {
        #region VARIABLE

        private PlayerManager playerManager;
        private XdeScene xdeScene;

        // UI Panels
        private GameObject titlePanel;
        private GameObject nonePanel;
        private GameObject validPanel;
        private GameObject cotationPanel;
        private GameObject weightPanel;
        private GameObject exportPanel;
        private GameObject musclePanel;
        private GameObject forcePanel;

        // Cotaton
        private List<RawImage> cotationImages = new List<RawImage>();
        private List<Text> cotationScoreTexts = new List<Text>();
        private List<Image> cotationScoreImages = new List<Image>();
        /// <summary>
        /// The lengths of these arrays, not their contents, set how many image and score widgets
        /// Awake looks up.
        /// </summary>
        private int[] cotationImageIds = new int[0];
        private int[] cotationScoreIds = new int[0];
        /// <summary>
        /// Ten colors, written as 0–255 channel values divided by 255 because Unity's Color takes
        /// floats from 0 to 1. The three-argument constructor sets alpha to 1.
        /// </summary>
        private Color[] cotationImageColors = new Color[]
        {
            new Color(246f / 255f, 244f / 255f, 244f / 255f), new Color(108f / 255f, 203f / 255f, 0f), new Color(183f / 255f, 203f / 255f, 0f), new Color(216f / 255f, 161f / 255f, 0f),
            new Color(227f / 255f, 2f / 255f, 2f / 255f), new Color(227f / 255f, 2f / 255f, 2f / 255f), new Color(189f / 255f, 17f / 255f, 17f / 255f), new Color(133f / 255f, 22f / 255f, 22f / 255f),
            new Color(133f / 255f, 22f / 255f, 22f / 255f), new Color(133f / 255f, 22f / 255f, 22f / 255f)
        };
        /// <summary>
        /// Twelve entries in the same 0–1 form, starting with white.
        /// </summary>
        private Color[] cotationScoreColors = new Color[]
        {
            Color.white, new Color(146f / 255f, 208f / 255f, 80f / 255f), new Color(146f / 255f, 208f / 255f, 80f / 255f), new Color(1f, 225f / 255f, 129f / 255f),
            new Color(1f, 225f / 255f, 129f / 255f), new Color(1f, 192f / 255f, 0f), new Color(1f, 192f / 255f, 0f), new Color(192f / 255f, 0f, 0f),
            new Color(192f / 255f, 0f, 0f), new Color(192f / 255f, 0f, 0f), new Color(192f / 255f, 0f, 0f), new Color(192f / 255f, 0f, 0f)
        };
        private GameObject beginCotationButton;
        private GameObject endCotationButton;

        // Weight
        private Text rightWeightValue;
        private Text leftWeightValue;

        // Muscle
        private Toggle muscleToggle;

        // Force
        private Toggle forceToggle;

        // Export
        private Text exportTime;
        private InputField exportFolder;
        private GameObject beginExportButton;
        private GameObject endExportButton;
        private GameObject beginReplayButton;
        private GameObject endReplayButton;
        private GameObject pauseReplayButton;
        private GameObject resumeReplayButton;
        private GameObject browseFileButton;

        // Utils
        private Text warningMessage;

        // Player
        private Text playerIdTxt;
        /// <summary>
        /// Zero-based selected player, displayed as playerId + 1.
        /// </summary>
        private int playerId;

        #endregion VARIABLE

        #region MONO

        /// <summary>
        /// A missing child name makes transform.Find return null and the chained access throw, so
        /// the prefab hierarchy must match these paths.
        /// </summary>
        void Awake()
        {
            // Components
            playerManager = FindObjectOfType<PlayerManager>();
            xdeScene = FindObjectOfType<XdeScene>();

            // UI panels
            titlePanel = transform.Find("PlayerTitle").gameObject;
            nonePanel = transform.Find("None").gameObject;
            validPanel = transform.Find("Valid").gameObject;

            cotationPanel = validPanel.transform.Find("Cotation").gameObject;
            weightPanel = validPanel.transform.Find("Weight").gameObject;
            exportPanel = validPanel.transform.Find("Export").gameObject;
            // The mode is read only once, here. The export panel keeps this visibility until the
            // popup is recreated, even if the application mode changes meanwhile.
            exportPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.REPORTING);
            musclePanel = validPanel.transform.Find("Muscle").gameObject;
            forcePanel = validPanel.transform.Find("Force").gameObject;

            // Cotation
            beginCotationButton = cotationPanel.transform.Find("StartButton").gameObject;
            endCotationButton = cotationPanel.transform.Find("StopButton").gameObject;

            // muscles and forces
            muscleToggle = musclePanel.transform.Find("MuscleToggle").GetComponent<Toggle>();
            forceToggle = forcePanel.transform.Find("ForceToggle").GetComponent<Toggle>();

            // Object weitht
            rightWeightValue = weightPanel.transform.Find("RightWeightValue").GetComponent<Text>();
            leftWeightValue = weightPanel.transform.Find("LeftWeightValue").GetComponent<Text>();

            // Cotation stat
            for (int i = 0; i < cotationImageIds.Length; i++)
            {
                // Image slot i is the child Images/Image(i+1), so index 0 maps to Image1.
                cotationImages.Add(cotationPanel.transform.Find("Images/Image" + (i + 1)).GetComponent<RawImage>());
            }
            for (int i = 0; i < cotationScoreIds.Length; i++)
            {
                // Each score slot contributes a text and an image taken from the same ScoreN
                // child.
                cotationScoreTexts.Add(cotationPanel.transform.Find("Scores/Score" + (i + 1) + "/Text").GetComponent<Text>());
                cotationScoreImages.Add(cotationPanel.transform.Find("Scores/Score" + (i + 1) + "/Image").GetComponent<Image>());
            }

            // Export time
            exportTime = exportPanel.transform.Find("Time").GetComponent<Text>();
            exportFolder = exportPanel.transform.Find("FileName").GetComponent<InputField>();
            beginExportButton = exportPanel.transform.Find("BeginExportButton").gameObject;
            endExportButton = exportPanel.transform.Find("EndExportButton").gameObject;
            beginReplayButton = exportPanel.transform.Find("BeginReplayButton").gameObject;
            endReplayButton = exportPanel.transform.Find("EndReplayButton").gameObject;
            pauseReplayButton = exportPanel.transform.Find("PauseReplayButton").gameObject;
            resumeReplayButton = exportPanel.transform.Find("ResumeReplayButton").gameObject;
            browseFileButton = exportPanel.transform.Find("BrowseButton").gameObject;

            // Warnings and stuff
            warningMessage = validPanel.transform.Find("WarningMessage").GetComponent<Text>();
            playerIdTxt = titlePanel.transform.Find("PlayerId").GetComponent<Text>();
        }

        void OnEnable()
        {
            // Every human player's exporter gets the handler, not just the selected player's. A
            // record or replay change on any player therefore redraws the buttons for the current
            // selection.
            for (int i = 0; i < playerManager.PlayerCount; ++i)
            {
                if (playerManager.PlayerIsHuman(i))
                {
                    XdeMultiCustomExporter ergoManager = playerManager.Player(i).GetComponentInChildren<XdeMultiCustomExporter>();
                    if (ergoManager != null)
                    {
                        ergoManager.RecordStarted += RefreshExportButtons;
                        ergoManager.RecordEnded += RefreshExportButtons;
                        ergoManager.ReplayStarted += RefreshExportButtons;
                        ergoManager.ReplayPaused += RefreshExportButtons;
                        ergoManager.ReplayResumed += RefreshExportButtons;
                        ergoManager.ReplayEnded += RefreshExportButtons;
                    }
                }
            }

            RefreshPanels();
        }

        /// <summary>
        /// This must remove exactly the handlers OnEnable added. Otherwise each re-enable would add
        /// another copy, and the refresh would run several times per event.
        /// </summary>
        void OnDisable()
        {
            for (int i = 0; i < playerManager.PlayerCount; ++i)
            {
                if (playerManager.PlayerIsHuman(i))
                {
                    XdeMultiCustomExporter ergoManager = playerManager.Player(i).GetComponentInChildren<XdeMultiCustomExporter>();
                    if (ergoManager != null)
                    {
                        ergoManager.RecordStarted -= RefreshExportButtons;
                        ergoManager.RecordEnded -= RefreshExportButtons;
                        ergoManager.ReplayStarted -= RefreshExportButtons;
                        ergoManager.ReplayPaused -= RefreshExportButtons;
                        ergoManager.ReplayResumed -= RefreshExportButtons;
                        ergoManager.ReplayEnded -= RefreshExportButtons;
                    }
                }
            }
        }

        void OnDestroy()
        {
            // Stops the current operation of each human player's exporter so that none keeps
            // running after the popup is gone.
            for (int i = 0; i < playerManager.PlayerCount; ++i)
            {
                if (playerManager.PlayerIsHuman(i))
                {
                    XdeMultiCustomExporter ergoManager = playerManager.Player(i).GetComponentInChildren<XdeMultiCustomExporter>();
                    if (ergoManager != null)
                    {
                        ergoManager.StopCurrentOperation();
                    }
                }
            }
        }

        void Update()
        {
            // Runs every frame, so the export clock advances continuously, while the export
            // buttons change only on exporter events.
            RefreshCotationButtons();
            RefreshCotationImages();
            RefreshCotationScores();
            RefreshExportTime();
        }

        #endregion MONO

        #region REFRESH

        private void RefreshPanels()
        {
            // The player panel refreshes first because it clamps playerId and picks the None or
            // Valid panel before the other refreshes fill in details.
            RefreshPlayerPanel();
            RefreshCotationButtons();
            RefreshExportFolderName();
            RefreshExportButtons();
            RefreshWeightPanel();
            RefreshMusclePanel();
            RefreshForcePanel();
        }

        private void RefreshPlayerPanel()
        {
            int playerCount = playerManager.PlayerCount;
            // This clamps downward only: a stored id of 4 with three players becomes 2, and the
            // label reads 3.
            playerId = Mathf.Min(playerId, playerCount - 1);
            playerIdTxt.text = (playerId + 1).ToString();

            // Non-human players get the None panel; only human players see the widgets below.
            nonePanel.SetActive(!playerManager.PlayerIsHuman(playerId));
            validPanel.SetActive(playerManager.PlayerIsHuman(playerId));
        }

        private void RefreshWeightPanel()
        {
        }

        private void RefreshWeightPanel(bool isRightHand, float weight)
        {
            RefreshWeightPanel();
        }

        private void RefreshMusclePanel()
        {
        }

        private void RefreshForcePanel()
        {
        }

        private void RefreshCotationButtons()
        {
        }

        private void RefreshCotationImages()
        {
        }

        private void RefreshCotationScores()
        {
        }

        private void RefreshExportFolderName()
        {
            XdeMultiCustomExporter manager = GetErgoManager();
            if (manager == null)
            {
                return;
            }

            // Shows only the last segment of the export folder path.
            exportFolder.text = Path.GetFileName(manager.ExportFolder);
        }

        private void RefreshExportButtons()
        {
            XdeMultiCustomExporter manager = GetErgoManager();
            if (manager == null)
            {
                return;
            }

            // While the exporter is operating, the begin and browse buttons hide. End export
            // follows IsRecording, end replay follows IsReplaying, and during a replay pause and
            // resume alternate on IsPaused.
            beginExportButton.SetActive(!manager.IsOperating);
            endExportButton.SetActive(manager.IsRecording);
            beginReplayButton.SetActive(!manager.IsOperating);
            endReplayButton.SetActive(manager.IsReplaying);
            pauseReplayButton.SetActive(manager.IsReplaying && !manager.IsPaused);
            resumeReplayButton.SetActive(manager.IsReplaying && manager.IsPaused);
            browseFileButton.SetActive(!manager.IsOperating);
        }

        private void RefreshExportTime()
        {
            XdeMultiCustomExporter manager = GetErgoManager();
            if (manager == null)
            {
                return;
            }

            // Shows the record clock while recording and the replay clock otherwise. Example:
            // 3725.4 s gives hours 1, minutes floor(62.09) % 60 = 2 and seconds 3725 % 60 = 5,
            // formatted as 1:02:05. Hours are not zero-padded.
            float time = manager.IsRecording ? manager.RecordTime : manager.ReplayTime;
            float hours = Mathf.Floor(time / 3600);
            float minutes = Mathf.Floor(time / 60) % 60;
            float seconds = Mathf.Floor(time) % 60;
            string s = string.Format("{0}:{1:00}:{2:00}", hours, minutes, seconds);
            exportTime.text = s;
        }

        #endregion REFRESH

        #region UTILS

        /// <summary>
        /// Shows the message, then schedules a coroutine that clears it two seconds later.
        /// </summary>
        private void SetWarningMessage(string message)
        {
            warningMessage.text = message;
            StartCoroutine(SetWarningMessageInDt(2.0f, ""));
        }

        private IEnumerator SetWarningMessageInDt(float dt, string message)
        {
            // WaitForSeconds uses scaled time, so the clear comes later when Time.timeScale is
            // below 1.
            yield return new WaitForSeconds(dt);
            warningMessage.text = message;
        }

        /// <summary>
        /// The refresh helpers all take the exporter from here, and each skips its work when this
        /// yields null.
        /// </summary>
        private XdeMultiCustomExporter GetErgoManager()
        {
            return null;
        }

        #endregion UTILS

        #region COTATION

        public void OnResetCotation()
        {
        }

        public void OnStartCotation()
        {
        }

        public void OnStopCotation()
        {
        }

        #endregion COTATION

        #region MUSCLE & FORCE

        public void OnSetUseMuscle()
        {
        }

        public void OnSetRightObjectWeightUp()
        {
        }

        public void OnSetRightObjectWeightDown()
        {
        }

        public void OnSetLeftObjectWeightUp()
        {
        }

        public void OnSetLeftObjectWeightDown()
        {
        }

        public void OnSetUseForce()
        {
        }

        #endregion MUSCLE & FORCE

        #region EXPORT

        public void OnRecordFileBrowse()
        {
            // Refreshes right after browsing so the field shows the folder the exporter now
            // reports.
            BrowseExportFolder();
            RefreshExportFolderName();
        }

        public void OnStartRecording()
        {
        }

        public void OnStopRecording()
        {
        }

        public void OnStartReplaying()
        {
        }

        public void OnStopReplaying()
        {
        }

        public void OnPauseReplay()
        {
        }

        public void OnResumeReplay()
        {
        }

        public void OnExportInstantReport()
        {
        }

        #endregion EXPORT

        #region POSITIONING CALLBACKS

        public void OnScrollPlayerIdUp()
        {
        }

        public void OnScrollPlayerIdDown()
        {
        }

        #endregion POSITIONING CALLBACKS

        #region FS METHODS

        private void BrowseExportFolder()
        {
        }
        #endregion FS METHODS
    }
}
