/*
 * Runs the create-session dialog. InitDialog sets defaults, binds the text editors to the string
 * properties and hooks up the toggles and buttons. The owner then calls Validate and drives the
 * attempt through OnConnecting, followed by OnConnected or ShowError. The buttons only raise
 * CreateSessionClicked and JoinLobbyClicked and leave the networking to listeners.
 * m_connectionMethod and m_device mirror the two toggles, and two configurators switch the layout
 * for the connection method and the network mode.
 */
using Battlehub.Utils;
using GARTATRO.RuntimeEditor;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.PlayerDevice;

namespace XRTwin.Network.UI
{
    /// <summary>
    /// Represents a dialog content for a lobby settings functionality, extending the base dialog class.
    /// This class serves as a UI interface for users to set one lobby.
    /// </summary>
    public class CreateSessionDialog : DialogContent
    {
        #region Fields

        [Header("State and infos")]
        [SerializeField]
        private UIControl m_connectionMethodControl = null;
        [SerializeField]
        private Toggle m_toggleOnline = null;
        [SerializeField]
        private ConnectionMethodConfigurator m_connectionMethodConfigurator = null;
        [SerializeField]
        private GameObject m_error = null;
        [SerializeField]
        private TextMeshProUGUI m_errorText = null;

        [Header("LAN fields")]
        [SerializeField]
        private StringEditor m_ipEditor = null;
        [SerializeField]
        private GameObject m_ipError = null;
        [SerializeField]
        private StringEditor m_portEditor = null;
        [SerializeField]
        private GameObject m_portError = null;

        [Header("WAN fields")]
        [SerializeField]
        private TextMeshProUGUI m_sessionID = null;
        [SerializeField]
        private RectTransform m_spinner = null;

        [Header("Common fields")]
        [SerializeField]
        private StringEditor m_passwordEditor = null;
        [SerializeField]
        private StringEditor m_usernameEditor = null;
        [SerializeField]
        private GameObject m_usernameError = null;
        [SerializeField]
        private UIControl m_toggleStateControl = null;
        [SerializeField]
        private Toggle m_desktopToggle = null;

        [Header("Actions")]
        [SerializeField]
        private Button m_createSessionButton = null;
        [SerializeField]
        private UIControl m_createSessionBtn = null;
        [SerializeField]
        private Button m_joinLobbyButton = null;
        [SerializeField]
        private UIControl m_joinLobbyBtn = null;
        [SerializeField]
        private CreateSessionDialogConfigurator m_configurator = null;

        /// <summary>
        /// Created only in OnConnecting, so it stays null until the first connection attempt;
        /// OnConnected and ShowError stop it, and Close checks for null first.
        /// </summary>
        private UIAnimation m_spinnerAnimation;
        private DisplayDevice m_device;
        private ConnectionMethod m_connectionMethod;

        #endregion

        #region Events
        public event Action CreateSessionClicked;
        public event Action JoinLobbyClicked;
        #endregion

        #region Properties

        public string SessionId { get; set; }
        public string Ip { get; set; }
        public string Port { get; set; }
        public string Password { get; set; }
        public string Username { get; set; }
        public DisplayDevice Device => m_device;
        public ConnectionMethod ConnectionMethod => m_connectionMethod;

        #endregion

        #region Actions methods

        /// <summary>
        /// Sets isOn before adding the listener and calls OnConnectionMethodChanged directly, so
        /// this code applies the RELAY layout once at startup rather than through a toggle event.
        /// </summary>
        protected override void InitDialog()
        {
            m_connectionMethod = ConnectionMethod.RELAY;
            m_toggleOnline.isOn = m_connectionMethod == ConnectionMethod.RELAY;
            OnConnectionMethodChanged(m_toggleOnline.isOn);
            m_toggleOnline.onValueChanged.AddListener(OnConnectionMethodChanged);

            m_createSessionBtn.SetState(true);
            m_joinLobbyBtn.SetState(false);

            // The defaults go into the properties before the editors below are bound to them: the
            // local IP, port 7777, the OS user name and an empty password.
            Ip = NetworkConnectionController.GetLocalIp();
            Port = "7777";
            Username = System.Environment.UserName;
            Password = string.Empty;
            m_device = DisplayDevice.DESKTOP;

            // Each editor is initialised with this dialog as its target and the property picked by
            // the lambda.
            m_ipEditor.Init(this, Strong.MemberInfo((CreateSessionDialog p_dialog) => p_dialog.Ip), string.Empty);
            m_portEditor.Init(this, Strong.MemberInfo((CreateSessionDialog p_dialog) => p_dialog.Port), string.Empty);
            m_usernameEditor.Init(this, Strong.MemberInfo((CreateSessionDialog p_joinSessionDialog) => p_joinSessionDialog.Username), string.Empty);
            m_passwordEditor.Init(this, Strong.MemberInfo((CreateSessionDialog p_joinSessionDialog) => p_joinSessionDialog.Password), string.Empty);


            m_desktopToggle.onValueChanged.AddListener(OnPlayerDeviceChanged);
            m_createSessionButton.onClick.AddListener(OnCreateSession);
            m_joinLobbyButton.onClick.AddListener(OnJoinLobby);

        }

        /// <summary>
        /// Clears every error marker first, then checks all fields without stopping early, so each
        /// invalid one is flagged at once. It reads the editors' input text rather than the
        /// properties. IP and port are checked only for IP_ADDRESS.
        /// </summary>
        public bool Validate()
        {
            bool isSuccess = true;

            m_ipError.SetActive(false);
            m_portError.SetActive(false);
            m_usernameError.SetActive(false);

            if (m_connectionMethod == ConnectionMethod.IP_ADDRESS)
            {
                if (string.IsNullOrEmpty(m_ipEditor.Input.text))
                {
                    isSuccess = false;
                    m_ipError.SetActive(true);
                }

                // The port must parse as a ushort: "7777" passes, while "70000", "-1" or "abc"
                // fail and show the port error.
                if (string.IsNullOrEmpty(m_portEditor.Input.text) || !ushort.TryParse(m_portEditor.Input.text, out ushort result))
                {
                    isSuccess = false;
                    m_portError.SetActive(true);
                }
            }

            if (string.IsNullOrEmpty(m_usernameEditor.Input.text))
            {
                isSuccess = false;
                m_usernameError.SetActive(true);
            }

            return isSuccess;
        }

        /// <summary>
        /// Enters the busy state: hides any earlier error, locks the close button and switches to
        /// CONNECTING. It also disables create, the device toggle and the connection method
        /// control, so those inputs can't change during the attempt.
        /// </summary>
        public void OnConnecting()
        {
            m_error.SetActive(false);
            m_parent.IsCloseButtonInteractable = false;
            m_configurator.ApplyState(NetworkMode.CONNECTING);
            m_createSessionBtn.SetState(false);
            m_toggleStateControl.SetState(false);
            m_connectionMethodControl.SetState(false);
            m_sessionID.text = "Generating session id";

            // An empty password is shown as "-"; SetTextWithoutNotify changes the field without
            // raising its change event.
            if (string.IsNullOrEmpty(m_passwordEditor.Input.text))
            {
                m_passwordEditor.Input.SetTextWithoutNotify("-");
            }

            // The spinner repeats end to beginning, each pass rotating toward -360 on z over 0.5
            // seconds, until OnConnected, ShowError or Close stops it.
            m_spinnerAnimation = new UIAnimation(UIAnimation.PlayMode.END_TO_BEGINNING, UIAnimation.RepeatMode.REPEATING);
            m_spinnerAnimation.AddTrack(p_parameters => CreateRotationAnimation(p_parameters, -360));
            m_spinnerAnimation.Run();
        }

        /// <summary>
        /// Expects OnConnecting to have run first, since it stops the spinner created there. It
        /// switches to HOST, enables joining, shows the session id and adds the caller's cancel
        /// action to the parent dialog.
        /// </summary>
        public void OnConnected(string p_sessionId, DialogAction<DialogCancelArgs> p_cancelAction)
        {
            m_parent.IsCloseButtonInteractable = true;
            m_spinnerAnimation.Stop();
            m_configurator.ApplyState(NetworkMode.HOST);
            m_joinLobbyBtn.SetState(true);
            m_sessionID.text = p_sessionId;
            m_parent.CancelAction += p_cancelAction;
        }

        /// <summary>
        /// Undoes OnConnecting after a failure: shows the message for the code, returns to SOLO,
        /// unlocks close and re-enables the controls. The layout is rebuilt because the error block
        /// has just appeared.
        /// </summary>
        public void ShowError(Error.Code p_code)
        {
            m_errorText.text = Error.GetErrorMessage(p_code);
            m_error.SetActive(true);
            m_configurator.ApplyState(NetworkMode.SOLO);
            m_parent.IsCloseButtonInteractable = true;
            m_spinnerAnimation.Stop();
            m_createSessionBtn.SetState(true);
            m_toggleStateControl.SetState(true);
            m_connectionMethodControl.SetState(true);
            ForceRebuildDialogLayout();
        }

        /// <summary>
        /// Stops a running spinner before closing the parent; the null check covers closing before
        /// any connection attempt.
        /// </summary>
        public void Close()
        {
            if (m_spinnerAnimation != null)
            {
                m_spinnerAnimation.Stop();
            }
            m_parent.Close();
        }

        private void OnCreateSession()
        {
            CreateSessionClicked?.Invoke();
        }

        private void OnJoinLobby()
        {
            JoinLobbyClicked?.Invoke();
        }

        private void OnPlayerDeviceChanged(bool p_value)
        {
            // Toggle on means DESKTOP, off means VR.
            m_device = p_value ? DisplayDevice.DESKTOP : DisplayDevice.VR;
        }

        #endregion

        #region InspectorMethods

        private void OnConnectionMethodChanged(bool p_value)
        {
            // Toggle on selects RELAY, off selects IP_ADDRESS; the layout is rebuilt because the
            // applied state can change the dialog's content.
            m_connectionMethod = p_value ? ConnectionMethod.RELAY : ConnectionMethod.IP_ADDRESS;
            m_connectionMethodConfigurator.ApplyState(m_connectionMethod);
            ForceRebuildDialogLayout();
        }

        #endregion

        private FloatAnimationInfo CreateRotationAnimation(UIAnimation.Parameters p_parameters, float p_zRot)
        {
            // Animates from the spinner's current localRotation.z to p_zRot over 0.5 seconds with
            // linear easing, feeding each value to UIAnimation.RotateZ on the given track.
            return new FloatAnimationInfo(
                    m_spinner.localRotation.z,
                    p_zRot,
                    .5f,
                    Battlehub.Utils.AnimationInfo<object, float>.EaseLinear,
                    p_parameters.animation.CreateCallback<float>(UIAnimation.RotateZ, p_parameters.track),
                    m_spinner);
        }
    }
}
