/*
 * Popup for attaching a web-service grasp manipulator to the selected physicalized object and
 * editing its pointer, scale, offset, tolerance and part list. Awake caches the ObjectManager, the
 * WebserviceManager, the XdeWebServiceGet and the UI children. While enabled, the popup listens to
 * TargetChanged and SelectionModeChanged and rebuilds every panel from ObjectManager's current and
 * secondary targets. Adding a part takes two steps: OnBeginChooseTarget switches to SECONDARY
 * selection, and OnAddTarget or OnRemoveTarget then applies the picked object to the current
 * target and returns to MAIN.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;

namespace RalmeTor.Studio.UI
{
    public class WebServiceGripperPopup : Popup
    {
        private ObjectManager objectManager;
        private WebserviceManager webserviceManager;
        private GameObject targetPanel;
        private GameObject controllerPanel;
        private GameObject controllerNonePanel;
        private GameObject controllerValidPanel;
        private GameObject partPanel;
        private GameObject partIdlePanel;
        private GameObject partChoosePanel;
        private Text targetName;
        private Text targetInfo;
        private Text partName;
        private Text partsText;
        private InputField gripperPointerValue;
        private Dropdown gripperPointerTopics;
        private InputField gripperScaleValue;
        private InputField gripperOffsetValue;
        private InputField gripperToleranceValue;
        private GameObject closeButton;
        /// <summary>
        /// Holds the first XdeWebServiceGet found in the scene at Awake, or null if none was found.
        /// OnAddWSGripper adds nothing while this is null.
        /// </summary>
        private XdeWebServiceGet webserviceGetter;
        private NumberStyles numberStyle = NumberStyles.Number;
        /// <summary>
        /// With the invariant culture used on both sides, a scale of 0.5 is always shown and parsed
        /// as "0.5", never as "0,5".
        /// </summary>
        private CultureInfo cultureInfo = CultureInfo.InvariantCulture;

        private void Awake()
        {
            webserviceGetter = FindObjectOfType<XdeWebServiceGet>();
            objectManager = FindObjectOfType<ObjectManager>();
            webserviceManager = FindObjectOfType<WebserviceManager>();

            targetPanel = transform.Find("Target").gameObject;
            controllerPanel = transform.Find("Controller").gameObject;
            controllerNonePanel = controllerPanel.transform.Find("ControllerNone").gameObject;
            controllerValidPanel = controllerPanel.transform.Find("ControllerValid").gameObject;
            partPanel = controllerValidPanel.transform.Find("Part").gameObject;
            partIdlePanel = partPanel.transform.Find("PartIdle").gameObject;
            partChoosePanel = partPanel.transform.Find("PartChoose").gameObject;

            targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
            targetInfo = targetPanel.transform.Find("TargetInfo").gameObject.GetComponentInChildren<Text>();
            partName = partPanel.transform.Find("PartName").gameObject.GetComponentInChildren<Text>();
            partsText = partPanel.transform.Find("PartsText").GetComponentInChildren<Text>();

            // The gripper inputs sit under ControllerValid, so they are visible only once the
            // target has a gripper attached.
            GameObject gripperControl = controllerValidPanel.transform.Find("GripperControl").gameObject;
            gripperPointerValue = gripperControl.transform.Find("Pointer").Find("Value").GetComponent<InputField>();
            gripperPointerTopics = gripperControl.transform.Find("Pointer").Find("Registered").GetComponent<Dropdown>();
            gripperScaleValue = gripperControl.transform.Find("Scale").Find("Value").GetComponent<InputField>();
            gripperOffsetValue = gripperControl.transform.Find("Offset").Find("Value").GetComponent<InputField>();
            gripperToleranceValue = gripperControl.transform.Find("Tolerance").Find("Value").GetComponent<InputField>();

            closeButton = transform.Find("CloseButton").gameObject;
        }

        private void OnEnable()
        {
            objectManager.TargetChanged += RefreshPanels;
            objectManager.SelectionModeChanged += RefreshSelectionMode;
            // Topics are read once per enable, before the panels refresh. A topic registered while
            // the popup stays open appears only after the popup is enabled again.
            RefreshTopicsPanel();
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
            // Passes true whenever the mode is anything other than MAIN, that is, while a part is
            // being chosen. The refresh above runs first.
            FreezeMenu(objectManager.SelectMode != ObjectManager.SelectionMode.MAIN);
        }

        private void RefreshPanels()
        {
            closeButton.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);
            RefreshTargetPanel();
            RefreshControllerPanel();
            RefreshPartsPanel();
        }

        /// <summary>
        /// Rebuilds the option list from scratch: an empty entry at index 0, then one entry per
        /// topic. Index 0 therefore means "no topic", and OnSetWSGripperPointer resets the dropdown
        /// to it.
        /// </summary>
        private void RefreshTopicsPanel()
        {
            gripperPointerTopics.options = new List<Dropdown.OptionData>();
            gripperPointerTopics.options.Add(new Dropdown.OptionData());
            if (webserviceManager?.topics != null)
            {
                foreach (String topic in webserviceManager?.topics)
                {
                    gripperPointerTopics.options.Add(new Dropdown.OptionData(topic));
                }
            }
        }

        private void RefreshTargetPanel()
        {
            Transform target = objectManager.CurrentTarget;
            // This flag is true when nothing is selected, which hides the panel and clears both
            // texts.
            bool validTarget = target == null;
            targetPanel.SetActive(!validTarget);
            targetName.text = (validTarget ? "" : target.name);
            targetInfo.text = (validTarget || ObjectManager.IsPartValid<XdeRigidBody>(target) ? "" :
                                "Target must be physicalized to enable this functionality");
        }

        private void RefreshControllerPanel()
        {
            Transform target = objectManager.CurrentTarget;
            // The controller section requires an XdeRigidBody on the target. ControllerNone or
            // ControllerValid is then chosen by whether an XdeWSToGraspManipulator is attached.
            controllerPanel.SetActive(ObjectManager.IsPartValid<XdeRigidBody>(target));
            bool validGripper = WebserviceManager.IsPartValid(target, out XdeWSToGraspManipulator _);
            controllerNonePanel.SetActive(!validGripper);
            controllerValidPanel.SetActive(validGripper);
            // Every field is rewritten on each refresh. Text that was typed but not yet committed
            // through a callback is overwritten.
            gripperPointerValue.text = WebserviceManager.GetPartWSGripperPointer(target);
            gripperScaleValue.text = WebserviceManager.GetPartWSGripperScale(target).ToString(cultureInfo.NumberFormat);
            gripperOffsetValue.text = WebserviceManager.GetPartWSGripperOffset(target).ToString(cultureInfo.NumberFormat);
            gripperToleranceValue.text = WebserviceManager.GetPartWSGripperTolerance(target).ToString(cultureInfo.NumberFormat);
        }

        private void RefreshPartsPanel()
        {
            Transform target = objectManager.CurrentTarget;
            Transform partTarget = objectManager.SecondaryTarget;
            bool validTarget = ObjectManager.IsPartValid<XdeRigidBody>(partTarget);
            // The mode decides first: the label is empty in MAIN. Otherwise it shows the secondary
            // target's name if that target has an XdeRigidBody, "NA" if nothing is picked, or "NOT
            // A VALID PART" for any other object.
            if (objectManager.SelectMode == ObjectManager.SelectionMode.MAIN)
            {
                partName.text = "";
            }
            else if (validTarget)
            {
                partName.text = partTarget.name;
            }
            else if (partTarget == null)
            {
                partName.text = "NA";
            }
            else
            {
                partName.text = "NOT A VALID PART";
            }
            // Only MAIN and SECONDARY are tested, so in any other mode both sub-panels are hidden.
            partIdlePanel.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);
            partChoosePanel.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.SECONDARY);
            partsText.text = "";
            StringBuilder stringBuilder = new StringBuilder();
            // Lists the current target's gripper parts one name per line. Null entries are
            // skipped, which in Unity includes destroyed objects. AppendLine leaves a newline
            // after the last name.
            foreach (XdeRigidBody part in WebserviceManager.GetPartWSGripperParts(target))
            {
                if (part != null)
                {
                    stringBuilder.AppendLine(part.name);
                }
            }
            partsText.text = stringBuilder.ToString();
        }



        /*
         * Callback for Gripper Panel ==========================================================
         */

        public void OnAddWSGripper()
        {
            if (webserviceGetter != null)
            {
                // GetComponent on the cached getter returns the XdeWebServiceGet on that same
                // GameObject.
                WebserviceManager.AddWSGripperToTarget(objectManager.CurrentTarget, webserviceGetter?.GetComponent<XdeWebServiceGet>());
                RefreshPanels();
            }
        }

        public void OnRemoveWSGripper()
        {
            WebserviceManager.RemoveWSGripperFromTarget(objectManager.CurrentTarget);
            RefreshPanels();
        }

        public void OnSetWSGripperWebserviceGetter()
        {
            // There is no guard here: if no getter was found at Awake, null is passed on.
            WebserviceManager.SetTargetWSGripperWebserviceGetter(objectManager.CurrentTarget, webserviceGetter?.GetComponent<XdeWebServiceGet>());
            RefreshPanels();
        }

        public void OnSetWSGripperPointer()
        {
            WebserviceManager.SetTargetWSGripperPointer(objectManager.CurrentTarget, gripperPointerValue.text);
            // Moving the dropdown back to the empty entry marks the pointer as typed rather than
            // picked from the list.
            gripperPointerTopics.value = 0;
            RefreshPanels();
        }

        public void OnSetWSGripperPointerFromList()
        {
            // Picking the empty entry at index 0 does nothing, so the stored pointer is only
            // replaced by a real topic name.
            if (!String.IsNullOrEmpty(gripperPointerTopics.options[gripperPointerTopics.value].text))
            {
                WebserviceManager.SetTargetWSGripperPointer(objectManager.CurrentTarget,
                    gripperPointerTopics.options[gripperPointerTopics.value].text);
                RefreshPanels();
            }
        }

        public void OnSetWSGripperScale()
        {
            // Scale and offset are parsed as double and tolerance as float. Text that does not
            // parse is ignored and, with no refresh, stays in the field.
            if (Double.TryParse(gripperScaleValue.text, numberStyle, cultureInfo, out double result))
            {
                WebserviceManager.SetTargetWSGripperScale(objectManager.CurrentTarget, result);
            }
        }

        public void OnSetWSGripperOffset()
        {
            if (Double.TryParse(gripperOffsetValue.text, numberStyle, cultureInfo, out double result))
            {
                WebserviceManager.SetTargetWSGripperOffset(objectManager.CurrentTarget, result);
            }
        }

        public void OnSetWSGripperTolerance()
        {
            if (Single.TryParse(gripperToleranceValue.text, numberStyle, cultureInfo, out float result))
            {
                WebserviceManager.SetTargetWSGripperTolerance(objectManager.CurrentTarget, result);
            }
        }

        public void OnBeginChooseTarget()
        {
            // Switching to SECONDARY makes RefreshSelectionMode, if the switch raises the event,
            // show the choose panel and freeze the menu.
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.SECONDARY);
        }

        public void OnAddTarget()
        {
            // Applies the picked secondary target to the current target's part list, then returns
            // to MAIN. This callback and the other choose-target callbacks do not refresh
            // directly; the panels update through the ObjectManager events this popup listens to.
            WebserviceManager.AddTargetWSGripperPart(objectManager.CurrentTarget, objectManager.SecondaryTarget);
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
        }

        public void OnRemoveTarget()
        {
            WebserviceManager.RemoveTargetWSGripperPart(objectManager.CurrentTarget, objectManager.SecondaryTarget);
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
        }

        public void OnCancelChooseTarget()
        {
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
        }

        public void OnClearTargets()
        {
            WebserviceManager.ClearTargetWSGripperParts(objectManager.CurrentTarget);
            RefreshPanels();
        }

        public void OnTiltTargets()
        {
            // Runs only when the current target has an XdeWSToGraspManipulator. Each of its
            // gripper parts is then passed to TiltTarget with the secondary-target colour.
            if (ObjectManager.IsPartValid<XdeWSToGraspManipulator>(objectManager.CurrentTarget, out XdeWSToGraspManipulator controller))
            {
                foreach (XdeRigidBody part in controller.gripperParts)
                {
                    objectManager.TiltTarget(part.transform, objectManager.SecondaryTargetColor);
                }
            }
        }
    }
}
