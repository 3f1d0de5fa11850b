/*
 * Builds the inspector panel for a gripper on the selected scene entities. On activation it
 * collects each entity's subscriber handler and hands those handlers to the pointer, tolerance and
 * target editors. The target list text and the removal dropdown mirror only the first selected
 * handler and are refreshed through its GripperTargetsChanged event, while the clear and remove
 * buttons act on every selected handler. OnDeactivation drops that event subscription, and Start
 * wires the buttons and resolves the scene controller that focuses a clicked target. The
 * remove-component button passes the selected entities to the webservice controller's
 * RemoveWSGripper.
 */
using System.Linq;
using Battlehub.RTCommon;
using Battlehub.Utils;
using GARTATRO.RuntimeEditor;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.Data;

namespace XRTwin
{
    /// <summary>
    /// Inspector component for defining WebService gripper state
    /// </summary>
    public class WSGripperComponent : UI.Inspector.InspectorEditor
    {
        [SerializeField]
        private XRApplication m_application;

        [SerializeField]
        private Button m_openContextMenu;

        [SerializeField]
        private Button m_removeComponent;

        [SerializeField]
        private ComponentBehaviour m_componentBehaviour;

        [Header("Gripper")]
        [SerializeField]
        private StringEditor m_gripperPointer;

        [SerializeField] 
        private FloatEditor m_gripperTolerance;
        
        [SerializeField]
        private ObjectEditor m_gripperTarget;

        [SerializeField]
        private TMP_Text m_gripperTargetList;

        [SerializeField] 
        private Button m_gripperClearTargetsBtn;
        [SerializeField] 
        private Button m_gripperRemoveTargetBtn;
        [SerializeField] 
        private TMP_Dropdown m_gripperTargetDropdown;

        private int                  m_index;
        /// <summary>
        /// m_entities and m_subHandler are index-parallel: handler i belongs to entity i, and both
        /// are replaced only when a non-empty selection arrives.
        /// </summary>
        private SceneEntity[]        m_entities;
        private SceneObjectController m_scene;
        // Webservice
        private WebserviceController m_webserviceController;
        private NetworkSubscriberHandler[] m_subHandler;
        
        /// <summary>
        /// Entities were selected in the treeview and the inspector populates data
        /// </summary>
        /// <param name="p_entities">objects selected</param>
        /// <param name="p_index">component index</param>
        protected override void OnActivation(System.Collections.Generic.IEnumerable<SceneEntity> p_entities, int p_index = 0)
        {
            // Matches on the exact runtime type, so a subclass of WebserviceController in
            // CommandHandlers would not be picked.
            m_webserviceController = (WebserviceController)m_application.CommandHandlers.FirstOrDefault(m_p => m_p.GetType() == typeof(WebserviceController));

            // Reuses the input when it is already an array so the selection is enumerated only
            // once; ToArray below still makes a copy, so later changes to the caller's array do
            // not reach m_entities.
            var entities = p_entities as SceneEntity[] ?? p_entities.ToArray();
            if (entities.Any())
            {
                // Only do if something is selected
                m_index = p_index;
                m_entities = entities.ToArray();
                m_subHandler = m_entities.Select(p_sceneEntity => p_sceneEntity.NetworkSubscriberHandler).ToArray();

                // Each editor receives the whole handler array plus a strongly typed reference to
                // the member it edits, so one field covers a multi-entity selection.
                m_gripperPointer.Init(m_subHandler, Strong.MemberInfo((NetworkSubscriberHandler m_p) => m_p.GripperPointer));
                m_gripperTolerance.Init(m_subHandler, Strong.MemberInfo((NetworkSubscriberHandler m_p) => m_p.GripperTolerance));
            
                // The trailing FocusOnClick callback lets a click on the assigned target focus
                // that object in the scene.
                m_gripperTarget.Init(m_subHandler, Strong.MemberInfo((NetworkSubscriberHandler m_p) => m_p.GripperTarget), null,FocusOnClick);
            
                // Only the first handler is watched, so the list and dropdown describe the first
                // selected entity; the direct call afterwards fills them at once instead of
                // waiting for the next change.
                m_subHandler.First().GripperTargetsChanged += GripperTargetsChanged;
                GripperTargetsChanged();
            }

            var componentOption = new ComponentOption(m_application, Feature.WS_GRIPPER, m_openContextMenu);
            m_componentBehaviour.SetMode(true, Theme.Dark);
        }
        
        /// <summary>
        /// The entities were deselected and the inspector should empty its states
        /// </summary>
        protected override void OnDeactivation()
        {
            m_componentBehaviour.SetMode(false, Theme.Light);
            // The guard covers a panel that was never activated with a selection, where
            // m_subHandler is still null.
            if (m_subHandler != null && m_subHandler.Length > 0)
                m_subHandler.First().GripperTargetsChanged -= GripperTargetsChanged;
        }

        private void Start()
        {
            m_removeComponent.onClick.AddListener(RemoveComponent);
            
            m_gripperClearTargetsBtn.onClick.AddListener(ClearGripperTargets);
            m_gripperRemoveTargetBtn.onClick.AddListener(RemoveGripperTarget);
            
            // Resolved in Start rather than on activation, so FocusOnClick relies on Start having
            // run.
            m_scene = IOC.Resolve<SceneObjectController>();
        }

        private void OnDestroy()
        {
            m_removeComponent.onClick.RemoveAllListeners();
            m_gripperClearTargetsBtn.onClick.RemoveAllListeners();
            m_gripperRemoveTargetBtn.onClick.RemoveAllListeners();
        }

        /// <summary>
        /// Remove Component's dynamic inspector
        /// </summary>
        private void RemoveComponent()
        {
            m_webserviceController.RemoveWSGripper(m_entities);
        }

        private void FocusOnClick(object p_object)
        {
            // Anything other than a Transform is ignored; a Transform is mapped back through its
            // GameObject to the owning entity before focusing.
            if (p_object is Transform t)
            {
                var entity = m_application.DataModel.GetEntityFromObject(t.gameObject);
                m_scene.Focus(entity);
            }
        }

        private void ClearGripperTargets()
        {
            foreach (var m_sub in m_subHandler)
                m_sub.GripperClearTargets();
        }
        
        private void RemoveGripperTarget()
        {
            // The dropdown index comes from the first handler's target order, and the same index
            // is removed from every selected handler; with value 1, each handler gets
            // GripperRemoveTarget(1).
            foreach (var m_sub in m_subHandler)
                m_sub.GripperRemoveTarget(m_gripperTargetDropdown.value);
        }

        private void GripperTargetsChanged()
        {
            m_gripperTargetList.text = m_subHandler.First().GripperTargetList;
            var targets = m_subHandler.First().GripperTargets;
            var targetNames = new System.Collections.Generic.List<TMP_Dropdown.OptionData>();

            // One option per target, in order, so option index equals target index, which
            // RemoveGripperTarget depends on.
            foreach (var target in targets)
            {
                targetNames.Add(new TMP_Dropdown.OptionData(target));
            }

            m_gripperTargetDropdown.options = targetNames;
        }
    }
}
