/*
 * Inspector panel that binds editor widgets to the network subscriber handlers of the selected
 * scene entities and lets the user manage their assembly target list. OnActivation finds the
 * WebserviceController among the application's command handlers and collects one
 * NetworkSubscriberHandler per entity. It then initialises the pointer, scale, offset, tolerance
 * and target editors against that array and subscribes to the first handler's
 * AssemblyTargetsChanged event. Start attaches the button listeners and OnDestroy removes them.
 * Clearing acts on every handler, removal matches the dropdown's chosen name in each handler, and
 * the list text and dropdown show only the first handler's targets.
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
    /// Inspector editor for the web service assembly component
    /// </summary>
    public class WSAssemblyComponent : InspectorEditor
    {
#pragma warning disable 0649
        [SerializeField] private XRApplication m_application = null;
        [SerializeField] private Button m_openContextMenu = null;
        [SerializeField] private Button m_removeComponent = null;
        /// <summary>
        /// Switched to active with the dark theme on activation or when unrestricted, and to
        /// inactive with the light theme on deactivation or when restricted.
        /// </summary>
        [SerializeField] private ComponentBehaviour m_componentBehaviour = null;

        [Header("Assembly")]
        [SerializeField] private GameObject m_assembly = null;
        [SerializeField] private StringEditor m_assemblyPointer = null;
        [SerializeField] private FloatEditor m_assemblyScale = null;
        [SerializeField] private FloatEditor m_assemblyOffset = null;
        [SerializeField] private FloatEditor m_assemblyTolerance = null;
        [SerializeField] private ObjectEditor m_assemblyTarget = null;
        [SerializeField] private TMP_Text m_assemblyTargetList = null;
        [SerializeField] private Button m_assemblyClearTargetsBtn = null;
        [SerializeField] private Button m_assemblyRemoveTargetBtn = null;
        [SerializeField] private TMP_Dropdown m_assemblyTargetDropdown = null;
#pragma warning restore 0649

        private int m_index = 0;
        /// <summary>
        /// Resolved from the IOC container in Start and used by FocusOnClick to focus the clicked
        /// entity.
        /// </summary>
        private SceneObjectController m_scene = null;
        private SceneEntity[] m_entities = null;
        /// <summary>
        /// Holds one handler per entry of m_entities, in the same order; element 0 drives the
        /// displayed target list and the dropdown.
        /// </summary>
        private NetworkSubscriberHandler[] m_subHandler = null;

        private WebserviceController m_webserviceController = null;

        /// <exclude />
        protected override void OnActivation(IEnumerable<SceneEntity> p_entities, int p_index = 0)
        {
            // The match is on the exact runtime type, so a subclass of WebserviceController would
            // not be picked.
            m_webserviceController = (WebserviceController)m_application.CommandHandlers.FirstOrDefault(p_p => p_p.GetType() == typeof(WebserviceController));
            // The cast reuses an incoming array, and only other enumerables are materialised here.
            SceneEntity[] entities = p_entities as SceneEntity[] ?? p_entities.ToArray();
            if (entities.Length > 0)
            {
                m_index = p_index;
                // LINQ ToArray gives this component its own copy of the selection.
                m_entities = entities.ToArray();
                m_subHandler = m_entities.Select(p_sceneEntity => p_sceneEntity.NetworkSubscriberHandler).ToArray();
                // Each editor receives the whole handler array together with the member it binds
                // to.
                m_assemblyPointer.Init(m_subHandler, Strong.MemberInfo((NetworkSubscriberHandler p_subHandler) => p_subHandler.AssemblyPointer), string.Empty);
                m_assemblyScale.Init(m_subHandler, Strong.MemberInfo((NetworkSubscriberHandler p_subHandler) => p_subHandler.AssemblyScale), string.Empty);
                m_assemblyOffset.Init(m_subHandler, Strong.MemberInfo((NetworkSubscriberHandler p_subHandler) => p_subHandler.AssemblyOffset), string.Empty);
                m_assemblyTolerance.Init(m_subHandler, Strong.MemberInfo((NetworkSubscriberHandler p_subHandler) => p_subHandler.AssemblyTolerance), string.Empty);
                // FocusOnClick is passed as the callback of the target editor, which lets clicking
                // an assigned target focus its entity in the scene.
                m_assemblyTarget.Init(m_subHandler, Strong.MemberInfo((NetworkSubscriberHandler p_subHandler) => p_subHandler.AssemblyTarget), null, FocusOnClick);
                // Only the first handler is subscribed, which matches the list and dropdown
                // showing only that handler's targets.
                m_subHandler.First().AssemblyTargetsChanged += AssemblyTargetsChanged;
                // Called once directly so the list and dropdown are filled as soon as the panel
                // opens, without waiting for a change event.
                AssemblyTargetsChanged();
            }

            // Ties the context-menu button to the WS_ASSEMBLY feature; the instance is not kept in
            // a field.
            new ComponentOption(m_application, Feature.WS_ASSEMBLY, m_openContextMenu);

            m_componentBehaviour.SetMode(true, Theme.DARK);
        }

        /// <exclude />
        protected override void OnDeactivation()
        {
            m_componentBehaviour.SetMode(false, Theme.LIGHT);
            // Undoes the subscription that OnActivation made on the same first handler.
            m_subHandler.First().AssemblyTargetsChanged -= AssemblyTargetsChanged;
        }

        private void Start()
        {
            m_removeComponent.onClick.AddListener(RemoveComponent);
            m_assemblyClearTargetsBtn.onClick.AddListener(ClearAssemblyTargets);
            m_assemblyRemoveTargetBtn.onClick.AddListener(RemoveAssemblyTarget);
            m_scene = IOC.Resolve<SceneObjectController>();
        }

        private void OnDestroy()
        {
            // UnityEvent.RemoveAllListeners drops every listener on these buttons, not only the
            // ones added in Start.
            m_removeComponent.onClick.RemoveAllListeners();
            m_assemblyClearTargetsBtn.onClick.RemoveAllListeners();
            m_assemblyRemoveTargetBtn.onClick.RemoveAllListeners();
        }

        private void RemoveComponent()
        {
            // Removes the assembly component from every entity in the current selection through
            // the controller.
            m_webserviceController.RemoveWSAssembly(m_entities);
        }

        /// <exclude />
        protected override void OnRestrictionChanged(bool p_isRestricted)
        {
            // Uses the same mode and theme pairs as deactivation (restricted) and activation
            // (unrestricted).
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
            // Only Transform arguments lead to a focus; any other object is ignored.
            if (p_object is Transform t)
            {
                // Maps the clicked GameObject back to its SceneEntity through the data model
                // before focusing it.
                SceneEntity entity = m_application.DataModel.GetEntityFromObject(t.gameObject);
                m_scene.Focus(entity, true);
            }
        }

        private void ClearAssemblyTargets()
        {
            foreach (NetworkSubscriberHandler handler in m_subHandler)
            {
                // Every selected handler is cleared, not just the one whose list is displayed.
                handler.AssemblyClearTargets();
            }
        }
        private void RemoveAssemblyTarget()
        {
            List<string> firstTargets = m_subHandler.First().AssemblyTargets;
            int selected = m_assemblyTargetDropdown.value;
            // Guards against an index with no matching entry, for example a dropdown value of 0
            // while the first handler has no targets.
            if (selected < 0 || selected >= firstTargets.Count)
            {
                return;
            }
            string target = firstTargets[selected];
            foreach (NetworkSubscriberHandler handler in m_subHandler)
            {
                // The dropdown index comes from the first handler's list, so the chosen target is
                // looked up by name in each selected handler's own list.
                int index = handler.AssemblyTargets.IndexOf(target);
                // Example: first handler ["A","B"] with selection 1 gives "B". A second handler
                // ["B"] loses its entry at index 0, and a handler without "B" is left untouched.
                if (index >= 0)
                {
                    handler.AssemblyRemoveTarget(index);
                }
            }
        }

        private void AssemblyTargetsChanged()
        {
            m_assemblyTargetList.text = m_subHandler.First().AssemblyTargetList;

            List<string> assemblyTargets = m_subHandler.First().AssemblyTargets;
            List<TMP_Dropdown.OptionData> dropdownList = new List<TMP_Dropdown.OptionData>();

            foreach (string target in assemblyTargets)
            {
                dropdownList.Add(new TMP_Dropdown.OptionData(target));
            }

            // The options are rebuilt in the same order as the first handler's AssemblyTargets, so
            // a dropdown index equals an index into that list, which RemoveAssemblyTarget relies
            // on.
            m_assemblyTargetDropdown.options = dropdownList;
        }

    }
}
