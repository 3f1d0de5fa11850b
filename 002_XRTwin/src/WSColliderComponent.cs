/*
 * Inspector panel that binds editor widgets to the network publisher handlers of the selected
 * scene entities and lets the user manage their collider target list. OnActivation finds the
 * WebserviceController among the command handlers and collects one NetworkPublisherHandler per
 * entity. It then initialises the mode, display, pointer and target editors against that array and
 * subscribes to the first handler's ColliderTargets2Changed event. That event rebuilds the list
 * text and dropdown from the first handler only. The clear and remove buttons, wired in Start and
 * unwired in OnDestroy, act on every selected handler.
 */
using GARTATRO.RuntimeEditor;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.Data;
using XRTwin.UI.Inspector;
using Battlehub.RTCommon;
using Battlehub.RTEditor;
using Battlehub.Utils;
using LS.Common.Command;
using LS.Utility.Unity.Runtime;
using xde_types.core;
using UnityEngine.Events;

namespace XRTwin
{
    /// <summary>
    /// Inspector editor for the web service collider component
    /// </summary>
    public class WSColliderComponent : InspectorEditor
    {
#pragma warning disable 0649
        [SerializeField] private XRApplication m_application = null;
        [SerializeField] private Button m_openContextMenu = null;
        [SerializeField] private Button m_removeComponent = null;
        /// <summary>
        /// Set active with the dark theme on activation or when unrestricted, and inactive with the
        /// light theme on deactivation or when restricted.
        /// </summary>
        [SerializeField] private ComponentBehaviour m_componentBehaviour = null;

        [Header("Collider")]
        [SerializeField] private GameObject m_collider = null;
        [SerializeField] private StringEditor m_colliderPointer = null;
        [SerializeField] private EnumEditor m_colliderMode = null;
        [SerializeField] private BoolEditor m_colliderDisplay = null;

        [Header("Targets")]
        [SerializeField] private ObjectEditor m_colliderTargets = null;                   
        [SerializeField] private TMP_Text m_colliderTargetsList = null;                   
        [SerializeField] private Button m_colliderClearTargetsBtn = null;             
        [SerializeField] private Button m_colliderRemoveTargetsBtn = null;            
        [SerializeField] private TMP_Dropdown m_colliderTargetsDropdown = null;       
#pragma warning restore 0649

        /// <summary>
        /// Resolved from the IOC container in Start; FocusOnClick uses it to focus the clicked
        /// entity.
        /// </summary>
        private SceneObjectController m_scene = null;
        private SceneEntity[] m_entities = null;
        /// <summary>
        /// One handler per entry of m_entities, in the same order; element 0 supplies the displayed
        /// targets.
        /// </summary>
        private NetworkPublisherHandler[] m_pubHandler = null;
        private WebserviceController m_webserviceController = null;

        /// <exclude />
        protected override void OnActivation(IEnumerable<SceneEntity> p_entities, int p_index = 0)
        {
            // Compares exact runtime types, so a subclass of WebserviceController would not be
            // found.
            m_webserviceController = (WebserviceController)m_application.CommandHandlers.FirstOrDefault(p_p => p_p.GetType() == typeof(WebserviceController));
            // An incoming array is reused by the cast, and only other enumerables are materialised
            // here.
            SceneEntity[] entities = p_entities as SceneEntity[] ?? p_entities.ToArray();
            if (entities.Length > 0)
            {
                m_entities = entities.ToArray();
                m_pubHandler = m_entities.Select(p_sceneEntity => p_sceneEntity.NetworkPublisherHandler).ToArray();
                // Unlike the other editors, the enum editor receives the handler array twice plus
                // a null argument before the label.
                m_colliderMode.Init(m_pubHandler, m_pubHandler, Strong.MemberInfo((NetworkPublisherHandler p_pubHandler) => p_pubHandler.ColliderMode), null, string.Empty);
                m_colliderDisplay.Init(m_pubHandler, Strong.MemberInfo((NetworkPublisherHandler p_pubHandler) => p_pubHandler.ColliderDisplay), string.Empty);
                m_colliderPointer.Init(m_pubHandler, Strong.MemberInfo((NetworkPublisherHandler p_pubHandler) => p_pubHandler.ColliderPointer), string.Empty);
                // The target editor is bound to ColliderTarget2 and receives FocusOnClick as its
                // callback.
                m_colliderTargets.Init(m_pubHandler, Strong.MemberInfo((NetworkPublisherHandler p_pubHandler) => p_pubHandler.ColliderTarget2), null, FocusOnClick);
                // Only the first handler is subscribed, matching the list and dropdown that show
                // that handler alone.
                m_pubHandler.First().ColliderTargets2Changed += ColliderTargetsChanged;
                // Called directly once so the list and dropdown are filled when the panel opens.
                ColliderTargetsChanged();
            }

            // Links the context-menu button to the WS_COLLIDER feature; the instance is not
            // stored.
            new ComponentOption(m_application, Feature.WS_COLLIDER, m_openContextMenu);

            m_componentBehaviour.SetMode(true, Theme.DARK);
        }

        /// <exclude />
        protected override void OnDeactivation()
        {
            m_componentBehaviour.SetMode(false, Theme.LIGHT);
            // Undoes the subscription OnActivation placed on the same first handler.
            m_pubHandler.First().ColliderTargets2Changed -= ColliderTargetsChanged;
        }

        private void Start()
        {
            m_removeComponent.onClick.AddListener(RemoveComponent);
            m_colliderClearTargetsBtn.onClick.AddListener(ClearColliderTargets);
            m_colliderRemoveTargetsBtn.onClick.AddListener(RemoveColliderTargets);
            m_scene = IOC.Resolve<SceneObjectController>();
        }

        private void OnDestroy()
        {
            // UnityEvent.RemoveAllListeners drops every listener on these buttons, including any
            // not added in Start.
            m_removeComponent.onClick.RemoveAllListeners();
            m_colliderClearTargetsBtn.onClick.RemoveAllListeners();
            m_colliderRemoveTargetsBtn.onClick.RemoveAllListeners();
        }

        private void RemoveComponent()
        {
            // Removes the collider component from all entities in the current selection through
            // the controller.
            m_webserviceController.RemoveWSCollider(m_entities);
        }

        /// <exclude />
        protected override void OnRestrictionChanged(bool p_isRestricted)
        {
            // Restricted uses the deactivation pair (inactive, light) and unrestricted uses the
            // activation pair (active, dark).
            if (p_isRestricted)
            {
                m_componentBehaviour.SetMode(false, Theme.LIGHT);
            }
            else
            {
                m_componentBehaviour.SetMode(true, Theme.DARK);
            }
        }

        private void FocusOnClick(object p_object)
        {
            // Only Transform arguments lead to a focus; anything else is ignored.
            if (p_object is Transform t)
            {
                // Maps the clicked GameObject back to its SceneEntity before focusing it.
                SceneEntity entity = m_application.DataModel.GetEntityFromObject(t.gameObject);
                m_scene.Focus(entity, true);
            }
        }

        private void ClearColliderTargets()
        {
            foreach (NetworkPublisherHandler handler in m_pubHandler)
            {
                // All selected handlers are cleared, not only the displayed one.
                handler.ColliderClearTargets2();
            }
        }
        private void RemoveColliderTargets()
        {
            // ElementAtOrDefault yields null for an index with no entry, such as value 0 on an
            // empty list. IndexOf(null) then finds nothing unless a null entry exists, so nothing
            // is removed.
            string target = m_pubHandler.First().ColliderTargets2.ElementAtOrDefault(m_colliderTargetsDropdown.value);
            foreach (NetworkPublisherHandler handler in m_pubHandler)
            {
                // The dropdown index refers to the first handler's list. The chosen target is
                // looked up in each handler's own list and removed at its position there.
                int index = handler.ColliderTargets2.IndexOf(target);
                // Example: first handler ["A","B"] with dropdown value 1 gives "B". A handler
                // ["B","C"] loses index 0, and a handler lacking "B" is skipped.
                if (index >= 0)
                {
                    handler.ColliderRemoveTarget2(index);
                }
            }
        }
        private void ColliderTargetsChanged()
        {
            m_colliderTargetsList.text = m_pubHandler.First().ColliderTarget2List;

            List<string> colliderTargets = m_pubHandler.First().ColliderTargets2;
            List<TMP_Dropdown.OptionData> dropdownList = new List<TMP_Dropdown.OptionData>();

            foreach (string target in colliderTargets)
            {
                dropdownList.Add(new TMP_Dropdown.OptionData(target));
            }

            // Options follow the first handler's ColliderTargets2 order, so the dropdown value
            // indexes that list, which RemoveColliderTargets depends on.
            m_colliderTargetsDropdown.options = dropdownList;
        }
    }
}
