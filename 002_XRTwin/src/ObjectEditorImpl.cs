using UnityEngine;
using GARTATRO.RuntimeEditor;
using Battlehub.RTCommon;
using System;
using XRTwin.Data;
using System.Linq;
using System.Reflection;
using LS.Utility.Reflection;
using System.ComponentModel;
using Component = UnityEngine.Component;
using UnityEngine.UI;
using TMPro;
using XRTwin.Tools;

namespace XRTwin
{
    /// <summary>
    /// Implementation for the ObjectEditor custom PropertyEditor.
    /// </summary>
    public class ObjectEditorImpl :MonoBehaviour
    {
        /// <summary>
        /// The XRApplication instance to pass commands to.
        /// </summary>
        [SerializeField]
        private XRApplication m_xrApplication;

        /// <summary>
        /// Restricts to the given type of entities.
        /// </summary>
        [SerializeField]
        private EntityType m_entityType;

        /// <summary>
        /// When true, the dragged-over object is not valid, if it is currently selected in the hierarchy.
        /// </summary>
        [SerializeField]
        private bool m_excludeCurrent;

        /// <summary>
        /// The PropertyEditor to manage (can not be an interface, as it complicates instance destruction).
        /// </summary>
        [SerializeField]
        private GARTATRO.RuntimeEditor.ObjectEditor m_objectEditor;

        /// <summary>
        /// Controller of the active interactive tool.
        /// </summary>
        private ToolsController m_toolsController;

        /// <summary>
        /// ObjectPickerController instance for picking entities from the viewport. Resolved lazily when the picker is activated.
        /// </summary>
        private ObjectPickerController m_objectPickerController;

        /// <summary>
        /// Called after all awake are done, runs once.
        /// </summary>
        private void Start()
        {
            m_toolsController = IOC.Resolve<ToolsController>();
        }

        /// <summary>
        /// Called when the behaviour is enabled; subscribes the custom ObjectEditor handlers to the PropertyEditor.
        /// </summary>
        private void OnEnable()
        {
            // Both callbacks are assigned rather than added, so this instance replaces any
            // previous handlers on the editor.
            m_objectEditor.LoadObject = Load;
            m_objectEditor.GetObjectType = GetObjectType;
            m_objectEditor.PickerModeChanged += OnPickerModeChanged;
        }

        /// <summary>
        /// Called when the behaviour is disabled; unsubscribes the custom ObjectEditor handlers from the PropertyEditor.
        /// </summary>
        private void OnDisable()
        {
            m_objectEditor.PickerModeChanged -= OnPickerModeChanged;
            // Unsubscribes before DeactivatePicker. A PickerModeChanged(false) raised during
            // deactivation then does not reach this handler.
            CleanupPickerSubscriptions();
            m_objectEditor.DeactivatePicker();
        }

        private void OnPickerModeChanged(bool p_active)
        {
            if (p_active)
            {
                // Resolved again on each activation, and the filter restricts picking to the
                // configured entity types.
                m_objectPickerController = IOC.Resolve<ObjectPickerController>();
                m_objectPickerController.FilterType = m_entityType;
                m_objectPickerController.EntityPicked += OnEntityPicked;
                // If the user switches to another tool while picking, the picker field is
                // deactivated too.
                m_toolsController.ToolChanged += OnPickerToolChanged;
                // The "objectpicker" command is sent both to activate and to leave the picker, so
                // it is treated as a toggle.
                m_xrApplication.OnExecuteCommand("objectpicker");

            }
            else
            {
                CleanupPickerSubscriptions();
                // The toggle is sent only while the picker tool is active, so a deactivation
                // caused by a tool change does not turn the picker back on.
                if (m_toolsController.CurrentTool == InteractiveTool.OBJECTPICKER)
                {
                    m_xrApplication.OnExecuteCommand("objectpicker");
                }
            }
        }

        private void OnPickerToolChanged(InteractiveTool p_tool)
        {
            if (p_tool != InteractiveTool.OBJECTPICKER)
            {
                m_objectEditor.DeactivatePicker();
            }
        }

        private void OnEntityPicked(SceneEntity p_entity)
        {
            m_objectEditor.PickEntity(p_entity);
        }

        private void CleanupPickerSubscriptions()
        {
            if (m_objectPickerController != null)
            {
                m_objectPickerController.EntityPicked -= OnEntityPicked;
                m_objectPickerController = null;
            }
            // m_toolsController is null until Start runs, so OnDisable before Start must skip
            // this.
            if (m_toolsController != null)
            {
                m_toolsController.ToolChanged -= OnPickerToolChanged;
            }
        }

        private Type ToType(GameObject p_go, Type p_memberInfoType)
        {
            Type l_type;
            // Returns the member type only if it is a Component present on the object. Otherwise
            // it falls back to GameObject.
            if (typeof(Component).IsAssignableFrom(p_memberInfoType) && p_go.GetComponent(p_memberInfoType) != null)
            {
                l_type = p_memberInfoType;
            }
            else
            {
                l_type = typeof(GameObject);
            }
            return l_type;
        }


        /// <summary>
        /// Handler for the ObjectEditor.GetObjectType callback; resolve a dragged entity into the UnityEngine.Object type compatible with the drop member.
        /// </summary>
        /// <param name="p_dragObject">Dragged entity instance.</param>
        /// <param name="p_memberInfoType">Type of the member the dragged object will be set on.</param>
        /// <returns>The decided UnityEngine.Object type, or null if the object should not be set to the property.</returns>
        public Type GetObjectType(object p_dragObject, Type p_memberInfoType)
        {
            Type l_typeToLoad = null;
            if (m_excludeCurrent)
            {
                // model (and ...) can not be set to itself
                if (p_dragObject is SceneEntity l_sceneEntity
                    && m_xrApplication.DataModel.Selection.Entities.All(p_data => p_data != l_sceneEntity)
                    && m_entityType.HasFlag(l_sceneEntity.EntityType))
                {
                    GameObject l_go = l_sceneEntity.ScenePart;
                    l_typeToLoad = ToType(l_go, p_memberInfoType);
                }
            }
            else
            {
                if (p_dragObject is SceneEntity l_sceneEntity
                    && m_entityType.HasFlag(l_sceneEntity.EntityType))
                {
                    GameObject l_go = l_sceneEntity.ScenePart;
                    l_typeToLoad = ToType(l_go, p_memberInfoType);
                }
            }
            return l_typeToLoad;
        }

        /// <summary>
        /// Handler for the ObjectEditor.LoadObject callback; return the actual object to set on the property, matching the requested p_memberInfoType.
        /// </summary>
        /// <param name="p_dragObject">Dragged entity (SceneEntity or RigidBodyEntity).</param>
        /// <param name="p_memberInfoType">Type of the member the dragged object will be set on.</param>
        /// <returns>The UnityEngine.Object to set on the property, or null if not supported.</returns>
        public UnityEngine.Object Load(object p_dragObject, Type p_memberInfoType)
        {
            // Checked before SceneEntity so that RigidBodyEntity has its own branch; both branches
            // resolve the same way from ScenePart.
            if (p_dragObject is RigidBodyEntity)
            {
                var rigidBodyEntity = p_dragObject as RigidBodyEntity;
                return GetGameObjectOrComponent(rigidBodyEntity.ScenePart, p_memberInfoType);
            }
            else if (p_dragObject is SceneEntity)
            {
                var sceneEntity = p_dragObject as SceneEntity;
                return GetGameObjectOrComponent(sceneEntity.ScenePart, p_memberInfoType);
            }
            return null;
        }

        private UnityEngine.Object GetGameObjectOrComponent(GameObject p_go, Type p_memberInfoType)
        {
            if (p_memberInfoType == typeof(GameObject))
            {
                return p_go;
            }

            // When the member type has no matching component, the GameObject itself is returned,
            // and that may not match the member type.
            Component l_comp = p_go.GetComponent(p_memberInfoType);
            if (l_comp != null)
            {
                return l_comp;
            }

            return p_go;
        }
    }
}
