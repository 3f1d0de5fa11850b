/*
 * Edits the web-service raycast publisher on the object picked through ObjectManager. Awake caches
 * the managers and finds, by child name, the widgets for topic, length, direction, two colours and
 * data prefix. OnEnable hooks TargetChanged and SelectionModeChanged, so each change re-runs
 * RefreshPanels, which fills every field from static WebserviceManager getters. Adding a publisher
 * creates it on a child of the current target and selects that child, so the panels then show the
 * child. The other handlers parse their fields and write one setting through WebserviceManager;
 * grouped values are written only when every field in the group parses.
 */
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;

namespace RalmeTor.Studio.UI {
    /**
    * @brief Handles the WebService Raycast Publisher setting window
    */
    public class WebServiceRaycastPublisherPopup : Popup {
        #region Private Variables
        /// <summary>
        /// Looked up once in Awake and used without null checks in OnEnable, OnDisable and the
        /// handlers, so the scene must contain one.
        /// </summary>
        ObjectManager       objectManager       = null;
        WebserviceManager   webserviceManager   = null;
        /// <summary>
        /// New raycast publishers are given this endpoint; OnAddWSPublisher does nothing when it is
        /// missing.
        /// </summary>
        XdeWebServicePost   webservice          = null;


        GameObject      targetPanel         = null;
        GameObject      publisherPanel      = null,
                        publisherNonePanel  = null,
                        publisherValidPanel = null;

        Text            targetName          = null,
                        targetInfo          = null;

        /// <summary>
        /// Direction and colours are edited one component per field and combined only when a whole
        /// group is applied.
        /// </summary>
        InputField      topicValue          = null,
                        lengthValue         = null,
                        dirXValue           = null,
                        dirYValue           = null,
                        dirZValue           = null,
                        colorRValue         = null,
                        colorGValue         = null,
                        colorBValue         = null,
                        colorAValue         = null,
                        colorHitRValue      = null,
                        colorHitGValue      = null,
                        colorHitBValue      = null,
                        colorHitAValue      = null;

        Dropdown        topicDropdown       = null;

        Toggle          dataPrefixValue     = null;

        GameObject         closeButton        = null;
        #endregion

        #region Private Vars
        /// <summary>
        /// Allows white space, a leading or trailing sign and a decimal point, but no thousands
        /// separators or exponents. With the invariant culture "-0.25" parses, while "1,5" and
        /// "2e1" fail.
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

            // Each name below must exist in the popup hierarchy; a missing child makes
            // Transform.Find return null, and the chained call then throws.
            targetPanel = transform.Find("Target").gameObject;
            targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
            targetInfo = targetPanel.transform.Find("TargetInfo").gameObject.GetComponentInChildren<Text>();

            publisherPanel = transform.Find("Publisher").gameObject;
            publisherNonePanel = publisherPanel.transform.Find("None").gameObject;
            publisherValidPanel = publisherPanel.transform.Find("Valid").gameObject;
            topicValue = publisherValidPanel.transform.Find("Topic").Find("Value").GetComponent<InputField>();
            topicDropdown = publisherValidPanel.transform.Find("Topic").Find("Registered").GetComponent<Dropdown>();
            lengthValue = publisherValidPanel.transform.Find("Length").Find("Value").GetComponent<InputField>();
            dirXValue = publisherValidPanel.transform.Find("DirX").Find("Value").GetComponent<InputField>();
            dirYValue = publisherValidPanel.transform.Find("DirY").Find("Value").GetComponent<InputField>();
            dirZValue = publisherValidPanel.transform.Find("DirZ").Find("Value").GetComponent<InputField>();
            colorRValue = publisherValidPanel.transform.Find("ColorR").Find("Value").GetComponent<InputField>();
            colorGValue = publisherValidPanel.transform.Find("ColorG").Find("Value").GetComponent<InputField>();
            colorBValue = publisherValidPanel.transform.Find("ColorB").Find("Value").GetComponent<InputField>();
            colorAValue = publisherValidPanel.transform.Find("ColorA").Find("Value").GetComponent<InputField>();
            colorHitRValue = publisherValidPanel.transform.Find("ColorHitR").Find("Value").GetComponent<InputField>();
            colorHitGValue = publisherValidPanel.transform.Find("ColorHitG").Find("Value").GetComponent<InputField>();
            colorHitBValue = publisherValidPanel.transform.Find("ColorHitB").Find("Value").GetComponent<InputField>();
            colorHitAValue = publisherValidPanel.transform.Find("ColorHitA").Find("Value").GetComponent<InputField>();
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
        /// A mode change redraws the panels and calls FreezeMenu with true whenever the mode is not
        /// MAIN.
        /// </summary>
        void RefreshSelectionMode() {
            RefreshPanels();
            FreezeMenu(objectManager.SelectMode != ObjectManager.SelectionMode.MAIN);
        }
        
        void RefreshPanels() {
            // The close button is offered only in MAIN selection mode.
            closeButton.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);
            RefreshPanels(objectManager.CurrentTarget, objectManager.SecondaryTarget, objectManager.SelectMode);
        }
        
        /**
        * @brief Refreshes the Info
        */
        void RefreshPanels(Transform target, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode) {
            RefreshTargetPanel(target, selectionMode);
            RefreshPublisherPanel(target, selectionMode);
        }

        void RefreshTopicsPanel() {
            // The empty option at index 0 stands for a hand-typed topic and is skipped by the list
            // handler. Topics "a" and "b" give the entries "", "a", "b".
            topicDropdown.options = new List<Dropdown.OptionData>();
            topicDropdown.options.Add(new Dropdown.OptionData());
            if (webserviceManager != null) {
                foreach (var topic in webserviceManager.topics) {
                    topicDropdown.options.Add(new Dropdown.OptionData(topic));
                }
            }
        }
        
        /**
        * @brief Refreshes the Target panel
        */
        void RefreshTargetPanel(Transform target, ObjectManager.SelectionMode selectionMode) {
            // Outside MAIN mode the panel stays visible and keeps its previous name.
            if (selectionMode != ObjectManager.SelectionMode.MAIN) {
                targetPanel.SetActive(true);
                return;
            }
            
            // True when nothing is targeted; the panel is then hidden and the name cleared.
            bool selected = target == null;
        
            targetPanel.SetActive(!selected);
            targetName.text = selected ? "" : target.name;
        }
        
        /**
        * @brief Refreshes the Publisher panel
        */
        void RefreshPublisherPanel(Transform target, ObjectManager.SelectionMode selectionMode) {
            if (selectionMode != ObjectManager.SelectionMode.MAIN) {
                publisherPanel.SetActive(false);
                return;
            }
            
            // Any non-null target shows the publisher area. The None or Valid subpanel is then
            // chosen by whether the target carries an XdeWSRaycastPublisher.
            publisherPanel.SetActive(target != null);
               
            XdeWSRaycastPublisher publisher = null;
            bool valid = WebserviceManager.IsPartValid<XdeWSRaycastPublisher>(target, out publisher);

            publisherNonePanel.SetActive(!valid);
            publisherValidPanel.SetActive(valid);
            
            // The fields are filled even when no publisher exists, using the invariant culture so
            // the setters can parse the same text back.
            topicValue.text = WebserviceManager.GetPartWSRaycastPublisherTopicName(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
            lengthValue.text = WebserviceManager.GetPartWSRaycastPublisherRaycastLength(target).ToString(CultureInfo.InvariantCulture.NumberFormat);

            // The direction is split into three fields, which OnSetWSPublisherDirectionValue
            // reassembles into one vector.
            var dir = WebserviceManager.GetPartWSRaycastPublisherRaycastDirection(target);
            dirXValue.text = dir.x.ToString(CultureInfo.InvariantCulture.NumberFormat);
            dirYValue.text = dir.y.ToString(CultureInfo.InvariantCulture.NumberFormat);
            dirZValue.text = dir.z.ToString(CultureInfo.InvariantCulture.NumberFormat);

            // Colour channels are shown one per field, and OnSetWSPublisherColorValue rebuilds
            // them into a Color32.
            var color = WebserviceManager.GetPartWSRaycastPublisherRaycastColor(target);
            colorRValue.text = color.r.ToString(CultureInfo.InvariantCulture.NumberFormat);
            colorGValue.text = color.g.ToString(CultureInfo.InvariantCulture.NumberFormat);
            colorBValue.text = color.b.ToString(CultureInfo.InvariantCulture.NumberFormat);
            colorAValue.text = color.a.ToString(CultureInfo.InvariantCulture.NumberFormat);

            var colorHit = WebserviceManager.GetPartWSRaycastPublisherRaycastColorHit(target);
            colorHitRValue.text = colorHit.r.ToString(CultureInfo.InvariantCulture.NumberFormat);
            colorHitGValue.text = colorHit.g.ToString(CultureInfo.InvariantCulture.NumberFormat);
            colorHitBValue.text = colorHit.b.ToString(CultureInfo.InvariantCulture.NumberFormat);
            colorHitAValue.text = colorHit.a.ToString(CultureInfo.InvariantCulture.NumberFormat);

            dataPrefixValue.isOn = WebserviceManager.GetTargetWSRaycastPublisherUseDataPrefix(target);
        }
        
        /**
        * @brief Creates the RaycastPublisher
        */
        public void OnAddWSPublisher() {
            if (webservice != null) {
                // WebserviceManager places the publisher on a child transform and returns it. That
                // child becomes the selection, so later edits and the refresh address it.
                Transform raycastChild = WebserviceManager.AddWSRaycastPublisherToTargetChild(objectManager.CurrentTarget, webservice);
                objectManager.SelectTarget(raycastChild);
                RefreshPanels();
            }
        }
        
        /**
        * @brief Removes the RaycastPublisher
        */
        public void OnRemoveWSPublisher() {
            // After removal the current target is selected again and the panels are redrawn, so
            // the None subpanel reflects the removed publisher.
            WebserviceManager.RemoveWSRaycastPublisherFromTarget(objectManager.CurrentTarget, true);
            objectManager.SelectTarget(objectManager.CurrentTarget);
            RefreshPanels();
        }
        
        /**
        * @brief Changes the RaycastPublisher Topic Name
        */
        public void OnSetWSPublisherTopicNameFromList() {
            // Only a non-empty option is stored, so choosing the blank entry at index 0 leaves the
            // topic unchanged. The refresh copies the chosen topic into the text field.
            if (!string.IsNullOrEmpty(topicDropdown.options[topicDropdown.value].text)) {
                WebserviceManager.SetTargetWSRaycastPublisherTopicName(objectManager.CurrentTarget, topicDropdown.options[topicDropdown.value].text);
                RefreshPanels();
            }
        }
        
        /**
        * @brief Changes the RaycastPublisher Topic Name
        */
        public void OnSetWSPublisherTopicName() {
            // The typed text is stored unparsed, and the dropdown goes back to the blank entry
            // because the name need not be a listed topic.
            WebserviceManager.SetTargetWSRaycastPublisherTopicName(objectManager.CurrentTarget, topicValue.text);
            topicDropdown.value = 0;
        }
        
        /**
        * @brief Changes the RaycastPublisher Raycast Length
        */
        public void OnSetWSPublisherLengthValue() {
            float length;
            // This parse accepts exponents and thousands separators. With the invariant culture
            // "1,000.5" gives 1000.5 and "1e2" gives 100, and text that does not parse leaves the
            // length unchanged.
            if (float.TryParse(lengthValue.text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture.NumberFormat, out length)) {
                WebserviceManager.SetTargetWSRaycastPublisherRaycastLength(objectManager.CurrentTarget, length);
            }
        }

        /**
        * @brief Changes the RaycastPublisher Raycast Direction
        */
        public void OnSetWSPublisherDirectionValue() {
            float x, y, z;
            // The && chain stops at the first field that fails to parse, and nothing is written
            // then, so a direction is never stored half updated.
            if (float.TryParse(dirXValue.text, numberStyle, cultureInfo, out x)
                && float.TryParse(dirYValue.text, numberStyle, cultureInfo, out y)
                && float.TryParse(dirZValue.text, numberStyle, cultureInfo, out z)) {
                WebserviceManager.SetTargetWSRaycastPublisherRaycastDirection(objectManager.CurrentTarget, new Vector3(x, y, z));
            }
        }
        
        /**
        * @brief Changes the RaycastPublisher Ray Color
        */
        public void OnSetWSPublisherColorValue() {
            float r, g, b, a;
            if (float.TryParse(colorRValue.text, numberStyle, cultureInfo, out r)
                && float.TryParse(colorGValue.text, numberStyle, cultureInfo, out g)
                && float.TryParse(colorBValue.text, numberStyle, cultureInfo, out b)
                && float.TryParse(colorAValue.text, numberStyle, cultureInfo, out a)) {
                // Each channel is parsed as a float and cast to byte, and for values from 0 to 255
                // the fraction is dropped: "127.9" becomes 127. All four fields must parse, or the
                // colour stays unchanged.
                WebserviceManager.SetTargetWSRaycastPublisherRaycastColor(objectManager.CurrentTarget, new Color32((byte)r, (byte)g, (byte)b, (byte)a));
            }
        }
        
        /**
        * @brief Changes the RaycastPublisher Ray Hit Color
        */
        public void OnSetWSPublisherColorHitValue() {
            float r, g, b, a;
            if (float.TryParse(colorHitRValue.text, numberStyle, cultureInfo, out r)
                && float.TryParse(colorHitGValue.text, numberStyle, cultureInfo, out g)
                && float.TryParse(colorHitBValue.text, numberStyle, cultureInfo, out b)
                && float.TryParse(colorHitAValue.text, numberStyle, cultureInfo, out a)) {
                // Uses the same four-field parsing and byte conversion as the ray colour, here for
                // the hit colour.
                WebserviceManager.SetTargetWSRaycastPublisherRaycastColorHit(objectManager.CurrentTarget, new Color32((byte)r, (byte)g, (byte)b, (byte)a));
            }
        }
        
        /**
        * @brief Changes the RaycastPublisher Data Prefix
        */
        public void OnSetUseDataPrefix() {
            // Writes the toggle state immediately without a refresh, since the toggle already
            // shows it.
            WebserviceManager.SetTargetWSRaycastPublisherUseDataPrefix(objectManager.CurrentTarget, dataPrefixValue.isOn);
        }
    }
}
