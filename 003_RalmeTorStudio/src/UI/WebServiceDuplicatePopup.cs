/*
 * Popup that shows the selected object and lets the user attach, remove and configure a
 * web-service duplicate on it. Awake caches the ObjectManager and the UI children by path. While
 * the popup is enabled, it follows ObjectManager.TargetChanged and rebuilds both panels from the
 * current target. The button callbacks write through WebserviceManager's static methods and then
 * refresh, except the copy-count setter.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;

namespace RalmeTor.Studio.UI
{
    public class WebServiceDuplicatePopup : Popup
    {
        /// <summary>
        /// Found once in Awake. OnEnable subscribes to it with no null check, so an ObjectManager
        /// must already exist in the scene.
        /// </summary>
        private ObjectManager objectManager;
        private GameObject targetPanel;
        private GameObject duplicatePanel;
        private GameObject duplicateNonePanel;
        private GameObject duplicateValidPanel;
        private Text targetName;
        private Text targetInfo;
        private InputField duplicateNumCopiesValue;
        private GameObject closeButton;
        /// <summary>
        /// Both formatting and parsing use the invariant culture, so a count written by
        /// RefreshDuplicatePanel parses back the same way under any user locale.
        /// </summary>
        private NumberStyles numberStyle = NumberStyles.Number;
        private CultureInfo cultureInfo = CultureInfo.InvariantCulture;

        private void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();

            // These child names must match the popup's hierarchy. If a child is missing, Find
            // returns null and the .gameObject access throws.
            targetPanel = transform.Find("Target").gameObject;
            duplicatePanel = transform.Find("Duplicate").gameObject;
            duplicateNonePanel = duplicatePanel.transform.Find("DuplicateNone").gameObject;
            duplicateValidPanel = duplicatePanel.transform.Find("DuplicateValid").gameObject;

            targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
            targetInfo = targetPanel.transform.Find("TargetInfo").gameObject.GetComponentInChildren<Text>();

            duplicateNumCopiesValue = duplicateValidPanel.transform.Find("NumCopies").Find("Value").GetComponent<InputField>();

            closeButton = transform.Find("CloseButton").gameObject;
        }

        /// <summary>
        /// The handler is added before the first refresh, and OnDisable removes it, so the popup
        /// refreshes on target changes only while it is enabled.
        /// </summary>
        private void OnEnable()
        {
            objectManager.TargetChanged += RefreshPanels;
            RefreshPanels();
        }

        private void OnDisable()
        {
            objectManager.TargetChanged -= RefreshPanels;
        }

        private void RefreshPanels()
        {
            closeButton.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);
            RefreshTargetPanel();
            RefreshDuplicatePanel();
        }

        private void RefreshTargetPanel()
        {
            Transform target = objectManager.CurrentTarget;
            // This flag is true when nothing is selected. In that case the panel is hidden and
            // both texts are cleared. The warning shows only for a selected target that fails the
            // XdeWeldableJoint check.
            bool validTarget = target == null;
            targetPanel.SetActive(!validTarget);
            targetName.text = (validTarget ? "" : target.name);
            targetInfo.text = (validTarget || ObjectManager.IsPartValid<XdeWeldableJoint>(target) ? "" :
                                "Target must be MOBILE to enable this functionality");
        }

        private void RefreshDuplicatePanel()
        {
            Transform target = objectManager.CurrentTarget;
            // The duplicate section shows only for targets that pass the XdeWeldableJoint check.
            // Inside it, the None or Valid sub-panel is chosen by whether an XdeWSTargetDuplicate
            // is already attached.
            duplicatePanel.SetActive(ObjectManager.IsPartValid<XdeWeldableJoint>(target));
            bool validDuplicate = WebserviceManager.IsPartValid(target, out XdeWSTargetDuplicate _);
            duplicateNonePanel.SetActive(!validDuplicate);
            duplicateValidPanel.SetActive(validDuplicate);
            duplicateNumCopiesValue.text = WebserviceManager.GetPartWSDuplicateNumCopies(target).ToString(cultureInfo.NumberFormat);
        }


        /*
         * Callback for Duplicate Panel ==========================================================
         */

        public void OnAddWSDuplicate()
        {
            WebserviceManager.AddWSDuplicateToTarget(objectManager.CurrentTarget);
            RefreshPanels();
        }

        public void OnRemoveWSDuplicate()
        {
            WebserviceManager.RemoveWSDuplicateFromTarget(objectManager.CurrentTarget);
            RefreshPanels();
        }

        /// <summary>
        /// For example, "1,000" parses to 1000. Text that does not parse is dropped silently, and
        /// no refresh follows, so the field keeps the typed text.
        /// </summary>
        public void OnSetWSDuplicateNumCopies()
        {
            if (Int32.TryParse(duplicateNumCopiesValue.text, numberStyle, cultureInfo, out Int32 result))
            {
                WebserviceManager.SetTargetWSDuplicateNumCopies(objectManager.CurrentTarget, result);
            }
        }
    }
}
