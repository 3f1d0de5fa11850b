/*
 * Drives a popup that steps through the XdeRobotArticularTrajectoryPlayer components found when it
 * awakes, and plays, pauses, stops and configures the selected one. The selected position is kept
 * as 1-based text in currentValue, which the scroll handlers parse back and pass to SetCurrent.
 * SetCurrentInternal accepts only 1 to the player count. It then copies the player's duration,
 * robot name, loop and smoothing flags, and, when its TrajectoryDisplayer holds states, the
 * preview width and colour. Update copies the elapsed time each frame, and preview edits go to
 * TrajectoryManager together with the chosen displayer.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Robots;
using System.Globalization;

namespace RalmeTor.Studio.UI
{
    public class RobotTrajectoryPlayerPopup : Popup
    {
        private ObjectManager objectManager;
        private TrajectoryManager trajManager;
        /// <summary>
        /// Filled once in Awake; players created later are not listed.
        /// </summary>
        private XdeRobotArticularTrajectoryPlayer[] players;
        /// <summary>
        /// Player shown and driven by the buttons; null until SetCurrentInternal accepts an index.
        /// </summary>
        private XdeRobotArticularTrajectoryPlayer currentPlayer;
        /// <summary>
        /// TrajectoryDisplayer on currentPlayer, or null, in which case the preview handlers return
        /// early.
        /// </summary>
        private TrajectoryDisplayer displayer;

        private GameObject targetPanel, titlePanel, nonePanel, validPanel, truthNodePanel, trajPreviewPanel, trajNoPreviewPanel;
        private Text targetName;
        private GameObject trajectoryDurationPanel;
        private Text trajectoryDuration;
        private Text trajectoryTiming;
        private InputField trajWidth, trajColorR, trajColorG, trajColorB, trajColorA;
        private Toggle showTraj;
        private Toggle trajectoryLoop, trajectorySmoothing;
        private Text currentValue, countValue;

        /// <summary>
        /// Zero when players is null, so the range checks and panel visibility treat that as an
        /// empty list.
        /// </summary>
        private int NumPlayers => players == null ? 0 : players.Length;

        private void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();
            trajManager = FindObjectOfType<TrajectoryManager>();

            nonePanel = transform.Find("None").gameObject;
            validPanel = transform.Find("Valid").gameObject;

            targetPanel = validPanel.transform.Find("Target").gameObject;
            targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();

            trajectoryDurationPanel = validPanel.transform.Find("Duration").gameObject;
            trajectoryTiming = trajectoryDurationPanel.transform.Find("Value").GetComponent<Text>();
            trajectoryDuration = trajectoryDurationPanel.transform.Find("Total").GetComponent<Text>();

            trajPreviewPanel = validPanel.transform.Find("Preview").gameObject;
            trajWidth = trajPreviewPanel.transform.Find("Width").GetComponentInChildren<InputField>();
            trajColorR = trajPreviewPanel.transform.Find("ColorR").GetComponentInChildren<InputField>();
            trajColorG = trajPreviewPanel.transform.Find("ColorG").GetComponentInChildren<InputField>();
            trajColorB = trajPreviewPanel.transform.Find("ColorB").GetComponentInChildren<InputField>();
            trajColorA = trajPreviewPanel.transform.Find("ColorA").GetComponentInChildren<InputField>();
            showTraj = trajPreviewPanel.transform.Find("ShowTraj").GetComponent<Toggle>();

            trajNoPreviewPanel = validPanel.transform.Find("NoPreview").gameObject;

            GameObject trajControlPanel = validPanel.transform.Find("Run").gameObject;
            trajectoryLoop = trajControlPanel.transform.Find("Loop").GetComponent<Toggle>();
            trajectorySmoothing = trajControlPanel.transform.Find("Smoothing").GetComponent<Toggle>();

            titlePanel = transform.Find("TitlePanel").gameObject;
            currentValue = titlePanel.transform.Find("TrajId").GetComponent<Text>();
            countValue = titlePanel.transform.Find("TrajCount").GetComponent<Text>();

            players = FindObjectsOfType<XdeRobotArticularTrajectoryPlayer>();
        }

        private void OnEnable()
        {
            objectManager.TargetChanged += RefreshPanels;

            // Selects the first player each time the popup opens; with no players the call is
            // rejected and the label keeps its previous text.
            SetCurrent(1);

            RefreshPanels();
        }

        private void OnDisable()
        {
            objectManager.TargetChanged -= RefreshPanels;
        }

        private void RefreshPanels()
        {
            // Visibility depends only on the player count, not on the selected target, even though
            // this runs on TargetChanged.
            targetPanel.SetActive(NumPlayers > 0);
            validPanel.SetActive(NumPlayers > 0);
            countValue.text = NumPlayers.ToString();
        }

        public void OnScrollDownTraj()
        {
            // The label text is the only stored index, so it is parsed back; moving down stops at
            // 1.
            int current = int.Parse(currentValue.text, CultureInfo.InvariantCulture.NumberFormat);
            if (current > 1)
                SetCurrent(--current);

            RefreshPanels();
        }

        public void OnScrollUpTraj()
        {
            int current = int.Parse(currentValue.text, CultureInfo.InvariantCulture.NumberFormat);
            // At the last index this guard passes, but SetCurrent rejects the next index, so the
            // label stays. With 3 players showing 3, SetCurrent(4) returns without change.
            if (current > NumPlayers)
                return;

            SetCurrent(++current);

            RefreshPanels();
        }

        protected void SetCurrent(int index)
        {
            // The label changes only for accepted indices, so a rejected index leaves both the
            // label and the selected player as they were.
            if (SetCurrentInternal(index))
                currentValue.text = index.ToString();
        }

        private bool SetCurrentInternal(int index)
        {
            bool done = true;

            // Indices are 1-based: index 1 selects players[0].
            if (index > 0 && index <= NumPlayers)
            {
                currentPlayer = players[index - 1];
                // The label restarts at 0 until Update copies the player's timing.
                trajectoryTiming.text = "0";
                trajectoryDuration.text = currentPlayer.duration.ToString("F2");
                targetName.text = currentPlayer.controller.robot.name;
                trajectoryLoop.isOn = currentPlayer.LoopEnabled;
                trajectorySmoothing.isOn = currentPlayer.SmoothingEnabled;

                displayer = currentPlayer.GetComponent<TrajectoryDisplayer>();
                // Preview fields are shown only when a displayer exists and its data holds at
                // least one state; otherwise the no-preview panel replaces them. The displayer
                // field keeps the component even when the preview is hidden.
                if (displayer != null && displayer.data != null && displayer.data.States.Count > 0)
                {
                    trajPreviewPanel.SetActive(true);
                    trajNoPreviewPanel.SetActive(false);
                    trajWidth.text = displayer.trajWidth.ToString(CultureInfo.InvariantCulture.NumberFormat);
                    trajColorR.text = displayer.trajColor.r.ToString();
                    trajColorG.text = displayer.trajColor.g.ToString();
                    trajColorB.text = displayer.trajColor.b.ToString();
                    trajColorA.text = displayer.trajColor.a.ToString();
                }
                else
                {
                    trajPreviewPanel.SetActive(false);
                    trajNoPreviewPanel.SetActive(true);
                }
            }
            else
                done = false;

            return done;
        }

        /// <summary>
        /// Declared async void so a UI event can start it; the toggle state reaches the player only
        /// when one is selected.
        /// </summary>
        public async void OnChangeLoopTrajectory()
        {
            if (currentPlayer != null)
                await currentPlayer.EnableLoopAsync(trajectoryLoop.isOn);
        }

        public async void OnChangeTrajectorySmoothing()
        {
            if (currentPlayer != null)
                await currentPlayer.EnableSmoothingAsync(trajectorySmoothing.isOn);
        }

        public void OnPlayTrajectory()
        {
            if (currentPlayer != null)
                currentPlayer.Play();
        }

        public void OnPauseTrajectory()
        {
            if (currentPlayer != null)
                currentPlayer.Pause();
        }

        public void OnStopTrajectory()
        {
            if (currentPlayer != null)
                currentPlayer.Stop();
        }

        public void OnSetTrajWidth()
        {
            if (displayer == null)
                return;
            trajManager.SetTrajWidth(displayer, float.Parse(trajWidth.text, CultureInfo.InvariantCulture.NumberFormat));
        }

        public void OnSetTrajColor()
        {
            if (displayer == null)
                return;
            // Each component is parsed as a float and cast to byte, which drops the fraction:
            // 127.9 becomes 127.
            Color32 color = new Color32((byte)float.Parse(trajColorR.text, CultureInfo.InvariantCulture.NumberFormat),
                                        (byte)float.Parse(trajColorG.text, CultureInfo.InvariantCulture.NumberFormat),
                                        (byte)float.Parse(trajColorB.text, CultureInfo.InvariantCulture.NumberFormat),
                                        (byte)float.Parse(trajColorA.text, CultureInfo.InvariantCulture.NumberFormat));
            trajManager.SetTrajColor(displayer, color);
        }

        public void OnSwitchShowTraj()
        {
            if (displayer == null)
                return;
            trajManager.ShowTraj(displayer, showTraj.isOn);
        }

        private void Update()
        {
            // Refreshes the elapsed time every frame, with two decimals, while a player is
            // selected.
            if (currentPlayer != null)
                trajectoryTiming.text = currentPlayer.timing.ToString("F2");
        }
    }
}
