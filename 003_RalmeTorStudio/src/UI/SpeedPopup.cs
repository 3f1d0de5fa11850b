/*
 * Lets the user attach a rigid-body velocity monitor to the selected part or remove it. The popup
 * listens to both target changes and selection-mode changes from ObjectManager, and both paths end
 * in RefreshTargetPanel, which decides which of the None, Valid and Target panels are visible.
 * Outside MAIN selection mode the close button is hidden, the menu is frozen and the panel
 * contents are left as they were, except that the Target panel is forced visible. The add and
 * remove handlers act on the current target through RigidBodyManager and then refresh.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using RalmeTor.Core;
using RalmeTor.Core.Monitoring;

namespace RalmeTor.Studio.UI
{
    public class SpeedPopup : Popup
    {
        private ObjectManager objectManager;
        private VelocityManager velocityManager;

        private GameObject targetPanel;
        private GameObject nonePanel;
        private GameObject validPanel;

        private GameObject closeButton;

        private Text targetName;
        private Text targetInfo;


        void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();
            velocityManager = FindObjectOfType<VelocityManager>();

            targetPanel = transform.Find("Target").gameObject;
            nonePanel = transform.Find("None").gameObject;
            validPanel = transform.Find("Valid").gameObject;
            
            targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
            targetInfo = targetPanel.transform.Find("TargetInfo").gameObject.GetComponentInChildren<Text>();

            closeButton = transform.Find("CloseButton").gameObject;
        }


        void OnEnable()
        {
            objectManager.TargetChanged += new ObjectManager.TargetChangedHandler(RefreshPanels);
            objectManager.SelectionModeChanged += new ObjectManager.SelectionModeChangedHandler(RefreshSelectionMode);
            RefreshPanels();
        }

        void OnDisable()
        {
            objectManager.TargetChanged -= new ObjectManager.TargetChangedHandler(RefreshPanels);
            objectManager.SelectionModeChanged -= new ObjectManager.SelectionModeChangedHandler(RefreshSelectionMode);
        }


        private void RefreshSelectionMode()
        {
            // Refreshes first so the close button matches the new mode, then freezes the menu for
            // any mode other than MAIN.
            RefreshPanels();
            FreezeMenu(objectManager.SelectMode != ObjectManager.SelectionMode.MAIN);
        }


        private void RefreshPanels()
        {
            // The close button is offered only in MAIN mode, matching the freeze applied in
            // RefreshSelectionMode.
            closeButton.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);
            RefreshPanels(objectManager.CurrentTarget, objectManager.SecondaryTarget, objectManager.SelectMode);
        }


        private void RefreshPanels(Transform target, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode)
        {
            RefreshTargetPanel(target, selectionMode);
        }


        private void RefreshTargetPanel(Transform target, ObjectManager.SelectionMode selectionMode)
        {
            // In modes other than MAIN the early return leaves None, Valid and the texts as the
            // last MAIN refresh set them.
            if (selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                targetPanel.SetActive(true);
                return;
            }

            bool isPhysical = KinematicsManager.IsPartPhysicalized(target);
            XdeRigidBodyVelocityMonitor xdeRigidBodyMonitor;
            bool isValid = RigidBodyManager.IsPartValid<XdeRigidBodyVelocityMonitor>(target, out xdeRigidBodyMonitor);

            // None shows for a physicalized part without a monitor and Valid for one that has a
            // monitor. A part that is not physicalized hides both and gets the message below.
            nonePanel.SetActive(isPhysical && !isValid);
            validPanel.SetActive(isPhysical && isValid);
            targetPanel.SetActive(target != null);

            targetName.text = target == null ? "" : target.name;
            targetInfo.text = !isPhysical ? "Target must be physicalized to add a velocity monitor" : "";
        }


        public void OnAddRigidBodyVelocityMonitor()
        {
            // Refreshing afterwards swaps the None and Valid panels to match the new monitor
            // state.
            RigidBodyManager.AddVelocityMonitorToTarget(objectManager.CurrentTarget);

            RefreshPanels();
        }


        public void OnRemoveRigidBodyVelocityMonitor()
        {
            RigidBodyManager.RemoveVelocityMonitorFromTarget(objectManager.CurrentTarget);

            RefreshPanels();
        }

        

    }

}
