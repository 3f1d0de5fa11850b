/*
 * Popup that edits the tracker attached to the selected object and the manips that tie that
 * tracker to bodies. Each redraw reads state from ObjectManager and from static TrackerManager
 * queries, then spreads it across the target, tracker and manip panels. Redraws run on target,
 * tracker or selection-mode changes. Edits go through the TrackerManager instance, using the
 * current target and the manip index kept in manipId. Choosing a manip body takes two steps:
 * switching to secondary selection mode shows the choose panel, and confirming back to main mode
 * stores the picked secondary target.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using RalmeTor.Core;
using cysario.unity.math;
using xde;
using System.Globalization;
using cysario.unity.kinematics;

namespace RalmeTor.Studio.UI
{
    public class TrackerPopup : Popup
    {
        private ObjectManager objectManager;
        private TrackerManager trackerManager;

        private GameObject targetPanel;

        private GameObject trackerPanel;
        private GameObject trackerNonePanel;
        private GameObject trackerValidPanel;

        private GameObject manipTitlePanel;
        private GameObject manipTitleValidPanel;
        private GameObject manipTitleNewPanel;

        private GameObject manipPanel;
        private GameObject manipNonePanel;
        private GameObject manipValidPanel;

        private GameObject manipIdlePanel;
        private GameObject manipChoosePanel;

        private Text targetName;
        private Text targetInfo;

        private InputField trackerPlayerId;
        private Dropdown trackerType;
        private InputField trackerSensorId;
        private Dropdown trackerSensorRole;

        private Text manipIdTxt;
        /// <summary>
        /// Zero-based manip index, shown one-based in manipIdTxt. It may equal the manip count,
        /// which denotes the slot for a new manip.
        /// </summary>
        private int manipId;
        private Text manipCountTxt;

        private Text bodyName;

        private InputField offsetX;
        private InputField offsetY;
        private InputField offsetZ;

        private InputField offsetRX;
        private InputField offsetRY;
        private InputField offsetRZ;

        private GameObject closeButton;

        /// <summary>
        /// Mirrors the numeric values of the two ObjectManager selection modes.
        /// </summary>
        private enum TrackerSelectionMode
        {
            MAIN = (int)ObjectManager.SelectionMode.MAIN,
            TRACKER_BODY = (int)ObjectManager.SelectionMode.SECONDARY
        }

        /// <summary>
        /// The invariant culture is used for both formatting and parsing, so a period is the
        /// decimal separator whatever the system locale.
        /// </summary>
        System.Globalization.NumberStyles numberStyle = System.Globalization.NumberStyles.Number;
        System.Globalization.CultureInfo cultureInfo = System.Globalization.CultureInfo.InvariantCulture;

        void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();
            trackerManager = FindObjectOfType<TrackerManager>();

            targetPanel = transform.Find("Target").gameObject;

            trackerPanel = transform.Find("Tracker").gameObject;
            trackerNonePanel = trackerPanel.transform.Find("TrackerNone").gameObject;
            trackerValidPanel = trackerPanel.transform.Find("TrackerValid").gameObject;

            manipPanel = transform.Find("Manip").gameObject;

            manipTitlePanel = transform.Find("ManipTitle").gameObject;
            manipTitleValidPanel = manipTitlePanel.transform.Find("ManipTitleValid").gameObject;
            manipTitleNewPanel = manipTitlePanel.transform.Find("ManipTitleNew").gameObject;

            manipValidPanel = manipPanel.transform.Find("ManipValid").gameObject;
            manipNonePanel = manipPanel.transform.Find("ManipNone").gameObject;

            manipIdlePanel = manipValidPanel.transform.Find("ManipIdle").gameObject;
            manipChoosePanel = manipValidPanel.transform.Find("ManipChoose").gameObject;

            targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
            targetInfo = targetPanel.transform.Find("TargetInfo").gameObject.GetComponentInChildren<Text>();

            trackerPlayerId = trackerValidPanel.transform.Find("PlayerId").gameObject.GetComponent<InputField>();
            trackerType = trackerValidPanel.transform.Find("SensorType").gameObject.GetComponent<Dropdown>();
            trackerSensorId = trackerValidPanel.transform.Find("SensorId").gameObject.GetComponent<InputField>();
            // The SensorRole child is optional, and each later use checks for null.
            trackerSensorRole = trackerValidPanel.transform.Find("SensorRole")?.gameObject.GetComponent<Dropdown>();
            if (trackerSensorRole != null)
            {
                List<Dropdown.OptionData> sensorRoleOptions = new List<Dropdown.OptionData>();
                // Options are built by casting 0 to 11 to openvr_role, so a dropdown index equals
                // the enum value. RefreshTrackerPanel and OnSetTrackerSensorRole rely on that
                // match.
                for (int i = 0; i < 12; i++)
                {
                    sensorRoleOptions.Add(new Dropdown.OptionData(((xde_types.openvr_role)i).ToString()));
                }
                trackerSensorRole.options = sensorRoleOptions;
            }

            manipIdTxt = manipTitlePanel.transform.Find("ManipId").GetComponent<Text>();
            manipCountTxt = manipTitleValidPanel.transform.Find("ManipCount").GetComponent<Text>();

            bodyName = manipValidPanel.transform.Find("BodyName").gameObject.GetComponentInChildren<Text>();

            offsetX = manipIdlePanel.transform.Find("OffsetX").gameObject.GetComponent<InputField>();
            offsetY = manipIdlePanel.transform.Find("OffsetY").gameObject.GetComponent<InputField>();
            offsetZ = manipIdlePanel.transform.Find("OffsetZ").gameObject.GetComponent<InputField>();

            offsetRX = manipIdlePanel.transform.Find("OffsetRX").gameObject.GetComponent<InputField>();
            offsetRY = manipIdlePanel.transform.Find("OffsetRY").gameObject.GetComponent<InputField>();
            offsetRZ = manipIdlePanel.transform.Find("OffsetRZ").gameObject.GetComponent<InputField>();

            closeButton = transform.Find("CloseButton").gameObject;
        }

        void OnEnable()
        {
            // All three subscriptions are removed in OnDisable.
            objectManager.TargetChanged += RefreshPanels;
            trackerManager.TrackerChanged += RefreshPanels;
            objectManager.SelectionModeChanged += RefreshSelectionMode;
            RefreshPanels();
        }

        void OnDisable()
        {
            objectManager.TargetChanged -= RefreshPanels;
            trackerManager.TrackerChanged -= RefreshPanels;
            objectManager.SelectionModeChanged -= RefreshSelectionMode;
        }

        private void RefreshSelectionMode()
        {
            RefreshPanels();
            // After the redraw, passes true to FreezeMenu in any selection mode whose numeric
            // value is not zero, and false otherwise.
            FreezeMenu(((uint)objectManager.SelectMode) != 0);
        }

        private void RefreshPanels()
        {
            // The close button is shown only in main selection mode.
            closeButton.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);

            RefreshPanels(objectManager.CurrentTarget, objectManager.SecondaryTarget, objectManager.SelectMode);
        }

        private void RefreshPanels(Transform target, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode)
        {
            // The three panels are refreshed independently from the same target, secondary target
            // and mode.
            RefreshTargetPanel(target, selectionMode);
            RefreshTrackerPanel(target, selectionMode);
            RefreshManipPanel(target, secondaryTarget, selectionMode);
        }

        private void RefreshTargetPanel(Transform target, ObjectManager.SelectionMode selectionMode)
        {
            // Outside main mode the panel stays visible and its labels keep their last text.
            if(selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                targetPanel.SetActive(true);
                return;
            }

            targetPanel.SetActive(target != null);
            targetName.text = target == null ? "" : target.name;
            // A physicalized target gets this message here, and RefreshTrackerPanel hides the
            // tracker panel for it.
            targetInfo.text = target != null && KinematicsManager.IsPartPhysicalized(target) ? "Target must be NONE to enable tracker functionalities" : "";
        }

        private void RefreshTrackerPanel(Transform target, ObjectManager.SelectionMode selectionMode)
        {
            if (selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                trackerPanel.SetActive(false);
                return;
            }

            // Shown only for a non-null target that is not physicalized. The fields below are
            // still filled even when the panel is hidden.
            trackerPanel.SetActive(target != null && !KinematicsManager.IsPartPhysicalized(target));
            trackerNonePanel.SetActive(!TrackerManager.IsTrackerValid(target));
            trackerValidPanel.SetActive(TrackerManager.IsTrackerValid(target));

            trackerPlayerId.text = TrackerManager.GetTrackerPlayerId(target).ToString();

            var otype = TrackerManager.GetTrackerType(target);
            // The dropdown index is set straight from the enum value, so the dropdown options must
            // follow the openvr_device order.
            trackerType.value = (int)otype;

            // The sensor id field is shown only for lighthouse devices, and the sensor role only
            // for vive devices.
            trackerSensorId.gameObject.SetActive(otype == xde_types.openvr_device.lighthouse);
            // The sensor id is stored zero-based but shown one-based: a stored 0 appears as 1, and
            // OnSetTrackerSensorId subtracts 1 back.
            trackerSensorId.text = (TrackerManager.GetTrackerSensorId(target) + 1).ToString();

            if (trackerSensorRole != null)
            {
                trackerSensorRole.gameObject.SetActive(otype == xde_types.openvr_device.vive);
                trackerSensorRole.value = (int)TrackerManager.GetTrackerSensorRole(target);
            }
        }

        private void RefreshManipPanel(Transform target, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode)
        {
            switch (selectionMode)
            {
                // Secondary mode shows the choose panel, and bodyName reports the picked secondary
                // target. It shows NA for none, a warning for a part that is not physicalized, and
                // otherwise the part's name.
                case ObjectManager.SelectionMode.SECONDARY:
                    manipTitlePanel.SetActive(false);
                    manipPanel.SetActive(true);
                    manipNonePanel.SetActive(false);
                    manipValidPanel.SetActive(true);
                    manipIdlePanel.SetActive(false);
                    manipChoosePanel.SetActive(true);
                    if (secondaryTarget == null)
                    {
                        bodyName.text = "NA";
                    }
                    else if (!KinematicsManager.IsPartPhysicalized(secondaryTarget))
                    {
                        bodyName.text = "NOT A CORRECT PART";
                    }
                    else
                    {
                        bodyName.text = secondaryTarget.name;
                    }
                    break;
                case ObjectManager.SelectionMode.MAIN:
                    manipTitlePanel.SetActive(TrackerManager.IsTrackerValid(target));

                    var manipCount = TrackerManager.GetTrackerManipCount(target);
                    // Clamps the index when manips have been removed. For example, with 2 manips
                    // and manipId 5, the index becomes 2, the new slot, so the title shows 3 with
                    // the new panel instead of the count panel.
                    manipId = Mathf.Min(manipId, manipCount);

                    manipTitleValidPanel.SetActive(manipId < manipCount);
                    manipTitleNewPanel.SetActive(manipId == manipCount);

                    manipIdTxt.text = (manipId + 1).ToString();
                    manipCountTxt.text = manipCount.ToString();

                    manipPanel.SetActive(TrackerManager.IsTrackerValid(target));
                    // Whether the selected manip is valid decides between the body and offset
                    // editor and the None panel.
                    manipValidPanel.SetActive(TrackerManager.IsTrackerManipValid(target, manipId));
                    manipNonePanel.SetActive(!TrackerManager.IsTrackerManipValid(target, manipId));

                    manipIdlePanel.SetActive(true);
                    manipChoosePanel.SetActive(false);

                    var manipBody = TrackerManager.GetTrackerManipBody(target, manipId);
                    bodyName.text = manipBody == null ? "NA" : manipBody.name;

                    // The offset is shown as a position plus Euler angles in degrees. Unity's
                    // eulerAngles lie between 0 and 360, so an entered -10 reads back as 350.
                    var offset = TrackerManager.GetTrackerManipOffset(target, manipId);

                    offsetX.text = offset.position.x.ToString(cultureInfo.NumberFormat);
                    offsetY.text = offset.position.y.ToString(cultureInfo.NumberFormat);
                    offsetZ.text = offset.position.z.ToString(cultureInfo.NumberFormat);

                    offsetRX.text = offset.rotation.eulerAngles.x.ToString(cultureInfo.NumberFormat);
                    offsetRY.text = offset.rotation.eulerAngles.y.ToString(cultureInfo.NumberFormat);
                    offsetRZ.text = offset.rotation.eulerAngles.z.ToString(cultureInfo.NumberFormat);
                    break;
                // Any other selection mode hides both manip panels.
                default:
                    manipTitlePanel.SetActive(false);
                    manipPanel.SetActive(false);
                    break;
            }
        }

        public void OnSwitchSelectionModeAndConfirm(int mode)
        {
            if (mode == ((int)ObjectManager.SelectionMode.SECONDARY))
            {
                // Right after the switch, the current manip body is selected as the secondary
                // target, so the choice starts from the existing body.
                objectManager.SwitchSelectionMode((ObjectManager.SelectionMode)((int)ObjectManager.SelectionMode.SECONDARY));
                objectManager.SelectTarget(TrackerManager.GetTrackerManipBody(objectManager.CurrentTarget, manipId));
            }
            if (mode == ((int)ObjectManager.SelectionMode.MAIN))
            {
                // SecondaryTarget is read and stored on manipId before switching back to main
                // mode.
                trackerManager.SetTargetTrackerManipBody(objectManager.CurrentTarget, objectManager.SecondaryTarget, manipId);
                objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
            }
        }
        /// <summary>
        /// The mode argument is ignored: cancelling always returns to main mode without storing
        /// anything.
        /// </summary>
        public void OnSwitchSelectionModeAndCancel(int mode)
        {
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
        }

        public void OnCreateTracker()
        {
            // The new tracker is created under the scene objects root and becomes the current
            // target.
            objectManager.SelectTarget(trackerManager.CreateTracker(objectManager.sceneObjects.transform));
            RefreshPanels();
        }

        public void OnAddTracker()
        {
            trackerManager.AddTrackerToTarget(objectManager.CurrentTarget);
        }

        public void OnRemoveTracker()
        {
            trackerManager.RemoveTrackerFromTarget(objectManager.CurrentTarget);
        }
        public void OnSetTrackerPlayerId()
        {
            int id;
            // Text that does not parse is ignored, and the stored id is left as it was.
            if (Int32.TryParse(trackerPlayerId.text, numberStyle, cultureInfo, out id))
            {
                trackerManager.SetTargetTrackerPlayerId(objectManager.CurrentTarget, id);
            }
        }

        public void OnSetTrackerType()
        {
            trackerManager.SetTargetTrackerType(objectManager.CurrentTarget, (xde_types.openvr_device)trackerType.value);
            // Redraws because the type decides which of the sensor id and role fields are shown.
            RefreshPanels();
        }

        public void OnSetTrackerSensorId()
        {
            int position;
            if (Int32.TryParse(trackerSensorId.text, numberStyle, cultureInfo, out position))
            {
                // Converts the one-based input back to the zero-based stored value, so an entry of
                // 1 stores 0.
                trackerManager.SetTargetTrackerSensorId(objectManager.CurrentTarget, position - 1);
            }
        }

        public void OnSetTrackerSensorRole()
        {
            if (trackerSensorRole != null)
            {
                trackerManager.SetTargetTrackerSensorRole(objectManager.CurrentTarget, (xde_types.openvr_role)trackerSensorRole.value);
            }
        }

        public void OnSetTrackerManipOffset()
        {
            float px, py, pz, rx, ry, rz;

            // All six fields must parse or nothing is written. Exponent notation such as 1e-3 is
            // accepted.
            if (Single.TryParse(offsetX.text, numberStyle | NumberStyles.AllowExponent, cultureInfo, out px)
                && Single.TryParse(offsetY.text, numberStyle | NumberStyles.AllowExponent, cultureInfo, out py)
                && Single.TryParse(offsetZ.text, numberStyle | NumberStyles.AllowExponent, cultureInfo, out pz)
                && Single.TryParse(offsetRX.text, numberStyle | NumberStyles.AllowExponent, cultureInfo, out rx)
                && Single.TryParse(offsetRY.text, numberStyle | NumberStyles.AllowExponent, cultureInfo, out ry)
                && Single.TryParse(offsetRZ.text, numberStyle | NumberStyles.AllowExponent, cultureInfo, out rz)
            )
            {
                Displacement d = Displacement.identity;
                d.position = new Vector3(px, py, pz);
                // Quaternion.Euler takes the angles in degrees and rotates around Z, then X, then
                // Y.
                d.rotation = Quaternion.Euler(rx, ry, rz);

                trackerManager.SetTargetTrackerManipOffset(objectManager.CurrentTarget, manipId, d);
            }
        }

        public void OnComputeTrackerManipOffset()
        {
            // The manager computes the offset itself, and the redraw then loads the new values
            // into the six fields.
            trackerManager.ComputeTargetTrackerManipOffset(objectManager.CurrentTarget, manipId);
            RefreshPanels();
        }

        public void OnTiltManipBody()
        {
            var body = TrackerManager.GetTrackerManipBody(objectManager.CurrentTarget, manipId);
            // Uses Unity's object truth test, which is false for a null or destroyed body.
            if (body)
            {
                objectManager.TiltTarget(body.transform, objectManager.SecondaryTargetColor);
            }
        }

        public void OnScrollManipIdUp()
        {
            // Allows stepping up to the manip count, which is the new slot. With 2 manips, manipId
            // can reach 2, shown as 3.
            if (manipId + 1 <= TrackerManager.GetTrackerManipCount(objectManager.CurrentTarget))
            {
                ++manipId;
                manipIdTxt.text = (manipId + 1).ToString();
                RefreshPanels();
            }
        }

        public void OnScrollManipIdDown()
        {
            // Stops at zero, the first manip.
            if (manipId > 0)
            {
                --manipId;
                manipIdTxt.text = (manipId + 1).ToString();
                RefreshPanels();
            }
        }

        public void OnAddManip()
        {
            // Writes a null body at manipId, and the redraw then shows the result in the panels.
            trackerManager.SetTargetTrackerManipBody(objectManager.CurrentTarget, null, manipId);
            RefreshPanels();
        }

        public void OnRemoveManip()
        {
            // After removal, the redraw clamps manipId if it now exceeds the manip count.
            trackerManager.RemoveTargetTrackerManip(objectManager.CurrentTarget, manipId);
            RefreshPanels();
        }
    }
}
