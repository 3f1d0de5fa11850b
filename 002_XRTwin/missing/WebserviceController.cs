// XRTwin's own code, missing from the first commit: the controller of the webservice features
// (the WS_* links of an entity to the outside world, edited by the WS*Component inspectors). Each
// feature has a command adding it to the selected entities; the inspectors remove them. The
// entity's subscriber and publisher handlers put the feature's component on its scene part.
using System;
using System.Collections.Generic;
using System.Linq;
using GARTATRO.RuntimeEditor;
using RalmeTor.Studio;
using UnityEngine;
using XRTwin.Data;

namespace XRTwin
{
    public class WebserviceController : MonoBehaviour, ICommandHandler
    {
        /// <summary>Every webservice feature; a hierarchy holding one is not combined into one mesh.</summary>
        public static readonly Feature[] WSFeatures =
        {
            Feature.WS_CONTROLLER, Feature.WS_GRIPPER, Feature.WS_SENSOR, Feature.WS_SETCOLOR, Feature.WS_TRIGGER,
            Feature.WS_CONVEYOR, Feature.WS_ASSEMBLY, Feature.WS_SETPOSITION, Feature.WS_COLLIDER,
        };

        [SerializeField] private XRApplication m_application;

        /// <summary>One command per feature, its name in lower case ("ws_conveyor", ...).</summary>
        public string[] Commands => WSFeatures.Select(CommandOf).ToArray();

        private static string CommandOf(Feature p_feature) => p_feature.ToString().ToLowerInvariant();

        private void Start() => m_application.RegisterHandler(this);

        private void OnDestroy() => m_application.UnregisterHandler(this);

        /// <summary>
        /// In design, with a selection of entities that do not have the feature yet; the controller
        /// (XRSubscriberControllerComponent drives a physical part's actuator) for physical parts only.
        /// </summary>
        public bool Validate(MenuItemValidationArgs p_args)
        {
            Feature l_feature = WSFeatures.First(p_feature => CommandOf(p_feature) == p_args.Command);
            List<SceneEntity> l_selection = m_application.DataModel.Selection.Entities.ToList();
            return m_application.CurrentMode == XRApplicationMode.DESIGN && l_selection.Count > 0 && l_selection.All(p_entity => !p_entity.HasFeature(l_feature)
                && (l_feature != Feature.WS_CONTROLLER || p_entity is RigidBodyEntity));
        }

        public void Execute(string p_command)
        {
            Feature l_feature = WSFeatures.First(p_feature => CommandOf(p_feature) == p_command);
            foreach (SceneEntity l_entity in m_application.DataModel.Selection.Entities.ToList())
            {
                if (!l_entity.HasFeature(l_feature))
                    l_entity.AddFeature(l_feature);
                l_entity.NetworkSubscriberHandler?.SyncWithData();
                l_entity.NetworkPublisherHandler?.SyncWithData();
                l_entity.Manager.OnEntitiesDataUpdated(l_entity);
            }
        }

        public void RemoveWSController(IEnumerable<SceneEntity> p_entities) => Remove(p_entities, Feature.WS_CONTROLLER, WebserviceManager.RemoveWSControllerFromTarget);
        public void RemoveWSGripper(IEnumerable<SceneEntity> p_entities) => Remove(p_entities, Feature.WS_GRIPPER, WebserviceManager.RemoveWSGripperFromTarget);
        public void RemoveWSSensor(IEnumerable<SceneEntity> p_entities) => Remove(p_entities, Feature.WS_SENSOR, p_part => WebserviceManager.RemoveWSRaycastPublisherFromTarget(p_part, false));
        public void RemoveWSSetColor(IEnumerable<SceneEntity> p_entities) => Remove(p_entities, Feature.WS_SETCOLOR, WebserviceManager.RemoveWSSetColorFromTarget);
        public void RemoveWSTrigger(IEnumerable<SceneEntity> p_entities) => Remove(p_entities, Feature.WS_TRIGGER, WebserviceManager.RemoveWSJointPublisherFromTarget);
        public void RemoveWSConveyor(IEnumerable<SceneEntity> p_entities) => Remove(p_entities, Feature.WS_CONVEYOR, WebserviceManager.RemoveWSSlidingControllerFromTarget);
        public void RemoveWSAssembly(IEnumerable<SceneEntity> p_entities) => Remove(p_entities, Feature.WS_ASSEMBLY, WebserviceManager.RemoveWSAssemblyFromTarget);
        public void RemoveWSSetPosition(IEnumerable<SceneEntity> p_entities) => Remove(p_entities, Feature.WS_SETPOSITION, WebserviceManager.RemoveWSSPFromTarget);
        public void RemoveWSCollider(IEnumerable<SceneEntity> p_entities) => Remove(p_entities, Feature.WS_COLLIDER, WebserviceManager.RemoveWSColliderPublisherFromTarget);

        /// <summary>Removes the feature and takes its web-service component off the entity's scene part.</summary>
        private void Remove(IEnumerable<SceneEntity> p_entities, Feature p_feature, Func<Transform, bool> p_removeComponent)
        {
            foreach (SceneEntity l_entity in p_entities)
            {
                l_entity.RemoveFeature(p_feature);
                p_removeComponent(l_entity.TransformHandler.Transform);
                l_entity.Manager.OnEntitiesDataUpdated(l_entity);
            }
        }
    }
}
