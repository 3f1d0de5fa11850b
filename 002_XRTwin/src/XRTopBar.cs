/*
 * Extends the base TopBar with microphone, attendee, chat, optimize and session controls, and lays
 * all buttons out for each application mode. ApplicationController calls SetDesignButtons,
 * SetReportingButtons or SetSimulationButtons when a mode is entered. Each of these shows or hides
 * buttons, sets the play toggle, and activates or deactivates the network controls. Start turns
 * the record toggle and save requests into application commands and wires both session buttons to
 * the base launcher request.
 */
using GARTATRO.RuntimeEditor;
using LS.XRSuite.UI;
using Network;
using TMPro;
using UnityEngine;

namespace XRTwin
{
    using Network;
    
    public class XRTopBar : TopBar
    {

        /*
         * Fields 
         */
        [SerializeField]
        private MicroToggle m_microphoneToggle;
        [SerializeField]
        private XRToggle m_attendeesButton;
        [SerializeField]
        private XRToggle m_stopSessionButton;
        [SerializeField]
        private XRToggle m_leaveSessionButton;
        [SerializeField]
        private TextMeshProUGUI m_attendeesNumber;
        [SerializeField]
        private XRToggle m_chatButton;
        [SerializeField]
        private XRToggle m_optimizeButton;
        [SerializeField]
        private XRApplication m_application;

        /*
         * Getters
         */
        public MicroToggle Microphone => m_microphoneToggle;
        public XRToggle Attendees => m_attendeesButton;
        public XRToggle ChatButton => m_chatButton;
        public XRToggle Optimize => m_optimizeButton;

        /*
         * Processes
         */
        protected override void Start()
        {
            base.Start();

            // Listeners added earlier to the record toggle are removed, so only
            // OnRecordStateChanged drives recording.
            RecordButton.onValueChanged.RemoveAllListeners();
            RecordButton.onValueChanged.AddListener(OnRecordStateChanged);

            // Either session button raises the launcher request whatever its toggle value;
            // ApplicationController answers that request with its leave-session dialog.
            m_stopSessionButton.onValueChanged.AddListener(p_value => OnApplicationModeChangedToLauncher());
            m_leaveSessionButton.onValueChanged.AddListener(p_value => OnApplicationModeChangedToLauncher());
            SaveRequested += OnSaveRequested;
            m_application.ApplyUiAppearance(transform);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // RemoveAllListeners also drops any other listeners on these two buttons, not just the
            // ones added in Start.
            m_stopSessionButton.onValueChanged.RemoveAllListeners();
            m_leaveSessionButton.onValueChanged.RemoveAllListeners();
            SaveRequested -= OnSaveRequested;
        }

        /// <summary>
        /// Design shows optimize, save and a play button labelled Start in its off state, enables
        /// home, and hides recording and the network controls.
        /// </summary>
        public void SetDesignButtons(string p_project)
        {
         
            m_optimizeButton.gameObject.SetActive(true);
            SaveButton.gameObject.SetActive(true);
            ShowRecordButton(false);
            PlayButton.gameObject.SetActive(true);
            PlayText = "Start";
            ProjectName = p_project;
            HomeButton.interactable = true;
            SetPlayButton(false);
            DeactivateNetworkButtons();
        }

        /// <summary>
        /// Reporting hides optimize and play but keeps save, and leaves home enabled.
        /// </summary>
        public void SetReportingButtons(string p_project)
        {
            m_optimizeButton.gameObject.SetActive(false);
            SaveButton.gameObject.SetActive(true);
            PlayButton.gameObject.SetActive(false);
            ShowRecordButton(false);
            ProjectName = p_project;
            HomeButton.interactable = true;
            SetPlayButton(false);
            DeactivateNetworkButtons();
        }
        

        /// <summary>
        /// Simulation hides save and optimize, sets the play toggle on, and lets p_canGoToLauncher
        /// decide whether home is enabled. Solo shows a Stop play button and the record button;
        /// host or client hides play and recording and shows the network controls with the client
        /// count.
        /// </summary>
        public void SetSimulationButtons(NetworkMode p_mode, string p_project, int p_clientsNumber, bool p_canGoToLauncher, CommsController p_commsController)
        {
            m_optimizeButton.gameObject.SetActive(false);
            SaveButton.gameObject.SetActive(false);
            HomeButton.interactable = p_canGoToLauncher;
            SetPlayButton(true);

            //solo
            if (p_mode == NetworkMode.SOLO)
            {
                PlayButton.gameObject.SetActive(true);
                PlayText = "Stop";
                ShowRecordButton(true);
                
                DeactivateNetworkButtons();
            }
            else
            {
                ProjectName = p_project;
                PlayButton.gameObject.SetActive(false);
                RecordButton.gameObject.SetActive(false);
                ActivateNetworkButtons(p_mode, p_clientsNumber, p_commsController);

            }
        }

        /// <summary>
        /// The microphone toggle is reset before the comms controller initializes it. Leave-session
        /// is shown first, then the switch keeps only stop-session for HOST and only leave-session
        /// for CLIENT; any other mode keeps leave-session visible.
        /// </summary>
        private void ActivateNetworkButtons(NetworkMode p_mode, int p_clientsNumber, CommsController p_commsController)
        {
            m_microphoneToggle.gameObject.SetActive(true);
            m_microphoneToggle.Reset();
            p_commsController.InitializeMicroToggle(m_microphoneToggle);
            m_leaveSessionButton.gameObject.SetActive(true);
            m_attendeesNumber.text = p_clientsNumber.ToString();

            switch (p_mode)
            {
                case NetworkMode.HOST:
                    m_stopSessionButton.gameObject.SetActive(true);
                    m_leaveSessionButton.gameObject.SetActive(false);
                    break;
                case NetworkMode.CLIENT:
                    m_stopSessionButton.gameObject.SetActive(false);
                    m_leaveSessionButton.gameObject.SetActive(true);
                    break;
            }
        }

        /// <summary>
        /// Hides the microphone and both session buttons; the attendee count text and the attendees
        /// and chat toggles are not touched here.
        /// </summary>
        private void DeactivateNetworkButtons()
        {
            m_microphoneToggle.gameObject.SetActive(false);
            m_leaveSessionButton.gameObject.SetActive(false);
            m_stopSessionButton.gameObject.SetActive(false);
            m_leaveSessionButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// When shown, validating startrecording decides the button's state. If refused, the
        /// control is disabled and a tooltip asks for a licence upgrade; if allowed, the tooltip is
        /// disabled and its text cleared.
        /// </summary>
        private void ShowRecordButton(bool p_show)
        {
            RecordButton.gameObject.SetActive(p_show);
            if (p_show)
            {
                bool enableButton = m_application.ValidateCommand("startrecording");
                UIControl uiControl = RecordButton.GetComponent<UIControl>();
                Tooltip recordTooltip = RecordButton.GetComponent<Tooltip>();
                uiControl.SetState(enableButton);
                recordTooltip.enabled = !enableButton;
                recordTooltip.Text = enableButton ? string.Empty : "Upgrade your licence to access this feature";
            }
        }

        /// <summary>
        /// Toggle on sends startrecording and toggle off sends stoprecording.
        /// </summary>
        private void OnRecordStateChanged(bool p_value)
        {
            if (p_value)
            {
                m_application.OnExecuteCommand("startrecording");
            }
            else
            {
                m_application.OnExecuteCommand("stoprecording");
            }
        }

        /// <summary>
        /// The base bar's save request is forwarded as the savescene command.
        /// </summary>
        private void OnSaveRequested()
        {
            m_application.OnExecuteCommand("savescene");
        }
    }
}
