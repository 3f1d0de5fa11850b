/*
 * Edits the keypoint settings of the ObjectManager's current target. RefreshPanels reads the
 * target, the secondary target and the selection mode from the ObjectManager, decides which panels
 * and sub-panels are visible, and fills the fields from ScenarioManager getters. It runs again on
 * TargetChanged and SelectionModeChanged while the popup is enabled. Each setter handler writes
 * one field back through ScenarioManager for the current target. Choosing a keypoint parent takes
 * two steps: the ObjectManager is switched to SECONDARY mode for the pick, and confirming stores
 * the pick as parent and returns to MAIN.
 */
using System.Globalization;
using System.Windows.Forms;
using RalmeTor.Assembly;
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
    public class SingleKeypointPopup : Popup
    {
        private ObjectManager objectManager;
        // Panels

        private GameObject targetPanel;
        private GameObject keypointNonePanel;
        private GameObject keypointValidPanel;
        private GameObject keypointValidIdlePanel;
        private GameObject keypointValidChoosePanel;

        // Texts

        private InputField targetName;
        private Text targetInfo;

        private Text keypointParentName;
        private Dropdown keypointAxisValue;
        private InputField keypointDistanceValue;
        private InputField keypointAngle1Value;
        private Toggle keypointAngle1SymmetryToggle;
        private InputField keypointAngle2Value;
        private Toggle keypointAngle2SymmetryToggle;
        private Dropdown keypointPosAlignmentDropdown;
        private Dropdown keypointRotAlignmentDropdown;
        private Dropdown keypointWeldingDropdown;

        private GameObject closeButton;

        /// <summary>
        /// Integer codes received by OnSwitchSelectionModeAndConfirm from the UI; only 0 and 4 are
        /// acted on, and any other value does nothing.
        /// </summary>
        private enum KeypointSelectionMode
        {
            MAIN = 0,
            KEYPOINT_PARENT = 4
        }

        /// <summary>
        /// Distances are shown in millimeters and stored in meters: a stored 0.005 displays as 5,
        /// and typing 2.5 stores 0.0025.
        /// </summary>
        private float distanceUnit = 1000; // meters -> millimeters

        /// <summary>
        /// With the invariant culture, '.' is the decimal point and commas are accepted as group
        /// separators. Surrounding whitespace and a leading or trailing sign are allowed, and
        /// exponent notation such as 1e3 is rejected because AllowExponent is absent.
        /// </summary>
        private NumberStyles numberStyle = NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite |
                                    NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign |
                 NumberStyles.AllowTrailingWhite | NumberStyles.AllowThousands;
        private CultureInfo cultureInfo = CultureInfo.InvariantCulture;

        private new void Awake()
		{
            objectManager = FindObjectOfType<ObjectManager>();

			targetPanel = transform.Find("Target").gameObject;
			keypointNonePanel = transform.Find("KeypointNone").gameObject;
			keypointValidPanel = transform.Find("KeypointValid").gameObject;
            keypointValidIdlePanel = keypointValidPanel.transform.Find("KeypointValidIdle").gameObject;
            keypointValidChoosePanel = keypointValidPanel.transform.Find("KeypointValidChoose").gameObject;

            targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<InputField>();
            targetInfo = targetPanel.transform.Find("TargetInfo").gameObject.GetComponentInChildren<Text>();

            keypointParentName = keypointValidPanel.transform.Find("KeypointParentName").gameObject.GetComponentInChildren<Text>();
            keypointAxisValue = keypointValidIdlePanel.transform.Find("KeypointAxisValue").GetComponent<Dropdown>();
            keypointDistanceValue = keypointValidIdlePanel.transform.Find("KeypointDistanceValue").GetComponent<InputField>();
            keypointAngle1Value = keypointValidIdlePanel.transform.Find("KeypointAngle1Value").GetComponent<InputField>();
            keypointAngle1SymmetryToggle = keypointValidIdlePanel.transform.Find("KeypointAngle1SymmetryToggle").GetComponent<Toggle>();
            keypointAngle2Value = keypointValidIdlePanel.transform.Find("KeypointAngle2Value").GetComponent<InputField>();
            keypointAngle2SymmetryToggle = keypointValidIdlePanel.transform.Find("KeypointAngle2SymmetryToggle").GetComponent<Toggle>();
            keypointPosAlignmentDropdown = keypointValidIdlePanel.transform.Find("KeypointPosAlignmentDropdown").GetComponent<Dropdown>();
            keypointRotAlignmentDropdown = keypointValidIdlePanel.transform.Find("KeypointRotAlignmentDropdown").GetComponent<Dropdown>();
            keypointWeldingDropdown = keypointValidIdlePanel.transform.Find("KeypointWeldingDropdown").GetComponent<Dropdown>();

            closeButton = transform.Find("CloseButton").gameObject;
        }

        private void OnEnable()
        {
            // Subscribed here and removed in OnDisable, so the panels track the manager only while
            // the popup is shown; the direct RefreshPanels call fills them at once.
            objectManager.TargetChanged += RefreshPanels;
            objectManager.SelectionModeChanged += RefreshSelectionMode;

            RefreshPanels();
        }

        private void OnDisable()
        {
            objectManager.TargetChanged -= RefreshPanels;
            objectManager.SelectionModeChanged -= RefreshSelectionMode;
        }

        private void RefreshSelectionMode()
        {
            RefreshPanels();
            // The menu stays frozen whenever any mode other than MAIN is active.
            FreezeMenu(objectManager.SelectMode != ObjectManager.SelectionMode.MAIN);
        }

        private void RefreshPanels()
        {
            // The close button is hidden in every mode except MAIN.
            closeButton.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);

            RefreshPanels(objectManager.CurrentTarget, objectManager.SecondaryTarget, objectManager.SelectMode);
        }

        private void RefreshPanels(Transform target, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode)
        {
            RefreshTargetPanel(target, selectionMode);
            RefreshKeypointPanel(target, secondaryTarget, selectionMode);
        }

        private void RefreshTargetPanel(Transform target, ObjectManager.SelectionMode selectionMode)
        {
            // Outside MAIN the panel is forced visible, and its name and info fields are left
            // untouched.
            if (selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                targetPanel.SetActive(true);
                return;
            }

            // In MAIN the panel appears only when there is a target, and the info text is always
            // cleared.
            targetPanel.SetActive(target != null);
            targetName.text = target == null ? "" : target.name;
            targetInfo.text = "";
        }

        private void RefreshKeypointPanel(Transform target, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode)
        {
            switch (selectionMode)
            {
                case ObjectManager.SelectionMode.SECONDARY:
                    keypointValidPanel.SetActive(true);
                    keypointValidIdlePanel.SetActive(false);
                    // The choose sub-panel replaces the idle fields. keypointNonePanel is not
                    // touched in this mode and keeps its state from the last MAIN refresh.
                    keypointValidChoosePanel.SetActive(true);

                    // The label reports the pick: "NA" when there is none, "NOT A CORRECT PART"
                    // when KinematicsManager gives PartType.NONE, and otherwise the picked
                    // object's name.
                    if (secondaryTarget == null)
                    {
                        keypointParentName.text = "NA";
                        break;
                    }

                    if (KinematicsManager.GetPartType(secondaryTarget) == KinematicsManager.PartType.NONE)
                    {
                        keypointParentName.text = "NOT A CORRECT PART";
                        break;
                    }

                    keypointParentName.text = secondaryTarget.name;
                    break;
                case ObjectManager.SelectionMode.MAIN:
                    // The none panel requires a non-null target with no valid keypoint, so it
                    // stays hidden without a target; the valid panel follows IsPartValid alone.
                    keypointNonePanel.SetActive((target != null) && (!ObjectManager.IsPartValid<XdeAsbKeypoint>(target)));
                    keypointValidPanel.SetActive(ObjectManager.IsPartValid<XdeAsbKeypoint>(target));
                    keypointValidIdlePanel.SetActive(true);
                    keypointValidChoosePanel.SetActive(false);

                    Transform keypointParent = ScenarioManager.GetKeypointParent(target);

                    keypointParentName.text = keypointParent == null ? "NA" : keypointParent.name;
                    // Dropdown indexes are enum values cast to int, so each dropdown's option
                    // order must match its enum's declaration order; the setters below cast back
                    // the same way.
                    keypointAxisValue.value = (int)ScenarioManager.GetKeypointAxis(target);
                    // Formatting uses the invariant culture, matching the parsing in the setters,
                    // so '.' is the decimal point in both directions.
                    keypointDistanceValue.text = (distanceUnit * ScenarioManager.GetKeypointDistanceTolerance(target)).ToString(CultureInfo.InvariantCulture.NumberFormat);
                    keypointAngle1Value.text = ScenarioManager.GetKeypointAngle1Tolerance(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
                    keypointAngle1SymmetryToggle.isOn = ScenarioManager.GetKeypointAngle1Symmetry(target);
                    keypointAngle2Value.text = ScenarioManager.GetKeypointAngle2Tolerance(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
                    keypointAngle2SymmetryToggle.isOn = ScenarioManager.GetKeypointAngle2Symmetry(target);
                    keypointPosAlignmentDropdown.value = (int)ScenarioManager.GetKeypointPositionAlignment(target);
                    keypointRotAlignmentDropdown.value = (int)ScenarioManager.GetKeypointOrientationAlignment(target);
                    keypointWeldingDropdown.value = (int)ScenarioManager.GetKeypointWelding(target);

                    break;
                // Any other selection mode hides the valid panel entirely.
                default:
                    keypointValidPanel.SetActive(false);
                    break;
            }
        }

        public void OnSwitchSelectionModeAndConfirm(int mode)
        {
            switch(mode)
            {
                // Confirm stores the secondary target as the current target's keypoint parent,
                // then switches back to MAIN; the parent is written before the switch.
                case (int)KeypointSelectionMode.MAIN:
                    ScenarioManager.SetKeypointParent(objectManager.CurrentTarget, objectManager.SecondaryTarget);
                    objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
                    break;

                // Starting a parent choice enters SECONDARY mode, then passes the keypoint's
                // current parent to SelectTarget as the initial pick.
                case (int)KeypointSelectionMode.KEYPOINT_PARENT:
                    objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.SECONDARY);
                    objectManager.SelectTarget(ScenarioManager.GetKeypointParent(objectManager.CurrentTarget));
                    break;

            }
        }

        public void OnSwitchSelectionModeAndCancel(int mode)
        {
            // The mode argument is ignored: cancelling only returns to MAIN and, unlike the
            // confirm path, writes no parent.
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
        }

         public void OnSetKeypointAxis()
        {
            ScenarioManager.SetKeypointAxis(objectManager.CurrentTarget, (XdeAsbKeypoint.MainAxis)keypointAxisValue.value);
        }

        public void OnSetKeypointDistanceTolerance()
        {
            // A failed parse of empty or malformed text leaves the stored tolerance unchanged, and
            // the field is not reset to the stored value.
            if (float.TryParse(keypointDistanceValue.text, numberStyle, cultureInfo, out float distance))
            {
                ScenarioManager.SetKeypointDistanceTolerance(objectManager.CurrentTarget, distance / distanceUnit);
            }
        }

        public void OnSetKeypointAngle1Tolerance()
        {
            // Angles are passed through as typed, with no unit conversion, unlike the distance
            // field.
            if (float.TryParse(keypointAngle1Value.text, numberStyle, cultureInfo, out float angle))
            {
                ScenarioManager.SetKeypointAngle1Tolerance(objectManager.CurrentTarget, angle);
            }
        }

        public void OnSetKeypointAngle1Symmetry()
        {
            ScenarioManager.SetKeypointAngle1Symmetry(objectManager.CurrentTarget, keypointAngle1SymmetryToggle.isOn);
        }

        public void OnSetKeypointAngle2Tolerance()
        {
            if (float.TryParse(keypointAngle2Value.text, numberStyle, cultureInfo, out float angle))
            {
                ScenarioManager.SetKeypointAngle2Tolerance(objectManager.CurrentTarget, angle);
            }
        }

        public void OnSetKeypointAngle2Symmetry()
        {
            ScenarioManager.SetKeypointAngle2Symmetry(objectManager.CurrentTarget, keypointAngle2SymmetryToggle.isOn);
        }

        public void OnSetKeypointPosAlignment()
        {
            ScenarioManager.SetKeypointPositionAlignment(objectManager.CurrentTarget, (XdeAsbKeypoint.PositionAlignment) keypointPosAlignmentDropdown.value);
        }

        public void OnSetKeypointRotAlignment()
        {
            ScenarioManager.SetKeypointOrientationAlignment(objectManager.CurrentTarget, (XdeAsbKeypoint.OrientationAlignment)keypointRotAlignmentDropdown.value);
        }

        public void OnSetKeypointWelding()
        {
            ScenarioManager.SetKeypointWelding(objectManager.CurrentTarget, (XdeAsbKeypoint.Welding)keypointWeldingDropdown.value);
        }

        public void OnSetKeypointName()
        {
            ScenarioManager.SetKeypointName(objectManager.CurrentTarget, targetName.text);
        }

        public void OnTiltKeypointParent()
        {
            Transform parent = ScenarioManager.GetKeypointParent(objectManager.CurrentTarget);
            // Tilts the current keypoint parent using the manager's secondary-target color.
            objectManager.TiltTarget(parent, objectManager.SecondaryTargetColor);
        }

        public void OnCreateKeypoint()
        {
            ScenarioManager.CreateKeypointAtTarget(objectManager.CurrentTarget);
            // The panels are refreshed by hand after a create or a delete, because which panels
            // show depends on whether the target holds a valid keypoint.
            RefreshPanels();
        }

        public void OnRemoveKeypoint()
        {
            // The null-conditional passes null instead of throwing when there is no current
            // target.
            ScenarioManager.DeleteKeypoint(objectManager.CurrentTarget?.GetComponent<XdeAsbKeypoint>());
            RefreshPanels();
        }
    }
}
