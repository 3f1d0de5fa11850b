/*
 * Drives the robot settings popup. It shows whether the current target has a robot controller and
 * lets the user browse, create, edit and delete that robot's moves and their keypoints.
 * ObjectManager events call RefreshPanels, which rebuilds the target, controller, keypoint and
 * keypoint-detail panels in that order; the keypoint pass leaves robotMove and keypoint set for
 * the handlers that follow. Picking a keypoint is a round trip: one call switches to SECONDARY to
 * pick an object, and a second call back to MAIN writes it into the current move or a new one.
 * Edits go straight to ScenarioManager, with distances and linear speeds scaled by distanceUnit
 * between stored and shown values.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Assembly;
using RalmeTor.Core;
using System.Globalization;

namespace RalmeTor.Studio.UI
{
    public class RobotPopup : Popup
    {
        /// <summary>
        /// Integer codes that UI buttons pass to OnSwitchSelectionModeAndConfirm; any other value
        /// makes that handler do nothing.
        /// </summary>
        private enum RobotSelectionMode
        {
            MAIN = 0,
            ROBOT_KEYPOINT = 5,
        };

        private ObjectManager objectManager;
        private ScenarioManager scenarioManager;

        /// <summary>
        /// Move currently shown, picked by keypointId in RefreshKeypointPanel. It is null when
        /// keypointId points at the empty slot past the last move, which the confirm handler reads
        /// as a request for a new move.
        /// </summary>
        private XdeAsbRobotMove robotMove;
        /// <summary>
        /// Keypoint of robotMove, cached during the MAIN refresh so the keypoint field handlers
        /// edit the same object the panel displays.
        /// </summary>
        private Transform keypoint;

        private GameObject targetPanel, controllerPanel, controllerNonePanel, controllerValidPanel;
        /// <summary>
        /// Stays null when the EnableOnStart child is absent, and RefreshControllerPanel then skips
        /// syncing it.
        /// </summary>
        private Toggle controllerEnableOnStart; // optional
        private GameObject keypointTitlePanel, keypointTitleValidPanel, keypointTitleNewPanel, keypointPanel, keypointIdlePanel, keypointChoosePanel, keypointValidPanel;
        private Text targetName, targetInfo, keypointIdTxt;
        /// <summary>
        /// Zero-based index into the target's move list. It may equal the list length, meaning the
        /// slot for a move not yet created, and it is displayed plus one.
        /// </summary>
        private int keypointId;
        private Text keypointCountTxt;
        private InputField moveName;
        private Text keypointName;
        private Dropdown keypointAxisValue;
        private InputField keypointDistanceValue, keypointAngle1Value;
        private Toggle keypointAngle1SymmetryToggle;
        private InputField keypointAngle2Value;
        private Toggle keypointAngle2SymmetryToggle;
        private InputField keypointLinearSpeedValue, keypointAngularSpeedValue;
        private GameObject closeButton;

        /// <summary>
        /// Factor between stored and displayed values for distance tolerance and linear speed:
        /// displays multiply by it and setters divide. A stored 0.005 shows as 5, and typing 5
        /// stores 0.005.
        /// </summary>
        private float distanceUnit = 1000;
        /// <summary>
        /// Signs, surrounding spaces, a decimal point and thousands separators are accepted, but
        /// exponents are not. With the invariant culture "1,250.5" parses as 1250.5, while "1e-3"
        /// fails and the edit is ignored.
        /// </summary>
        private NumberStyles numberStyle = NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowThousands;
        private CultureInfo cultureInfo = CultureInfo.InvariantCulture;

        /// <summary>
        /// Caches both managers and resolves every child widget by its hierarchy name; except for
        /// EnableOnStart, a missing child object causes a null reference failure here.
        /// </summary>
        private void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();
            scenarioManager = FindObjectOfType<ScenarioManager>();

            targetPanel = transform.Find("Target").gameObject;
            controllerPanel = transform.Find("Controller").gameObject;
            controllerNonePanel = controllerPanel.transform.Find("ControllerNone").gameObject;
            controllerValidPanel = controllerPanel.transform.Find("ControllerValid").gameObject;

            keypointPanel = transform.Find("Keypoint").gameObject;
            keypointTitlePanel = transform.Find("KeypointTitle").gameObject;
            keypointTitleValidPanel = keypointTitlePanel.transform.Find("KeypointTitleValid").gameObject;
            keypointTitleNewPanel = keypointTitlePanel.transform.Find("KeypointTitleNew").gameObject;

            Transform controllerEnableOnStartTrans = controllerValidPanel.transform.Find("EnableOnStart");
            if (controllerEnableOnStartTrans)
                controllerEnableOnStart = controllerEnableOnStartTrans.GetComponent<Toggle>();
            else
                Debug.Log("Warning: there is a missing enableOnStart toggle inside the Robot Popup.");

            keypointIdlePanel = keypointPanel.transform.Find("KeypointIdle").gameObject;
            keypointChoosePanel = keypointPanel.transform.Find("KeypointChoose").gameObject;
            keypointValidPanel = transform.Find("KeypointValid").gameObject;

            targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
            targetInfo = targetPanel.transform.Find("TargetInfo").gameObject.GetComponentInChildren<Text>();

            keypointIdTxt = keypointTitlePanel.transform.Find("KeypointId").GetComponent<Text>();
            keypointCountTxt = keypointTitleValidPanel.transform.Find("KeypointCount").GetComponent<Text>();
            moveName = keypointTitleValidPanel.transform.Find("MoveName").GetComponent<InputField>();

            keypointName = keypointPanel.transform.Find("KeypointName").gameObject.GetComponentInChildren<Text>();
            keypointAxisValue = keypointValidPanel.transform.Find("KeypointAxisValue").GetComponent<Dropdown>();
            keypointDistanceValue = keypointValidPanel.transform.Find("KeypointDistanceValue").GetComponent<InputField>();
            keypointAngle1Value = keypointValidPanel.transform.Find("KeypointAngle1Value").GetComponent<InputField>();
            keypointAngle1SymmetryToggle = keypointValidPanel.transform.Find("KeypointAngle1SymmetryToggle").GetComponent<Toggle>();
            keypointAngle2Value = keypointValidPanel.transform.Find("KeypointAngle2Value").GetComponent<InputField>();
            keypointAngle2SymmetryToggle = keypointValidPanel.transform.Find("KeypointAngle2SymmetryToggle").GetComponent<Toggle>();
            keypointLinearSpeedValue = keypointValidPanel.transform.Find("KeypointLinearSpeedValue").GetComponent<InputField>();
            keypointAngularSpeedValue = keypointValidPanel.transform.Find("KeypointAngularSpeedValue").GetComponent<InputField>();

            closeButton = transform.Find("CloseButton").gameObject;
        }

        /// <summary>
        /// Subscribes to target and mode changes and refreshes at once, since changes made while
        /// the popup was hidden were not observed.
        /// </summary>
        private void OnEnable()
        {
            objectManager.TargetChanged += RefreshPanels;
            objectManager.SelectionModeChanged += RefreshSelectionMode;
            RefreshPanels();
        }

        /// <summary>
        /// Mirrors OnEnable so a hidden popup stops reacting to ObjectManager events.
        /// </summary>
        private void OnDisable()
        {
            objectManager.TargetChanged -= RefreshPanels;
            objectManager.SelectionModeChanged -= RefreshSelectionMode;
        }

        /// <summary>
        /// Refreshes first, then calls FreezeMenu with true whenever the mode is anything but MAIN
        /// and with false on the return to MAIN.
        /// </summary>
        private void RefreshSelectionMode()
        {
            RefreshPanels();

            FreezeMenu(objectManager.SelectMode != ObjectManager.SelectionMode.MAIN);
        }

        private void RefreshPanels()
        {
            // The close button is hidden outside MAIN, so it is unavailable while a keypoint pick
            // is pending.
            closeButton.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);
            RefreshPanels(objectManager.CurrentTarget, objectManager.SecondaryTarget, objectManager.SelectMode);
        }

        private void RefreshPanels(Transform target, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode)
        {
            RefreshTargetPanel(target, selectionMode);
            RefreshControllerPanel(target, selectionMode);
            // Must run before RefreshKeypointValidPanel, because it sets the keypoint field that
            // the detail panel reads.
            RefreshKeypointPanel(target, secondaryTarget, selectionMode);
            RefreshKeypointValidPanel(target, secondaryTarget, selectionMode);
        }

        private void RefreshTargetPanel(Transform target, ObjectManager.SelectionMode selectionMode)
        {
            // Outside MAIN the panel stays visible with its last name and info text, which are not
            // recomputed.
            if (selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                targetPanel.SetActive(true);
                return;
            }

            targetPanel.SetActive(target != null);

            targetName.text = target == null ? "" : target.name;
            // The info line is empty for a physicalized target and otherwise holds the warning.
            targetInfo.text = KinematicsManager.IsPartPhysicalized(target) ? "" : "Target must be other than NONE to enable robot functionalities";
        }

        private void RefreshKeypointPanel(Transform target, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode)
        {
            bool isValidTarget;

            switch (selectionMode)
            {
                case ObjectManager.SelectionMode.SECONDARY:
                    keypointTitlePanel.SetActive(false);
                    keypointPanel.SetActive(true);
                    keypointIdlePanel.SetActive(false);
                    keypointChoosePanel.SetActive(true);

                    // While picking, the name reads NA for no selection or for an object carrying
                    // the manipulation filter tag, and shows the object's name otherwise.
                    keypointName.text = secondaryTarget == null || secondaryTarget.CompareTag(objectManager.manipulationFilterTag) ? "NA" : secondaryTarget.name;
                    break;

                case ObjectManager.SelectionMode.MAIN:
                    // The title and keypoint panels appear only when the target has
                    // XdeCartesianPDcoupling.
                    isValidTarget = ObjectManager.IsPartValid<XdeCartesianPDcoupling>(target);

                    keypointTitlePanel.SetActive(isValidTarget);

                    List<XdeAsbRobotMove> moveList = scenarioManager.GetTargetRobotMoves(target);
                    int count = moveList.Count;
                    // Clamps keypointId to the move count, which still allows the one slot past
                    // the end. With 3 moves and keypointId 5, keypointId becomes 3, robotMove is
                    // null, the title reads 4 of 3, and the new-move panel replaces the valid one.
                    keypointId = Mathf.Min(keypointId, count);
                    robotMove = keypointId < count ? moveList[keypointId] : null;

                    keypointTitleValidPanel.SetActive(robotMove != null);
                    keypointTitleNewPanel.SetActive(robotMove == null);
                    keypointIdTxt.text = (keypointId + 1).ToString();
                    keypointCountTxt.text = count.ToString();
                    moveName.text = ScenarioManager.GetRobotMoveName(robotMove);

                    keypointPanel.SetActive(isValidTarget);
                    keypointIdlePanel.SetActive(true);
                    keypointChoosePanel.SetActive(false);
                    // Records the keypoint for the detail panel and the field handlers. A null
                    // robotMove is passed through, and the name falls back to NA when no keypoint
                    // comes back.
                    keypoint = ScenarioManager.GetRobotMoveKeypoint(robotMove);
                    keypointName.text = keypoint == null ? "NA" : keypoint.name;
                    break;

                // Any other mode hides both keypoint panels.
                default:
                    keypointTitlePanel.SetActive(false);
                    keypointPanel.SetActive(false);
                    break;
            }
        }

        private void RefreshKeypointValidPanel(Transform target, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode)
        {
            if (selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                keypointValidPanel.SetActive(false);
                return;
            }

            // The panel is visible only when a keypoint exists, but the fields below are filled
            // from the getters even when keypoint is null.
            keypointValidPanel.SetActive(keypoint != null);
            keypointAxisValue.value = (int)ScenarioManager.GetKeypointAxis(keypoint);
            // Stored tolerance is scaled by distanceUnit and written with the invariant culture so
            // it reads back through the setter's parse; 0.002 displays as 2.
            keypointDistanceValue.text = (distanceUnit * ScenarioManager.GetKeypointDistanceTolerance(keypoint)).ToString(cultureInfo.NumberFormat);
            keypointAngle1Value.text = ScenarioManager.GetKeypointAngle1Tolerance(keypoint).ToString(cultureInfo.NumberFormat);
            keypointAngle1SymmetryToggle.isOn = ScenarioManager.GetKeypointAngle1Symmetry(keypoint);
            keypointAngle2Value.text = ScenarioManager.GetKeypointAngle2Tolerance(keypoint).ToString(cultureInfo.NumberFormat);
            keypointAngle2SymmetryToggle.isOn = ScenarioManager.GetKeypointAngle2Symmetry(keypoint);
            // Linear speed gets the same distanceUnit scaling, while the angle tolerances and the
            // angular speed are shown as stored.
            keypointLinearSpeedValue.text = (distanceUnit * ScenarioManager.GetRobotKeypointLinearSpeed(keypoint)).ToString(cultureInfo.NumberFormat);
            keypointAngularSpeedValue.text = ScenarioManager.GetRobotKeypointAngularSpeed(keypoint).ToString(cultureInfo.NumberFormat);
        }

        private void RefreshControllerPanel(Transform target, ObjectManager.SelectionMode selectionMode)
        {
            if (selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                controllerPanel.SetActive(false);
                return;
            }

            // Shown only for a physicalized target. Inside it, the none or valid sub-panel is
            // chosen by whether the target has XdeCartesianPDcoupling.
            controllerPanel.SetActive(KinematicsManager.IsPartPhysicalized(target));

            bool isValidTarget = ObjectManager.IsPartValid<XdeCartesianPDcoupling>(target);
            controllerNonePanel.SetActive(!isValidTarget);
            controllerValidPanel.SetActive(isValidTarget);
            // Reads the robot state of objectManager.CurrentTarget, the same transform that
            // RefreshPanels() passes in as target.
            if (controllerEnableOnStart)
                controllerEnableOnStart.isOn = ScenarioManager.GetRobotEnableOnStart(objectManager.CurrentTarget);
        }

        public void OnSwitchSelectionModeAndConfirm(int mode)
        {
            // Switch from Main to Secondary
            if (mode == (int)RobotSelectionMode.ROBOT_KEYPOINT)
            {
                // Enters SECONDARY and preselects the current move's keypoint so it can be
                // replaced; when robotMove is null, the keypoint getter receives null.
                objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.SECONDARY);
                objectManager.SelectTarget(ScenarioManager.GetRobotMoveKeypoint(robotMove));
            }

            // Switch from Secondary to Main (expected)
            if (mode == (int)RobotSelectionMode.MAIN)
            {
                // The secondary target is written before switching back, while SECONDARY is still
                // active. An existing move gets its keypoint replaced, and the slot past the last
                // move creates a new move on the current target.
                if (robotMove != null)
                    ScenarioManager.SetRobotKeypoint(robotMove, objectManager.SecondaryTarget);
                else
                    ScenarioManager.AddTargetRobotKeypoint(objectManager.CurrentTarget, objectManager.SecondaryTarget);

                objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
            }
        }

        /// <summary>
        /// Returns to MAIN whatever mode is passed and writes nothing, so the picked object is
        /// discarded.
        /// </summary>
        public void OnSwitchSelectionModeAndCancel(int mode)
        {
            // Switch from Secondary to Main (forced)
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
        }

        public void OnAddController()
        {
            // Controller changes raise no ObjectManager event here, so the panels are refreshed by
            // hand to show the new controller state.
            ScenarioManager.AddRobotToTarget(objectManager.CurrentTarget);

            RefreshPanels();
        }

        public void OnRemoveController()
        {
            ScenarioManager.RemoveRobotFromTarget(objectManager.CurrentTarget);

            RefreshPanels();
        }

        public void OnSetMoveName()
        {
            // Writes the typed name to the displayed move; on the new-move slot robotMove is null
            // and the panel holding this field is hidden.
            ScenarioManager.SetRobotMoveName(robotMove, moveName.text);
        }

        public void OnSetKeypointAxis()
        {
            ScenarioManager.SetKeypointAxis(keypoint, (XdeAsbKeypoint.MainAxis)keypointAxisValue.value);
        }

        public void OnSetKeypointDistanceTolerance()
        {
            // Input that fails to parse leaves the stored value untouched, and the bad text stays
            // in the field until the next refresh. Typing 2.5 stores 0.0025.
            if (float.TryParse(keypointDistanceValue.text, numberStyle, cultureInfo, out float value))
                ScenarioManager.SetKeypointDistanceTolerance(keypoint, value / distanceUnit);
        }

        public void OnSetKeypointAngle1Tolerance()
        {
            // Angle tolerances are stored as typed, without unit scaling.
            if (float.TryParse(keypointAngle1Value.text, numberStyle, cultureInfo, out float value))
                ScenarioManager.SetKeypointAngle1Tolerance(keypoint, value);
        }

        public void OnSetKeypointAngle1Symmetry()
        {
            ScenarioManager.SetKeypointAngle1Symmetry(keypoint, keypointAngle1SymmetryToggle.isOn);
        }

        public void OnSetKeypointAngle2Tolerance()
        {
            if (float.TryParse(keypointAngle2Value.text, numberStyle, cultureInfo, out float value))
                ScenarioManager.SetKeypointAngle2Tolerance(keypoint, value);
        }

        public void OnSetKeypointAngle2Symmetry()
        {
            ScenarioManager.SetKeypointAngle2Symmetry(keypoint, keypointAngle2SymmetryToggle.isOn);
        }

        public void OnSetKeypointLinearSpeed()
        {
            // Uses the same scaling as the distance tolerance: typing 250 stores 0.25.
            if (float.TryParse(keypointLinearSpeedValue.text, numberStyle, cultureInfo, out float value))
                ScenarioManager.SetRobotKeypointLinearSpeed(keypoint, value / distanceUnit);
        }

        public void OnSetKeypointAngularSpeed()
        {
            if (float.TryParse(keypointAngularSpeedValue.text, numberStyle, cultureInfo, out float value))
                ScenarioManager.SetRobotKeypointAngularSpeed(keypoint, value);
        }

        public void OnTiltKeypoint()
        {
            // Passes the shown move's keypoint and the secondary target colour to TiltTarget.
            objectManager.TiltTarget(ScenarioManager.GetRobotMoveKeypoint(robotMove), objectManager.SecondaryTargetColor);
        }

        public void OnScrollKeypointIdUp()
        {
            List<XdeAsbRobotMove> moveList = scenarioManager.GetTargetRobotMoves(objectManager.CurrentTarget);
            // The bound lets keypointId reach moveList.Count, the empty slot for a new move. With
            // 2 moves the ids run from 0 to 2 and are shown as 1 to 3.
            if (keypointId + 1 <= moveList.Count)
            {
                keypointId++;
                keypointIdTxt.text = (keypointId + 1).ToString();

                RefreshPanels();
            }
        }

        public void OnScrollKeypointIdDown()
        {
            // Stops at the first move. The label is updated directly, and RefreshPanels then
            // rebuilds the panels for the new index.
            if (keypointId > 0)
            {
                keypointId--;
                keypointIdTxt.text = (keypointId + 1).ToString();

                RefreshPanels();
            }
        }

        public void OnRemoveKeypoint()
        {
            // After removal the refresh clamps keypointId, so removing the last move moves the
            // view to the new-move slot.
            ScenarioManager.RemoveRobotKeypoint(robotMove);

            RefreshPanels();
        }

        public void OnRobotEnableOnStart()
        {
            // Applies the toggle state to the current target's robot.
            ScenarioManager.EnableRobot(objectManager.CurrentTarget, controllerEnableOnStart.isOn);
        }

        public void OnDuplicateCurrentTargetAsNewKeypoint()
        {
            // The target is kept in a local before UnselectTarget so it can be reselected after
            // DuplicateTargetAsNewKeypoint; the refresh then shows the added move.
            Transform target = objectManager.CurrentTarget;
            objectManager.UnselectTarget();
            scenarioManager.DuplicateTargetAsNewKeypoint(target, true);
            objectManager.SelectTarget(target);

            RefreshPanels();
        }
    }
}
