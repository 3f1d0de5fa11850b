/*
 * Drives selection in a hierarchy tree view with arrow-key input actions. The actions are created
 * in AwakeOverride and subscribed in Start. They are enabled only while the window is active and
 * unsubscribed in OnDestroy. Both the performed and canceled phases go to the view controller's
 * MoveSelection along with the raw callback context.
 */
using Battlehub.RTCommon;
using Battlehub.UIControls;
using Battlehub.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using XRTwin.UI;

namespace XRTwin.RTE.TreeView
{
    /// <summary>
    /// A custom XDE hierarchy window.
    /// </summary>
    public class XRHierarchyWindow : RuntimeWindow
    {
        [SerializeField]
        private HierarchyViewController m_treeViewController;

        private HierarchyInputs m_hierarchyInputs;

        protected override void AwakeOverride()
        {
            m_hierarchyInputs = new HierarchyInputs();
            base.AwakeOverride();
        }

        void Start()
        {
            m_hierarchyInputs.Hierarchy.Arrows.performed += OnArrowPerformed;
            // Canceled is forwarded as well, so the controller also sees key releases and can tell
            // them apart by the context's phase.
            m_hierarchyInputs.Hierarchy.Arrows.canceled += OnArrowPerformed;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            m_hierarchyInputs.Hierarchy.Arrows.performed -= OnArrowPerformed;
            m_hierarchyInputs.Hierarchy.Arrows.canceled -= OnArrowPerformed;
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            // Arrow keys drive the tree only while this window is the active one; OnDeactivated
            // disables them again.
            m_hierarchyInputs.Enable();
        }

        protected override void OnDeactivated()
        {
            base.OnDeactivated();
            m_hierarchyInputs.Disable();
        }

        private void OnArrowPerformed(InputAction.CallbackContext p_context)
        {
            m_treeViewController.MoveSelection(p_context);
        }
    }
}
