/*
 * Collects the details needed to join a networked session and moves the dialog through input,
 * connecting and error states. InitDialog selects the relay method, binds the string editors to
 * the SessionId, Ip, Port, Password and Username properties, and wires the toggles and buttons. A
 * join click only raises JoinSessionClicked with the dialog itself. The subscriber reads the
 * properties, can call Validate, and then calls EnterConnectingState followed by ShowError or
 * OnConnectionSucceeded. Both of those later calls stop the spinner animation that
 * EnterConnectingState creates, so EnterConnectingState has to run first.
 */
using System;
using System.Text;
using Battlehub.Utils;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.PlayerDevice;
using DisplayDevice = XRTwin.PlayerDevice.DisplayDevice;

namespace XRTwin.Network.UI
{
    public class JoinSessionDialog : DialogContent
    {
        [Header("State and infos")]
        [SerializeField] TextMeshProUGUI m_description;
        [SerializeField] GameObject m_loggingFeedback;
        [SerializeField] Toggle m_toggleOnline;
        [Header("LAN fields")]
        [SerializeField] StringEditor m_ipEditor;
        [SerializeField] GameObject m_ipError;
        [SerializeField] StringEditor m_portEditor;
        [SerializeField] GameObject m_portError;
        [Header("WAN fields")]
        [SerializeField] StringEditor m_sessionIdEditor;
        [SerializeField] GameObject m_sessionIdError;
        [SerializeField] RectTransform m_spinner;
        [Header("Common fields")]
        [SerializeField] StringEditor m_passwordEditor;
        [SerializeField] StringEditor m_usernameEditor;
        [SerializeField] GameObject m_usernameError;
        [SerializeField] Toggle m_desktopToggle;
        [Header("Actions")]
        [SerializeField] XRButton m_cancelButton;
        [SerializeField] XRButton m_joinButton;
        [SerializeField] GameObject m_error;
        [SerializeField] TextMeshProUGUI m_errorText;
        [SerializeField] UIControl m_control;
        [SerializeField] ConnectionMethodConfigurator m_connectionMethodConfigurator;

        /// <summary>
        /// Created anew by each EnterConnectingState call and null before the first one; ShowError
        /// and OnConnectionSucceeded stop it.
        /// </summary>
        UIAnimation m_spinnerAnimation;
        /// <summary>
        /// Set to DESKTOP in InitDialog and afterwards changed only by the desktop toggle; exposed
        /// read-only through Device.
        /// </summary>
        DisplayDevice m_device;
        ConnectionMethod m_connectionMethod;

        public event Action<JoinSessionDialog> JoinSessionClicked;

        /// <summary>
        /// InitDialog binds each string editor to one of these properties through its member info.
        /// </summary>
        public string SessionId { get; set; }
        public string Ip { get; set; }
        public string Port { get; set; }
        public string Password { get; set; }
        public string Username { get; set; }
        public DisplayDevice Device => m_device;
        public ConnectionMethod ConnectionMethod => m_connectionMethod;


        protected override void InitDialog()
        {
            // Initial configuration
            m_connectionMethod = ConnectionMethod.RELAY;
            // The toggle is on for relay and off for IP address. The handler is called directly
            // because its listener is attached only on the next line, so setting isOn here does
            // not reach it; attaching the listener afterwards also avoids running the handler
            // twice.
            m_toggleOnline.isOn = m_connectionMethod == ConnectionMethod.RELAY;
            OnConnectionMethodChanged(m_toggleOnline.isOn);
            m_toggleOnline.onValueChanged.AddListener(OnConnectionMethodChanged);

            // Editors
            Password = string.Empty;
            // The username defaults to the operating system account name, so the field usually
            // starts filled; the password starts empty.
            Username = Environment.UserName;
            m_device = DisplayDevice.DESKTOP;
            m_sessionIdEditor.Init(this, Strong.MemberInfo((JoinSessionDialog p_dialog) => p_dialog.SessionId), placeholder: string.Empty);
            m_ipEditor.Init(this, Strong.MemberInfo((JoinSessionDialog p_dialog) => p_dialog.Ip), placeholder: string.Empty);
            m_portEditor.Init(this, Strong.MemberInfo((JoinSessionDialog p_dialog) => p_dialog.Port), placeholder: string.Empty);
            m_passwordEditor.Init(this, Strong.MemberInfo((JoinSessionDialog p_dialog) => p_dialog.Password), placeholder: string.Empty);
            m_usernameEditor.Init(this, Strong.MemberInfo((JoinSessionDialog p_dialog) => p_dialog.Username), placeholder: string.Empty);            
            m_desktopToggle.onValueChanged.AddListener(OnPlayerDeviceChanged);

            // Buttons
            m_joinButton.onClick.AddListener(OnJoinSessionClicked);
            m_cancelButton.onClick.AddListener(() => { m_parent.Close(); });
        }

        /// <summary>
        /// Checks the raw editor text, not the bound properties, and flags every failing field at
        /// once instead of stopping at the first; it returns true only when all required fields
        /// pass.
        /// </summary>
        public bool Validate()
        {
            bool success = true;
            // Clearing every marker first makes a marker from an earlier failed attempt disappear
            // once its field is corrected.
            m_ipError.SetActive(false);
            m_portError.SetActive(false);
            m_sessionIdError.SetActive(false);
            m_usernameError.SetActive(false);
            if (m_connectionMethod == ConnectionMethod.IP_ADDRESS)
            {
                if (string.IsNullOrEmpty(m_ipEditor.Input.text))
                {
                    success = false;
                    m_ipError.SetActive(true);
                }
                // The port must parse as an unsigned 16-bit number: "8080" passes, while "70000",
                // "-1" and "80a" fail and show the port error.
                if (string.IsNullOrEmpty(m_portEditor.Input.text) || !ushort.TryParse(m_portEditor.Input.text, out _))
                {
                    success = false;
                    m_portError.SetActive(true);
                }
            }
            else if (m_connectionMethod == ConnectionMethod.RELAY && m_sessionIdEditor.Input.text.Length != 6)
            {
                success = false;
                m_sessionIdError.SetActive(true);
            }
            if (string.IsNullOrEmpty(m_usernameEditor.Input.text))
            {
                success = false;
                m_usernameError.SetActive(true);
            }
            return success;
        }

        /// <summary>
        /// Switches to the waiting look by hiding the error and description, showing the logging
        /// feedback, locking the controls and the close button, and starting the looping spinner.
        /// </summary>
        public void EnterConnectingState()
        {
            m_error.SetActive(false);
            m_description.gameObject.SetActive(false);
            m_loggingFeedback.SetActive(true);
            m_control.SetState(false);
            m_parent.IsCloseButtonInteractable = false;
            m_spinnerAnimation = new UIAnimation(UIAnimation.PlayMode.PlayForward, UIAnimation.RepeatMode.Loop);
            // On each loop the spinner turns around Z from its current localRotation.z value to
            // -360 over half a second at linear speed.
            m_spinnerAnimation.AddTrack(p_parameters => CreateRotationAnimation(p_parameters, -360));
            m_spinnerAnimation.Run(null);
        }

        /// <summary>
        /// Reverses EnterConnectingState and shows the message for the code. The layout is rebuilt
        /// because the error text and the description change the dialog's size.
        /// </summary>
        public void ShowError(Error.Code p_code)
        {
            m_errorText.text = Error.GetErrorMessage(p_code);
            m_error.SetActive(true);
            m_description.gameObject.SetActive(true);
            m_control.SetState(true);
            m_parent.IsCloseButtonInteractable = true;
            // The animation exists only if EnterConnectingState has run.
            m_spinnerAnimation.Stop();
            m_loggingFeedback.SetActive(false);
            m_joinButton.SetInteractable(true);
            ForceRebuildDialogLayout();
        }

        public void OnConnectionSucceeded() {
            // Like ShowError, this needs the spinner created by EnterConnectingState.
            m_spinnerAnimation.Stop();
            m_parent.Close();
        }

        void OnConnectionMethodChanged(bool p_value) {
            // On means relay and off means IP address. The configurator switches the visible
            // fields, and the description names either the session id or the ip address and port.
            m_connectionMethod = p_value ? ConnectionMethod.RELAY : ConnectionMethod.IP_ADDRESS;
            m_connectionMethodConfigurator.ApplyState(m_connectionMethod);
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("Please enter the {0} and password provided by your host in order to join the session.", m_connectionMethod == ConnectionMethod.RELAY ? "session id" : "ip address, port");
            m_description.text = stringBuilder.ToString();
            // The two descriptions differ in length, so the layout is rebuilt to fit the new text.
            ForceRebuildDialogLayout();
        }

        void OnPlayerDeviceChanged(bool p_value)
        {
            // There are only two outcomes: the toggle on gives DESKTOP, and off gives VR.
            m_device = p_value ? DisplayDevice.DESKTOP : DisplayDevice.VR;
        }

        void OnJoinSessionClicked()
        {
            // No validation happens here. Subscribers get the dialog itself and read its
            // properties, Device and ConnectionMethod.
            JoinSessionClicked?.Invoke(this);
        }

        FloatAnimationInfo CreateRotationAnimation(UIAnimation.Parameters p_parameters, float p_zRot)
        {
            return new FloatAnimationInfo(m_spinner.localRotation.z,
                                          p_zRot,
                                          0.5f,
                                          AnimationInfo<object, float>.EaseLinear,
                                          p_parameters.animation.CreateCallback<float>(UIAnimation.RotateZ, p_parameters.track),
                                          m_spinner);
        }
    }
}
