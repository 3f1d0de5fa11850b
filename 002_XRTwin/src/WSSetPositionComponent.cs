/*
 * Builds the inspector panel for a set-position behaviour on the selected entities, binding
 * pointer, scale, offset and two target editors to each entity's subscriber handler. Both target
 * editors share FocusOnClick, which turns a clicked Transform into its scene entity and focuses it
 * through the SceneObjectController that Start resolves. The remove button hands the selection to
 * the webservice controller's RemoveWSSetPosition. OnRestrictionChanged switches between the dark
 * active mode and the light inactive mode.
 */
using System.Linq;
using Battlehub.RTCommon;
using Battlehub.Utils;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.Data;

namespace XRTwin
{
    /// <summary>
    /// Inspector component for defining WebService setposition state
    /// </summary>
    public class WSSetPositionComponent : UI.Inspector.InspectorEditor
    {
        [SerializeField]
        private XRApplication     m_application;
        
        [SerializeField] 
        private Button m_openContextMenu;

        [SerializeField] 
        private Button m_removeComponent;

        [SerializeField]
        private ComponentBehaviour m_componentBehaviour;
        
        [Header("SetPosition")] 
        [SerializeField] 
        private GameObject m_setPosition;

        [SerializeField] 
        private StringEditor m_setPositionPointer;

        [SerializeField]
        private FloatEditor m_setPositionScale;

        [SerializeField] 
        private FloatEditor m_setPositionOffset;

        [SerializeField]
        private ObjectEditor m_setPositionTarget0;
        [SerializeField]
        private ObjectEditor m_setPositionTarget1;
        
        private int                  m_index;
        private SceneObjectController m_scene;
        // Webservice
        private WebserviceController m_webserviceController;
        private SceneEntity[] m_entities;

        private NetworkSubscriberHandler[] m_subHandler;
        /// <summary>
        /// Entities were selected in the treeview and the inspector populates data
        /// </summary>
        /// <param name="p_entities">objects selected</param>
        protected override void OnActivation(System.Collections.Generic.IEnumerable<SceneEntity> p_entities, int p_index = 0)
        {
            // Matches on the exact runtime type, so a subclass instance would not be found.
            m_webserviceController = (WebserviceController)m_application.CommandHandlers.FirstOrDefault(m_p => m_p.GetType() == typeof(WebserviceController));

            // Materializes the selection once so it is not enumerated repeatedly; m_entities
            // receives a separate copy.
            var entities = p_entities as SceneEntity[] ?? p_entities.ToArray();
            if (entities.Any())
            {
                // Only do if something is selected
                m_index = p_index;
                m_entities = entities.ToArray();
                // Index-parallel with m_entities: handler i belongs to entity i.
                m_subHandler = m_entities.Select(p_sceneEntity => p_sceneEntity.NetworkSubscriberHandler).ToArray();

                // Every editor is given all selected handlers together with a typed reference to
                // its own member on NetworkSubscriberHandler.
                m_setPositionPointer.Init(m_subHandler, Strong.MemberInfo((NetworkSubscriberHandler m_p) => m_p.SetPositionPointer));
                m_setPositionScale.Init(m_subHandler, Strong.MemberInfo((NetworkSubscriberHandler m_p) => m_p.SetPositionScale));
                m_setPositionOffset.Init(m_subHandler, Strong.MemberInfo((NetworkSubscriberHandler m_p) => m_p.SetPositionOffset));

                // Target0 and Target1 bind different members but share FocusOnClick, so clicking
                // either assigned object focuses it in the scene.
                m_setPositionTarget0.Init(m_subHandler, Strong.MemberInfo((NetworkSubscriberHandler m_p) => m_p.SetPositionTarget0), null,FocusOnClick);
                m_setPositionTarget1.Init(m_subHandler, Strong.MemberInfo((NetworkSubscriberHandler m_p) => m_p.SetPositionTarget1), null,FocusOnClick);
            }
            var componentOption = new ComponentOption(m_application, Feature.WS_SETPOSITION, m_openContextMenu);
            m_componentBehaviour.SetMode(true, Theme.Dark);
        }
        /// <summary>
        /// The entities were deselected and the inspector should empty its states
        /// </summary>
        protected override void OnDeactivation()
        {
            m_componentBehaviour.SetMode(false, Theme.Light);
        }

        private void Start()
        {
            m_removeComponent.onClick.AddListener(RemoveComponent);

            // Resolved in Start, so FocusOnClick needs Start to have run before a target is
            // clicked.
            m_scene = IOC.Resolve<SceneObjectController>();
        }

        private void OnDestroy()
        {
            m_removeComponent.onClick.RemoveAllListeners();
        }

        /// <summary>
        /// Remove Component's dynamic inspector
        /// </summary>
        private void RemoveComponent()
        {
            m_webserviceController.RemoveWSSetPosition(m_entities);
        }

        protected override void OnRestrictionChanged(bool p_isRestricted)
        {
            // A restricted panel drops to the light, inactive mode used on deactivation; otherwise
            // it returns to the dark mode set on activation.
            if (p_isRestricted)
            {
                m_componentBehaviour.SetMode(false, Theme.Light);
                return;
            }
            m_componentBehaviour.SetMode(true, Theme.Dark);
        }

        private void FocusOnClick(object p_object)
        {
            // Values that are not a Transform are ignored; a Transform is traced through its
            // GameObject to the owning entity.
            if (p_object is Transform t)
            {
                var entity = m_application.DataModel.GetEntityFromObject(t.gameObject);
                m_scene.Focus(entity);
            }
        }
    }
}
