/*
 * Drives the license activation panel. Start wires the toggles, the key field and four buttons.
 * User actions become calls to delegates that an outside controller assigns: mode switching, key
 * activation, request file generation, license file installation and server connection. The view
 * never activates anything itself; an unassigned delegate just skips its final call.
 * CheckKeyFormat, when set, decides whether the online activation button is interactable as the
 * key is edited. SetActivationMode, SetServer and SetMessage let the controller push state back
 * into the panel.
 */
using LicenseManager.Core;
using LicenseManager.Utilities;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static LicenseManager.Core.LicenseBase;

namespace LicenseManager.View
{
    public class LicenseActivator : MonoBehaviour
    {
        [SerializeField] protected TMP_Text m_title;
        [Header("Activator main components")]
        [SerializeField] protected GameObject m_activatorView;
        /// <summary>
        /// Pairs a mode toggle with its error text. SetMessage writes the same message to both
        /// panels.
        /// </summary>
        [Serializable]
        public struct ActivationPanel
        {
            public Toggle check;
            public TMP_Text errorMessage;
        }

        #region Serialize Field

        [SerializeField] private ModeConfigurator m_modeConfigurator;
        [SerializeField] private StatusConfigurator m_messageConfigurator;
        [SerializeField] protected ActivationPanel m_machine;
        [SerializeField] protected ActivationPanel m_floating;
        [SerializeField] private Button m_activateNodelockButton;
        [SerializeField] private Button m_generateFileNodelockButton;
        [SerializeField] private Button m_installFileNodelockButton;
        [SerializeField] private Button m_connectFloatingButton;

        [Header("Machine Panel")]
        [SerializeField] protected TMP_InputField m_inputKey;
        [SerializeField] private Toggle m_machineMode;
        [SerializeField] private GameObject m_dropdown;
        [SerializeField] private Graphic m_online;
        [SerializeField] private Graphic m_offline;

        [Header("Floating Panel")]
        [SerializeField] protected TMP_InputField m_serverPortField_ipf;
        [SerializeField] protected TMP_InputField m_serverIPField_ipf;

        #endregion

        #region Public Properties

        public string Title { get => m_title.text; set => m_title.text = value; }

        #endregion

        #region Internal Properties

        /// <summary>
        /// Only the setters are visible outside. The view reads these privately when the matching
        /// control fires.
        /// </summary>
        internal Action<LicenseType> ActivationModeDelegate { private get; set; }
        internal Action<string> KeyDelegate { private get; set; }
        internal Action<FileActivation, KeyActivation> FileDelegate { private get; set; }
        internal Action<ServerActivation> ConnectionDelegate { private get; set; }
        internal Action<string, KeyActivation> RequestDelegate { private get; set; }
        /// <summary>
        /// Reports whether a key string has an acceptable format. While it is null, the activate
        /// button keeps its current interactable state.
        /// </summary>
        internal Func<string, bool> CheckKeyFormat { private get; set; }

        #endregion

        #region MonoBehaviour

        /// <summary>
        /// Listeners added here are removed in OnDestroy. Init repeats the key check, so a
        /// CheckKeyFormat assigned after Start still takes effect once Init is called.
        /// </summary>
        private void Start()
        {
            m_machine.check.onValueChanged.AddListener(OnActivationModeChanged);
            m_machineMode.onValueChanged.AddListener(OnMachineModeChanged);
            m_inputKey.onValueChanged.AddListener(OnKeyChanged);
            m_activateNodelockButton.onClick.AddListener(OnClickActivateNodelockOnline);
            m_generateFileNodelockButton.onClick.AddListener(OnClickGenerateRequestFile);
            m_installFileNodelockButton.onClick.AddListener(OnClickInstallLicenseFile);
            m_connectFloatingButton.onClick.AddListener(OnClickConnectToServer);

            CheckKeyFormatUIState(m_inputKey.text);
        }
        private void OnDestroy()
        {
            m_machine.check.onValueChanged.RemoveListener(OnActivationModeChanged);
            m_machineMode.onValueChanged.RemoveListener(OnMachineModeChanged);
            m_inputKey.onValueChanged.RemoveListener(OnKeyChanged);

            m_activateNodelockButton.onClick.RemoveListener(OnClickActivateNodelockOnline);
            m_generateFileNodelockButton.onClick.RemoveListener(OnClickGenerateRequestFile);
            m_installFileNodelockButton.onClick.RemoveListener(OnClickInstallLicenseFile);
            m_connectFloatingButton.onClick.RemoveListener(OnClickConnectToServer);
        }

        #endregion

        #region public functions

        /// <summary>
        /// Clears the message, shows the online visuals with the dropdown hidden, and re-evaluates
        /// the key format.
        /// </summary>
        public void Init(ColorTheme p_colorTheme)
        {
            SetMessage(string.Empty, StatusConfigurator.State.NORMAL);
            OnMachineModeChanged(false);
            CheckKeyFormatUIState(m_inputKey.text);
        }

        /// <summary>
        /// SetIsOnWithoutNotify reflects the service's mode without firing OnActivationModeChanged,
        /// so ActivationModeDelegate is not called back. Modes other than Nodelock and Server leave
        /// the panel unchanged.
        /// </summary>
        internal void SetActivationMode(LicenseBase.LicenseMode p_mode)
        {
            switch (p_mode)
            {
                case LicenseBase.LicenseMode.Nodelock:
                    m_machine.check.SetIsOnWithoutNotify(true);
                    m_modeConfigurator.ApplyState(ModeConfigurator.Mode.NODELOCK);
                    break;
                case LicenseBase.LicenseMode.Server:
                    m_floating.check.SetIsOnWithoutNotify(true);
                    m_modeConfigurator.ApplyState(ModeConfigurator.Mode.SERVER);
                    break;
            }
        }
        public void SetServer(string p_address, string p_port)
        {
            m_serverIPField_ipf.text = p_address;
            m_serverPortField_ipf.text = p_port;
        }
        public void SetMessage(string p_message, StatusConfigurator.State p_state)
        {
            // Subclasses can rewrite the text through OnMessageDisplay before it is shown.
            string message = OnMessageDisplay(p_message);
            m_machine.errorMessage.text = message;
            m_floating.errorMessage.text = message;
            m_messageConfigurator.ApplyState(p_state);
        }

        public virtual void Display(bool p_value)
        {
            m_activatorView.SetActive(p_value);
        }

        #endregion

        #region private Methods

        /// <summary>
        /// Hook for subclasses. The base returns the message unchanged.
        /// </summary>
        protected virtual string OnMessageDisplay(string p_message)
        {
            return p_message;
        }

        public void OnClickActivateNodelockOnline()
        {
            SetMessage(string.Empty, StatusConfigurator.State.NORMAL);
            // Spaces are stripped from the key and written back to the field before it is passed
            // on.
            m_inputKey.text = m_inputKey.text.Replace(" ", "");
            KeyDelegate?.Invoke(m_inputKey.text);
        }
        public void OnClickGenerateRequestFile()
        {
            SetMessage(string.Empty, StatusConfigurator.State.NORMAL);
            KeyActivation l_keyActivation = new KeyActivation(m_inputKey.text);
            string path = string.Empty;
            // When the key is not valid, no save dialog opens and the delegate receives an empty
            // path.
            if (l_keyActivation.IsValid)
            {
                path = BrowserUtility.GetSavingPath("Save activation request file", string.Empty, "ActivationRequest.xml", "XML file", "xml");
            }
            RequestDelegate?.Invoke(path, l_keyActivation);
            Debug.Log("[LicenceController] OnClickGenerateRequestFile - Generation Succeed: The activation file has been successfully generated.\nPlease send it to Northwind Studios.");
        }

        public void OnClickInstallLicenseFile()
        {
            SetMessage(string.Empty, StatusConfigurator.State.NORMAL);
            string file = BrowserUtility.GetLoadingPath("Open activation file", "", "XML file", "xml");
            FileActivation l_activation = new FileActivation(file);
            // The chosen file and the current key text both go to FileDelegate unchecked.
            // Validation is left to the delegate.
            KeyActivation l_keyActivation = new KeyActivation(m_inputKey.text);
            FileDelegate?.Invoke(l_activation, l_keyActivation);
        }

        public void OnClickConnectToServer()
        {
            SetMessage(string.Empty, StatusConfigurator.State.NORMAL);
            // Spaces are removed from both fields and written back, so the user sees the cleaned
            // values. The delegate runs only if ServerActivation reports them valid; otherwise the
            // message simply stays cleared.
            m_serverPortField_ipf.text = m_serverPortField_ipf.text.Replace(" ", "");
            m_serverIPField_ipf.text = m_serverIPField_ipf.text.Replace(" ", "");
            ServerActivation l_activation = new ServerActivation(m_serverIPField_ipf.text, m_serverPortField_ipf.text);
            if (l_activation.IsValid)
            {
                ConnectionDelegate?.Invoke(l_activation);
            }
        }

        /// <summary>
        /// Subclasses can override this to change how the format result is shown. The base only
        /// toggles the online activate button.
        /// </summary>
        protected virtual void OnKeyFormatChecked(bool p_value) 
        {
            m_activateNodelockButton.interactable = p_value; 
        }
        private void CheckKeyFormatUIState(string p_key)
        {
            if (CheckKeyFormat != null)
            {
                OnKeyFormatChecked(CheckKeyFormat(p_key));
            }
        }
        #region Event

        /// <summary>
        /// Trims leading and trailing whitespace on every edit, then re-evaluates the activate
        /// button.
        /// </summary>
        private void OnKeyChanged(string p_key)
        {
            m_inputKey.text = p_key.Trim();
            CheckKeyFormatUIState(m_inputKey.text);
        }

        private void OnActivationModeChanged(bool p_value)
        {
            // A toggle that is on means node-locked: the panel shows NODELOCK and the delegate
            // gets NODELOCK. Off selects SERVER and FLOATING.
            m_modeConfigurator.ApplyState((p_value) ? ModeConfigurator.Mode.NODELOCK : ModeConfigurator.Mode.SERVER);
            ActivationModeDelegate?.Invoke((p_value) ? LicenseType.NODELOCK : LicenseType.FLOATING);
        }

        /// <summary>
        /// On shows the dropdown and the offline graphic and hides the online one; off does the
        /// reverse. The graphics are hidden by alpha rather than deactivated.
        /// </summary>
        private void OnMachineModeChanged(bool p_value)
        {
            m_dropdown.SetActive(p_value);
            m_online.canvasRenderer.SetAlpha((p_value) ? 0 : 1);
            m_offline.canvasRenderer.SetAlpha((p_value) ? 1 : 0);
        }
        #endregion
        #endregion
    }

}
