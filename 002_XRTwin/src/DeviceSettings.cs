/*
 * Edits the settings of one device in a dialog with three panels: hardware, simulation and
 * buttons. Start fills every input from DeviceController for the device at m_index and builds a
 * working copy, m_virtuoseConfigTemp. The field handlers then update that copy whenever their text
 * parses. The dialog's OK button raises Apply with the working copy and a flag telling whether it
 * differs from the config read at start. Index and DeviceController must be set before Start runs,
 * because RefreshPanel reads through them. While the hardware panel is active, Update re-reads the
 * live trigger value every frame, and a test button checks the typed address asynchronously.
 */
using GARTATRO.RuntimeEditor;
using System.Collections;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace XRTwin
{
    /// <summary>
    /// Dialog content whose state lives in two config values: the one read from the controller,
    /// used as the baseline, and the working copy that the handlers edit and Apply publishes.
    /// </summary>
    public class DeviceSettings : DialogContent
    {
        /// <summary>
        /// The three toggles pick which panel is shown; ToggleUI gives hardware priority, then
        /// simulation, then buttons.
        /// </summary>
        [Header("UI")]
        [SerializeField]
        private Toggle m_hardwareToggle;
        [SerializeField]
        private Toggle m_simulationToggle;
        [SerializeField]
        private Toggle m_buttonsToggle;
        [SerializeField]
        private GameObject m_hardwarePanel;
        [SerializeField]
        private GameObject m_simulationPanel;
        [SerializeField]
        private GameObject m_buttonsPanel;

        [Header("Hardware")]
        [SerializeField]
        private TMP_InputField m_ip;
        [SerializeField]
        private TMP_InputField m_port;
        [SerializeField]
        private Button m_connection;
        [SerializeField]
        private Image m_connectionBackground;
        [SerializeField]
        private TextMeshProUGUI m_connectionText;
        /// <summary>
        /// Sprites and colours used by SetVirtuoseConnectionMode: the idle sprite for IDLE and
        /// TESTING, the result sprite tinted with the success or failure colour otherwise.
        /// </summary>
        [SerializeField]
        private Sprite m_connectionIdle;
        [SerializeField]
        private Sprite m_connectionResult;
        [SerializeField]
        private Color m_connectionSucced;
        [SerializeField]
        private Color m_connectionFailed;

        /// <summary>
        /// Live trigger reading, rewritten every frame by Update while the hardware panel is
        /// active.
        /// </summary>
        [SerializeField]
        private TMP_Text m_currentAngle;
        [SerializeField]
        private TMP_InputField m_openAngle;
        [SerializeField]
        private TMP_InputField m_closeAngle;
        [SerializeField]
        private TMP_Dropdown m_triggerSource;
        [SerializeField]
        private TMP_InputField m_triggerInput;

        /// <summary>
        /// On maps the base frame's x to 90, off maps it to -90 (see OnChangeVirtuoseBaseFrame).
        /// </summary>
        [SerializeField]
        private Toggle m_upSideDown;
        [SerializeField]
        private TMP_InputField m_verticalRotation;

        [Header("Simulation")]
        [SerializeField]
        private TMP_InputField m_forceFactor;
        [SerializeField]
        private TMP_InputField m_translationFactor;
        [SerializeField]
        private Toggle m_speedControl;
        /// <summary>
        /// Layout root rebuilt immediately after the simulation or speed panel changes visibility,
        /// so sizes are right in the same frame.
        /// </summary>
        [SerializeField]
        private RectTransform m_amplificateurFactor;
        [SerializeField]
        private RectTransform m_speedPanel;
        [SerializeField]
        private TMP_InputField m_speedFactor;
        /// <summary>
        /// Dropdown index 0 means translation and rotation, 1 translation only, and any other index
        /// rotation only.
        /// </summary>
        [SerializeField]
        private TMP_Dropdown m_controlMode;

        /// <summary>
        /// FormerlySerializedAs keeps scene references that were saved under the earlier field
        /// name.
        /// </summary>
        [FormerlySerializedAs("m_sphereRaduisPanel")]
        [SerializeField]
        private GameObject m_sphereRadiusPanel;
        [FormerlySerializedAs("m_sphereRaduis")]
        [SerializeField]
        private TMP_InputField m_sphereRadius;
        [SerializeField]
        private GameObject m_coneAnglePanel;
        [SerializeField]
        private TMP_InputField m_coneAngle;

        [SerializeField]
        private TMP_InputField m_translationStiffness;
        [SerializeField]
        private TMP_InputField m_translationDamping;
        [SerializeField]
        private TMP_InputField m_rotationonStiffness;
        [SerializeField]
        private TMP_InputField m_rotationonDamping;

        /// <summary>
        /// Button fields hold integer button indices, parsed with int.TryParse.
        /// </summary>
        [Header("Buttons")]
        [SerializeField]
        private TMP_InputField m_pressedButton;
        [SerializeField]
        private TMP_InputField m_attach;
        [SerializeField]
        private TMP_InputField m_detach;
        [SerializeField]
        private TMP_InputField m_gripperRotPlus;
        [SerializeField]
        private TMP_InputField m_gripperRotMinus;
        [SerializeField]
        private TMP_InputField m_lock;

        /// <summary>
        /// Source of every value shown; each getter is called with m_index.
        /// </summary>
        private DeviceController m_deviceController;
        /// <summary>
        /// Config read from the controller at the start of RefreshPanel; it is the baseline for the
        /// changed flag and supplies the base frame's z.
        /// </summary>
        private VirtuoseController.VirtuoseConfig m_virtuoseConfig;
        /// <summary>
        /// Working copy edited by the handlers and passed to Apply; RefreshPanel fills it before
        /// any handler runs.
        /// </summary>
        private VirtuoseController.VirtuoseConfig m_virtuoseConfigTemp;

        /// <summary>
        /// Set in Start to a permissive float style and the invariant culture, so every parse and
        /// ToString uses '.' as the decimal separator whatever the system locale.
        /// </summary>
        private NumberStyles m_numberStyle;
        private CultureInfo m_cultureInfo;

        /// <summary>
        /// The address is kept as separate ip and port parts, so editing one part rebuilds the full
        /// address with the other part unchanged.
        /// </summary>
        private string m_portAddress;
        private string m_ipAddress;

        private int m_index;

        /// <summary>
        /// Raised by the OK button with the working copy and true when it is not Equal to the
        /// baseline config.
        /// </summary>
        public event System.Action<VirtuoseController.VirtuoseConfig, bool> Apply;

        /// <summary>
        /// Write-only inputs, read by RefreshPanel during Start, so both must be assigned before
        /// Start.
        /// </summary>
        public int Index { set { m_index = value; } }
        public DeviceController DeviceController { set { m_deviceController = value; } }

        /// <summary>
        /// Visual states of the connection test button.
        /// </summary>
        private enum VirtuoseConnectionTest
        {
            IDLE,
            TESTING,
            SUCCESS,
            FAILURE
        }

        /// <summary>
        /// Sets up the parent dialog with an OK button labelled Apply and no cancel button; the
        /// OkAction here does nothing until Start replaces it.
        /// </summary>
        protected override void InitDialog()
        {
            m_parent.IsOkVisible = true;
            m_parent.OkText = "Apply";
            m_parent.OkAction = (sender, args) =>
            {
                return;
            };
            m_parent.IsCancelVisible = false;
        }

        protected override void Start()
        {
            base.Start();
            // With these flags under the invariant culture, "1,000.5" parses to 1000.5 and "-2e3"
            // to -2000.
            m_numberStyle = NumberStyles.Float | NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowExponent | NumberStyles.AllowThousands;
            m_cultureInfo = CultureInfo.InvariantCulture;

            // Each listed field gets its own InputFieldConvertDecimalSeparator wrapper; the
            // instances are not stored.
            new InputFieldConvertDecimalSeparator(m_ip);
            new InputFieldConvertDecimalSeparator(m_openAngle);
            new InputFieldConvertDecimalSeparator(m_closeAngle);
            new InputFieldConvertDecimalSeparator(m_triggerInput);
            new InputFieldConvertDecimalSeparator(m_verticalRotation);
            new InputFieldConvertDecimalSeparator(m_translationFactor);
            new InputFieldConvertDecimalSeparator(m_forceFactor);
            new InputFieldConvertDecimalSeparator(m_speedFactor);
            new InputFieldConvertDecimalSeparator(m_sphereRadius);
            new InputFieldConvertDecimalSeparator(m_coneAngle);
            new InputFieldConvertDecimalSeparator(m_translationStiffness);
            new InputFieldConvertDecimalSeparator(m_translationDamping);
            new InputFieldConvertDecimalSeparator(m_rotationonStiffness);
            new InputFieldConvertDecimalSeparator(m_attach);
            new InputFieldConvertDecimalSeparator(m_detach);
            new InputFieldConvertDecimalSeparator(m_gripperRotPlus);
            new InputFieldConvertDecimalSeparator(m_gripperRotMinus);
            new InputFieldConvertDecimalSeparator(m_lock);

            // Text fields update the working copy on end-edit, so a value is parsed once when
            // editing finishes and not on every keystroke.
            m_port.onEndEdit.AddListener(OnPortChanged);
            m_ip.onEndEdit.AddListener(OnIpChanged);
            m_connection.onClick.AddListener(OnTestVirtuoseConnection);

            // The argument is ignored; the handler reads the dropdown's value itself.
            m_triggerSource.onValueChanged.AddListener((p_data) => OnTriggerSourceChanged());

            m_triggerInput.onEndEdit.AddListener((string p_data) => OnTriggerInputChanged());
            m_openAngle.onEndEdit.AddListener((string p_data) => OnOpenAngleChanged());
            m_closeAngle.onEndEdit.AddListener((string p_data) => OnCloseAngleChanged());

            // All three tab toggles run ToggleUI, which decides from their isOn states rather than
            // from the toggle that fired.
            m_hardwareToggle.onValueChanged.AddListener((bool p_data) => ToggleUI());
            m_simulationToggle.onValueChanged.AddListener((bool p_data) => ToggleUI());
            m_buttonsToggle.onValueChanged.AddListener((bool p_data) => ToggleUI());

            m_controlMode.onValueChanged.AddListener((p_data) =>
            {
                UpdateControlMode(p_data);
            });
            m_speedControl.onValueChanged.AddListener((p_data) => UpdateSpeedPanel(p_data));

            // Both the upside-down toggle and the vertical-rotation field rebuild the whole base
            // frame.
            m_upSideDown.onValueChanged.AddListener((p_data) => OnChangeVirtuoseBaseFrame());
            m_verticalRotation.onEndEdit.AddListener((p_data) => OnChangeVirtuoseBaseFrame());

            m_translationFactor.onEndEdit.AddListener(OnTranslationFactorChanged);

            m_forceFactor.onEndEdit.AddListener(OnChangeVirtuoseForceFactor);
            m_speedFactor.onEndEdit.AddListener((p_data) => OnChangeVirtuoseSpeedFactor());

            m_sphereRadius.onEndEdit.AddListener((p_data) => OnChangeVirtuoseSphereRadius());
            m_coneAngle.onEndEdit.AddListener((p_data) => OnChangeVirtuoseConeAngles());

            m_translationStiffness.onEndEdit.AddListener((p_data) => OnChangeVirtuosetranslationStiffness());
            m_translationDamping.onEndEdit.AddListener((p_data) => OnChangeVirtuoseTranslationDamping());
            m_rotationonStiffness.onEndEdit.AddListener((p_data) => OnChangeVirtuoseRotationonStiffness());
            m_rotationonDamping.onEndEdit.AddListener((p_data) => OnChangeVirtuoseRotationonDamping());

            m_attach.onEndEdit.AddListener((p_data) => OnButtonsAttachChanged());
            m_detach.onEndEdit.AddListener((p_data) => OnButtonsDetachChanged());
            m_gripperRotPlus.onEndEdit.AddListener((p_data) => OnGripperRotPlusChanged());
            m_gripperRotMinus.onEndEdit.AddListener((p_data) => OnGripperRotMinusChanged());
            m_lock.onEndEdit.AddListener((p_data) => OnButtonsLockChanged());

            // Runs after the listeners are attached. Setting a toggle's isOn or a dropdown's value
            // here fires onValueChanged when the value actually changes, so the control-mode
            // panels, speed panel and base frame sync through their handlers. Setting an input's
            // text does not fire onEndEdit, which is why RefreshPanel writes those values into the
            // working copy itself.
            RefreshPanel();

            // Replaced only now, once RefreshPanel has filled the working copy the handler
            // publishes.
            m_parent.OkAction = (sender, args) =>
            {
                OnConfigModified();
            };

            // ToggleUI is called explicitly because setting isOn raises no event when the toggle
            // was already on.
            m_hardwareToggle.isOn = true;
            ToggleUI();
        }

        /// <summary>
        /// Clears listeners on the controls after the base class teardown.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            m_port.onEndEdit.RemoveAllListeners();
            m_ip.onEndEdit.RemoveAllListeners();
            m_connection.onClick.RemoveAllListeners();
            m_triggerSource.onValueChanged.RemoveAllListeners();
            m_triggerInput.onValueChanged.RemoveAllListeners();
            m_openAngle.onValueChanged.RemoveAllListeners();
            m_closeAngle.onValueChanged.RemoveAllListeners();
            m_hardwareToggle.onValueChanged.RemoveAllListeners();
            m_simulationToggle.onValueChanged.RemoveAllListeners();
            m_buttonsToggle.onValueChanged.RemoveAllListeners();
            m_controlMode.onValueChanged.RemoveAllListeners();
            m_speedControl.onValueChanged.RemoveAllListeners();
            m_upSideDown.onValueChanged.RemoveAllListeners();
            m_verticalRotation.onValueChanged.RemoveAllListeners();
            m_translationFactor.onValueChanged.RemoveAllListeners();
            m_forceFactor.onEndEdit.RemoveAllListeners();
            m_speedFactor.onEndEdit.RemoveAllListeners();
            m_sphereRadius.onValueChanged.RemoveAllListeners();
            m_coneAngle.onValueChanged.RemoveAllListeners();
            m_translationStiffness.onValueChanged.RemoveAllListeners();
            m_translationDamping.onValueChanged.RemoveAllListeners();
            m_rotationonStiffness.onValueChanged.RemoveAllListeners();
            m_rotationonDamping.onValueChanged.RemoveAllListeners();
            m_attach.onValueChanged.RemoveAllListeners();
            m_detach.onValueChanged.RemoveAllListeners();
            m_gripperRotPlus.onValueChanged.RemoveAllListeners();
            m_gripperRotMinus.onValueChanged.RemoveAllListeners();
            m_lock.onValueChanged.RemoveAllListeners();
        }

        /// <summary>
        /// Fills the UI and the working copy from the controller. If settings are registered but
        /// not yet applied, the address, claw, trigger, buttons and base frame come from the stored
        /// config. Otherwise each of them comes from a live getter and is copied field by field
        /// into the working copy. Both paths then read the force factor, translation factor, speed
        /// control and gains from live getters.
        /// </summary>
        private void RefreshPanel()
        {
            m_virtuoseConfig = m_deviceController.GetVirtuoseSettings(m_index);
            var l_isRegistered = m_deviceController.HasVirtuoseSettingsLoaded(m_index);
            var l_isApplayed = m_deviceController.IsSettingsApplayed(m_index);

            if (l_isRegistered && !l_isApplayed)
            {
                // Starts the working copy from the stored config; the fields after this block
                // overwrite parts of it with live values.
                m_virtuoseConfigTemp = m_virtuoseConfig;
                // Accepts "ip:port" or "ip#port". For example, "host#5000" gives ip "host" and
                // port "5000". Text without a separator, or with more than one, leaves the port
                // empty.
                string l_ipPercentPort = m_virtuoseConfig.address;
                if (l_ipPercentPort.Contains(':'))
                {
                    string[] l_addressData = l_ipPercentPort.Split(':');
                    m_ipAddress = l_addressData[0];
                    m_portAddress = l_addressData.Length == 2 ? l_addressData[1] : string.Empty;
                }
                else
                {
                    string[] l_addressData = l_ipPercentPort.Split('#');
                    m_ipAddress = l_addressData[0];
                    m_portAddress = l_addressData.Length == 2 ? l_addressData[1] : string.Empty;
                }
                m_ip.text = m_ipAddress;
                m_port.text = m_portAddress;

                // The current trigger reading is shown only in this branch.
                m_currentAngle.text = m_deviceController.GetVirtuoseTriggerValue(m_index, m_virtuoseConfig.triggerSource, m_virtuoseConfig.triggerIndex);
                m_openAngle.text = m_virtuoseConfig.clawMax.ToString(m_cultureInfo);
                m_closeAngle.text = m_virtuoseConfig.clawMin.ToString(m_cultureInfo);
                m_triggerSource.value = m_virtuoseConfig.triggerSource;
                m_triggerInput.text = m_virtuoseConfig.triggerIndex.ToString(m_cultureInfo);

                Vector3 l_baseFrame = m_virtuoseConfig.baseFrame;
                // Upside down only when x is exactly 90 or -270; any other x, including values
                // close to these, counts as not upside down.
                m_upSideDown.isOn = l_baseFrame.x.Equals(90.0f) || l_baseFrame.x.Equals(-270.0f);
                m_verticalRotation.text = l_baseFrame.y.ToString(m_cultureInfo);

                m_attach.text = m_virtuoseConfig.attachButton.ToString(m_cultureInfo);
                m_detach.text = m_virtuoseConfig.detachButton.ToString(m_cultureInfo);
                m_gripperRotPlus.text = m_virtuoseConfig.clawPlusButton.ToString(m_cultureInfo);
                m_gripperRotMinus.text = m_virtuoseConfig.clawMinusButton.ToString(m_cultureInfo);
                m_lock.text = m_virtuoseConfig.lockButton.ToString(m_cultureInfo);
            }
            else
            {
                // Same address split as above, applied to the live address string.
                string l_ipPercentPort = m_deviceController.GetVirtuoseAddress(m_index);
                if (l_ipPercentPort.Contains(':'))
                {
                    string[] l_addressData = l_ipPercentPort.Split(':');
                    m_ipAddress = l_addressData[0];
                    m_portAddress = l_addressData.Length == 2 ? l_addressData[1] : string.Empty;
                }
                else
                {
                    string[] l_addressData = l_ipPercentPort.Split('#');
                    m_ipAddress = l_addressData[0];
                    m_portAddress = l_addressData.Length == 2 ? l_addressData[1] : string.Empty;
                }
                m_ip.text = m_ipAddress;
                m_port.text = m_portAddress;

                // Keeps the raw address with whatever separator it had; only an edit to the ip or
                // port rewrites it with '#'.
                m_virtuoseConfigTemp.address = l_ipPercentPort;
                float l_min;
                float l_max;
                int l_plusButton;
                int l_minusButton;
                int l_triggerType;
                int l_triggerIndex;
                // Each claw value goes both into its field and into the working copy, because
                // filling the field fires no end-edit handler.
                m_deviceController.GetVirtuoseClawConfiguration(m_index, out l_min, out l_max, out l_plusButton, out l_minusButton, out l_triggerType, out l_triggerIndex);
                m_closeAngle.text = l_min.ToString(m_cultureInfo);
                m_virtuoseConfigTemp.clawMin = l_min;
                m_openAngle.text = l_max.ToString(m_cultureInfo);
                m_virtuoseConfigTemp.clawMax = l_max;
                m_gripperRotPlus.text = l_plusButton.ToString(m_cultureInfo);
                m_virtuoseConfigTemp.clawPlusButton = l_plusButton;
                m_gripperRotMinus.text = l_minusButton.ToString(m_cultureInfo);
                m_virtuoseConfigTemp.clawMinusButton = l_minusButton;
                m_triggerSource.value = l_triggerType;
                m_virtuoseConfigTemp.triggerSource = l_triggerType;
                m_triggerInput.text = l_triggerIndex.ToString(m_cultureInfo);
                m_virtuoseConfigTemp.triggerIndex = l_triggerIndex;

                int l_attachButton, l_detachButton, l_lockButton;
                // The button indices are shown first and copied into the working copy after the
                // base frame is read.
                m_deviceController.GetVirtuoseButtons(m_index, out l_attachButton, out l_detachButton, out l_lockButton);
                m_attach.text = l_attachButton.ToString(m_cultureInfo);
                m_detach.text = l_detachButton.ToString(m_cultureInfo);
                m_lock.text = l_lockButton.ToString(m_cultureInfo);

                Vector3 l_baseFramePost = m_deviceController.GetVirtuoseBaseFrame(m_index);
                m_upSideDown.isOn = l_baseFramePost.x.Equals(90.0f) || l_baseFramePost.x.Equals(-270.0f);
                m_verticalRotation.text = l_baseFramePost.y.ToString(m_cultureInfo);

                m_virtuoseConfigTemp.attachButton = l_attachButton;
                m_virtuoseConfigTemp.detachButton = l_detachButton;
                m_virtuoseConfigTemp.lockButton = l_lockButton;
                // The working copy takes the live base frame unchanged, including its x.
                m_virtuoseConfigTemp.baseFrame = l_baseFramePost;
            }

            // Each getter is called twice, once for the text and once for the working copy.
            m_forceFactor.text = m_deviceController.GetVirtuoseForceFactor(m_index).ToString(m_cultureInfo);
            m_virtuoseConfigTemp.virtuoseForceFactor = m_deviceController.GetVirtuoseForceFactor(m_index);

            m_translationFactor.text = m_deviceController.GetTranslationFactor(m_index).ToString(m_cultureInfo);
            m_virtuoseConfigTemp.translationFactor = m_deviceController.GetTranslationFactor(m_index);

            {
                double l_factor;
                bool l_activeTranslation;
                bool l_activeRotation;
                double l_sphereRadius;
                double l_coneAngle;
                // Speed control returns a factor, two on/off flags, a sphere radius and a cone
                // angle.
                m_deviceController.GetVirtuoseSpeedControl(m_index, out l_factor, out l_activeTranslation, out l_sphereRadius, out l_activeRotation, out l_coneAngle);
                m_speedFactor.text = l_factor.ToString(m_cultureInfo);
                m_virtuoseConfigTemp.controlFactor = l_factor;
                m_virtuoseConfigTemp.controlRadius = l_sphereRadius;
                m_virtuoseConfigTemp.controlAngle = l_coneAngle;

                m_virtuoseConfigTemp.controlTranslationActive = l_activeTranslation;
                m_virtuoseConfigTemp.controlRotationActive = l_activeRotation;

                // The two flags choose the dropdown index; for example, translation on and
                // rotation off selects index 1 and switches speed control on.
                if (l_activeTranslation && l_activeRotation)
                {
                    m_controlMode.value = 0;
                    m_speedControl.isOn = true;
                }
                else if (l_activeTranslation && !l_activeRotation)
                {
                    m_controlMode.value = 1;
                    m_speedControl.isOn = true;
                }
                else if (!l_activeTranslation && l_activeRotation)
                {
                    m_controlMode.value = 2;
                    m_speedControl.isOn = true;
                }
                else
                {
                    // With both flags off, the dropdown keeps its current index and only the speed
                    // toggle is switched off.
                    m_speedControl.isOn = false;
                }

                m_sphereRadius.text = l_sphereRadius.ToString(m_cultureInfo);
                m_coneAngle.text = l_coneAngle.ToString(m_cultureInfo);
            }

            {
                double l_kt, l_bt, l_kr, l_br;
                m_deviceController.GetVirtuoseGains(m_index, out l_kt, out l_bt, out l_kr, out l_br);
                m_translationStiffness.text = l_kt.ToString(m_cultureInfo);
                m_translationDamping.text = l_bt.ToString(m_cultureInfo);
                m_rotationonStiffness.text = l_kr.ToString(m_cultureInfo);
                m_rotationonDamping.text = l_br.ToString(m_cultureInfo);

                // The gains come back as double and are narrowed to float in the working copy, so
                // the copy holds the rounded values.
                m_virtuoseConfigTemp.kt = (float)l_kt;
                m_virtuoseConfigTemp.bt = (float)l_bt;
                m_virtuoseConfigTemp.kr = (float)l_kr;
                m_virtuoseConfigTemp.br = (float)l_br;
            }
        }

        /// <summary>
        /// Exactly one panel is active afterwards: hardware wins over simulation, and the buttons
        /// panel is shown whenever neither of those toggles is on.
        /// </summary>
        private void ToggleUI()
        {
            if (m_hardwareToggle.isOn)
            {
                m_hardwarePanel.SetActive(true);
                m_simulationPanel.SetActive(false);
                m_buttonsPanel.SetActive(false);
                return;
            }

            if (m_simulationToggle.isOn)
            {
                m_hardwarePanel.SetActive(false);
                m_simulationPanel.SetActive(true);
                m_buttonsPanel.SetActive(false);
                // Forces the layout to rebuild now that the simulation panel is visible.
                LayoutRebuilder.ForceRebuildLayoutImmediate(m_amplificateurFactor);
                return;
            }

            m_hardwarePanel.SetActive(false);
            m_simulationPanel.SetActive(false);
            m_buttonsPanel.SetActive(true);
        }

        /// <summary>
        /// Shows the sphere-radius panel for modes with translation and the cone-angle panel for
        /// modes with rotation. It then reads both flags back from the panels' activeSelf, so
        /// visibility and flags always agree. It does not look at the speed toggle;
        /// OnChangeVirtuoseSpeed is what clears both flags when the toggle is off.
        /// </summary>
        private void UpdateControlMode(int p_index)
        {
            if (p_index == 0)
            {
                m_sphereRadiusPanel.gameObject.SetActive(true);
                m_coneAnglePanel.gameObject.SetActive(true);
            }
            else if (p_index == 1)
            {
                m_sphereRadiusPanel.gameObject.SetActive(true);
                m_coneAnglePanel.gameObject.SetActive(false);
            }
            else
            {
                m_sphereRadiusPanel.gameObject.SetActive(false);
                m_coneAnglePanel.gameObject.SetActive(true);
            }

            m_virtuoseConfigTemp.controlTranslationActive = m_sphereRadiusPanel.gameObject.activeSelf;
            m_virtuoseConfigTemp.controlRotationActive = m_coneAnglePanel.gameObject.activeSelf;
        }

        #region HARDWARE

        /// <summary>
        /// Rebuilds the address with '#'. For example, with port "5000" kept, typing ip "host"
        /// gives "host#5000".
        /// </summary>
        private void OnIpChanged(string p_ip)
        {
            m_ipAddress = p_ip;
            m_virtuoseConfigTemp.address = p_ip + "#" + m_portAddress;
        }

        /// <summary>
        /// Mirror of OnIpChanged, keeping the stored ip part.
        /// </summary>
        private void OnPortChanged(string p_port)
        {
            m_portAddress = p_port;
            m_virtuoseConfigTemp.address = m_ipAddress + "#" + p_port;
        }

        /// <summary>
        /// Shows TESTING, awaits the controller's test on the raw field texts, and shows success or
        /// failure. A coroutine then resets the button to IDLE. Being async void, it returns to
        /// Unity at the await, and nothing awaits it.
        /// </summary>
        private async void OnTestVirtuoseConnection()
        {
            SetVirtuoseConnectionMode(VirtuoseConnectionTest.TESTING);
            System.Threading.Tasks.Task<bool> l_test = m_deviceController.TestVirtuoseConnection(m_ip.text, m_port.text);
            await l_test;
            // The task has completed at this point, so reading Result does not block.
            VirtuoseConnectionTest l_resultConnection = !l_test.Result ? VirtuoseConnectionTest.FAILURE : VirtuoseConnectionTest.SUCCESS;
            SetVirtuoseConnectionMode(l_resultConnection);
            StartCoroutine(WaitAndRefreshConnectionState());
        }

        /// <summary>
        /// Keeps the result visible for two seconds before the button returns to its idle look.
        /// </summary>
        private IEnumerator WaitAndRefreshConnectionState()
        {
            yield return new WaitForSeconds(2);
            SetVirtuoseConnectionMode(VirtuoseConnectionTest.IDLE);
        }

        /// <summary>
        /// Text that fails to parse leaves the previous translation factor in the working copy.
        /// </summary>
        private void OnTranslationFactorChanged(string p_value)
        {
            float l_translationFactor;
            if (float.TryParse(p_value, m_numberStyle, m_cultureInfo, out l_translationFactor))
                m_virtuoseConfigTemp.translationFactor = l_translationFactor;
        }

        /// <summary>
        /// Builds the base frame as x = 90 when upside down and -90 otherwise, y = the typed
        /// vertical rotation, and z = the baseline's z. For example, toggle on and "45" give (90,
        /// 45, z). If the text does not parse, nothing changes, even when the toggle fired the
        /// call.
        /// </summary>
        private void OnChangeVirtuoseBaseFrame()
        {
            float l_verticalRotation;
            if (float.TryParse(m_verticalRotation.text, m_numberStyle, m_cultureInfo, out l_verticalRotation))
                m_virtuoseConfigTemp.baseFrame = m_upSideDown.isOn ? new Vector3(90.0f, l_verticalRotation, m_virtuoseConfig.baseFrame.z) : new Vector3(-90.0f, l_verticalRotation, m_virtuoseConfig.baseFrame.z);
        }

        /// <summary>
        /// Uses the working copy's trigger source and index, so an edited trigger is displayed
        /// before it is applied.
        /// </summary>
        private void RefreshCurrentAngle()
        {
            m_currentAngle.text = m_deviceController.GetVirtuoseTriggerValue(m_index, m_virtuoseConfigTemp.triggerSource, m_virtuoseConfigTemp.triggerIndex);
        }

        /// <summary>
        /// Open angle maps to clawMax and close angle to clawMin; text that fails to parse keeps
        /// the old value.
        /// </summary>
        private void OnOpenAngleChanged()
        {
            float l_open;
            if (float.TryParse(m_openAngle.text, m_numberStyle, m_cultureInfo, out l_open))
                m_virtuoseConfigTemp.clawMax = l_open;
        }

        private void OnCloseAngleChanged()
        {
            float l_close;
            if (float.TryParse(m_closeAngle.text, m_numberStyle, m_cultureInfo, out l_close))
                m_virtuoseConfigTemp.clawMin = l_close;
        }

        /// <summary>
        /// The dropdown index itself is stored as the trigger source.
        /// </summary>
        private void OnTriggerSourceChanged()
        {
            int l_input = m_triggerSource.value;
            m_virtuoseConfigTemp.triggerSource = l_input;
        }

        /// <summary>
        /// Negative indices are clamped: "-3" rewrites the field to "0" and stores 0. Text that
        /// fails to parse changes nothing.
        /// </summary>
        private void OnTriggerInputChanged()
        {
            int l_input;
            if (int.TryParse(m_triggerInput.text, m_numberStyle, m_cultureInfo, out l_input))
            {
                if (l_input < 0)
                    m_triggerInput.text = "0";
                m_virtuoseConfigTemp.triggerIndex = System.Math.Max(0, l_input);
            }            
        }

        /// <summary>
        /// The claw plus and minus handlers store the parsed index as is, with no range check.
        /// </summary>
        private void OnGripperRotPlusChanged()
        {
            int l_input;
            if (int.TryParse(m_gripperRotPlus.text, m_numberStyle, m_cultureInfo, out l_input))
                m_virtuoseConfigTemp.clawPlusButton = l_input;
        }

        private void OnGripperRotMinusChanged()
        {
            int l_input;
            if (int.TryParse(m_gripperRotMinus.text, m_numberStyle, m_cultureInfo, out l_input))
                m_virtuoseConfigTemp.clawMinusButton = l_input;
        }

        #endregion HARDWARE

        #region Simulation

        /// <summary>
        /// Parsed as double, matching the working copy's force factor; text that fails to parse
        /// keeps the old value.
        /// </summary>
        private void OnChangeVirtuoseForceFactor(string p_forceFactor)
        {
            double l_forceFactor;
            if (double.TryParse(p_forceFactor, m_numberStyle, m_cultureInfo, out l_forceFactor))
                m_virtuoseConfigTemp.virtuoseForceFactor = l_forceFactor;
        }

        /// <summary>
        /// Shows or hides the speed panel, rebuilds the layout, and recomputes the control flags
        /// from the new toggle state.
        /// </summary>
        private void UpdateSpeedPanel(bool p_status)
        {
            m_speedPanel.gameObject.SetActive(p_status);
            LayoutRebuilder.ForceRebuildLayoutImmediate(m_amplificateurFactor);

            OnChangeVirtuoseSpeed();
        }

        /// <summary>
        /// Derives both flags from the speed toggle and the dropdown: toggle off clears both, index
        /// 0 sets both, index 1 sets translation only, and any other index sets rotation only.
        /// </summary>
        private void OnChangeVirtuoseSpeed()
        {
            bool l_activeTranslation;
            bool l_activeRotation;
            if (m_speedControl.isOn)
            {
                if (m_controlMode.value == 0)
                {
                    l_activeTranslation = true;
                    l_activeRotation = true;
                }
                else if (m_controlMode.value == 1)
                {
                    l_activeTranslation = true;
                    l_activeRotation = false;
                }
                else
                {
                    l_activeTranslation = false;
                    l_activeRotation = true;
                }
            }
            else
            {
                l_activeTranslation = false;
                l_activeRotation = false;
            }

            m_virtuoseConfigTemp.controlTranslationActive = l_activeTranslation;
            m_virtuoseConfigTemp.controlRotationActive = l_activeRotation;
        }

        /// <summary>
        /// Like the other end-edit handlers, text that fails to parse stays in the field while the
        /// working copy keeps its previous value.
        /// </summary>
        private void OnChangeVirtuoseSpeedFactor()
        {
            double l_speedFactor;
            if (double.TryParse(m_speedFactor.text, m_numberStyle, m_cultureInfo, out l_speedFactor))
                m_virtuoseConfigTemp.controlFactor = l_speedFactor;
        }

        /// <summary>
        /// Sphere radius and cone angle are stored as double, without checking their sign or range.
        /// </summary>
        private void OnChangeVirtuoseSphereRadius()
        {
            double l_sphereRadius;
            if (double.TryParse(m_sphereRadius.text, m_numberStyle, m_cultureInfo, out l_sphereRadius))
                m_virtuoseConfigTemp.controlRadius = l_sphereRadius;
        }

        private void OnChangeVirtuoseConeAngles()
        {
            double l_coneAngles;
            if (double.TryParse(m_coneAngle.text, m_numberStyle, m_cultureInfo, out l_coneAngles))
                m_virtuoseConfigTemp.controlAngle = l_coneAngles;
        }

        /// <summary>
        /// The stiffness and damping handlers parse as float, matching the gains already narrowed
        /// in RefreshPanel.
        /// </summary>
        private void OnChangeVirtuosetranslationStiffness()
        {
            float l_tranlationStiffness;
            if (float.TryParse(m_translationStiffness.text, m_numberStyle, m_cultureInfo, out l_tranlationStiffness))
                m_virtuoseConfigTemp.kt = l_tranlationStiffness;
        }

        private void OnChangeVirtuoseTranslationDamping()
        {
            float l_translationDamping;
            if (float.TryParse(m_translationDamping.text, m_numberStyle, m_cultureInfo, out l_translationDamping))
                m_virtuoseConfigTemp.bt = l_translationDamping;
        }

        private void OnChangeVirtuoseRotationonStiffness()
        {
            float l_rotationOnStiffness;
            if (float.TryParse(m_rotationonStiffness.text, m_numberStyle, m_cultureInfo, out l_rotationOnStiffness))
                m_virtuoseConfigTemp.kr = l_rotationOnStiffness;
        }

        private void OnChangeVirtuoseRotationonDamping()
        {
            float l_rotationOnDamping;
            if (float.TryParse(m_rotationonDamping.text, m_numberStyle, m_cultureInfo, out l_rotationOnDamping))
                m_virtuoseConfigTemp.br = l_rotationOnDamping;
        }

        #endregion Simulation

        #region BUTTONS

        /// <summary>
        /// The attach, detach and lock handlers store the parsed index without a range check.
        /// </summary>
        private void OnButtonsAttachChanged()
        {
            int l_attachIndex;
            if (int.TryParse(m_attach.text, m_numberStyle, m_cultureInfo, out l_attachIndex))
                m_virtuoseConfigTemp.attachButton = l_attachIndex;
        }

        private void OnButtonsDetachChanged()
        {
            int l_detachIndex;
            if (int.TryParse(m_detach.text, m_numberStyle, m_cultureInfo, out l_detachIndex))
                m_virtuoseConfigTemp.detachButton = l_detachIndex;
        }

        private void OnButtonsLockChanged()
        {
            int l_lockIndex;
            if (int.TryParse(m_lock.text, m_numberStyle, m_cultureInfo, out l_lockIndex))
                m_virtuoseConfigTemp.lockButton = l_lockIndex;
        }

        #endregion BUTTONS

        /// <summary>
        /// Sets the sprite, tint and label for each state; TESTING looks like IDLE except for its
        /// label.
        /// </summary>
        private void SetVirtuoseConnectionMode(VirtuoseConnectionTest p_mode)
        {
            switch (p_mode)
            {
                case VirtuoseConnectionTest.IDLE:
                    m_connectionBackground.sprite = m_connectionIdle;
                    m_connectionBackground.color = Color.white;
                    m_connectionText.text = "Test connection";
                    break;
                case VirtuoseConnectionTest.TESTING:
                    m_connectionBackground.sprite = m_connectionIdle;
                    m_connectionBackground.color = Color.white;
                    m_connectionText.text = "Pinging virtuose";
                    break;
                case VirtuoseConnectionTest.FAILURE:
                    m_connectionBackground.sprite = m_connectionResult;
                    m_connectionBackground.color = m_connectionFailed;
                    m_connectionText.text = "Failed";
                    break;
                case VirtuoseConnectionTest.SUCCESS:
                    m_connectionBackground.sprite = m_connectionResult;
                    m_connectionBackground.color = m_connectionSucced;
                    m_connectionText.text = "Successful";
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The changed flag is the negation of VirtuoseConfig.Equals between the working copy and
        /// the baseline read in RefreshPanel; the working copy is sent either way.
        /// </summary>
        private void OnConfigModified()
        {
            var changed = !m_virtuoseConfigTemp.Equals(m_virtuoseConfig);
            Apply?.Invoke(m_virtuoseConfigTemp, changed);
        }

        /// <summary>
        /// Refreshes the live reading only while the hardware panel is shown, so the controller is
        /// not polled on the other panels.
        /// </summary>
        private void Update()
        {
            if (m_hardwarePanel.activeSelf)
                RefreshCurrentAngle();
        }

    }
}
