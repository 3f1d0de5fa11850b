/*
 * Lets the user create, pick, configure and delete manipulators through a popup, reading and
 * writing every value through the shared ManipulatorManager for whichever manipulator is current.
 * Awake caches managers and widgets by fixed child names. OnEnable then subscribes to
 * ObjectManager's target and selection-mode events, selects manipulator 1 and calls RefreshPanels,
 * which shows the sub-panel that matches the current manipulator's type and fills its fields. The
 * public On* handlers are UI callbacks: they parse field text with the invariant culture and push
 * values back to the manager, and several call RefreshPanels again afterwards. The displayed
 * manipulator index, scenarioId, tmpRobotConfiguration and configurationDropdownSkip are state
 * shared between these handlers and the refresh methods.
 */
#pragma warning disable 0618
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Assembly;
using Object = UnityEngine.Object;

namespace RalmeTor.Studio.UI
{
    public class ManipulationPopup : Popup
    {
        /// <summary>
        /// Pairs a label string with the Image and Text widgets that belong to it; the constructor
        /// only copies the three arguments into the fields.
        /// </summary>
        public struct VirtType
        {
            public string label;
            public Image image;
            public Text text;

            public VirtType(string label, Image image, Text text)
            {
                this.label = label;
                this.image = image;
                this.text = text;
            }
        }

        /// <summary>
        /// Every TryParse in this class uses this style and the invariant culture, so '.' is always
        /// the decimal mark whatever the OS locale. NumberStyles.Number also accepts thousands
        /// separators, a sign and surrounding spaces, so "1,234.5" parses as 1234.5. For the Int32
        /// parses, "3.0" gives 3 but "3.5" fails.
        /// </summary>
        private NumberStyles numberStyle = NumberStyles.Number;
        private CultureInfo cultureInfo = CultureInfo.InvariantCulture;
        /// <summary>
        /// The numbers matter because OnSwitchSelectionModeAndConfirm receives a plain int from a
        /// UI event and compares it against these values: 0 commits the secondary pick, 7 starts
        /// it.
        /// </summary>
        private enum ManipulationSelectionMode
        {
            MAIN = 0,
            MANIPULATION = 7
        }

        /// <summary>
        /// States of the Virtuose "Test connection" button; SetVirtuoseConnectionMode maps each
        /// state to a colour pair and a label.
        /// </summary>
        private enum VirtuoseConnectionTest
        {
            IDLE,
            TESTING,
            SUCCESS,
            FAILURE
        }

        private ManipulatorManager manipulatorManager;

        private ScenarioManager scenarioManager;

        private ObjectManager objectManager;

        private PlayerManager player;

        /// <summary>
        /// Robot configuration root found under the secondary target while the user is picking. It
        /// is held until OnSwitchSelectionModeAndConfirmRobot commits it, and it is cleared when
        /// the pick is empty or a plain target is confirmed.
        /// </summary>
        private Transform tmpRobotConfiguration;

        /// <summary>
        /// Resized together with the popup's own RectTransform in RefreshPanels when the taller
        /// Virtuose or SteamVR layout is shown or left.
        /// </summary>
        private GameObject containerPanel;
        // containerPanel
        private GameObject currentPanel;
        private GameObject nonePanel;
        private GameObject validPanel;
        // currentPanel
        private Text currentValue, countValue;

        // validPanel
        private GameObject cvpPanel;
        private GameObject keyboardPanel;
        private GameObject spacemousePanel;
        private GameObject virtuosePanel;
        private GameObject virtuoseButtonPanel;
        private GameObject steamVrPanel;
        // Create Manipulator
        private GameObject deleteManipulatorPanel;
        private GameObject targetPanel;
        private GameObject targetIdlePanel;
        private GameObject targetTiltPanel;
        private GameObject targetChoosePanel;
        private Text targetName;
        private GameObject targetAccordingScenarioPanel;
        private Toggle targetAccordingScenarioToggle;
        private GameObject scenarioPanel;
        /// <summary>
        /// Zero-based index into scenarioManager.GetRelevantScenarios(). It is displayed plus one,
        /// clamped to the list in RefreshScenario, and loaded from the current manipulator in
        /// RefreshTargetManipulatorScenario.
        /// </summary>
        private int scenarioId;
        private Text scenarioIdText;
        private Text scenarioNameText;
        private Text scenarioCountText;
        private GameObject currentCameraPanel;
        private InputField nameCameraValue;
        private Text currentCameraValue;
        private Text totalCameraValue;
        private GameObject cameraFramePanel;
        private GameObject cameraBaseFramePanel;
        private GameObject cameraEyeFramePanel;
        private GameObject cameraEye2DFramePanel;
        private GameObject recommandedPanel;
        private GameObject recommandedChoosePanel;
        private Text recommandedName;
        private GameObject attachDetachPanel;
        private GameObject attachAtStartupPanel;
        private Toggle attachAtStartupPanelValue;
        private GameObject playerIndexPanel;
        private Dropdown playerIndexDropdown;
        // Other panels
        private GameObject closeButton;

        // CVP
        private GameObject inputsPanel;
        private InputField linearXValue, linearYValue, linearZValue;
        private InputField angularXValue, angularYValue, angularZValue;
        // Keyboard
        private InputField upKeyValue;
        private InputField downKeyValue;
        private InputField leftKeyValue;
        private InputField rightKeyValue;
        private InputField frontKeyValue;
        private InputField backKeyValue;
        // Spacemouse
        private Text spacemouseType;
        private InputField linearGainValue;
        private InputField angularGainValue;
        private Toggle dominatingModeValue;
        // Virtuose
        private InputField attachButtonValue;
        private InputField detachButtonValue;
        private InputField lockButtonValue;
        private Color playerTypeSelectedButtonColor = new Color(046 / 255f, 134 / 255f, 125 / 255f);
        private Color playerTypeUnselectedButtonColor = new Color(211 / 255f, 211 / 255f, 211 / 255f);
        private Color playerTypeSelectedTextColor = new Color(255 / 255f, 255 / 255f, 255 / 255f);
        private Color playerTypeUnselectedTextColor = new Color(050 / 255f, 050 / 255f, 050 / 255f);
        private InputField addressValue;
        private Image connectionTestImage;
        private Text connectionTestText;
        private Dropdown configurationDropdown;
        /// <summary>
        /// OnLoadConfiguration returns at once while this is true. That lets RefreshVirtuoseType
        /// move the dropdown to the manipulator's current description without that change reloading
        /// the model.
        /// </summary>
        private bool configurationDropdownSkip = false;
        private InputField newConfigurationName;
        private Text bfxLabel;
        private GameObject bfxPanel;
        private InputField bfxValue;
        private GameObject bfyPanel;
        private InputField bfyValue;
        private GameObject bfzPanel;
        private InputField bfzValue;
        private Toggle baseFrameAdvancedView;
        private InputField clawPlusButtonValue;
        private InputField clawMinusButtonValue;
        private Dropdown triggerSourceValue;
        private InputField triggerIndexButtonValue;
        private InputField clawMinValue;
        private InputField clawMaxValue;
        /// <summary>
        /// Background and text colours for the connection test button, one pair per
        /// VirtuoseConnectionTest state except TESTING, which reuses the idle pair.
        /// </summary>
        private Color colorButtonIdle = new Color(211 / 255f, 211 / 255f, 211 / 255f, 1f);
        private Color colorButtonFailure = new Color(225 / 255f, 78 / 255f, 78 / 255f, 1f);
        private Color colorButtonSuccess = new Color(46 / 255f, 134 / 255f, 125 / 255f, 1f);
        private Color colorTextIdle = Color.black;
        private Color colorTextFailure = Color.white;
        private Color colorTextSuccess = Color.white;
        private InputField ktValue;
        private InputField krValue;
        private InputField btValue;
        private InputField brValue;
        private InputField forceControlScaleValue;
        private InputField speedControlScaleValue;
        private InputField speedControlTranslationValue;
        private InputField speedControlRotationValue;
        private Toggle useTranslationSpeedControlValue;
        private Toggle useRotationSpeedControlValue;
        private InputField linearScale;
        private InputField angularScale;
        private Dropdown dropdownControllerLeftAxisX;
        private Dropdown dropdownControllerLeftAxisY;
        private Dropdown dropdownControllerRightAxisX;
        private Dropdown dropdownControllerRightAxisY;

        /// <summary>
        /// The order is required. SearchPanels sets validPanel, which every later search starts
        /// from. SearchVirtuosePanels ends by calling SetVirtuoseConnectionMode, which needs the
        /// test widgets it has just found. Unity runs Awake before OnEnable, so all fields are
        /// cached before OnEnable touches them.
        /// </summary>
        private void Awake()
        {
            SearchPanels();
            SearchCVPPanels();
            SearchKeyboardPanels();
            SearchSpacemousePanels();
            SearchVirtuosePanels();
            SearchSteamVrPanel();
        }

        /// <summary>
        /// Popup size as laid out before any enlargement. RefreshPanels compares the live size
        /// against it to tell whether the taller Virtuose/SteamVR layout is currently applied.
        /// </summary>
        private Vector2 defaultSizeDelta;
        /// <summary>
        /// Managers come from FindObjectOfType, which returns the first active instance it finds.
        /// Widgets are located by exact child names, so renaming a child in the prefab breaks the
        /// lookup. Where the result is dereferenced directly, a missing child throws here rather
        /// than later.
        /// </summary>
        private void SearchPanels()
        {
            objectManager = FindObjectOfType<ObjectManager>();
            scenarioManager = FindObjectOfType<ScenarioManager>();
            manipulatorManager = FindObjectOfType<ManipulatorManager>();
            player = FindObjectOfType<PlayerManager>();
            currentPanel = transform.Find("Manipulator").gameObject;

            containerPanel = currentPanel.transform.Find("Container").gameObject;


            currentValue = currentPanel.transform.Find("Id").GetComponent<Text>();

            nonePanel = currentPanel.transform.Find("None").gameObject;
            virtuoseButtonPanel = nonePanel.transform.Find("VirtuoseButton").gameObject;

            validPanel = currentPanel.transform.Find("Valid").gameObject;
            countValue = validPanel.transform.Find("Count").GetComponent<Text>();

            deleteManipulatorPanel = validPanel.transform.Find("DeleteButton").gameObject;

            targetPanel = validPanel.transform.Find("Target").gameObject;
            targetIdlePanel = targetPanel.transform.Find("Idle").gameObject;
            // TargetTilt sits inside Idle, so hiding targetIdlePanel also hides the tilt button
            // regardless of targetTiltPanel's own state.
            targetTiltPanel = targetPanel.transform.Find("Idle").Find("TargetTilt").gameObject;
            targetChoosePanel = targetPanel.transform.Find("Choose").gameObject;
            targetName = targetPanel.transform.Find("Name").gameObject.GetComponentInChildren<Text>();

            recommandedPanel = validPanel.transform.Find("Recommended").gameObject;
            recommandedName = recommandedPanel.transform.Find("Name").gameObject.GetComponentInChildren<Text>();
            // Only the Confirm button inside Choose is cached; RefreshTargetPanel shows it while
            // picking and hides it in MAIN mode.
            recommandedChoosePanel = recommandedPanel.transform.Find("Choose").Find("Confirm").gameObject;

            currentCameraPanel = validPanel.transform.Find("Camera").gameObject;
            nameCameraValue = currentCameraPanel.transform.Find("Name").GetComponent<InputField>();
            cameraFramePanel = currentCameraPanel.transform.Find("PlayerFrameButton").gameObject;
            cameraBaseFramePanel = cameraFramePanel.transform.Find("BaseFrameImage").gameObject;
            cameraEyeFramePanel = cameraFramePanel.transform.Find("EyeFrameImage").gameObject;
            cameraEye2DFramePanel = cameraFramePanel.transform.Find("Eye2DFrameImage").gameObject;
            currentCameraValue = currentCameraPanel.transform.Find("Id").GetComponent<Text>();
            totalCameraValue = currentCameraPanel.transform.Find("Count").GetComponent<Text>();

            // These lookups use null-conditional access, so a prefab without these children leaves
            // the fields null instead of throwing at this point.
            attachDetachPanel = validPanel.transform.Find("AttachDetach")?.gameObject;
            attachAtStartupPanel = validPanel.transform.Find("AttachAtStartup")?.gameObject;
            attachAtStartupPanelValue = attachAtStartupPanel?.transform?.Find("Toggle")?.GetComponentInChildren<Toggle>() ?? null;
            playerIndexPanel = validPanel.transform.Find("PlayerId")?.gameObject;
            playerIndexDropdown = playerIndexPanel.transform?.GetComponentInChildren<Dropdown>() ?? null;

            scenarioPanel = validPanel.transform.Find("Scenario").gameObject;
            scenarioIdText = scenarioPanel.transform.Find("ScenarioId").GetComponent<Text>();
            scenarioCountText = scenarioPanel.transform.Find("ScenarioCount").GetComponent<Text>();
            scenarioNameText = scenarioPanel.transform.Find("ScenarioName").GetComponent<Text>();


            targetAccordingScenarioPanel = validPanel.transform.Find("TargetAccordingScenario").gameObject;
            targetAccordingScenarioToggle = targetAccordingScenarioPanel.GetComponentInChildren<Toggle>();


            closeButton = transform.Find("CloseButton").gameObject;

            // Read last, after every child has been found, so it reflects the prefab's initial
            // size.
            defaultSizeDelta = GetComponent<RectTransform>().sizeDelta;
        }

        /// <summary>
        /// The Inputs object is stored in the inputsPanel field here; SearchKeyboardPanels uses a
        /// local of the same name instead.
        /// </summary>
        private void SearchCVPPanels()
        {
            cvpPanel = validPanel.transform.Find("VelocityProvider").gameObject;
            inputsPanel = cvpPanel.transform.Find("Inputs").gameObject;
            var linearPanel = inputsPanel.transform.Find("Linear").gameObject;
            // Each value field is searched in the children of its ValueX/ValueY/ValueZ holder, so
            // the InputField may sit on the holder itself or on a descendant.
            linearXValue = linearPanel.transform.Find("ValueX").GetComponentInChildren<InputField>();
            linearYValue = linearPanel.transform.Find("ValueY").GetComponentInChildren<InputField>();
            linearZValue = linearPanel.transform.Find("ValueZ").GetComponentInChildren<InputField>();
            var angularPanel = inputsPanel.transform.Find("Angular").gameObject;
            angularXValue = angularPanel.transform.Find("ValueX").GetComponentInChildren<InputField>();
            angularYValue = angularPanel.transform.Find("ValueY").GetComponentInChildren<InputField>();
            angularZValue = angularPanel.transform.Find("ValueZ").GetComponentInChildren<InputField>();
        }

        private void SearchKeyboardPanels()
        {
            keyboardPanel = validPanel.transform.Find("Keyboard").gameObject;
            // This local hides the inputsPanel field, so the field keeps pointing at the velocity
            // provider inputs.
            var inputsPanel = keyboardPanel.transform.Find("Inputs").gameObject;
            upKeyValue = inputsPanel.transform.Find("Up").GetComponentInChildren<InputField>();
            downKeyValue = inputsPanel.transform.Find("Down").GetComponentInChildren<InputField>();
            leftKeyValue = inputsPanel.transform.Find("Left").GetComponentInChildren<InputField>();
            rightKeyValue = inputsPanel.transform.Find("Right").GetComponentInChildren<InputField>();
            backKeyValue = inputsPanel.transform.Find("Back").GetComponentInChildren<InputField>();
            frontKeyValue = inputsPanel.transform.Find("Front").GetComponentInChildren<InputField>();
        }

        /// <summary>
        /// Caches the spacemouse gain fields, the dominating-mode toggle and the label that
        /// RefreshSpacemouseInputs uses for the detected device type.
        /// </summary>
        private void SearchSpacemousePanels()
        {
            spacemousePanel = validPanel.transform.Find("Spacemouse").gameObject;
            var linearPanel = spacemousePanel.transform.Find("LinearSpeed").gameObject;
            linearGainValue = linearPanel.transform.Find("Value").GetComponent<InputField>();
            var angularPanel = spacemousePanel.transform.Find("AngularSpeed").gameObject;
            angularGainValue = angularPanel.transform.Find("Value").GetComponent<InputField>();
            var modePanel = spacemousePanel.transform.Find("DominatingMode").gameObject;
            dominatingModeValue = modePanel.transform.Find("Toggle").GetComponent<Toggle>();
            spacemouseType = spacemousePanel.transform.Find("SpacemouseType").GetComponent<Text>();
        }

        /// <summary>
        /// Caches the Virtuose widgets, logs a missing component for the fields later parsed by
        /// handlers, fills the configuration dropdown on first use and puts the test button in its
        /// idle look.
        /// </summary>
        private void SearchVirtuosePanels()
        {
            virtuosePanel = validPanel.transform.Find("Virtuose").gameObject;
            configurationDropdown = virtuosePanel.transform.Find("Configuration").Find("Current").GetComponent<Dropdown>();
            newConfigurationName = virtuosePanel.transform.Find("Configuration").Find("NewName").GetComponent<InputField>();

            var addressPanel = virtuosePanel.transform.Find("Address").gameObject;
            addressValue = addressPanel.transform.Find("Value").GetComponent<InputField>();
            connectionTestImage = addressPanel.transform.Find("Test").GetComponent<Image>();
            connectionTestText = addressPanel.transform.Find("Test").GetComponentInChildren<Text>();

            var bfPanel = virtuosePanel.transform.Find("BaseFrame").gameObject;
            bfxLabel = bfPanel.transform.Find("Label").GetComponent<Text>();
            bfxPanel = bfPanel.transform.Find("BFx").gameObject;
            bfxValue = bfxPanel.GetComponent<InputField>();
            bfyPanel = bfPanel.transform.Find("BFy").gameObject;
            bfyValue = bfyPanel.GetComponent<InputField>();
            bfzPanel = bfPanel.transform.Find("BFz").gameObject;
            bfzValue = bfzPanel.GetComponent<InputField>();
            // Drives the base frame layout: when on, all three BF fields are shown and saved; when
            // off, only BFy is used (see OnChangeVirtuoseBaseFrame).
            baseFrameAdvancedView = bfPanel.transform.Find("AdvancedView").GetComponent<Toggle>();

            var buttonsPanel = virtuosePanel.transform.Find("Buttons").gameObject;
            attachButtonValue = buttonsPanel.transform.Find("Attach").Find("Value").GetComponent<InputField>();
            detachButtonValue = buttonsPanel.transform.Find("Detach").Find("Value").GetComponent<InputField>();
            lockButtonValue = buttonsPanel.transform.Find("ClawLock").Find("Value").GetComponent<InputField>();
            clawPlusButtonValue = buttonsPanel.transform.Find("Claw+").Find("Value").GetComponent<InputField>();
            clawMinusButtonValue = buttonsPanel.transform.Find("Claw-").Find("Value").GetComponent<InputField>();

            // These checks report a child that exists but has no InputField component; a missing
            // child already throws in the Find chain above.
            if (attachButtonValue == null)
            {
                Debug.LogError("Could not find type attachButtonValue");
            }

            if (detachButtonValue == null)
            {
                Debug.LogError("Could not find type detachButtonValue");
            }

            if (clawPlusButtonValue == null)
            {
                Debug.LogError("Could not find type clawPlusButtonValue");
            }

            if (clawMinusButtonValue == null)
            {
                Debug.LogError("Could not find type clawMinusButtonValue");
            }

            var clawAngle = virtuosePanel.transform.Find("ClawAngle").gameObject;
            clawMinValue = clawAngle.transform.Find("ClawMin").GetComponent<InputField>();
            clawMaxValue = clawAngle.transform.Find("ClawMax").GetComponent<InputField>();
            triggerSourceValue = clawAngle.transform.Find("TriggerSource").GetComponent<Dropdown>();
            triggerIndexButtonValue = clawAngle.transform.Find("TriggerInput").GetComponent<InputField>();

            if (clawMinValue == null)
            {
                Debug.LogError("Could not claw min");
            }

            if (clawMaxValue == null)
            {
                Debug.LogError("Could not claw max");
            }

            var gains = virtuosePanel.transform.Find("Gains").gameObject;
            ktValue = gains.transform.Find("Kt").GetComponentInChildren<InputField>();
            btValue = gains.transform.Find("Bt").GetComponentInChildren<InputField>();
            krValue = gains.transform.Find("Kr").GetComponentInChildren<InputField>();
            brValue = gains.transform.Find("Br").GetComponentInChildren<InputField>();
            if (ktValue == null)
            {
                Debug.LogError("Could not ktValue");
            }

            if (btValue == null)
            {
                Debug.LogError("Could not btValue");
            }

            if (krValue == null)
            {
                Debug.LogError("Could not krValue");
            }

            if (brValue == null)
            {
                Debug.LogError("Could not brValue");
            }

            var forceControl = virtuosePanel.transform.Find("ForceControl").gameObject;
            forceControlScaleValue = forceControl.transform.Find("Value").GetComponent<InputField>();

            var speedControl = virtuosePanel.transform.Find("SpeedControl").gameObject;
            speedControlScaleValue = speedControl.transform.Find("SpeedFactor").Find("Value").GetComponent<InputField>();
            if (speedControlScaleValue == null)
            {
                Debug.LogError("Could not speedControlScaleValue ");
            }

            var translationControl = speedControl.transform.Find("Translation").gameObject;
            speedControlTranslationValue = translationControl.transform.Find("Value").GetComponent<InputField>();
            // The child looked up is named "Toogle" and must match the hierarchy exactly.
            useTranslationSpeedControlValue = translationControl.transform.Find("Toogle").GetComponent<Toggle>();
            if (speedControlTranslationValue == null)
            {
                Debug.LogError("Could not speedControlTranslationValue ");
            }
            if (useTranslationSpeedControlValue == null)
            {
                Debug.LogError("Could not useTranslationSpeedControlValue ");
            }

            var rotationControl = speedControl.transform.Find("Rotation").gameObject;
            speedControlRotationValue = rotationControl.transform.Find("Value").GetComponent<InputField>();
            useRotationSpeedControlValue = rotationControl.transform.Find("Toogle").GetComponent<Toggle>();
            if (speedControlRotationValue == null)
            {
                Debug.LogError("Could not speedControlRotationValue ");
            }

            if (useRotationSpeedControlValue == null)
            {
                Debug.LogError("Could not useRotationSpeedControlValue");
            }

            // Loads templates from the settings file only when the dropdown starts empty, so
            // options already set on the prefab are left in place.
            if (configurationDropdown.options.Count == 0){
                OnImportVirtuoseConfigurations();
            }
            // Starts the test button in the idle look; the address has not been tested yet.
            SetVirtuoseConnectionMode(VirtuoseConnectionTest.IDLE);
        }

        /// <summary>
        /// Caches the SteamVR scale fields and the four controller axis dropdowns filled by
        /// RefreshSteamVrInputs.
        /// </summary>
        private void SearchSteamVrPanel()
        {
            steamVrPanel = validPanel.transform.Find("SteamVr").gameObject;
            var panel = steamVrPanel.transform.Find("Inputs").gameObject;
            linearScale = panel.transform.Find("LinearScale").GetComponent<InputField>();
            angularScale = panel.transform.Find("AngularScale").GetComponent<InputField>();
            dropdownControllerLeftAxisX = panel.transform.Find("DropdownControllerLeftAxisX").GetComponent<Dropdown>();
            dropdownControllerLeftAxisY = panel.transform.Find("DropdownControllerLeftAxisY").GetComponent<Dropdown>();
            dropdownControllerRightAxisX = panel.transform.Find("DropdownControllerRightAxisX").GetComponent<Dropdown>();
            dropdownControllerRightAxisY = panel.transform.Find("DropdownControllerRightAxisY").GetComponent<Dropdown>();
        }

        /// <summary>
        /// Runs each time the popup is shown. The subscriptions here are matched by the removals in
        /// OnDisable, so a hidden popup does not react to target changes and handlers do not pile
        /// up across openings.
        /// </summary>
        private void OnEnable()
        {
            objectManager.TargetChanged += RefreshPanels;
            objectManager.SelectionModeChanged += RefreshSelectionMode;

            // Deleting manipulators is offered only in PREPARATION mode.
            deleteManipulatorPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION);

            manipulatorManager.RefreshManipulatorCount();
            RefreshCameraCount();

            // Every opening restarts at manipulator 1, whatever was shown before.
            SetCurrentManipulator(1);

            RefreshPanels();
        }


        /// <summary>
        /// Unsubscribes the exact handlers OnEnable added; the two must stay in step.
        /// </summary>
        private void OnDisable()
        {
            objectManager.TargetChanged -= RefreshPanels;
            objectManager.SelectionModeChanged -= RefreshSelectionMode;
        }

        /// <summary>
        /// Draws the target section. In SECONDARY mode the user is picking a new target, so the
        /// Choose panel is shown and the picked part and any enclosing robot configuration are
        /// reported. In MAIN mode the manipulator's committed target and robot name are shown. The
        /// close button reads objectManager.SelectMode rather than the parameter and is visible
        /// only in MAIN, so the popup cannot be closed mid-pick.
        /// </summary>
        protected void RefreshTargetPanel(Transform primaryTarget, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode)
        {
            closeButton.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);
            switch (selectionMode)
            {
                case ObjectManager.SelectionMode.SECONDARY:

                    targetPanel.SetActive(true);
                    targetIdlePanel.SetActive(false);
                    targetChoosePanel.SetActive(true);

                    // An empty pick drops any pending robot configuration, so a later robot
                    // confirm commits null.
                    if (secondaryTarget == null)
                    {
                        tmpRobotConfiguration = null;
                        recommandedPanel.SetActive(false);
                        targetName.text = "NA";
                        return;
                    }

                    // Finds an XdeRobotConfiguration on the picked part or any ancestor; when
                    // found, that robot is offered as the recommended target.
                    var potitentialConfiguration = secondaryTarget.GetComponentInParent<XdeRobotConfiguration>();
                    recommandedPanel.SetActive(potitentialConfiguration != null);
                    if (potitentialConfiguration != null)
                    {
                        recommandedChoosePanel.SetActive(true);
                        tmpRobotConfiguration = secondaryTarget.GetComponentInParent<XdeRobotConfiguration>().transform;
                        var manTar = manipulatorManager.GetRobotTarget(tmpRobotConfiguration);
                        // When the robot's own target is not a valid part, a message is shown
                        // instead of the name. Otherwise the text is "configuration(target)": a
                        // configuration named A whose target is B shows "A(B)".
                        if (KinematicsManager.GetPartType(manTar.transform) == KinematicsManager.PartType.NONE)
                        {
                            recommandedName.text = "Incomplete robot configuration";
                        }
                        else
                        {
                            recommandedName.text = tmpRobotConfiguration.name + "(" + manTar.name + ")";
                        }
                    }

                    // The picked part is validated separately from the robot. An invalid part
                    // shows a message and returns, leaving targetPanel as already activated above.
                    if (KinematicsManager.GetPartType(secondaryTarget) == KinematicsManager.PartType.NONE)
                    {
                        targetName.text = "NOT A CORRECT PART";
                        return;
                    }
                    targetName.text = secondaryTarget.name;
                    break;

                case ObjectManager.SelectionMode.MAIN:
                    // An empty or null robot name hides the whole recommended panel. The Confirm
                    // button is hidden in MAIN because there is no pending pick to confirm.
                    var recommendedName = manipulatorManager.GetRobotName();
                    var show = !String.IsNullOrEmpty(recommendedName);
                    recommandedPanel.SetActive(show);
                    recommandedChoosePanel.SetActive(false);
                    if (show)
                    {
                        this.recommandedName.text = recommendedName;
                    }
                    // The idle panel, and the tilt button inside it, is shown only in PREPARATION
                    // mode.
                    targetIdlePanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION);
                    targetChoosePanel.SetActive(false);

                    // With no current manipulator there is no target, so the name reads "NA" and
                    // the tilt button is hidden.
                    var actualTarget = manipulatorManager.Manipulator != null ? KinematicsManager.GetPartManipulationTarget(manipulatorManager.Manipulator.transform, true) : null;

                    targetName.text = actualTarget == null ? "NA" : actualTarget.name;

                    targetTiltPanel.SetActive(actualTarget != null);
                    return;
            }
            // Reached after the SECONDARY branch completes with a valid part, and for any
            // selection mode not listed in the switch.
            targetPanel.SetActive(true);
        }

        /// <summary>
        /// The int comes from the UI button and is cast straight to MANIPULATOR_TYPE. Indices are
        /// 1-based and the new manipulator becomes the last one: with 2 existing, the count becomes
        /// 3 and index 3 is selected.
        /// </summary>
        public void OnCreateManipulator(int type)
        {
            manipulatorManager.CreateManipulator((ManipulatorManager.MANIPULATOR_TYPE)type);

            manipulatorManager.RefreshManipulatorCount();
            var count = manipulatorManager.ManipulatorCount;
            countValue.text = count.ToString();
            nonePanel.SetActive(count == 0);
            validPanel.SetActive(count > 0);

            SetCurrentManipulator(count);
            RefreshPanels();
        }

        /// <summary>
        /// Ignored while a secondary target is being picked. After deletion the count and panels
        /// are recomputed and the view goes back to manipulator 1.
        /// </summary>
        public void OnDeleteManipulator()
        {
            if (objectManager.SelectMode == ObjectManager.SelectionMode.SECONDARY)
            {
                return;
            }
            manipulatorManager.DestroyManipulator();

            manipulatorManager.RefreshManipulatorCount();
            var count = manipulatorManager.ManipulatorCount;
            countValue.text = count.ToString();
            nonePanel.SetActive(count == 0);
            validPanel.SetActive(count > 0);

            SetCurrentManipulator(1);
            RefreshPanels();
        }

        /// <summary>
        /// The current index is read back from the label text, so that label is the source of truth
        /// for the displayed index. It never goes below 1.
        /// </summary>
        public void OnScrollDownManipulator()
        {
            if (objectManager.SelectMode == ObjectManager.SelectionMode.SECONDARY)
            {
                return;
            }
            int current = Int32.Parse(currentValue.text, CultureInfo.InvariantCulture.NumberFormat);
            if (current > 1)
            {
                SetCurrentManipulator(current - 1);
            }
            RefreshPanels();
        }

        /// <summary>
        /// The upper bound depends on mode. In PREPARATION with 3 manipulators, index 3 passes (3 +
        /// 0 &gt; 3 is false) and moves to 4, an invalid slot that shows the create panel. In
        /// SIMULATION, 3 + 1 &gt; 3 stops at the last manipulator.
        /// </summary>
        public void OnScrollUpManipulator()
        {
            if (objectManager.SelectMode == ObjectManager.SelectionMode.SECONDARY)
            {
                return;
            }
            int current = Int32.Parse(currentValue.text, CultureInfo.InvariantCulture.NumberFormat);
            int count = ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION ? 1 : 0;
            if (current + count > manipulatorManager.ManipulatorCount)
            {
                return;
            }
            SetCurrentManipulator(current + 1);
            RefreshPanels();
        }

        /// <summary>
        /// The label takes the requested index even when the manager reports it invalid. The create
        /// panel appears only for an invalid index in PREPARATION mode, and the manipulator panel
        /// only for a valid one.
        /// </summary>
        protected void SetCurrentManipulator(int index)
        {
            var isValid = manipulatorManager.SetCurrentManipulator(index);
            currentValue.text = index.ToString();
            nonePanel.SetActive(!isValid && ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION);
            validPanel.SetActive(isValid);
        }

        /// <summary>
        /// Subscribed to SelectionModeChanged. After redrawing, it calls the inherited FreezeMenu
        /// with true whenever the mode is not MAIN.
        /// </summary>
        private void RefreshSelectionMode()
        {
            RefreshPanels();
            FreezeMenu(objectManager.SelectMode != ObjectManager.SelectionMode.MAIN);
        }

        /// <summary>
        /// Full redraw from the manager's current manipulator; subscribed to TargetChanged and
        /// called after most structural changes.
        /// </summary>
        private void RefreshPanels()
        {
            countValue.text = manipulatorManager.ManipulatorCount.ToString();
            RefreshPanels(objectManager.CurrentTarget, objectManager.SecondaryTarget, objectManager.SelectMode);
            RefreshPlayerIndex();
            // RefreshTargetManipulatorScenario must run before RefreshScenario. Otherwise
            // RefreshScenario would write the previously displayed scenarioId onto the newly
            // selected manipulator.
            RefreshTargetManipulatorScenario();
            RefreshTargetAccordingScenario();
            RefreshScenario();
            RefreshCameraIndex();

            // The player index choice is shown only for the custom velocity provider, keyboard and
            // SteamVR types.
            playerIndexPanel.SetActive(manipulatorManager.ManipulatorType == ManipulatorManager.MANIPULATOR_TYPE.CUSTOM_VELOCITY_PROVIDER_VBM || manipulatorManager.ManipulatorType == ManipulatorManager.MANIPULATOR_TYPE.KEYBOARD_VBM || manipulatorManager.ManipulatorType == ManipulatorManager.MANIPULATOR_TYPE.STEAM_VR_VBM);
            attachAtStartupPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION && manipulatorManager.ManipulatorType != ManipulatorManager.MANIPULATOR_TYPE.VIRTUOSE_HBM);
            // Runs after the visibility line above, because RefreshAttachAtStartup checks the
            // panel's activeSelf.
            RefreshAttachAtStartup();
            attachDetachPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION && manipulatorManager.ManipulatorType != ManipulatorManager.MANIPULATOR_TYPE.VIRTUOSE_HBM);
            targetAccordingScenarioPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION);

            cvpPanel.SetActive(manipulatorManager.ManipulatorType == ManipulatorManager.MANIPULATOR_TYPE.CUSTOM_VELOCITY_PROVIDER_VBM);
            keyboardPanel.SetActive(manipulatorManager.ManipulatorType == ManipulatorManager.MANIPULATOR_TYPE.KEYBOARD_VBM);
            spacemousePanel.SetActive(manipulatorManager.ManipulatorType == ManipulatorManager.MANIPULATOR_TYPE.SPACEMOUSE_VBM);
            steamVrPanel.SetActive(manipulatorManager.ManipulatorType == ManipulatorManager.MANIPULATOR_TYPE.STEAM_VR_VBM);
            virtuosePanel.SetActive(manipulatorManager.ManipulatorType == ManipulatorManager.MANIPULATOR_TYPE.VIRTUOSE_HBM);


            // The Virtuose and SteamVR layouts need a taller popup. Enlargement is applied only
            // while the size still equals defaultSizeDelta, and undone only while it differs, so
            // repeated refreshes never stack the growth.
            var rt = GetComponent<RectTransform>();
            var currentSizeDelta = rt.sizeDelta;


            if (manipulatorManager.ManipulatorType == ManipulatorManager.MANIPULATOR_TYPE.VIRTUOSE_HBM ||
                manipulatorManager.ManipulatorType == ManipulatorManager.MANIPULATOR_TYPE.STEAM_VR_VBM)
            {
                if (defaultSizeDelta == currentSizeDelta)
                {
                    // Adds 360 to the popup height and 335 to the container height; the shrink
                    // branch below subtracts the same 335, so these numbers must change together.
                    rt.sizeDelta = new Vector2(defaultSizeDelta.x, defaultSizeDelta.y + 360);
                    
                    currentSizeDelta = containerPanel.GetComponent<RectTransform>().sizeDelta;
                    containerPanel.GetComponent<RectTransform>().sizeDelta = new Vector2(currentSizeDelta.x, currentSizeDelta.y + 335);

                    
                    currentSizeDelta = rt.sizeDelta;
                    
                    // The collider is re-centred from the anchor. An anchorMin component of 0
                    // gives +half the size, 1 gives -half, anything else 0. A popup enlarged from
                    // (400, 500) to (400, 860) with anchorMin (0, 1) gets an offset of (200,
                    // -430).
                    float xfactor = rt.anchorMin.x == 0? 1 : rt.anchorMin.x == 1? -1 : 0;
                    float yfactor = rt.anchorMin.y == 0? 1 : rt.anchorMin.y == 1? -1 : 0;
                    GetComponent<BoxCollider2D>().size = currentSizeDelta;
                    GetComponent<BoxCollider2D>().offset = new Vector2(currentSizeDelta.x * 0.5f * xfactor, currentSizeDelta.y * 0.5f * yfactor);
                }
            }
            else if (manipulatorManager.ManipulatorType != ManipulatorManager.MANIPULATOR_TYPE.VIRTUOSE_HBM &&
                manipulatorManager.ManipulatorType != ManipulatorManager.MANIPULATOR_TYPE.STEAM_VR_VBM &&
                defaultSizeDelta != currentSizeDelta)
            {
                // Restores the recorded default size, shrinks the container back by 335 and
                // re-centres the collider with the same anchor rule as above.
                rt.sizeDelta = new Vector2(defaultSizeDelta.x, defaultSizeDelta.y);

                
                currentSizeDelta = containerPanel.GetComponent<RectTransform>().sizeDelta;
                containerPanel.GetComponent<RectTransform>().sizeDelta = new Vector2(currentSizeDelta.x, currentSizeDelta.y - 335);

                
                currentSizeDelta = rt.sizeDelta;
                float xfactor = rt.anchorMin.x == 0? 1 : rt.anchorMin.x == 1? -1 : 0;
                float yfactor = rt.anchorMin.y == 0? 1 : rt.anchorMin.y == 1? -1 : 0;
                GetComponent<BoxCollider2D>().size = currentSizeDelta;
                GetComponent<BoxCollider2D>().offset = new Vector2(currentSizeDelta.x * 0.5f * xfactor, currentSizeDelta.y * 0.5f * yfactor);
            }

            // Fills only the sub-panel made visible above for the current type.
            switch (manipulatorManager.ManipulatorType)
            {
                case ManipulatorManager.MANIPULATOR_TYPE.NONE:
                    // With no manipulator type, scenario targeting is switched off and the target
                    // picker shown again before the toggle is cleared.
                    OnChangeTargetAccordingScenario(false);
                    targetAccordingScenarioToggle.isOn = false;
                    break;

                case ManipulatorManager.MANIPULATOR_TYPE.CUSTOM_VELOCITY_PROVIDER_VBM:
                    RefreshCVPInputs();
                    break;

                case ManipulatorManager.MANIPULATOR_TYPE.KEYBOARD_VBM:
                    RefreshKeyboardInputs();
                    break;

                case ManipulatorManager.MANIPULATOR_TYPE.SPACEMOUSE_VBM:
                    RefreshSpacemouseInputs();
                    break;

                case ManipulatorManager.MANIPULATOR_TYPE.VIRTUOSE_HBM:
                    RefreshVirtuoseType();
                    RefreshVirtuoseField();
                    RefreshVirtuoseButtons();
                    RefreshVirtuoseGains();
                    RefreshVirtuoseForceControl();
                    RefreshVirtuoseSpeedControl();
                    RefreshVirtuoseClawFields();
                    break;
                case ManipulatorManager.MANIPULATOR_TYPE.STEAM_VR_VBM:
                    RefreshSteamVrInputs();
                    break;
            }
            
        }

        /// <summary>
        /// Forwards to RefreshTargetPanel with the same arguments.
        /// </summary>
        private void RefreshPanels(Transform target, Transform secondaryTarget,
            ObjectManager.SelectionMode selectionMode)
        {
            RefreshTargetPanel(target, secondaryTarget, selectionMode);
        }

        /// <summary>
        /// Asks the manager to recount cameras, then shows the total and makes the camera section
        /// visible.
        /// </summary>
        protected void RefreshCameraCount()
        {
            manipulatorManager.RefreshCameraCount();

            totalCameraValue.text = manipulatorManager.CameraCount.ToString();

            currentCameraPanel.SetActive(true);
        }

        /// <summary>
        /// Reads the stored camera type, index and frame of the current manipulator and redraws the
        /// camera section from them.
        /// </summary>
        protected void RefreshCameraIndex()
        {
            manipulatorManager.GetObservationFrameInfo(manipulatorManager.Manipulator, out var cType, out var cIndex, out var cFrame);
            RefreshCameraIndex(cType, cIndex, cFrame);
        }

        /// <summary>
        /// Cameras are numbered for display as main camera 1, then one per player from 2, then
        /// additional cameras. With 2 players, player index 0 shows 2 and "Camera Player 1", and
        /// additional index 1 shows 2 + 2 + 1 = 5. The frame selector and its images exist only for
        /// player cameras.
        /// </summary>
        private void RefreshCameraIndex(XdeManipulatorComplement.CAMERA_TYPE cameraType, int cameraIndex, XdeManipulatorComplement.CAMERA_FRAME cameraFrame)
        {
            switch (cameraType)
            {
                case XdeManipulatorComplement.CAMERA_TYPE.MAIN_CAMERA:
                    nameCameraValue.text = "Main Camera";
                    currentCameraValue.text = (1).ToString();
                    cameraFramePanel.SetActive(false);
                    break;

                case XdeManipulatorComplement.CAMERA_TYPE.PLAYER_CAMERA:
                    nameCameraValue.text = "Camera Player " + (cameraIndex + 1);
                    currentCameraValue.text = (2 + cameraIndex).ToString();
                    cameraFramePanel.SetActive(true);
                    // Exactly one of the three frame images is visible, the one matching the
                    // stored frame.
                    cameraBaseFramePanel.SetActive(cameraFrame == XdeManipulatorComplement.CAMERA_FRAME.BASE_FRAME);
                    cameraEyeFramePanel.SetActive(cameraFrame == XdeManipulatorComplement.CAMERA_FRAME.EYE_FRAME);
                    cameraEye2DFramePanel.SetActive(cameraFrame == XdeManipulatorComplement.CAMERA_FRAME.EYE_2D_FRAME);
                    break;
                case XdeManipulatorComplement.CAMERA_TYPE.ADDITIONAL_CAMERA:
                    nameCameraValue.text = manipulatorManager.AdditionalCameraName(cameraIndex);
                    currentCameraValue.text = (2 + player.players.Count + cameraIndex).ToString();
                    cameraFramePanel.SetActive(false);
                    break;
            }
        }

        /// <summary>
        /// The dropdown is 0-based and the manipulation client 1-based: client 1 shows as entry 0.
        /// OnChangePlayerIndex adds the 1 back. Changes are allowed only in PREPARATION mode.
        /// </summary>
        protected void RefreshPlayerIndex()
        {
            if (playerIndexDropdown != null)
            {
                playerIndexDropdown.value = manipulatorManager.GetManipulationClient(manipulatorManager.Manipulator) - 1;
                playerIndexDropdown.interactable = ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION;
            }
        }

        /// <summary>
        /// Skipped when the panel is hidden or there is no current manipulator, leaving the toggle
        /// as it was.
        /// </summary>
        protected void RefreshAttachAtStartup()
        {
            if (attachAtStartupPanel.activeSelf && manipulatorManager.Manipulator != null)
            {
                attachAtStartupPanelValue.isOn = manipulatorManager.GetManipulationAutoAttach(manipulatorManager.Manipulator);
            }
        }

        /// <summary>
        /// Mirrors the manipulator's scenario-targeting flag into the toggle; nothing changes when
        /// there is no current manipulator.
        /// </summary>
        protected void RefreshTargetAccordingScenario()
        {
            if (manipulatorManager.Manipulator != null)
            {
                targetAccordingScenarioToggle.isOn = manipulatorManager.GetTargetManipulatorAccordingScenario(manipulatorManager.Manipulator);
            }
        }

        /// <summary>
        /// Loads the manipulator's own scenario into scenarioId. With no manipulator or no
        /// scenario, scenarioId keeps its previous value, which RefreshScenario then applies.
        /// </summary>
        protected void RefreshTargetManipulatorScenario()
        {
            if (manipulatorManager.Manipulator != null)
            {
                var scenario = manipulatorManager.GetTargetManipulatorScenario(manipulatorManager.Manipulator);
                if (scenario != null)
                {
                    scenarioId = scenarioManager.GetScenarioId(scenario);
                }
            }
        }

        /// <summary>
        /// Besides updating the labels, this writes the displayed scenario onto the current
        /// manipulator, so every refresh and every scenario scroll assigns it. An out-of-range id
        /// is clamped: id 4 with 3 scenarios becomes 2 and displays "3". An empty list shows
        /// placeholders and assigns nothing.
        /// </summary>
        protected void RefreshScenario()
        {
            List<XdeAsbScenario> scenarios = scenarioManager.GetRelevantScenarios();
            int count = scenarios.Count;

            if (count > 0)
            {
                scenarioId = Mathf.Min(scenarioId, count - 1);
                scenarioIdText.text = (scenarioId + 1).ToString();
                scenarioCountText.text = count.ToString();
                scenarioNameText.text = ScenarioManager.GetAssemblyScenarioName(scenarios[scenarioId]);
                manipulatorManager.SetManipulatorScenario(manipulatorManager.Manipulator, scenarios[scenarioId]);
            }
            else
            {
                scenarioIdText.text = "-";
                scenarioCountText.text = "0";
                scenarioNameText.text = " ";
            }
        }

        /// <summary>
        /// Commits a robot pick; only mode 0 is handled and other values do nothing. When a robot
        /// was found under the pick, its target becomes the manipulation target. The robot
        /// configuration, possibly null, is then stored and the selection goes back to MAIN.
        /// </summary>
        public void OnSwitchSelectionModeAndConfirmRobot(int mode)
        {
            switch (mode)
            {
                case 0:
                    if (tmpRobotConfiguration != null)
                    {
                        manipulatorManager.SetCurrentTargetManipulationTarget(manipulatorManager.Manipulator, manipulatorManager.GetRobotTarget(tmpRobotConfiguration));
                    }

                    manipulatorManager.SetRobotConfiguration(tmpRobotConfiguration);

                    objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
                    break;
            }
        }

        /// <summary>
        /// Value 7 enters secondary picking with the manipulator's current target preselected.
        /// Value 0 commits the picked part as the target and forgets any robot configuration, both
        /// here and in the manager. The secondary target is read before switching back to MAIN; a
        /// missing one passes null.
        /// </summary>
        public void OnSwitchSelectionModeAndConfirm(int mode)
        {
            switch (mode)
            {
                case (int)ManipulationSelectionMode.MANIPULATION:
                    objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.SECONDARY);
                    objectManager.SelectTarget(manipulatorManager.GetManipulationTarget(manipulatorManager.Manipulator));
                    break;
                case (int)ManipulationSelectionMode.MAIN:

                    manipulatorManager.SetCurrentTargetManipulationTarget(manipulatorManager.Manipulator, objectManager?.SecondaryTarget?.transform);
                    tmpRobotConfiguration = null;
                    manipulatorManager.SetRobotConfiguration(null);
                    objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
                    break;
            }
        }

        /// <summary>
        /// Every value returns to MAIN without committing the pick; tmpRobotConfiguration is left
        /// as it was.
        /// </summary>
        public void OnSwitchSelectionModeAndCancel(int mode)
        {
            switch (mode)
            {
                default:
                    objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
                    break;
            }
        }

        private void OnTiltTarget(Transform transf)
        {
            objectManager.TiltTarget(transf);
        }

        /// <summary>
        /// Tilts the current manipulator's manipulation target.
        /// </summary>
        public void OnTiltTarget()
        {
            OnTiltTarget(this.manipulatorManager.GetManipulationTarget(this.manipulatorManager.Manipulator));
        }

        /// <summary>
        /// Tilts the robot being picked when there is one, otherwise the robot configuration
        /// already stored in the manager.
        /// </summary>
        public void OnTiltRobot()
        {
            if (tmpRobotConfiguration != null)
            {
                OnTiltTarget(tmpRobotConfiguration.transform);
            }
            else
            {
                if (manipulatorManager.GetRobotConfiguration() != null)
                {
                    OnTiltTarget(manipulatorManager.GetRobotConfiguration());
                }
                else
                {
                    Debug.LogError("How did you get here ?");
                }
            }
        }

        /// <summary>
        /// Stores the toggle's state as the current manipulator's auto-attach setting.
        /// </summary>
        public void OnChangeAttachAtStartup()
        {
            manipulatorManager.SetManipulationAutoAttach(manipulatorManager.Manipulator, attachAtStartupPanelValue.isOn);
        }

        /// <summary>
        /// Switching on hides the target picker, shows the scenario selector and creates the
        /// scenario target. It then refreshes the toggle and calls RefreshScenario, which writes
        /// the shown scenario onto the manipulator. Switching off restores the picker and removes
        /// the scenario target.
        /// </summary>
        public void OnChangeTargetAccordingScenario(bool value)
        {
            if (value)
            {
                targetPanel.SetActive(false);
                scenarioPanel.SetActive(true);
                manipulatorManager.CreateTargetManipulatorAccordingScenario(manipulatorManager.Manipulator);
                RefreshTargetAccordingScenario();
                RefreshScenario();
            }
            else
            {
                targetPanel.SetActive(true);
                scenarioPanel.SetActive(false);
                manipulatorManager.RemoveTargetManipulatorAccordingScenario(manipulatorManager.Manipulator);
            }

        }

        /// <summary>
        /// Attaches the current manipulator through the manager.
        /// </summary>
        public void OnAttachManipulator()
        {
            manipulatorManager.AttachManipulator(manipulatorManager.Manipulator);
        }

        /// <summary>
        /// Detaches the current manipulator through the manager.
        /// </summary>
        public void OnDetachManipulator()
        {
            manipulatorManager.DetachManipulator(manipulatorManager.Manipulator);
        }

        /// <summary>
        /// Scrolls back along main, players, additional cameras. Player 0 goes to the main camera
        /// and additional 0 goes to the last player: with 2 players that is player index 1. Any
        /// other index decrements, and the main camera stays put. The new choice is stored before
        /// the section is redrawn.
        /// </summary>
        public void OnScrollDownCamera()
        {
            manipulatorManager.GetObservationFrameInfo(manipulatorManager.Manipulator, out var cType, out var cIndex, out var cFrame);
            if (cType != XdeManipulatorComplement.CAMERA_TYPE.MAIN_CAMERA)
            {
                if (cIndex == 0)
                {
                    if (cType == XdeManipulatorComplement.CAMERA_TYPE.PLAYER_CAMERA)
                    {
                        cType = XdeManipulatorComplement.CAMERA_TYPE.MAIN_CAMERA;
                    }
                    else
                    {
                        cType = XdeManipulatorComplement.CAMERA_TYPE.PLAYER_CAMERA;
                        cIndex = player.players.Count - 1;
                    }
                }
                else
                {
                    cIndex--;
                }
            }
            SetCurrentCamera(cType, cIndex, cFrame);
            RefreshCameraIndex(cType, cIndex, cFrame);
        }

        /// <summary>
        /// Scrolls forward. Main goes to player 0. The last player goes to additional 0 only when
        /// additional cameras exist, otherwise it stays. The last additional camera stays put. The
        /// frame is carried over unchanged.
        /// </summary>
        public void OnScrollUpCamera()
        {
            manipulatorManager.GetObservationFrameInfo(manipulatorManager.Manipulator, out var cType, out var cIndex, out var cFrame);
            if (cType == XdeManipulatorComplement.CAMERA_TYPE.MAIN_CAMERA)
            {
                cType = XdeManipulatorComplement.CAMERA_TYPE.PLAYER_CAMERA;
                cIndex = 0;
            }
            else if (cType == XdeManipulatorComplement.CAMERA_TYPE.PLAYER_CAMERA)
            {
                if (cIndex + 1 < player.players.Count)
                {
                    cIndex++;
                }
                else if (manipulatorManager.AdditionalCameraCount > 0)
                {
                    cType = XdeManipulatorComplement.CAMERA_TYPE.ADDITIONAL_CAMERA;
                    cIndex = 0;
                }
            }
            else
            {
                if (cIndex + 1 < manipulatorManager.AdditionalCameraCount)
                {
                    cIndex++;
                }
            }
            SetCurrentCamera(cType, cIndex, cFrame);
            RefreshCameraIndex(cType, cIndex, cFrame);
        }

        /// <summary>
        /// Cycles the player camera frame EYE, EYE_2D, BASE, then back to EYE; any other stored
        /// frame goes to EYE.
        /// </summary>
        public void OnChangeUseEyeFrame()
        {
            manipulatorManager.GetObservationFrameInfo(manipulatorManager.Manipulator, out var cType, out var cIndex, out var cFrame);
            if (cFrame == XdeManipulatorComplement.CAMERA_FRAME.EYE_FRAME)
            {
                cFrame = XdeManipulatorComplement.CAMERA_FRAME.EYE_2D_FRAME;
            }
            else if (cFrame == XdeManipulatorComplement.CAMERA_FRAME.EYE_2D_FRAME)
            {
                cFrame = XdeManipulatorComplement.CAMERA_FRAME.BASE_FRAME;
            }
            else
            {
                cFrame = XdeManipulatorComplement.CAMERA_FRAME.EYE_FRAME;
            }
            SetCurrentCamera(cType, cIndex, cFrame);
            RefreshCameraIndex(cType, cIndex, cFrame);
        }

        /// <summary>
        /// Writes the stored camera choice back unchanged, which in SIMULATION re-applies the
        /// camera to the manipulator.
        /// </summary>
        public void OnRefreshCamera()
        {
            manipulatorManager.GetObservationFrameInfo(manipulatorManager.Manipulator, out var cType, out var cIndex, out var cFrame);
            SetCurrentCamera(cType, cIndex, cFrame);
            RefreshCameraIndex(cType, cIndex, cFrame);
        }

        /// <summary>
        /// The choice is always stored on the manipulator; the camera object itself is looked up
        /// and applied only in SIMULATION mode.
        /// </summary>
        private void SetCurrentCamera(XdeManipulatorComplement.CAMERA_TYPE cameraType, int cameraIndex, XdeManipulatorComplement.CAMERA_FRAME cameraFrame)
        {
            manipulatorManager.SetObservationFrameInfo(manipulatorManager.Manipulator, cameraType, cameraIndex, cameraFrame);
            if (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION)
            {
                manipulatorManager.SetObservationFrame(manipulatorManager.Manipulator, manipulatorManager.GetCamera(cameraType, cameraIndex, cameraFrame));
            }
        }

        /// <summary>
        /// Converts the 0-based dropdown entry back to the 1-based client number.
        /// </summary>
        public void OnChangePlayerIndex()
        {
            manipulatorManager.SetManipulationClient(manipulatorManager.Manipulator, playerIndexDropdown.value + 1);
        }

        /// <summary>
        /// Stops at the last relevant scenario; RefreshScenario then shows it and assigns it to the
        /// manipulator.
        /// </summary>
        public void OnScrollScenarioIdUp()
        {
            List<XdeAsbScenario> scenarios = scenarioManager.GetRelevantScenarios();
            if (scenarioId + 1 < scenarios.Count)
            {
                scenarioId++;
            }
            RefreshScenario();
        }

        /// <summary>
        /// Stops at the first scenario; the new index is applied through RefreshScenario.
        /// </summary>
        public void OnScrollScenarioIdDown()
        {
            if (scenarioId > 0)
            {
                scenarioId--;
            }
            RefreshScenario();
        }

        /// <summary>
        /// When the manager reports no desired velocity, the fields keep their current text. Values
        /// are written with the invariant culture so they parse back with the same rules in
        /// OnChangeCVPVelocity.
        /// </summary>
        private void RefreshCVPInputs()
        {
            if (!manipulatorManager.GetDesiredVelocity(manipulatorManager.Manipulator, out var velocity))
            {
                return;
            }

            var angularVelocity = velocity.angularVelocity;
            var linearVelocity = velocity.linearVelocity;
            
            linearXValue.text = linearVelocity.x.ToString(CultureInfo.InvariantCulture.NumberFormat);
            linearYValue.text = linearVelocity.y.ToString(CultureInfo.InvariantCulture.NumberFormat);
            linearZValue.text = linearVelocity.z.ToString(CultureInfo.InvariantCulture.NumberFormat);
            angularXValue.text = angularVelocity.x.ToString(CultureInfo.InvariantCulture.NumberFormat);
            angularYValue.text = angularVelocity.y.ToString(CultureInfo.InvariantCulture.NumberFormat);
            angularZValue.text = angularVelocity.z.ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        /// <summary>
        /// Saves only when all six fields parse; the &amp;&amp; chain stops at the first failure
        /// and nothing is sent. The Twist takes the angular vector first and the linear one second.
        /// </summary>
        public void OnChangeCVPVelocity()
        {
            if (Single.TryParse(angularXValue.text, numberStyle, cultureInfo, out float angularX) &&
                Single.TryParse(angularYValue.text, numberStyle, cultureInfo, out float angularY) &&
                Single.TryParse(angularZValue.text, numberStyle, cultureInfo, out float angularZ) &&
                Single.TryParse(linearXValue.text, numberStyle, cultureInfo, out float linearX) &&
                Single.TryParse(linearYValue.text, numberStyle, cultureInfo, out float linearY) &&
                Single.TryParse(linearZValue.text, numberStyle, cultureInfo, out float linearZ))
            {
                var angularVelocity = new Vector3(angularX, angularY, angularZ);
                var linearVelocity = new Vector3(linearX, linearY, linearZ);
                var desiredVelocity = new cysario.unity.math.Twist(angularVelocity, linearVelocity);
                manipulatorManager.SetDesiredVelocity(manipulatorManager.Manipulator, desiredVelocity);

            }
        }

        /// <summary>
        /// Shows the six keys of the keyboard manipulator; note the out order is up, down, left,
        /// right, back, front.
        /// </summary>
        private void RefreshKeyboardInputs()
        {
            manipulatorManager.GetKeyboardInputs(manipulatorManager.Manipulator, out var initUp, out var initDown,
                out var initLeft, out var initRight, out var initBack, out var initFront);

            upKeyValue.text = initUp.ToString();
            downKeyValue.text = initDown.ToString();
            leftKeyValue.text = initLeft.ToString();
            rightKeyValue.text = initRight.ToString();
            frontKeyValue.text = initFront.ToString();
            backKeyValue.text = initBack.ToString();
        }

        /// <summary>
        /// In SIMULATION the device type is queried asynchronously. An empty answer turns the label
        /// into a warning that gives the number of spacemice found. Outside SIMULATION the label is
        /// blanked. The gain fields and the toggle are filled only after the query returns.
        /// </summary>
        private async void RefreshSpacemouseInputs()
        {
            if (manipulatorManager.Manipulator == null)
            {
                return;
            }

            if (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION)
            {
                var type = await manipulatorManager.GetSpacemouseType(manipulatorManager.Manipulator);
                if (string.IsNullOrEmpty(type))
                {
                    spacemouseType.text = "Not enough spacemouse plugged to the computer (found only " + manipulatorManager.GetSpacemouseCount() + ")";
                    spacemouseType.color = new Color(182 / 255f, 000 / 255f, 000 / 255f);
                } else
                {
                    spacemouseType.text = type;
                    spacemouseType.color = Color.white;
                }

            }
            else
            {
                spacemouseType.text = "";
                spacemouseType.color = Color.white;
            }

            linearGainValue.text = manipulatorManager.GetSpacemouseLinearSpeedGain(manipulatorManager.Manipulator)
                .ToString(CultureInfo.InvariantCulture.NumberFormat);
            angularGainValue.text = manipulatorManager.GetSpacemouseAngularSpeedGain(manipulatorManager.Manipulator)
                .ToString(CultureInfo.InvariantCulture.NumberFormat);
            dominatingModeValue.isOn = manipulatorManager.GetSpacemouseDominatingMode(manipulatorManager.Manipulator);
        }

        /// <summary>
        /// An unparsable entry is ignored and the stored gain is kept.
        /// </summary>
        public void OnChangeLinearSpeedGain()
        {
            if (Single.TryParse(linearGainValue.text, numberStyle, cultureInfo, out float gain))
            {
                manipulatorManager.SetSpacemouseLinearSpeedGain(manipulatorManager.Manipulator, gain);
            }
        }

        /// <summary>
        /// An unparsable entry is ignored and the stored gain is kept.
        /// </summary>
        public void OnChangeAngularSpeedGain()
        {
            if (Single.TryParse(angularGainValue.text, numberStyle, cultureInfo, out float gain))
            {
                manipulatorManager.SetSpacemouseAngularSpeedGain(manipulatorManager.Manipulator, gain);
            }
        }

        /// <summary>
        /// Stores the toggle's state as the spacemouse dominating mode.
        /// </summary>
        public void OnChangeDominatingMode()
        {
            manipulatorManager.SetSpacemouseDominatingMode(manipulatorManager.Manipulator, dominatingModeValue.isOn);
        }

        /// <summary>
        /// Selects the dropdown entry whose text equals the manipulator's description. With
        /// duplicate texts the last match wins, and with no match the dropdown is left alone. The
        /// skip flag keeps this assignment from reloading the model.
        /// </summary>
        private void RefreshVirtuoseType()
        {
            var currentConfiguration = manipulatorManager.GetManipulatorDescription(manipulatorManager.Manipulator);
            var currentId = -1;
            for (var i = 0; i < configurationDropdown.options.Count; i++)
            {
                if (configurationDropdown.options[i].text == currentConfiguration)
                {
                    currentId = i;
                }
            }

            if (currentId != -1)
            {
                configurationDropdownSkip = true;
                configurationDropdown.value = currentId;
                configurationDropdownSkip = false;
            }
        }

        /// <summary>
        /// Address and base frame are editable, and the connection test shown, only in PREPARATION
        /// mode. The advanced view shows x, y and z; the simple view shows only y under a
        /// vertical-rotation label.
        /// </summary>
        private void RefreshVirtuoseField()
        {
            var isPreparation = ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION;
            addressValue.interactable = isPreparation;

            if (baseFrameAdvancedView.isOn)
            {
                bfxLabel.text = "Base Frame";
            }
            else
            {
                bfxLabel.text = "Base Frame vertical rotation";
            }
            bfxPanel.SetActive(baseFrameAdvancedView.isOn);
            bfzPanel.SetActive(baseFrameAdvancedView.isOn);
            bfxValue.interactable = isPreparation;
            bfyValue.interactable = isPreparation;
            bfzValue.interactable = isPreparation;
            connectionTestImage.gameObject.SetActive(isPreparation);
            addressValue.text = manipulatorManager.GetVirtuoseAddress(manipulatorManager.Manipulator);
            var baseFrame = manipulatorManager.GetVirtuoseBaseFrame(manipulatorManager.Manipulator);
            bfxValue.text = baseFrame.x.ToString(CultureInfo.InvariantCulture.NumberFormat);
            bfyValue.text = baseFrame.y.ToString(CultureInfo.InvariantCulture.NumberFormat);
            bfzValue.text = baseFrame.z.ToString(CultureInfo.InvariantCulture.NumberFormat);
        }
        
        /// <summary>
        /// When the manager reports no claw configuration, the fields keep their current text. The
        /// trigger source is used directly as the dropdown index.
        /// </summary>
        private void RefreshVirtuoseClawFields()
        {
            if (!manipulatorManager.GetVirtuoseClawConfiguration(manipulatorManager.Manipulator,
                    out var clawMin, out var clawMax, out var clawPlusButton,
                    out var clawMinusButton, out var clawTriggerSource, out var clawTriggerButton))
            {
                return;
            }
            
            clawMinValue.text = clawMin.ToString(CultureInfo.InvariantCulture.NumberFormat);
            clawMaxValue.text = clawMax.ToString(CultureInfo.InvariantCulture.NumberFormat);
            clawPlusButtonValue.text = clawPlusButton.ToString(CultureInfo.InvariantCulture.NumberFormat);
            clawMinusButtonValue.text = clawMinusButton.ToString(CultureInfo.InvariantCulture.NumberFormat);
            triggerIndexButtonValue.text = clawTriggerButton.ToString(CultureInfo.InvariantCulture.NumberFormat);
            triggerSourceValue.value = clawTriggerSource;
        }

        /// <summary>
        /// The out order is kt, bt, kr, br; the fields are filled by name, so the order here does
        /// not matter.
        /// </summary>
        private void RefreshVirtuoseGains()
        {
            if (!manipulatorManager.GetVirtuoseGains(manipulatorManager.Manipulator, out var kt,
                out var bt, out var kr, out var br))
            {
                return;
            }
            ktValue.text = kt.ToString(CultureInfo.InvariantCulture.NumberFormat);
            krValue.text = kr.ToString(CultureInfo.InvariantCulture.NumberFormat);
            btValue.text = bt.ToString(CultureInfo.InvariantCulture.NumberFormat);
            brValue.text = br.ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        /// <summary>
        /// Leaves the field untouched when the manager returns false.
        /// </summary>
        private void RefreshVirtuoseForceControl()
        {
            if (!manipulatorManager.GetVirtuoseForceFactor(manipulatorManager.Manipulator, out double scale))
            {
                return;
            }
            forceControlScaleValue.text = scale.ToString(CultureInfo.InvariantCulture.NumberFormat);
        }
        
        /// <summary>
        /// Fills the scale, both deltas and both enable toggles; all are left untouched when the
        /// manager returns false.
        /// </summary>
        private void RefreshVirtuoseSpeedControl()
        {
            if (!manipulatorManager.GetVirtuoseSpeedControl(manipulatorManager.Manipulator,
                    out double scale, out bool useTranslation, out double deltaTranslation, out bool useRotation, out double deltaRotation))
            {
                return;
            }

            speedControlScaleValue.text = scale.ToString(CultureInfo.InvariantCulture.NumberFormat);
            speedControlTranslationValue.text = deltaTranslation.ToString(CultureInfo.InvariantCulture.NumberFormat);
            useTranslationSpeedControlValue.isOn = useTranslation;
            speedControlRotationValue.text = deltaRotation.ToString(CultureInfo.InvariantCulture.NumberFormat);
            useRotationSpeedControlValue.isOn = useRotation;
        }

        /// <summary>
        /// Shows the attach, detach and claw lock button numbers stored for the manipulator.
        /// </summary>
        private void RefreshVirtuoseButtons()
        {
            manipulatorManager.GetVirtuoseButtons(manipulatorManager.Manipulator,
                out var attachButton, out var detachButton, out var lockButton);
            attachButtonValue.text = attachButton.ToString();
            detachButtonValue.text = detachButton.ToString();
            lockButtonValue.text = lockButton.ToString();
        }

        /// <summary>
        /// Loads the model named by the selected option text, then redraws every Virtuose section,
        /// the same set RefreshPanels draws for this type.
        /// </summary>
        public void OnLoadConfiguration()
        {
            if (configurationDropdownSkip)
            {
                return;
            }

            manipulatorManager.LoadVirtuoseModel(manipulatorManager.Manipulator, configurationDropdown.options[configurationDropdown.value].text);
            RefreshVirtuoseType();
            RefreshVirtuoseField();
            RefreshVirtuoseButtons();
            RefreshVirtuoseGains();
            RefreshVirtuoseForceControl();
            RefreshVirtuoseSpeedControl();
            RefreshVirtuoseClawFields();
        }

        /// <summary>
        /// Blank or whitespace names are ignored, and a name already listed is added again as a
        /// second entry. The template is written before the new last entry is selected, so any load
        /// that selection triggers reads the values just saved.
        /// </summary>
        public void OnCreateVirtuoseConfiguration()
        {
            var newValue = newConfigurationName.text;
            if (string.IsNullOrWhiteSpace(newValue))
            {
                return;
            }
            configurationDropdown.AddOptions(new List<string> { newValue });
            manipulatorManager.OverwriteConfigurationTemplate(manipulatorManager.Manipulator, newValue);
            configurationDropdown.value = configurationDropdown.options.Count - 1;
        }

        /// <summary>
        /// Saves the current manipulator's settings under the name of the selected entry.
        /// </summary>
        public void OnOverwriteVirtuoseConfiguration()
        {
            manipulatorManager.OverwriteConfigurationTemplate(manipulatorManager.Manipulator, configurationDropdown.options[configurationDropdown.value].text);
        }

        /// <summary>
        /// Removes the template and its entry, then keeps the selection at the same position. With
        /// [A, B, C] and C removed, position 2 no longer exists, so B at 1 is selected. With [A, B]
        /// and A removed, B moves into position 0 and stays selected. The caption is set by hand
        /// because the options list is edited directly.
        /// </summary>
        public void OnRemoveVirtuoseConfiguration()
        {
            if (configurationDropdown.options.Count == 0)
            {
                return;
            }
            var current = configurationDropdown.value;
            manipulatorManager.RemoveConfigurationTemplate(configurationDropdown.options[current].text);

            configurationDropdown.options.RemoveAt(current);
            if (configurationDropdown.options.Count > current)
            {
                configurationDropdown.value = current;
                configurationDropdown.GetComponentInChildren<Text>().text = configurationDropdown.options[current].text;
            }
            else if (current > 0)
            {
                configurationDropdown.value = current - 1;
                configurationDropdown.GetComponentInChildren<Text>().text = configurationDropdown.options[current - 1].text;
            }
            else
            {
                configurationDropdown.GetComponentInChildren<Text>().text = "";
            }
        }

        /// <summary>
        /// A new address invalidates any earlier test result, so the test button returns to idle.
        /// </summary>
        public void OnChangeVirtuoseAddress()
        {

            manipulatorManager.SetVirtuoseAddress(manipulatorManager.Manipulator, addressValue.text);
            SetVirtuoseConnectionMode(VirtuoseConnectionTest.IDLE);
        }

        /// <summary>
        /// The advanced view saves all three values. The simple view saves (270, y, 0), so y = 90
        /// stores (270, 90, 0). Nothing is saved when any of the three fields fails to parse. When
        /// the AdvancedView toggle no longer matches the visible BFz field, a full refresh shows or
        /// hides the x and z fields.
        /// </summary>
        public void OnChangeVirtuoseBaseFrame()
        {
            if (Single.TryParse(bfxValue.text, numberStyle, cultureInfo, out float bfx) &&
                Single.TryParse(bfyValue.text, numberStyle, cultureInfo, out float bfy) &&
                Single.TryParse(bfzValue.text, numberStyle, cultureInfo, out float bfz))
            {
                Vector3 baseFrame = baseFrameAdvancedView.isOn ? new Vector3(bfx, bfy, bfz) : new Vector3(270, bfy, 0);

                manipulatorManager.SetVirtuoseBaseFrame(manipulatorManager.Manipulator, baseFrame);
            }
            if (baseFrameAdvancedView.isOn != bfzPanel.activeSelf)
            {
                RefreshPanels();
            }

        }

        /// <summary>
        /// All three must parse as integers under NumberStyles.Number, so "2.0" is accepted as 2
        /// but "2.5" blocks the save.
        /// </summary>
        public void OnChangeVirtuoseButtons()
        {
            if (Int32.TryParse(attachButtonValue.text, numberStyle, cultureInfo, out int attachButton) &&
                Int32.TryParse(detachButtonValue.text, numberStyle, cultureInfo, out int detachButton) &&
                Int32.TryParse(lockButtonValue.text, numberStyle, cultureInfo, out int lockButton))
            {
                manipulatorManager.SetVirtuoseButtons(
                    manipulatorManager.Manipulator,
                    attachButton, detachButton, lockButton);
            }
        }

        /// <summary>
        /// Both angles and all three button numbers must parse before anything is stored; the
        /// trigger source is taken as the dropdown index.
        /// </summary>
        public void OnChangeVirtuoseClawConfiguration()
        {

            if (Double.TryParse(clawMinValue.text, numberStyle, cultureInfo, out double clawMin) &&
                Double.TryParse(clawMaxValue.text, numberStyle, cultureInfo, out double clawMax) &&
                Int32.TryParse(clawPlusButtonValue.text, numberStyle, cultureInfo, out int clawPlus) &&
                Int32.TryParse(clawMinusButtonValue.text, numberStyle, cultureInfo, out int clawMinus) &&
                Int32.TryParse(triggerIndexButtonValue.text, numberStyle, cultureInfo, out int clawTriggerIndex))
            {
                int clawTriggerSource = triggerSourceValue.value;
                manipulatorManager.SetVirtuoseClawConfiguration(manipulatorManager.Manipulator, clawMin, clawMax, clawPlus, clawMinus, clawTriggerSource, clawTriggerIndex);
            }
        }

        /// <summary>
        /// Arguments go in the order kt, bt, kr, br; a single bad field stores nothing.
        /// </summary>
        public void OnChangeVirtuoseGains()
        {
            if (Single.TryParse(ktValue.text, numberStyle, cultureInfo, out float kt) &&
                Single.TryParse(btValue.text, numberStyle, cultureInfo, out float bt) &&
                Single.TryParse(krValue.text, numberStyle, cultureInfo, out float kr) &&
                Single.TryParse(brValue.text, numberStyle, cultureInfo, out float br))
            {
                manipulatorManager.SetVirtuoseGains(manipulatorManager.Manipulator, kt, bt, kr, br);
            }
        }

        /// <summary>
        /// An unparsable factor is ignored and the stored one kept.
        /// </summary>
        public void OnChangeVirtuoseForceFactor()
        {
            if (Double.TryParse(forceControlScaleValue.text, numberStyle, cultureInfo, out double forceFactor))
            {
                manipulatorManager.SetVirtuoseForceFactor(manipulatorManager.Manipulator, forceFactor);
            }
        }

        /// <summary>
        /// The toggles are read first, but they are saved only together with the three numbers.
        /// Flipping a toggle while a number field holds invalid text stores nothing.
        /// </summary>
        public void OnChangeVirtuoseSpeed()
        {
            bool useTranslation = useTranslationSpeedControlValue.isOn;
            bool useRotation = useRotationSpeedControlValue.isOn;

            if (Double.TryParse(speedControlScaleValue.text, numberStyle, cultureInfo, out double scale) &&
                Double.TryParse(speedControlTranslationValue.text, numberStyle, cultureInfo, out double deltaTransl) &&
                Double.TryParse(speedControlRotationValue.text, numberStyle, cultureInfo, out double deltaRot))
            {
                manipulatorManager.SetVirtuoseSpeedControl(manipulatorManager.Manipulator, scale,
                    useTranslation, deltaTransl, useRotation, deltaRot);
            }
        }

        /// <summary>
        /// Shows "Testing", runs the check off the main thread, shows the result colour and label,
        /// then a coroutine returns the button to idle after 2 seconds.
        /// </summary>
        public async void OnTestVirtuoseConnection()
        {
            SetVirtuoseConnectionMode(VirtuoseConnectionTest.TESTING);
            var con = await InternalTestConnection();
            if (!con)
            {
                SetVirtuoseConnectionMode(VirtuoseConnectionTest.FAILURE);
            }
            else
            {
                SetVirtuoseConnectionMode(VirtuoseConnectionTest.SUCCESS);
            }
            StartCoroutine(WaitAndRefreshConnectionState());
        }

        /// <summary>
        /// Tests the address stored on the manipulator, not the field text. The address is read
        /// before Task.Run, so the worker thread only receives a string and calls the manager's
        /// test.
        /// </summary>
        private async Task<bool> InternalTestConnection()
        {
            var address = manipulatorManager.GetVirtuoseAddress(manipulatorManager.Manipulator);
            return await Task.Run(() => TestConnection(address));
        }

        /// <summary>
        /// Waits 2 seconds of scaled game time before putting the button back to idle.
        /// </summary>
        private IEnumerator WaitAndRefreshConnectionState()
        {
            yield return new WaitForSeconds(2.0f);
            SetVirtuoseConnectionMode(VirtuoseConnectionTest.IDLE);
        }
        /// <summary>
        /// Runs on the thread-pool thread started by InternalTestConnection.
        /// </summary>
        private bool TestConnection(string address)
        {
            return manipulatorManager.OnTestVirtuoseConnection(address);
        }

        /// <summary>
        /// Every state sets the background, the text colour and the label together; TESTING keeps
        /// the idle colours with a different label.
        /// </summary>
        private void SetVirtuoseConnectionMode(VirtuoseConnectionTest mode)
        {
            switch (mode)
            {
                case VirtuoseConnectionTest.IDLE:
                    connectionTestImage.color = colorButtonIdle;
                    connectionTestText.color = colorTextIdle;
                    connectionTestText.text = "Test connection";
                    break;

                case VirtuoseConnectionTest.TESTING:
                    connectionTestImage.color = colorButtonIdle;
                    connectionTestText.color = colorTextIdle;
                    connectionTestText.text = "Testing";
                    break;

                case VirtuoseConnectionTest.FAILURE:
                    connectionTestImage.color = colorButtonFailure;
                    connectionTestText.color = colorTextFailure;
                    connectionTestText.text = "Invalid address";
                    break;

                case VirtuoseConnectionTest.SUCCESS:
                    connectionTestImage.color = colorButtonSuccess;
                    connectionTestText.color = colorTextSuccess;
                    connectionTestText.text = "Connection OK";
                    break;
            }
        }

        /// <summary>
        /// Reads the templates from the settings file and replaces the whole option list with their
        /// names, in the order the manager returns them.
        /// </summary>
        public void OnImportVirtuoseConfigurations()
        {
            manipulatorManager.LoadVirtuoseConfigurationFile(ApplicationSettings.ManipulationSettingsFile);
            var tmps = manipulatorManager.GetVirtuoseTemplateList();
            var optionDatas = new List<Dropdown.OptionData>();
            foreach (var name in tmps){
                optionDatas.Add(new Dropdown.OptionData(name));
            }
            configurationDropdown.options = optionDatas;
        }

        /// <summary>
        /// Writes the manager's templates to the same settings file that
        /// OnImportVirtuoseConfigurations reads.
        /// </summary>
        public void OnExportVirtuoseConfigurations()
        {
            manipulatorManager.SaveVirtuoseConfigurationFile(ApplicationSettings.ManipulationSettingsFile);
        }
        
        /// <summary>
        /// Does nothing without a current manipulator. The scales are formatted with the invariant
        /// culture to match parsing, and the four axis values are used as dropdown indices.
        /// </summary>
        private void RefreshSteamVrInputs()
        {
            var candidate = manipulatorManager.Manipulator;
            if (candidate == null)
            {
                return;
            }
            linearScale.text = manipulatorManager.GetSteamVrLinearScale(candidate).ToString(CultureInfo.InvariantCulture.NumberFormat);
            angularScale.text = manipulatorManager.GetSteamVrAngularScale(candidate).ToString(CultureInfo.InvariantCulture.NumberFormat);
            dropdownControllerLeftAxisX.value = manipulatorManager.GetSteamVrControllerLeftAxisX(candidate);
            dropdownControllerLeftAxisY.value = manipulatorManager.GetSteamVrControllerLeftAxisY(candidate);
            dropdownControllerRightAxisX.value = manipulatorManager.GetSteamVrControllerRightAxisX(candidate);
            dropdownControllerRightAxisY.value = manipulatorManager.GetSteamVrControllerRightAxisY(candidate);
        }
        
        /// <summary>
        /// The value is stored only when the text parses; otherwise the previous scale stays.
        /// </summary>
        public void OnChangeSteamVrLinearScale() {
            if (Single.TryParse(linearScale.text, numberStyle, cultureInfo, out float value)) {
                manipulatorManager.SetSteamVrLinearScale(manipulatorManager.Manipulator, value);
            }
        }
        
        /// <summary>
        /// The value is stored only when the text parses; otherwise the previous scale stays.
        /// </summary>
        public void OnChangeSteamVrAngularScale() {
            if (Single.TryParse(angularScale.text, numberStyle, cultureInfo, out float value)) {
                manipulatorManager.SetSteamVrAngularScale(manipulatorManager.Manipulator, value);
            }
        }
        
        /// <summary>
        /// The dropdown index is stored as the axis setting; RefreshSteamVrInputs reads it back as
        /// an index.
        /// </summary>
        public void OnChangeSteamVrControllerLeftAxisX() {
            manipulatorManager.SetSteamVrControllerLeftAxisX(manipulatorManager.Manipulator, dropdownControllerLeftAxisX.value);
        }
        
        /// <summary>
        /// Stores the selected index for the left controller's Y axis.
        /// </summary>
        public void OnChangeSteamVrControllerLeftAxisY() {
            manipulatorManager.SetSteamVrControllerLeftAxisY(manipulatorManager.Manipulator, dropdownControllerLeftAxisY.value);
        }
        
        /// <summary>
        /// Stores the selected index for the right controller's X axis.
        /// </summary>
        public void OnChangeSteamVrControllerRightAxisX() {
            manipulatorManager.SetSteamVrControllerRightAxisX(manipulatorManager.Manipulator, dropdownControllerRightAxisX.value);
        }
        
        /// <summary>
        /// Stores the selected index for the right controller's Y axis.
        /// </summary>
        public void OnChangeSteamVrControllerRightAxisY() {
            manipulatorManager.SetSteamVrControllerRightAxisY(manipulatorManager.Manipulator, dropdownControllerRightAxisY.value);
        }

    }
}
#pragma warning restore 0618
