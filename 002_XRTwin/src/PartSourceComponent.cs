/*
 * Inspector panel for the part-source feature of the selected scene entities. Activation caches
 * the entities and the index, gathers each entity's PartSourceHandler and binds the copies-count
 * editor to those handlers. Start wires the remove button, which later removes the feature using
 * the cached index and entities. Activation, deactivation and restriction changes switch the panel
 * between an active light mode and an inactive dark mode.
 */
using Battlehub.RTCommon;
using Battlehub.RTEditor;
using Battlehub.Utils;
using LS.Common.Utils;
using GARTATRO.RuntimeEditor;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.UI.Inspector;
using XRTwin.Data;

namespace XRTwin
{
    public class PartSourceComponent : InspectorEditor
    {
        private SceneObjectController m_scene;
        private MainWindow m_editor;

        [SerializeField] private XRApplication m_application;
        [SerializeField] private Button m_openContextMenu;
        [SerializeField] private Button m_removeComponent;

        private int m_index;
        [SerializeField] private IntEditor m_duplicateNumCopies;

        [SerializeField] private ComponentBehaviour m_componentBehaviour;

        private SceneEntity[]       m_entities;
        private PartSourceHandler[] m_sourceHandler;

        protected override void OnActivation(IEnumerable<SceneEntity> p_entities, int p_index)
        {
            // Reuses the caller's array when it is already a SceneEntity[] and copies it otherwise.
            SceneEntity[] l_entities = p_entities as SceneEntity[] ?? p_entities.ToArray();
            // An empty selection skips the caching and binding, but the option and the light mode
            // below are still set.
            if (l_entities.Length > 0)
            {
                m_index = p_index;
                // ToArray always allocates a new array, so m_entities never shares storage with
                // the caller, even when the line above reused the caller's array.
                m_entities = l_entities.Cast<SceneEntity>().ToArray();
                m_sourceHandler = m_entities.Select(p_sceneEntity => p_sceneEntity.PartSourceHandler).ToArray();
                // All cached handlers are passed together, binding the copies-count editor to the
                // DuplicateNumCopies member of every selected entity's handler.
                m_duplicateNumCopies.Init(m_sourceHandler, Strong.MemberInfo((PartSourceHandler p_sourceHandle) => p_sourceHandle.DuplicateNumCopies), string.Empty);
            }

            // Built on every activation, even with an empty selection, from the part-source
            // feature and the context-menu button; the instance is not stored.
            new ComponentOption(m_application, Feature.PART_SOURCE, m_openContextMenu);

            m_componentBehaviour.SetMode(true, Theme.Light);
        }

        private void Start()
        {
            // Added once per component lifetime and cleared in OnDestroy.
            m_removeComponent.onClick.AddListener(RemoveComponent);
            m_scene = IOC.Resolve<SceneObjectController>();
            m_editor = IOC.Resolve<MainWindow>();
        }

        private void OnDestroy()
        {
            m_removeComponent.onClick.RemoveAllListeners();
        }

        private void RemoveComponent()
        {
            // Acts on the index and entities cached by the last activation that received entities,
            // not on whatever is selected when the button is pressed.
            m_application.DataModel.Managers.RigidBodies.RemoveFeature(m_index, m_entities, Feature.PART_SOURCE);
        }

        protected override void OnDeactivation()
        {
            m_componentBehaviour.SetMode(false, Theme.Dark);
        }

        /// <summary>
        /// Restricted panels get the same inactive dark mode as deactivation; lifting the
        /// restriction restores the activation look.
        /// </summary>
        protected override void OnRestrictionChanged(bool p_isRestricted)
        {
            if (p_isRestricted)
            {
                m_componentBehaviour.SetMode(false, Theme.Dark);
            }
            else
            {
                m_componentBehaviour.SetMode(true, Theme.Light);
            }
        }
    }
}
