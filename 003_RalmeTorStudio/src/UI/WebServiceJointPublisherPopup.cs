/*
 * Edits the web-service joint publisher on the object currently picked through ObjectManager.
 * Awake caches the managers and finds the UI widgets by child name. OnEnable hooks TargetChanged
 * and SelectionModeChanged, so every change re-runs RefreshPanels, which fills the target and
 * publisher panels from static WebserviceManager and KinematicsManager getters. Each handler
 * writes one setting for CurrentTarget back through WebserviceManager, and some then refresh to
 * show the stored result. Each time the window is enabled, the topic dropdown is rebuilt from
 * WebserviceManager.topics with a blank first entry.
 */
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;

namespace RalmeTor.Studio.UI {
    /**
    * @brief Handles the WebService Joint Publisher setting window
    */
    public class WebServiceJointPublisherPopup : Popup {
        #region Private Variables
        /// <summary>
        /// Looked up once in Awake, and OnEnable and OnDisable use it without a null check, so the
        /// scene must contain an ObjectManager.
        /// </summary>
        ObjectManager       objectManager       = null;
        WebserviceManager   webserviceManager   = null;
        /// <summary>
        /// New joint publishers are given this endpoint; when none is in the scene,
        /// OnAddWSJointPublisher does nothing.
        /// </summary>
        XdeWebServicePost   webservice          = null;

        GameObject      targetPanel         = null;
        GameObject      publisherPanel      = null,
                        publisherNonePanel  = null,
                        publisherValidPanel = null;

        Text            targetName          = null,
                        targetInfo          = null;

        InputField      topicValue          = null,
                        triggerValue        = null,
                        minValue            = null,
                        maxValue            = null;

        Dropdown        topicDropdown       = null;

        Toggle          dataPrefixValue     = null;

        GameObject         closeButton        = null;
        #endregion

        #region Private Vars
        /// <summary>
        /// Allows surrounding white space, a leading or trailing sign and a decimal point, but no
        /// thousands separator and no exponent. With the invariant culture "-2.5" parses, while
        /// "1,000" and "1e3" are rejected.
        /// </summary>
        NumberStyles numberStyle    = (NumberStyles.Number & ~NumberStyles.AllowThousands)
                                    | NumberStyles.AllowLeadingSign 
                                    | NumberStyles.AllowDecimalPoint;

        CultureInfo cultureInfo     = CultureInfo.InvariantCulture;
        #endregion

        /**
        * @brief Initializes the variables
        */
        void Awake() {
            objectManager       = FindObjectOfType<ObjectManager>();
            webserviceManager   = FindObjectOfType<WebserviceManager>();
            webservice          = FindObjectOfType<XdeWebServicePost>();

            // These child names must match the popup hierarchy; Transform.Find returns null for a
            // missing name, and the chained .gameObject or GetComponent call then throws.
            targetPanel = transform.Find("Target").gameObject;
            targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
            targetInfo = targetPanel.transform.Find("TargetInfo").gameObject.GetComponentInChildren<Text>();

            publisherPanel = transform.Find("Publisher").gameObject;
            publisherNonePanel = publisherPanel.transform.Find("None").gameObject;
            publisherValidPanel = publisherPanel.transform.Find("Valid").gameObject;
            topicValue = publisherValidPanel.transform.Find("Topic").Find("Value").GetComponent<InputField>();
            topicDropdown = publisherValidPanel.transform.Find("Topic").Find("Registered").GetComponent<Dropdown>();
            triggerValue = publisherValidPanel.transform.Find("Trigger").Find("Value").GetComponent<InputField>();
            minValue = publisherValidPanel.transform.Find("Min").Find("Value").GetComponent<InputField>();
            maxValue = publisherValidPanel.transform.Find("Max").Find("Value").GetComponent<InputField>();
            dataPrefixValue = publisherValidPanel.transform.Find("DataPrefix").GetComponent<Toggle>();

            closeButton = transform.Find("CloseButton").gameObject;

            // Awake runs before the first OnEnable, so the panels are filled here and again in
            // OnEnable.
            RefreshTopicsPanel();
            RefreshPanels();
        }

        /**
        * @brief Subscribe to target change event
        */
        void OnEnable() {
            // Removed again in OnDisable with the same method groups, so a hidden popup stops
            // reacting to selection changes.
            objectManager.TargetChanged         += RefreshPanels;
            objectManager.SelectionModeChanged  += RefreshSelectionMode;

            RefreshTopicsPanel();
            RefreshPanels();
        }

        /**
        * @brief Unsubscribe from target change event
        */
        void OnDisable() {
            objectManager.TargetChanged -= RefreshPanels;
            objectManager.SelectionModeChanged -= RefreshSelectionMode;
        }

        /// <summary>
        /// A mode change redraws the panels and calls FreezeMenu with true whenever the mode is
        /// anything other than MAIN.
        /// </summary>
        void RefreshSelectionMode() {
            RefreshPanels();
            FreezeMenu(objectManager.SelectMode != ObjectManager.SelectionMode.MAIN);
        }
        
        /**
        * @brief Refreshes the Infos
        */
        void RefreshPanels() {
            closeButton.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);
            RefreshPanels(objectManager.CurrentTarget, objectManager.SecondaryTarget, objectManager.SelectMode);

        }
        
        /**
        * @brief Refreshes the Info
        */
        void RefreshPanels(Transform target, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode) {
            RefreshTargetPanel(target, selectionMode);
            RefreshJointPublisherPanel(target, selectionMode);
        }

        void RefreshTopicsPanel() {
            // Index 0 is always an empty option that stands for a hand-typed topic, and the list
            // handler skips it. With topics "a" and "b" the entries are "", "a", "b".
            topicDropdown.options = new List<Dropdown.OptionData>();
            topicDropdown.options.Add(new Dropdown.OptionData());
            if (webserviceManager != null) {
                foreach (var topic in webserviceManager.topics) {
                    topicDropdown.options.Add(new Dropdown.OptionData(topic));
                }
            }
        }
        
        void RefreshTargetPanel(Transform target, ObjectManager.SelectionMode selectionMode) {
            // Outside MAIN mode the target panel stays visible and keeps its previous text.
            if (selectionMode != ObjectManager.SelectionMode.MAIN) {
                targetPanel.SetActive(true);
                return;
            }

            // True when nothing is targeted, which hides the panel and clears both texts.
            bool selected = target == null;
        
            targetPanel.SetActive(!selected);
            targetName.text = selected ? "" : target.name;
            // The warning appears only for a non-null target that KinematicsManager does not
            // accept as a unit joint.
            targetInfo.text = selected || KinematicsManager.IsPartUnitJoint(target) ? "" : "Target must be REVOLUTE or PRISMATIC to enable this functionality";
        }
        
        void RefreshJointPublisherPanel(Transform target, ObjectManager.SelectionMode selectionMode) {
            if (selectionMode != ObjectManager.SelectionMode.MAIN) {
                publisherPanel.SetActive(false);
                return;
            }

            // The publisher area appears only for a unit-joint target. Inside it, exactly one of
            // the None and Valid subpanels is active, depending on whether the target carries an
            // XdeWSUnitJointPublisher.
            publisherPanel.SetActive(KinematicsManager.IsPartUnitJoint(target));
               
            XdeWSUnitJointPublisher publisher = null;
            bool valid = WebserviceManager.IsPartValid<XdeWSUnitJointPublisher>(target, out publisher);

            publisherNonePanel.SetActive(!valid);
            publisherValidPanel.SetActive(valid);
            
            // The fields are filled even when no publisher exists. The trigger is written in the
            // invariant culture, so its setter, which parses with the same culture, reads the text
            // back.
            topicValue.text = WebserviceManager.GetPartWSJointPublisherPositionTopic(target).ToString();
            triggerValue.text = WebserviceManager.GetPartWSJointPublisherPositionTriggerValue(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
            minValue.text = KinematicsManager.GetPartAxisMinValue(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
            maxValue.text = KinematicsManager.GetPartAxisMaxValue(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
            dataPrefixValue.isOn = WebserviceManager.GetPartWSJointPublisherPositionUseDataPrefix(target);
        }

        /**
        * @brief Creates the JointPublisher
        */
        public void OnAddWSJointPublisher() {
            // Adds a publisher to CurrentTarget and redraws, so the Valid subpanel replaces the
            // None subpanel.
            if (webservice != null) {
                WebserviceManager.AddWSJointPublisherToTarget(objectManager.CurrentTarget, webservice);
                RefreshPanels();
            }
        }
        
        /**
        * @brief Removes the JointPublisher
        */
        public void OnRemoveWSJointPublisher() {
            WebserviceManager.RemoveWSJointPublisherFromTarget(objectManager.CurrentTarget);
            RefreshPanels();
        }
        
        /**
        * @brief Changes the Topic Name
        */
        public void OnSetWSJointPublisherTopicNameFromList() {
            // Choosing the blank entry at index 0 leaves the stored topic unchanged; the refresh
            // copies a chosen topic into the text field.
            if (!string.IsNullOrEmpty(topicDropdown.options[topicDropdown.value].text)) {
                WebserviceManager.SetTargetWSJointPublisherTopicName(objectManager.CurrentTarget, topicDropdown.options[topicDropdown.value].text);
                RefreshPanels();
            }
        }
        
        /**
        * @brief Changes the Topic Name
        */
        public void OnSetWSJointPublisherTopicName() {
            // The typed text is stored as is, and the dropdown goes back to the blank entry
            // because the name need not be a listed topic.
            WebserviceManager.SetTargetWSJointPublisherTopicName(objectManager.CurrentTarget, topicValue.text);
            topicDropdown.value = 0;
        }
        
        /**
        * @brief Changes the Trigger Value
        */
        public void OnSetWSJointPublisherTriggerValue() {
            double value;
            // Text that does not parse leaves the stored trigger value unchanged and stays in the
            // field until the next refresh. "0.5" is accepted, "0,5" is not.
            if (double.TryParse(triggerValue.text, numberStyle, cultureInfo, out value)) {
                WebserviceManager.SetTargetWSJointPublisherTriggerValue(objectManager.CurrentTarget, value);
            }
        }
        
        /**
        * @brief Changes the Data Prefix
        */
        public void OnSetUseDataPrefix() {
            WebserviceManager.SetTargetWSJointPublisherUseDataPrefix(objectManager.CurrentTarget, dataPrefixValue.isOn);
        }
    }
}
