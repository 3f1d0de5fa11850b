/*
 * Shows whether the object currently targeted in ObjectManager can take an angular range, and
 * sends add and remove requests to AngularRangeManager. Awake caches the managers and the Target,
 * None and Valid child panels. OnEnable subscribes RefreshPanels to TargetChanged and draws once,
 * and OnDisable unsubscribes. Each refresh reads CurrentTarget again and toggles the panels, so
 * they always follow the latest selection.
 */
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;

namespace RalmeTor.Studio.UI
{
    public class AngularRangePopup : Popup
    {
        private ObjectManager objectManager;
        private AngularRangeManager rangeManager;
        private GameObject targetPanel;
        private GameObject nonePanel;
        private GameObject validPanel;

        private Text targetName;
        private Text targetInfo;

        /// <summary>
        /// Retrieves components of the inspection popup and its panels.
        /// </summary>
        private void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();
            rangeManager = FindObjectOfType<AngularRangeManager>();
            targetPanel = transform.Find("Target").gameObject;
            nonePanel = transform.Find("None").gameObject;
            validPanel = transform.Find("Valid").gameObject;
            targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
            targetInfo = targetPanel.transform.Find("TargetInfo").gameObject.GetComponentInChildren<Text>();
        }

        /// <summary>
        /// When enabling, attach the observer and refreshes the display of the pop-up window.
        /// </summary>
        void OnEnable()
        {
            objectManager.TargetChanged += RefreshPanels;
            RefreshPanels();
        }

        /// <summary>
        /// When disabling, detaches the observer.
        /// </summary>
        void OnDisable()
        {
            objectManager.TargetChanged -= RefreshPanels;
        }

        #region Refreshes

        /// <summary>
        /// Refreshes the details of the main panel depending on the state of the target.
        /// </summary>
        private void RefreshPanels()
        {
            RefreshTargetPanel(objectManager.CurrentTarget);
        }

        /// <summary>
        /// A target that passes the hinge-joint check shows Valid if it already has an angular
        /// range and None if it does not. A target that fails the check shows neither panel, only
        /// the Target panel with its name and the revolute message. With no target at all, the
        /// Target panel hides and the name is emptied, so no panel is visible.
        /// </summary>
        private void RefreshTargetPanel(Transform target)
        {
            bool targetIsValid = ObjectManager.IsPartValid<XdeHingeJoint>(target);
            bool targetIsAngularRangeValid = AngularRangeManager.IsPartAngularRangeValid(target);
            nonePanel.SetActive(targetIsValid && !targetIsAngularRangeValid);
            validPanel.SetActive(targetIsValid && targetIsAngularRangeValid);
            targetPanel.SetActive(target != null);
            targetName.text = target == null ? "" : target.name;
            targetInfo.text = targetIsValid ? "" : "Target must be revolute to add a angular range";
        }

        #endregion

        #region Angular ranges

        /// <summary>
        /// Both handlers pass CurrentTarget as is and redraw right after, so the None and Valid
        /// panels swap at once instead of waiting for the next target change.
        /// </summary>
        public void OnAddAngularRange()
        {
            rangeManager.CreateDisplayer(objectManager.CurrentTarget);
            RefreshPanels();
        }

        public void OnRemoveAngularRange()
        {
            rangeManager.RemoveDisplayer(objectManager.CurrentTarget);
            RefreshPanels();
        }

        #endregion
    }
}
