/*
 * Creates and manages rigid-body entities and routes editor actions on them to outside listeners.
 * Entities come from three sources: serialized behaviour lists, existing scene objects, or
 * behaviour lists with a fixed id. The context menu and paste handling do not change scene objects
 * directly. They raise the events and delegates declared here (move origin, unmerge, pasted
 * colours) or call OnEntitiesDataUpdated after copying values. Init must be called before
 * KinematicsManager is read.
 */
using GARTATRO.RuntimeEditor;
using System;
using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Studio;
using XRTwin.NetworkSynchronizer;


namespace XRTwin.Data
{
    public class RigidBodyEntityManager : EntityManager<RigidBodyEntity>
    {
        /// <summary>
        /// Raised by OnJointTypeChanged just before the features-updated notification.
        /// </summary>
        public event Action JointTypeChanged;
        /// <summary>
        /// The menu raises these events and delegates, and outside code does the actual work.
        /// UncombineEntity is a plain delegate field, so an assignment replaces any handler that
        /// was set before it.
        /// </summary>
        public event Action<SceneEntity> MoveOrigin;
        public event Action<Color[]> PastColors;
        public Action<SceneEntity> UncombineEntity;

        /// <summary>
        /// Lookup delegates supplied from outside. They stay null until assigned.
        /// </summary>
        public Func<int, SceneEntity> ParentPartProvider;

        public Func<GameObject, SceneEntity> GetEntityFromGameobject;

        /// <summary>
        /// Null until Init is called.
        /// </summary>
        private KinematicsManager m_kinematicsManager;

        public KinematicsManager KinematicsManager => m_kinematicsManager;

        public RigidBodyEntityManager(string p_iconName, XRModelConfiguration p_xrModelConfiguration) : base(p_iconName, p_xrModelConfiguration, 500)
        {
        }

        public void Init(KinematicsManager p_kinematicsManager)
        {
            m_kinematicsManager = p_kinematicsManager;
        }

        /// <summary>
        /// Listeners get JointTypeChanged first and the features-updated notification second.
        /// </summary>
        public void OnJointTypeChanged()
        {
            JointTypeChanged?.Invoke();
            OnFeaturesUpdated();
        }

        /// <summary>
        /// Always adds the save, export and move-origin items. Unmerge is added only when the
        /// entity has the COMBINED feature. The save item's callback does not receive p_entity.
        /// </summary>
        public override void ContextMenuRequest(SceneEntity p_entity, List<IMenuItem> p_menu)
        {
            p_menu.Add(MenuCreator.CreateContextMenuItem("Save as library", () => OnEntitySavedInLibrary(), null));
            p_menu.Add(MenuCreator.CreateContextMenuItem("Export 3D Model", () => OnEntityExport(p_entity), null));
            p_menu.Add(MenuCreator.CreateContextMenuItem("Move origin", () => OnMoveOrigin(p_entity), null));

            if (p_entity.HasFeature(Feature.COMBINED))
            {
                p_menu.Add(MenuCreator.CreateContextMenuItem("Unmerge", () => OnUncombineEntity(p_entity), null));
            }
        }

        /// <summary>
        /// Copies features, sets the manager's icon and registers configurations for the entity
        /// type.
        /// </summary>
        protected override RigidBodyEntity CreateEntityFromData(List<Behaviour> p_data)
        {
            RigidBodyEntity l_entity = new RigidBodyEntity(this);
            l_entity.CopyFeature(p_data);
            l_entity.Icon = IconName;
            RegisterConfigurations(l_entity, l_entity.EntityType);

            return l_entity;
        }

        protected override RigidBodyEntity CreateEntityFromScenePart(GameObject p_scenePart)
        {
            RigidBodyEntity l_entity = new RigidBodyEntity(this);

            // Only scene objects with a MeshRenderer get APPEARANCE and SHAPE. These features are
            // added before BindScenePart runs.
            if (p_scenePart.TryGetComponent(out MeshRenderer _))
            {
                l_entity.AddFeature(Feature.APPEARANCE);
                l_entity.AddFeature(Feature.SHAPE);
            }

            l_entity.BindScenePart(p_scenePart);

            return l_entity;
        }

        /// <summary>
        /// Same as CreateEntityFromData but keeps the given id. It sets the icon but does not call
        /// RegisterConfigurations.
        /// </summary>
        protected override RigidBodyEntity CreateEntityForceId(List<Behaviour> p_data, int p_id)
        {
            RigidBodyEntity l_entity = new RigidBodyEntity(this, p_id);
            l_entity.CopyFeature(p_data);
            l_entity.Icon = IconName;

            return l_entity;
        }

        /// <summary>
        /// Routes a paste by feature. If the target is not a rigid body, or the stored behaviour
        /// does not match the feature, it returns without doing anything. APPEARANCE is handed to
        /// PastColors listeners instead of being applied here. PHYSICS and ACTUATOR copy metadata
        /// into the entity's handler and then report the update. Any other feature falls through to
        /// the base class.
        /// </summary>
        protected override void PasteValue(ContextMenuItem<CopyDataHolder> p_item, Behaviour p_storedBehaviour)
        {
            if (p_item.Context.Entity is not RigidBodyEntity l_entity)  return;

            switch (p_item.Context.Feature)
            {
                case Feature.APPEARANCE:
                    if (p_storedBehaviour is not MeshAppearanceBehaviour l_appearance)
                        return;
                    PastColors?.Invoke(l_appearance.Colors);
                    break;
                case Feature.PHYSICS:
                    if (p_storedBehaviour is not RigidbodyBehaviour l_physicsBehaviour)
                        return;
                    l_entity.RigidBodyHandler.CopyMetadataValues(l_physicsBehaviour);
                    OnEntitiesDataUpdated(p_item.Context.Entity);
                    break;
                case Feature.ACTUATOR:
                    if (p_storedBehaviour is not ActuatorBehaviour l_actuatorBehaviour)
                        return;
                    l_entity.ActuatorHandler.CopyMetadataValues(l_actuatorBehaviour);
                    OnEntitiesDataUpdated(p_item.Context.Entity);
                    break;
                default:
                    base.PasteValue(p_item, p_storedBehaviour);
                    break;
            }
        }

        private void OnMoveOrigin(SceneEntity p_entity)
        {
            MoveOrigin?.Invoke(p_entity);
        }

        private void OnUncombineEntity(SceneEntity p_entity)
        {
            UncombineEntity?.Invoke(p_entity);
        }
    }
}
