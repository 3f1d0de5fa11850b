/*
 * Edits the web-service assembly settings of the object currently targeted in ObjectManager: a
 * pointer topic, scale, offset, tolerance, a culler filter pointer and id, and a list of
 * rigid-body parts. The panels are rebuilt from WebserviceManager's static getters whenever the
 * target or selection mode changes, and the field handlers write one value back through a matching
 * static setter. Adding or removing a part is a two-step flow: switching ObjectManager to
 * SECONDARY mode lets the user pick a second object, which OnAddTarget or OnRemoveTarget applies
 * before returning to MAIN. When the selection mode changes to anything other than MAIN, the menu
 * is frozen.
 */
using System.Text;
using System.Globalization;
using UnityEngine.UI;
using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.Studio.UI
{
    public class WebServiceAssemblyPopup : Popup
    {
        private ObjectManager objectManager;
        private WebserviceManager webserviceManager;
        /// <summary>
        /// The XdeWebServiceGet found in Awake. It is handed to new assemblies and to
        /// OnSetWSAssemblyWebserviceGetter, and when none exists OnAddWSAssembly does nothing.
        /// </summary>
        private XdeWebServiceGet webserviceGetter;

        // Context object elements
        private GameObject targetPanel;

        /// <summary>
        /// Controller holds two alternatives, ControllerNone and ControllerValid, and only one of
        /// them is shown. The part panels below sit inside ControllerValid.
        /// </summary>
        private GameObject controllerPanel;
        private GameObject controllerNonePanel;
        private GameObject controllerValidPanel;

        private GameObject partPanel;
        private GameObject partIdlePanel;
        private GameObject partChoosePanel;

        /// Panel components
        private Text targetName;
        private Text targetInfo;

        private Text partName;
        private Text partsText;

        // Gripper part input values
        private InputField gripperPointerValue;
        private Dropdown gripperPointerTopics;
        private InputField gripperScaleValue;
        private InputField gripperOffsetValue;
        private InputField gripperToleranceValue;
        // Culler filter input values
        private InputField filterPointerValue;
        private Dropdown filterPointerTopics;
        private InputField filterIdValue;


        private GameObject closeButton;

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

            GameObject gripperControl = controllerValidPanel.transform.Find("GripperControl").gameObject;
            gripperPointerValue = gripperControl.transform.Find("Pointer").Find("Value").GetComponent<InputField>();
            gripperPointerTopics = gripperControl.transform.Find("Pointer").Find("Registered").GetComponent<Dropdown>();
            gripperScaleValue = gripperControl.transform.Find("Scale").Find("Value").GetComponent<InputField>();
            gripperOffsetValue = gripperControl.transform.Find("Offset").Find("Value").GetComponent<InputField>();
            gripperToleranceValue = gripperControl.transform.Find("Tolerance").Find("Value").GetComponent<InputField>();

            GameObject filterControl = controllerValidPanel.transform.Find("Filter").gameObject;
            filterPointerValue = filterControl.transform.Find("Pointer").Find("Value").GetComponent<InputField>();
            filterPointerTopics = filterControl.transform.Find("Pointer").Find("Registered").GetComponent<Dropdown>();
            filterIdValue = filterControl.transform.Find("Id").Find("Value").GetComponent<InputField>();

            closeButton = transform.Find("CloseButton").gameObject;
        }
        private void OnEnable()
        {
            // Both events lead to RefreshPanels. They are unsubscribed in OnDisable so a hidden
            // popup does not keep refreshing.
            objectManager.TargetChanged += RefreshPanels;
            objectManager.SelectionModeChanged += RefreshSelectionMode;

            // The topic lists are built only here, so topics registered while the popup is open
            // appear only after it is reopened.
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
            // While the user is picking a secondary object the menu is frozen, and returning to
            // MAIN unfreezes it.
            FreezeMenu(objectManager.SelectMode != ObjectManager.SelectionMode.MAIN);
        }

        private void RefreshPanels()
        {
            // The close button is hidden outside MAIN mode, that is, while a secondary object is
            // being chosen.
            closeButton.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);

            RefreshTargetPanel();
            RefreshControllerPanel();
            RefreshPartsPanel();
        }

        private void RefreshTopicsPanel()
        {
            gripperPointerTopics.options = new System.Collections.Generic.List<Dropdown.OptionData>();
            // Index 0 is a blank entry meaning that no topic was picked from the list. The manual
            // pointer setters reset the dropdown to it, and the FromList handlers ignore it.
            gripperPointerTopics.options.Add(new Dropdown.OptionData());
            if (webserviceManager?.topics != null)
            {
                foreach (var topic in webserviceManager?.topics)
                {
                    gripperPointerTopics.options.Add(new Dropdown.OptionData(topic));
                }
            }

            filterPointerTopics.options = new System.Collections.Generic.List<Dropdown.OptionData>();
            filterPointerTopics.options.Add(new Dropdown.OptionData());
            if (webserviceManager?.topics != null)
            {
                foreach (var topic in webserviceManager?.topics)
                {
                    filterPointerTopics.options.Add(new Dropdown.OptionData(topic));
                }
            }
        }

        private void RefreshTargetPanel()
        {
            Transform target = objectManager.CurrentTarget;
            bool targetValid = target != null;
            targetPanel.SetActive(targetValid);

            targetName.text = targetValid ? target.name : "";
            // A target is shown even when it fails the XdeWeldableJoint check. In that case only
            // this notice is displayed, and the controller panel below stays hidden by the same
            // check.
            targetInfo.text = targetValid && !ObjectManager.IsPartValid<XdeWeldableJoint>(target) ? "Target must be MOBILE to enable this functionality" : "";
        }

        private void RefreshControllerPanel()
        {
            Transform target = objectManager.CurrentTarget;

            controllerPanel.SetActive(ObjectManager.IsPartValid<XdeWeldableJoint>(target));

            // isGripper picks between the empty controller view and the editable one. The fields
            // below are filled either way.
            bool isGripper = WebserviceManager.IsPartValid(target, out XdeWSToWeldableJoint part);

            controllerNonePanel.SetActive(!isGripper);
            controllerValidPanel.SetActive(isGripper);

            gripperPointerValue.text = WebserviceManager.GetPartWSAssemblyPointer(target);
            // Numbers are formatted with the invariant culture so they parse back unchanged in the
            // setters, which use the same culture.
            gripperScaleValue.text = WebserviceManager.GetPartWSAssemblyScale(target).ToString(cultureInfo.NumberFormat);
            gripperOffsetValue.text = WebserviceManager.GetPartWSAssemblyOffset(target).ToString(cultureInfo.NumberFormat);
            gripperToleranceValue.text = WebserviceManager.GetPartWSAssemblyTolerance(target).ToString(cultureInfo.NumberFormat);

            filterPointerValue.text = WebserviceManager.GetPartWSCullerFilterPointer(target);
            filterIdValue.text = WebserviceManager.GetPartWSCullerFilterId(target).ToString(cultureInfo.NumberFormat);
        }

        private void RefreshPartsPanel()
        {
            Transform target = objectManager.CurrentTarget;
            // SecondaryTarget is the object picked while in SECONDARY mode.
            Transform candidate = objectManager.SecondaryTarget;

            bool candidatePartValid = ObjectManager.IsPartValid<XdeRigidBody>(candidate);
            // The label cases, in order: MAIN mode clears it. Outside MAIN, a candidate that
            // passes the XdeRigidBody check shows its name, no candidate shows NA, and any other
            // object is reported as not a valid part.
            if (objectManager.SelectMode == ObjectManager.SelectionMode.MAIN)
            {
                partName.text = "";
            }
            else if (candidatePartValid)
            {
                partName.text = candidate.name;
            }
            else if (candidate == null)
            {
                partName.text = "NA";
            }
            else
            {
                partName.text = "NOT A VALID PART";
            }

            partIdlePanel.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);
            partChoosePanel.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.SECONDARY);

            partsText.text = "";
            StringBuilder partInfos = new StringBuilder();
            // Lists one part name per line, skipping null entries in the assembly's part list.
            foreach (XdeRigidBody part in WebserviceManager.GetPartWSAssemblyParts(target))
            {
                if (part != null)
                {
                    partInfos.AppendLine(part.name);
                }
            }
            partsText.text = partInfos.ToString();
        }

        public void OnAddWSAssembly()
        {
            // Without a webservice getter in the scene, nothing is added.
            if (webserviceGetter != null)
            {
                WebserviceManager.AddWSAssemblyToTarget(objectManager.CurrentTarget, webserviceGetter?.GetComponent<XdeWebServiceGet>());
                RefreshPanels();
            }
        }

        public void OnRemoveWSAssembly()
        {
            WebserviceManager.RemoveWSAssemblyFromTarget(objectManager.CurrentTarget);
            RefreshPanels();
        }

        /// <summary>
        /// Rebinds the target's assembly to the getter found in Awake. The null-conditional passes
        /// null if none was found.
        /// </summary>
        public void OnSetWSAssemblyWebserviceGetter()
        {
            WebserviceManager.SetTargetWSAssemblyWebserviceGetter(objectManager.CurrentTarget, webserviceGetter?.GetComponent<XdeWebServiceGet>());
            RefreshPanels();
        }

        public void OnSetWSAssemblyPointer()
        {
            WebserviceManager.SetTargetWSAssemblyPointer(objectManager.CurrentTarget, gripperPointerValue.text);
            // The dropdown goes back to its blank entry, since a typed pointer may not match any
            // listed topic.
            gripperPointerTopics.value = 0;
            RefreshPanels();
        }

        public void OnSetWSAssemblyPointerFromList()
        {
            // Picking the blank entry at index 0 leaves the pointer unchanged.
            if (!string.IsNullOrEmpty(gripperPointerTopics.options[gripperPointerTopics.value].text))
            {
                WebserviceManager.SetTargetWSAssemblyPointer(objectManager.CurrentTarget, gripperPointerTopics.options[gripperPointerTopics.value].text);
                RefreshPanels();
            }
        }

        /// <summary>
        /// NumberStyles.Number accepts a sign, a decimal point, thousands separators and
        /// surrounding spaces, but no exponent. With the invariant culture, "1,250.5" parses as
        /// 1250.5, while "1e3" is rejected.
        /// </summary>
        private NumberStyles numberStyle = NumberStyles.Number;
        private CultureInfo cultureInfo = System.Globalization.CultureInfo.InvariantCulture;

        public void OnSetWSAssemblyScale()
        {
            // Text that fails to parse is ignored and the panel is not refreshed, so the field
            // keeps the rejected text until the next refresh.
            if (double.TryParse(gripperScaleValue.text, numberStyle, cultureInfo, out double value))
            {
                WebserviceManager.SetTargetWSAssemblyScale(objectManager.CurrentTarget, value);
            }
        }

        public void OnSetWSAssemblyOffset()
        {
            if (double.TryParse(gripperOffsetValue.text, numberStyle, cultureInfo, out double value))
            {
                WebserviceManager.SetTargetWSAssemblyOffset(objectManager.CurrentTarget, value);
            }
        }

        public void OnSetWSAssemblyTolerance()
        {
            // Tolerance is parsed as float, unlike scale and offset, which are parsed as double.
            if (float.TryParse(gripperToleranceValue.text, numberStyle, cultureInfo, out float value))
            {
                WebserviceManager.SetTargetWSAssemblyTolerance(objectManager.CurrentTarget, value);
            }
        }

        public void OnSetWSFilterPointer()
        {
            WebserviceManager.SetTargetWSCullerFilterPointer(objectManager.CurrentTarget, filterPointerValue.text);
            filterPointerTopics.value = 0;
            RefreshPanels();
        }

        public void OnSetWSFilterPointerFromList()
        {
            // Same blank-entry guard as the gripper pointer list.
            if (!string.IsNullOrEmpty(filterPointerTopics.options[filterPointerTopics.value].text))
            {
                WebserviceManager.SetTargetWSCullerFilterPointer(objectManager.CurrentTarget, filterPointerTopics.options[filterPointerTopics.value].text);
                RefreshPanels();
            }
        }

        public void OnSetWSFilterId()
        {
            // With NumberStyles.Number an integer may carry a zero fraction: "12.0" parses as 12,
            // while "12.5" fails and is ignored.
            if (int.TryParse(filterIdValue.text, numberStyle, cultureInfo, out int value))
            {
                WebserviceManager.SetTargetWSCullerFilterId(objectManager.CurrentTarget, value);
            }
        }

        public void OnBeginChooseTarget()
        {
            // Only the mode changes here. The popup refreshes and freezes through the
            // SelectionModeChanged handler when ObjectManager raises that event.
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.SECONDARY);
        }

        public void OnAddTarget()
        {
            // Switching back to MAIN afterwards ends the choose step. No refresh is called
            // directly here.
            WebserviceManager.AddTargetWSAssemblyPart(objectManager.CurrentTarget, objectManager.SecondaryTarget);
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
        }

        public void OnRemoveTarget()
        {
            WebserviceManager.RemoveTargetWSAssemblyPart(objectManager.CurrentTarget, objectManager.SecondaryTarget);
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
        }

        public void OnCancelChooseTarget()
        {
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
        }

        public void OnClearTargets()
        {
            WebserviceManager.ClearTargetWSAssemblyParts(objectManager.CurrentTarget);
            RefreshPanels();
        }

        public void OnTiltTargets()
        {
            // Highlights every part of the target's assembly with the secondary target colour, and
            // does nothing when the target has no XdeWSToWeldableJoint.
            if (WebserviceManager.IsPartValid(objectManager.CurrentTarget, out XdeWSToWeldableJoint wsAssemblyPart))
            {
                foreach (XdeRigidBody part in wsAssemblyPart.assemblyParts)
                {
                    objectManager.TiltTarget(part.transform, objectManager.SecondaryTargetColor);
                }
            }
        }
    }
}
