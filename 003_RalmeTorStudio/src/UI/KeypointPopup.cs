/*
 * Shows and edits the keypoint setup of the part currently selected through the ObjectManager: its
 * placings, and for each placing its keypoint, interest point, keypoint parent and tolerance,
 * alignment and welding settings. The popup subscribes to the manager's target and selection-mode
 * events, and each event rebuilds the panels through RefreshPanels. Choosing a keypoint, parent or
 * interest point takes two calls. OnSwitchSelectionModeAndConfirm with a non-MAIN mode records
 * what is being chosen and puts the manager into SECONDARY selection. A later call with MAIN
 * writes the secondary target into the scenario and returns to MAIN. Field edits go straight to
 * ScenarioManager setters, which act on the placing and keypoint cached by the last main-mode
 * refresh.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Assembly;

namespace RalmeTor.Studio.UI
{
    /// <summary>
    /// the keypoint popup is a panel displayed when a keypoint/interest point/keypoint parent is selected
    /// the keypoint panel displays information about the targeted element
    /// the keypoint validation panel allows operations on a targeted keypoint
    /// the intpoint validation panel allows operations on a targeted interest point
    /// the keypoint parent validation panel allows operations on a targeted keypoint parent
    /// </summary>
    public class KeypointPopup : Popup
    {
        /// <summary>
        /// Display factor for the distance tolerance. Refresh multiplies the stored value by it and
        /// OnSetKeypointDistanceTolerance divides the typed value by it, so a stored 0.002 shows as
        /// "2" and typing "2" stores 0.002.
        /// </summary>
        float distanceUnit = 1000; // scenario units are in meters
        /// <summary>
        /// NumberStyles.Number allows a leading sign, a decimal point and thousands separators when
        /// the tolerance fields are parsed.
        /// </summary>
        private NumberStyles numberStyle = NumberStyles.Number;
        /// <summary>
        /// Invariant culture makes parsing and formatting ignore the machine locale: the decimal
        /// separator is always a dot and a comma is read as a group separator.
        /// </summary>
        private CultureInfo cultureInfo = CultureInfo.InvariantCulture;

        // Scene objects
        private ObjectManager objectManager;
        private ScenarioManager scenarioManager;

        // Asset elements
        private List<XdeAsbPlacing> targetPlacings = new List<XdeAsbPlacing>();
        /// <summary>
        /// Placing at index keypointId, or null when keypointId sits on the extra "new keypoint"
        /// slot just past the last placing.
        /// </summary>
        private XdeAsbPlacing targetPlacing;
        /// <summary>
        /// The keypoint, interest point and parent below are cached during the main-mode refresh;
        /// the confirm handler, the setters and the tilt handlers all read these cached values.
        /// </summary>
        private Transform targetKeypoint;
        private Transform targetIntpoint;
        private Transform targetKeypointParent;

        // Keypoint selection mode
        private enum KeypointSelectionMode
        {
            /// <summary>
            /// UI buttons pass these numbers as ints to OnSwitchSelectionModeAndConfirm, so the
            /// values must match what the buttons send; an int matching no member falls through the
            /// switch and does nothing.
            /// </summary>
            MAIN = 0,
            KEYPOINT = 3,
            KEYPOINT_PARENT = 4,
            INTEREST_POINT = 8
        }

        /// <summary>
        /// Records which element is being chosen during SECONDARY selection. Refreshes read it to
        /// pick the choose panel to show, and the MAIN confirm reads it to pick which scenario
        /// setter to call. It starts as MAIN, the enum's zero value.
        /// </summary>
        private KeypointSelectionMode keypointSelectionMode;

        // Panels
        private GameObject targetPanel;                  // Target object
        private GameObject keypointTitlePanel;           // Keypoint title panel
        private GameObject keypointTitleValidPanel;      // Keypoint validation panel
        private GameObject keypointTitleNewPanel;        // New keypoint panel
        private GameObject keypointPanel;                // Keypoint panel
        private GameObject keypointIdlePanel;            // Keypoint editable
        private GameObject keypointChoosePanel;          // Keypoint selection
        private GameObject keypointValidPanel;           // Keypoint editable
        private GameObject keypointValidIdlePanel;       // Inactive keypoint panel
        private GameObject keypointValidChoosePanel;     // Parent keypoint selection
        private GameObject keypointValidChooseIntpointPanel;// Interest point selection
        private GameObject keypointValidParentPanel;     // Keypoint parent panel
        private GameObject keypointValidIntpointPanel;   // Interest point panel

        // Target UI items
        private Text targetName;                         // Target component name text
        private Text targetInfo;                         // Target component info text

        // Keypoint UI items
        private Text keypointIdTxt;                      // Keypoint id displayed
        /// <summary>
        /// Zero-based index into targetPlacings, shown to the user as keypointId+1; it may equal
        /// the placing count, meaning the slot for adding a new keypoint. It is not reset when the
        /// target changes, so RefreshKeypointPanel clamps it.
        /// </summary>
        private int keypointId;                          // Keypoint id

        // Keypoint validation UI items
        private Text keypointCountTxt;                   // Keypoint number of placements displayed
        private InputField placingName;                  // Placing name
        private Text keypointName;                       // Keypoint component name text
        private Text intpointName;                       // Interest point component name text
        private Text keypointParentName;                 // Keypoint parent component name text

        private Dropdown keypointAxisValue;              // Main axis dropdown
        private InputField keypointDistanceValue;        // Distance tolerance field
        private InputField keypointAngle1Value;          // Angle1 tolerance field
        private Toggle keypointAngle1SymmetryToggle;     // Angle1 tolerance symmetry
        private InputField keypointAngle2Value;          // Angle2 tolerance field
        private Toggle keypointAngle2SymmetryToggle;     // Angle2 tolerance symmetry
        private Dropdown keypointPosAlignmentDropdown;   // Position alignment dropdown
        private Dropdown keypointRotAlignmentDropdown;   // Orientation alignment dropdown
        private Dropdown keypointWeldingDropdown;         // Welding mode dropdown
        private Toggle placingUnweldToggle;                   // Placing weakly physicalized choice

        // Close button
        private GameObject closeButton;                  // Close button


        /// <summary>
        /// Grab scene objects and configure popup panels
        /// </summary>
        void Awake()
        {
            // Both managers are looked up once here; Awake runs before the first OnEnable, so the
            // event subscriptions below always have an objectManager.
            objectManager = FindObjectOfType<ObjectManager>();
            scenarioManager = FindObjectOfType<ScenarioManager>();

            // Panels and widgets are found by fixed child names, which must match the popup
            // hierarchy; a missing child makes Find return null and the .gameObject or
            // GetComponent access fail.
            targetPanel = transform.Find("Target").gameObject;
            keypointPanel = transform.Find("Keypoint").gameObject;
            keypointTitlePanel = transform.Find("KeypointTitle").gameObject;
            keypointTitleValidPanel = keypointTitlePanel.transform.Find("KeypointTitleValid").gameObject;
            keypointTitleNewPanel = keypointTitlePanel.transform.Find("KeypointTitleNew").gameObject;
            keypointIdlePanel = keypointPanel.transform.Find("KeypointIdle").gameObject;
            keypointChoosePanel = keypointPanel.transform.Find("KeypointChoose").gameObject;
            keypointValidPanel = transform.Find("KeypointValid").gameObject;
            keypointValidIdlePanel = keypointValidPanel.transform.Find("KeypointValidIdle").gameObject;
            keypointValidChoosePanel = keypointValidPanel.transform.Find("KeypointValidChoose").gameObject;
            keypointValidChooseIntpointPanel = keypointValidPanel.transform.Find("KeypointValidChooseIntpoint").gameObject;
            keypointValidParentPanel = keypointValidPanel.transform.Find("KeypointParentIdle").gameObject;
            keypointValidIntpointPanel = keypointValidPanel.transform.Find("KeypointIntpointIdle").gameObject;

            targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
            targetInfo = targetPanel.transform.Find("TargetInfo").gameObject.GetComponentInChildren<Text>();

            keypointIdTxt = keypointTitlePanel.transform.Find("KeypointId").GetComponent<Text>();
            keypointCountTxt = keypointTitleValidPanel.transform.Find("KeypointCount").GetComponent<Text>();
            placingName = keypointTitleValidPanel.transform.Find("PlacingName").GetComponent<InputField>();
            keypointName = keypointPanel.transform.Find("KeypointName").gameObject.GetComponentInChildren<Text>();
            intpointName = keypointValidIntpointPanel.transform.Find("KeypointIntpointName").gameObject.GetComponentInChildren<Text>();
            keypointParentName = keypointValidParentPanel.transform.Find("KeypointParentName").gameObject.GetComponentInChildren<Text>();

            keypointAxisValue = keypointValidIdlePanel.transform.Find("KeypointAxisValue").GetComponent<Dropdown>();
            keypointDistanceValue = keypointValidIdlePanel.transform.Find("KeypointDistanceValue").GetComponent<InputField>();
            keypointAngle1Value = keypointValidIdlePanel.transform.Find("KeypointAngle1Value").GetComponent<InputField>();
            keypointAngle1SymmetryToggle = keypointValidIdlePanel.transform.Find("KeypointAngle1SymmetryToggle").GetComponent<Toggle>();
            keypointAngle2Value = keypointValidIdlePanel.transform.Find("KeypointAngle2Value").GetComponent<InputField>();
            keypointAngle2SymmetryToggle = keypointValidIdlePanel.transform.Find("KeypointAngle2SymmetryToggle").GetComponent<Toggle>();
            keypointPosAlignmentDropdown = keypointValidIdlePanel.transform.Find("KeypointPosAlignmentDropdown").GetComponent<Dropdown>();
            keypointRotAlignmentDropdown = keypointValidIdlePanel.transform.Find("KeypointRotAlignmentDropdown").GetComponent<Dropdown>();
            keypointWeldingDropdown = keypointValidIdlePanel.transform.Find("KeypointWeldingDropdown").GetComponent<Dropdown>();
            placingUnweldToggle = keypointValidIdlePanel.transform.Find("PlacingUnweldToggle").GetComponent<Toggle>();

            closeButton = transform.Find("CloseButton").gameObject;
        }

        /// <summary>
        /// Register popup to events
        /// </summary>
        void OnEnable()
        {
            // Refreshing right after subscribing makes the popup show the current target as soon
            // as it is enabled, without waiting for the next event.
            objectManager.TargetChanged += RefreshPanels;
            objectManager.SelectionModeChanged += RefreshSelectionMode;
            RefreshPanels();
        }

        /// <summary>
        /// Unregister popup from events
        /// </summary>
        void OnDisable()
        {
            // Unsubscribing keeps a disabled popup from being refreshed by manager events.
            objectManager.TargetChanged -= RefreshPanels;
            objectManager.SelectionModeChanged -= RefreshSelectionMode;
        }

        /// <summary>
        /// Refresh the panel and selection mode
        /// </summary>
        private void RefreshSelectionMode()
        {
            RefreshPanels();
            // The panels are rebuilt first, then FreezeMenu receives true whenever the manager is
            // in any mode other than MAIN.
            FreezeMenu(objectManager.SelectMode != ObjectManager.SelectionMode.MAIN);
        }

        /// <summary>
        /// Refresh all target panels
        /// </summary>
        private void RefreshPanels()
        {
            // The close button is hidden outside MAIN, so a secondary selection has to be
            // confirmed or cancelled before the popup can be closed.
            closeButton.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);
            RefreshPanels(objectManager.CurrentTarget, objectManager.SecondaryTarget, objectManager.SelectMode);
        }
        private void RefreshPanels(Transform target, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode)
        {
            // Order matters: RefreshKeypointPanel sets targetPlacing and targetKeypoint, and
            // RefreshKeypointParentPanel then reads them.
            RefreshTargetPanel(target, selectionMode);
            RefreshKeypointPanel(target, secondaryTarget, selectionMode);
            RefreshKeypointParentPanel(target, secondaryTarget, selectionMode);
        }

        /// <summary>
        /// Refresh the target panel
        /// If IDLE
        ///     If TARGET then display target's name
        ///     Else hide panel
        /// Else always display target panel
        /// </summary>
        private void RefreshTargetPanel(Transform target, ObjectManager.SelectionMode selectionMode)
        {
            if (selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                // Outside MAIN the panel stays visible and its texts are left unchanged, so it
                // keeps naming the main target while a secondary element is being picked.
                targetPanel.SetActive(true);
            }
            else
            {
                targetPanel.SetActive(target != null);
                targetName.text = (target == null) ? "" : target.name;
                // The warning is empty only when IsPartPhysicalized accepts the target; the check
                // also runs when the target is null.
                targetInfo.text = (KinematicsManager.IsPartPhysicalized(target)) ? "" : "Target must be other than NONE to enable keypoints functionalities";
            }
        }

        /// <summary>
        /// Refresh the keypoint panel
        /// update keypoint component name
        /// </summary>
        private void RefreshKeypointPanel(Transform target, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode)
        {
            // During SECONDARY selection, this panel shows only while a keypoint is being chosen,
            // and then it shows the choose view instead of the idle view.
            if (selectionMode == ObjectManager.SelectionMode.SECONDARY)
            {
                bool keypointPanelActive = (keypointSelectionMode == KeypointSelectionMode.KEYPOINT);
                keypointTitlePanel.SetActive(false);
                keypointPanel.SetActive(keypointPanelActive);
                if (keypointPanelActive)
                {
                    keypointIdlePanel.SetActive(false);
                    keypointChoosePanel.SetActive(true);

                    // Shows "NA" when nothing is selected or the secondary target carries the
                    // manager's manipulation filter tag; otherwise it shows the candidate's name.
                    keypointName.text = secondaryTarget == null || secondaryTarget.CompareTag(objectManager.manipulationFilterTag) ? "NA" : secondaryTarget.name;
                }
                return;
            }
            else if (selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                // Any other non-MAIN mode hides the keypoint panels.
                keypointTitlePanel.SetActive(false);
                keypointPanel.SetActive(false);
                return;
            }

            // The title, with its scroll counter and placing name, appears only for parts that
            // IsPartPhysicalized accepts.
            keypointTitlePanel.SetActive(KinematicsManager.IsPartPhysicalized(target));

            targetPlacings = scenarioManager.GetTargetPlacings(target);
            int placementsCount = targetPlacings.Count;

            // The placing is looked up before keypointId is clamped; both give a null placing when
            // the index is out of range. Example: with 2 placings and keypointId 5 left from an
            // earlier target, targetPlacing is null, keypointId becomes 2, "3" is shown with count
            // "2", and the new-keypoint title replaces the valid one.
            targetPlacing = keypointId < placementsCount ? targetPlacings[keypointId] : null;
            keypointId = Mathf.Min(keypointId, placementsCount);
            keypointTitleValidPanel.SetActive(targetPlacing != null);
            keypointTitleNewPanel.SetActive(targetPlacing == null);
            keypointIdTxt.text = (keypointId+1).ToString();
            keypointCountTxt.text = placementsCount.ToString();
            // The placing name and keypoint below are requested even when targetPlacing is null
            // (the new-keypoint slot).
            placingName.text = ScenarioManager.GetPlacingName(targetPlacing);

            keypointPanel.SetActive(KinematicsManager.IsPartPhysicalized(target));
            // In MAIN the idle view replaces the choose view left over from a secondary selection.
            keypointIdlePanel.SetActive(true);
            keypointChoosePanel.SetActive(false);
            targetKeypoint = ScenarioManager.GetPlacingKeypoint(targetPlacing);
            keypointName.text = (targetKeypoint == null) ? "NA" : targetKeypoint.name;
        }
        private void RefreshKeypointParentPanel(Transform target, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode)
        {

            // During SECONDARY selection, the validation panel shows only while a parent or an
            // interest point is being chosen; the editing fields are hidden, and only the choose
            // and name rows for that element are shown.
            if (selectionMode == ObjectManager.SelectionMode.SECONDARY)
            {
                bool keypointPanelActive = (keypointSelectionMode == KeypointSelectionMode.KEYPOINT_PARENT);
                bool keypointIntPanelActive = (keypointSelectionMode == KeypointSelectionMode.INTEREST_POINT);
                keypointValidPanel.SetActive(keypointPanelActive || keypointIntPanelActive);
                keypointValidIdlePanel.SetActive(false);
                keypointValidChoosePanel.SetActive(keypointPanelActive);
                keypointValidChooseIntpointPanel.SetActive(keypointIntPanelActive);
                keypointValidParentPanel.SetActive(keypointPanelActive);
                keypointValidIntpointPanel.SetActive(keypointIntPanelActive);
                if (keypointIntPanelActive)
                {
                    // Interest points must be one of part under tilt
                    if (secondaryTarget == null || secondaryTarget.GetComponentInParent<XdeAsbPart>() != target.GetComponent<XdeAsbPart>())
                    {
                        intpointName.text = "NA";
                    }
                    else
                    {
                        intpointName.text = secondaryTarget.name;
                    }
                }
                if (keypointPanelActive)
                {
                    // The early returns leave the name as "NA" when nothing is selected, or as
                    // "NOT A CORRECT PART" when GetPartType reports NONE.
                    if (secondaryTarget == null)
                    {
                        keypointParentName.text = "NA";
                        return;
                    }
                    if (KinematicsManager.GetPartType(secondaryTarget) == KinematicsManager.PartType.NONE)
                    {
                        keypointParentName.text = "NOT A CORRECT PART";
                        return;
                    }
                    keypointParentName.text = secondaryTarget.name;
                }
                return;
            }
            else if (selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                // Any other non-MAIN mode hides the whole validation panel.
                keypointValidPanel.SetActive(false);
                return;
            }

            // In MAIN the editing panel appears only when the current placing has a keypoint; all
            // widgets are then loaded from the scenario for that keypoint and placing.
            keypointValidPanel.SetActive(targetKeypoint != null);
            keypointValidIdlePanel.SetActive(true);
            keypointValidChoosePanel.SetActive(false);
            keypointValidChooseIntpointPanel.SetActive(false);
            keypointValidParentPanel.SetActive(true);
            keypointValidIntpointPanel.SetActive(true);
            targetIntpoint = ScenarioManager.GetPlacingInterestPoint(targetPlacing);
            intpointName.text = (targetIntpoint == null) ? "NA" : targetIntpoint.name;
            targetKeypointParent = ScenarioManager.GetKeypointParent(targetKeypoint);
            keypointParentName.text = (targetKeypointParent == null) ? "NA" : targetKeypointParent.name;
            // The dropdown indices are the enum values cast to int, and the setters cast them
            // back, so the dropdown options must stay in the same order as the XdeAsbKeypoint
            // enums.
            keypointAxisValue.value = (int)ScenarioManager.GetKeypointAxis(targetKeypoint);
            // The stored tolerance is scaled by distanceUnit for display, e.g. 0.005 becomes "5".
            keypointDistanceValue.text = (distanceUnit*ScenarioManager.GetKeypointDistanceTolerance(targetKeypoint))
                .ToString(cultureInfo.NumberFormat);
            // Angle tolerances are shown exactly as stored, with no unit conversion.
            keypointAngle1Value.text = ScenarioManager.GetKeypointAngle1Tolerance(targetKeypoint)
                .ToString(cultureInfo.NumberFormat);
            keypointAngle1SymmetryToggle.isOn = ScenarioManager.GetKeypointAngle1Symmetry(targetKeypoint);
            keypointAngle2Value.text = ScenarioManager.GetKeypointAngle2Tolerance(targetKeypoint)
                .ToString(cultureInfo.NumberFormat);
            keypointAngle2SymmetryToggle.isOn = ScenarioManager.GetKeypointAngle2Symmetry(targetKeypoint);
            keypointPosAlignmentDropdown.value = (int)ScenarioManager.GetKeypointPositionAlignment(targetKeypoint);
            keypointRotAlignmentDropdown.value = (int)ScenarioManager.GetKeypointOrientationAlignment(targetKeypoint);
            keypointWeldingDropdown.value = (int)ScenarioManager.GetKeypointWelding(targetKeypoint);
            // The unweld flag belongs to the placing, not to the keypoint.
            placingUnweldToggle.isOn = ScenarioManager.GetPlacingUnweldParts(targetPlacing);
        }

        /// <summary>
        /// Switch panel to Select keypoint mode and confirm selection
        /// </summary>
        public void OnSwitchSelectionModeAndConfirm(int mode) {
            // The int from the UI button is cast to the popup's own mode enum.
            KeypointSelectionMode nextMode = (KeypointSelectionMode)mode;
            switch(nextMode)
            {
                case KeypointSelectionMode.KEYPOINT:
                    // keypointSelectionMode is set before the manager switches, so any refresh
                    // raised by the switch or by the preselection already knows which element is
                    // being chosen.
                    keypointSelectionMode = nextMode;
                    objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.SECONDARY);
                    // The current keypoint, which may be null, is preselected as the secondary
                    // target so the user starts from the existing choice.
                    objectManager.SelectTarget(targetKeypoint);
                    break;
                case KeypointSelectionMode.KEYPOINT_PARENT:
                    keypointSelectionMode = nextMode;
                    objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.SECONDARY);
                    objectManager.SelectTarget(targetKeypointParent);
                    break;
                case KeypointSelectionMode.INTEREST_POINT:
                    keypointSelectionMode = nextMode;
                    objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.SECONDARY);
                    objectManager.SelectTarget(targetIntpoint);
                    break;
                case KeypointSelectionMode.MAIN:
                    // Confirming commits the manager's SecondaryTarget according to what was being
                    // chosen; if keypointSelectionMode is already MAIN, nothing is written.
                    switch (keypointSelectionMode)
                    {
                        case KeypointSelectionMode.KEYPOINT:
                            // If not associated to an existing placing, create a new placing
                            if (targetPlacing != null)
                            {
                                // An existing placing gets its keypoint replaced; on the
                                // new-keypoint slot a keypoint is added to the current target
                                // instead.
                                ScenarioManager.SetPlacingKeypoint(targetPlacing, objectManager.SecondaryTarget);
                            }
                            else
                            {
                                ScenarioManager.AddTargetKeypoint(objectManager.CurrentTarget, objectManager.SecondaryTarget);
                            }
                            break;
                        case KeypointSelectionMode.KEYPOINT_PARENT:
                            // The parent is set on the keypoint cached before the choice began,
                            // not on the placing.
                            ScenarioManager.SetKeypointParent(targetKeypoint, objectManager.SecondaryTarget);
                            break;
                        case KeypointSelectionMode.INTEREST_POINT:
                            ScenarioManager.SetPlacingInterestPoint(targetPlacing, objectManager.SecondaryTarget);
                            break;
                    }
                    // keypointSelectionMode is reset before switching back, so the main-mode
                    // refresh shows the idle views with the updated scenario data.
                    keypointSelectionMode = nextMode;
                    objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
                    break;
            }
        }

        /// <summary>
        /// Switch panel to Main mode and cancel selection
        /// </summary>
        public void OnSwitchSelectionModeAndCancel(int mode)
        {
            // Cancelling only returns the manager to MAIN; nothing is written to the scenario.
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
        }

        // Set keypoint properties on value change

        public void OnSetKeypointAxis()
        {
            // The setters below act on targetKeypoint as cached by the last main-mode refresh.
            ScenarioManager.SetKeypointAxis(targetKeypoint, (XdeAsbKeypoint.MainAxis)keypointAxisValue.value);
        }
        public void OnSetKeypointDistanceTolerance()
        {
            float result;
            // Text that does not parse is ignored, so the stored tolerance stays unchanged and the
            // field keeps the bad text until the next refresh.
            if (float.TryParse(keypointDistanceValue.text, numberStyle, cultureInfo, out result))
            {
                // The typed value is divided back into stored units, e.g. "5" stores 0.005.
                ScenarioManager.SetKeypointDistanceTolerance(targetKeypoint, result / distanceUnit);
            }
        }
        public void OnSetKeypointAngle1Tolerance()
        {
            float result;
            if (float.TryParse(keypointAngle1Value.text, numberStyle, cultureInfo, out result))
            {
                // Angles are stored exactly as typed.
                ScenarioManager.SetKeypointAngle1Tolerance(targetKeypoint, result);
            }
        }
        public void OnSetKeypointAngle1Symmetry()
        {
            ScenarioManager.SetKeypointAngle1Symmetry(targetKeypoint, keypointAngle1SymmetryToggle.isOn);
        }
        public void OnSetKeypointAngle2Tolerance()
        {
            float result;
            if (float.TryParse(keypointAngle2Value.text, numberStyle, cultureInfo, out result))
            {
                ScenarioManager.SetKeypointAngle2Tolerance(targetKeypoint, result);
            }
        }
        public void OnSetKeypointAngle2Symmetry()
        {
            ScenarioManager.SetKeypointAngle2Symmetry(targetKeypoint, keypointAngle2SymmetryToggle.isOn);
        }
        public void OnSetKeypointPosAlignment()
        {
            ScenarioManager.SetKeypointPositionAlignment(targetKeypoint, (XdeAsbKeypoint.PositionAlignment)keypointPosAlignmentDropdown.value);
        }
        public void OnSetKeypointRotAlignment()
        {
            ScenarioManager.SetKeypointOrientationAlignment(targetKeypoint, (XdeAsbKeypoint.OrientationAlignment)keypointRotAlignmentDropdown.value);
        }
        public void OnSetKeypointWelding()
        {
            ScenarioManager.SetKeypointWelding(targetKeypoint, (XdeAsbKeypoint.Welding)keypointWeldingDropdown.value);
        }
        public void OnSetPlacingUnweld()
        {
            // The placing-level setters use targetPlacing, which is null on the new-keypoint slot.
            ScenarioManager.SetPlacingUnweldParts(targetPlacing, placingUnweldToggle.isOn);
        }

        public void OnSetPlacingName()
        {
            // The placing's name is set to whatever text is currently in the field.
            ScenarioManager.SetPlacingName(targetPlacing, placingName.text);
        }


        // Tilt keypoint/interest point to show it in 3D
        public void OnTiltKeypoint()
        {
            // For a Transform, .transform returns itself; when nothing is cached, null is passed,
            // and the highlight uses the secondary target color.
            objectManager.TiltTarget(targetKeypoint?.transform, objectManager.SecondaryTargetColor);
        }
        public void OnTiltInterestPoint()
        {
            objectManager.TiltTarget(targetIntpoint?.transform, objectManager.SecondaryTargetColor);
        }
        public void OnTiltKeypointParent()
        {
            objectManager.TiltTarget(targetKeypointParent?.transform, objectManager.SecondaryTargetColor);
        }

        /// <summary>
        /// Show next keypoint
        /// </summary>
        public void OnScrollKeypointIdUp()
        {
            // keypointId may reach Count, one past the last placing, which is the new-keypoint
            // slot; e.g. with 2 placings the ids go 0, 1, 2 and display as 1 to 3.
            if (keypointId + 1 <= targetPlacings.Count)
            {
                ++keypointId;
                keypointIdTxt.text = (keypointId+1).ToString();
                // The refresh recomputes the placing, keypoint and all fields for the new index.
                RefreshPanels();
            }
        }
        /// <summary>
        /// Show previous keypoint
        /// </summary>
        public void OnScrollKeypointIdDown()
        {
            // Scrolling down stops at index 0, which is displayed as "1".
            if (keypointId > 0)
            {
                --keypointId;
                keypointIdTxt.text = (keypointId+1).ToString();
                RefreshPanels();
            }
        }

        /// <summary>
        /// Remove current displayed keypoint and its associated placing
        /// </summary>
        public void OnRemoveKeypoint()
        {
            // keypointId is left unchanged, so the refresh shows the placing that moved into this
            // index, or the new-keypoint slot if the removed placing was the last one.
            ScenarioManager.RemoveTargetKeypoint(targetPlacing);
            RefreshPanels();
        }

        /// <summary>
        /// Duplicate the current target as a example of an existing keypoint as a part
        /// </summary>
        public void OnDuplicateCurrentTargetAsNewKeypoint()
        {
            Transform target = objectManager.CurrentTarget;
            // The target reference is kept before unselecting, so the same object can be selected
            // again after the duplication.
            objectManager.UnselectTarget();
            scenarioManager.DuplicateTargetAsNewKeypoint(target, false);
            objectManager.SelectTarget(target);
            // The refresh reloads the placings for the reselected target after the scenario has
            // changed.
            RefreshPanels();
        }
    }
}
