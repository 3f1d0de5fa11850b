/*
 * Popup that binds a joint-controlled object to web-service values: a pointer, scale and offset
 * for position and again for velocity, plus a nearest-position toggle and an amplitude. Awake
 * caches the managers and UI children and fills the panels once. Each enable rebuilds the topic
 * dropdowns and the panels and subscribes to ObjectManager's target and selection-mode events.
 * Refreshes read every value through WebserviceManager's static getters, and the callbacks write
 * through its static setters. Outside MAIN selection the target panel is forced visible and the
 * controller panel is hidden.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;

namespace RalmeTor.Studio.UI
{
    public class WebServiceControllerPopup : Popup
    {
        /// <summary>
        /// Found once in Awake. OnEnable subscribes to it, and Awake refreshes from it, with no
        /// null check, so an ObjectManager must exist in the scene beforehand.
        /// </summary>
        private ObjectManager objectManager;
        /// <summary>
        /// Used only as the source of topic names. When it is null, the dropdowns hold only their
        /// empty entry.
        /// </summary>
        private WebserviceManager webserviceManager;
        private GameObject targetPanel;
        private GameObject controllerPanel;
        private GameObject controllerNonePanel;
        private GameObject controllerValidPanel;
        private Text targetName;
        private Text targetInfo;
        private InputField positionPointerValue;
        private Dropdown positionPointerTopics;
        private InputField positionScaleValue;
        private InputField positionOffsetValue;
        private InputField velocityPointerValue;
        private Dropdown velocityPointerTopics;
        private InputField velocityScaleValue;
        private InputField velocityOffsetValue;
        private Toggle useNearestPositionValue;
        private InputField positionAmplitudeValue;
        private GameObject closeButton;
        /// <summary>
        /// Holds the first XdeWebServiceGet in the scene at Awake, or null. OnAddWSController adds
        /// nothing while this is null.
        /// </summary>
        private XdeWebServiceGet webserviceGetter;
        private NumberStyles numberStyle = NumberStyles.Number;
        /// <summary>
        /// Using the invariant culture both when writing the fields and when parsing them keeps
        /// values round-tripping: 1.25 is "1.25" under any locale.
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

            targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
            targetInfo = targetPanel.transform.Find("TargetInfo").gameObject.GetComponentInChildren<Text>();

            // The position, velocity and nearest-position groups all sit under ControllerValid, so
            // they are visible only after a controller is attached.
            GameObject positionControl = controllerValidPanel.transform.Find("PositionControl").gameObject;
            positionPointerValue = positionControl.transform.Find("Pointer").Find("Value").GetComponent<InputField>();
            positionPointerTopics = positionControl.transform.Find("Pointer").Find("Registered").GetComponent<Dropdown>();
            positionScaleValue = positionControl.transform.Find("Scale").Find("Value").GetComponent<InputField>();
            positionOffsetValue = positionControl.transform.Find("Offset").Find("Value").GetComponent<InputField>();

            GameObject velocityControl = controllerValidPanel.transform.Find("VelocityControl").gameObject;
            velocityPointerValue = velocityControl.transform.Find("Pointer").Find("Value").GetComponent<InputField>();
            velocityPointerTopics = velocityControl.transform.Find("Pointer").Find("Registered").GetComponent<Dropdown>();
            velocityScaleValue = velocityControl.transform.Find("Scale").Find("Value").GetComponent<InputField>();
            velocityOffsetValue = velocityControl.transform.Find("Offset").Find("Value").GetComponent<InputField>();

            GameObject nearestPositionControl = controllerValidPanel.transform.Find("NearestPosition").gameObject;
            useNearestPositionValue = nearestPositionControl.transform.Find("Use").GetComponentInChildren<Toggle>();
            positionAmplitudeValue = nearestPositionControl.transform.Find("Amplitude").Find("Value").GetComponent<InputField>();

            closeButton = transform.Find("CloseButton").gameObject;
            // Fills the dropdowns and panels during Awake, before OnEnable has subscribed to the
            // ObjectManager events. OnEnable then repeats both calls.
            RefreshTopicsPanel();
            RefreshPanels();
        }

        private void OnEnable()
        {
            objectManager.TargetChanged += RefreshPanels;
            objectManager.SelectionModeChanged += RefreshSelectionMode;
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
            // Passes true for any mode other than MAIN. The refresh above runs first, so the
            // target and controller panels have already switched to their non-MAIN layout.
            FreezeMenu(objectManager.SelectMode != ObjectManager.SelectionMode.MAIN);
        }

        private void RefreshPanels()
        {
            closeButton.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);
            // Reads the ObjectManager state once and passes it down, so both panels are built from
            // the same target and mode.
            RefreshPanels(objectManager.CurrentTarget, objectManager.SecondaryTarget, objectManager.SelectMode);
        }

        private void RefreshPanels(Transform target, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode)
        {
            RefreshTargetPanel(target, selectionMode);
            RefreshControllerPanel(target, selectionMode);
        }

        /// <summary>
        /// Each dropdown gets an empty entry at index 0 followed by the same topics in the same
        /// order. A given index therefore names the same topic in both lists, and index 0 means "no
        /// topic".
        /// </summary>
        private void RefreshTopicsPanel()
        {
            positionPointerTopics.options = new List<Dropdown.OptionData>();
            positionPointerTopics.options.Add(new Dropdown.OptionData());
            velocityPointerTopics.options = new List<Dropdown.OptionData>();
            velocityPointerTopics.options.Add(new Dropdown.OptionData());
            if (webserviceManager?.topics != null)
            {
                foreach (String topic in webserviceManager?.topics)
                {
                    positionPointerTopics.options.Add(new Dropdown.OptionData(topic));
                    velocityPointerTopics.options.Add(new Dropdown.OptionData(topic));
                }
            }
        }

        private void RefreshTargetPanel(Transform target, ObjectManager.SelectionMode selectionMode)
        {
            // While a secondary selection is in progress, the panel stays visible and its texts
            // keep what the last MAIN refresh wrote.
            if (selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                targetPanel.SetActive(true);
                return;
            }

            // This flag is true when nothing is selected. The panel is then hidden and the texts
            // cleared. The warning shows only for a target without a joint controller.
            bool validTarget = target == null;
            targetPanel.SetActive(!validTarget);
            targetName.text = (validTarget ? "" : target.name);
            targetInfo.text = (validTarget || KinematicsManager.IsPartControllerValid(target, out _) ? "" :
                               "Target must contain a joint controller to enable this functionality");
        }

        private void RefreshControllerPanel(Transform target, ObjectManager.SelectionMode selectionMode)
        {
            // Outside MAIN the controller panel is hidden and none of its fields is touched.
            if (selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                controllerPanel.SetActive(false);
                return;
            }

            // The panel is visible only when KinematicsManager finds a joint controller on the
            // target. ControllerNone or ControllerValid is then chosen by whether an
            // XdeWSToUnitJointController is attached.
            controllerPanel.SetActive(KinematicsManager.IsPartControllerValid(target, out _));
            bool validController = WebserviceManager.IsPartValid(target, out XdeWSToUnitJointController _);
            controllerNonePanel.SetActive(!validController);
            controllerValidPanel.SetActive(validController);
            // Every field is rewritten on each refresh, even while ControllerValid is hidden. Text
            // typed but not committed through a callback is lost on the next target or mode
            // change.
            positionPointerValue.text = WebserviceManager.GetPartWSControllerPositionPointer(target);
            positionScaleValue.text = WebserviceManager.GetPartWSControllerPositionScale(target).ToString(cultureInfo.NumberFormat);
            positionOffsetValue.text = WebserviceManager.GetPartWSControllerPositionOffset(target).ToString(cultureInfo.NumberFormat);
            velocityPointerValue.text = WebserviceManager.GetPartWSControllerVelocityPointer(target);
            velocityScaleValue.text = WebserviceManager.GetPartWSControllerVelocityScale(target).ToString(cultureInfo.NumberFormat);
            velocityOffsetValue.text = WebserviceManager.GetPartWSControllerVelocityOffset(target).ToString(cultureInfo.NumberFormat);
            positionAmplitudeValue.text = WebserviceManager.GetPartWSControllerPositionAmplitude(target).ToString(cultureInfo.NumberFormat);
            useNearestPositionValue.isOn = WebserviceManager.GetPartWSControllerUseNearestPosition(target);
        }

        /*
         * Callback for Controller Panel ==========================================================
         */

        public void OnAddWSController()
        {
            if (webserviceGetter != null)
            {
                // GetComponent on the cached getter returns the XdeWebServiceGet on that same
                // GameObject, which is handed to the new controller.
                WebserviceManager.AddWSControllerToTarget(objectManager.CurrentTarget, webserviceGetter?.GetComponent<XdeWebServiceGet>());
                RefreshPanels();
            }
        }

        public void OnRemoveWSController()
        {
            WebserviceManager.RemoveWSControllerFromTarget(objectManager.CurrentTarget);
            RefreshPanels();
        }

        public void OnSetWSControllerWebserviceGetter()
        {
            // There is no guard here: if no getter was found at Awake, null is passed to the
            // setter.
            WebserviceManager.SetTargetWSControllerWebserviceGetter(objectManager.CurrentTarget, webserviceGetter?.GetComponent<XdeWebServiceGet>());
            RefreshPanels();
        }

        public void OnSetWSControllerPositionPointer()
        {
            WebserviceManager.SetTargetWSControllerPositionPointer(objectManager.CurrentTarget, positionPointerValue.text);
            // Moving the dropdown back to the empty entry marks the pointer as typed rather than
            // picked from the list.
            positionPointerTopics.value = 0;
            RefreshPanels();
        }

        public void OnSetWSControllerPositionPointerFromList()
        {
            // Picking the empty entry at index 0 does nothing, so a list choice only ever replaces
            // the pointer with a real topic name.
            if (!String.IsNullOrEmpty(positionPointerTopics.options[positionPointerTopics.value].text))
            {
                WebserviceManager.SetTargetWSControllerPositionPointer(objectManager.CurrentTarget,
                    positionPointerTopics.options[positionPointerTopics.value].text);
                RefreshPanels();
            }
        }

        public void OnSetWSControllerPositionScale()
        {
            // For example, "2.5" parses to 2.5 and "1,000" to 1000. Text that does not parse is
            // dropped silently, and with no refresh it stays in the field.
            if (Double.TryParse(positionScaleValue.text, numberStyle, cultureInfo, out double result))
            {
                WebserviceManager.SetTargetWSControllerPositionScale(objectManager.CurrentTarget, result);
            }
        }

        public void OnSetWSControllerPositionOffset()
        {
            if (Double.TryParse(positionOffsetValue.text, numberStyle, cultureInfo, out double result))
            {
                WebserviceManager.SetTargetWSControllerPositionOffset(objectManager.CurrentTarget, result);
            }
        }

        public void OnSetWSControllerVelocityPointer()
        {
            WebserviceManager.SetTargetWSControllerVelocityPointer(objectManager.CurrentTarget, velocityPointerValue.text);
            // Same reset as for the position pointer, applied to the velocity dropdown.
            velocityPointerTopics.value = 0;
            RefreshPanels();
        }

        public void OnSetWSControllerVelocityPointerFromList()
        {
            // Index 0 is the empty entry, so choosing it leaves the velocity pointer unchanged.
            if (!String.IsNullOrEmpty(velocityPointerTopics.options[velocityPointerTopics.value].text))
            {
                WebserviceManager.SetTargetWSControllerVelocityPointer(objectManager.CurrentTarget,
                    velocityPointerTopics.options[velocityPointerTopics.value].text);
                RefreshPanels();
            }
        }

        public void OnSetWSControllerVelocityScale()
        {
            if (Double.TryParse(velocityScaleValue.text, numberStyle, cultureInfo, out double result))
            {
                WebserviceManager.SetTargetWSControllerVelocityScale(objectManager.CurrentTarget, result);
            }
        }

        public void OnSetWSControllerVelocityOffset()
        {
            // Parsed exactly like the position offset; text that fails to parse is ignored.
            if (Double.TryParse(velocityOffsetValue.text, numberStyle, cultureInfo, out double result))
            {
                WebserviceManager.SetTargetWSControllerVelocityOffset(objectManager.CurrentTarget, result);
            }
        }

        public void OnSetWSControllerPositionAmplitude()
        {
            // The amplitude is parsed as double; text that fails to parse leaves the stored value
            // unchanged.
            if (Double.TryParse(positionAmplitudeValue.text, numberStyle, cultureInfo, out double result))
            {
                WebserviceManager.SetTargetWSControllerPositionAmplitude(objectManager.CurrentTarget, result);
            }
        }

        public void OnSetWSControllerUseNearestPosition()
        {
            // The toggle's state is written as it is, with no parsing and no refresh.
            WebserviceManager.SetTargetWSControllerUseNearestPosition(objectManager.CurrentTarget, useNearestPositionValue.isOn);
        }
    }
}
