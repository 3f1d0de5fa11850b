/*
 * Manages 3D model entities: primitives created on demand, imported CAD hierarchies, and models
 * restored from behaviour data. An imported hierarchy is walked recursively. Each object with a
 * MeshRenderer becomes a model entity here, and each other object becomes a node through
 * NodeManager; both managers keep a multi-creation operation open for the whole walk. Primitive
 * creation goes through a CreatePrimitiveAction wrapping DoCreatePrimitive, which stores the
 * requested shape in primitiveType before calling ScenePartCreator. Appearance pastes are
 * redirected to the PastColors event, and several menu actions are forwarded to delegates set from
 * outside.
 */
using System;
using System.Collections.Generic;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using Action = System.Action;

namespace XRTwin.Data
{
    public class ModelManager : EntityManager<ModelEntity>
    {
        public enum PrimitiveType
        {
            SPHERE,
            CAPSULE,
            CYLINDER,
            CUBE,
            PLANE,
            PYRAMID
        };

        /// <summary>
        /// Raised with the colours of a pasted mesh appearance; in that case the base paste is
        /// skipped.
        /// </summary>
        public event Action<Color[]> PastColors;

        /// <summary>
        /// Built in the constructor around DoCreatePrimitive; CreatePrimitive runs through its Do
        /// method.
        /// </summary>
        private readonly CreatePrimitiveAction m_createPrimitiveAction;
        /// <summary>
        /// Must be set before OnCadLoaded, which uses it for objects without a MeshRenderer.
        /// </summary>
        public NodeManager NodeManager { get; set; }
        public Material StandardTriplanar { get; set; }
        public Material TransparentTriplanar { get; set; }
        public Action<SceneEntity> MoveOrigin { get; set; }
        public Action<SceneEntity> GroupHierarchy { get; set; }
        public Func<SceneEntity, bool> CanGroup { get; set; }

        /// <summary>
        /// Written by DoCreatePrimitive just before ScenePartCreator runs, so the creator can read
        /// which shape was requested.
        /// </summary>
        public PrimitiveType primitiveType;

        public ModelManager(string p_iconName, XRModelConfiguration p_xrModelConfiguration) : base(p_iconName,
            p_xrModelConfiguration, props: 500)
        {
            m_createPrimitiveAction = new CreatePrimitiveAction(DoCreatePrimitive);
        }

        public SceneEntity CreatePrimitive(PrimitiveType p_primitiveType, bool p_shouldBeSelected = true,
            bool p_shouldBeAttached = true)
        {
            return m_createPrimitiveAction.Do(p_primitiveType, p_shouldBeSelected, p_shouldBeAttached);
        }

        public override bool CanManageScenePart(GameObject p_scenePart)
        {
            // Only a MeshRenderer on the object itself counts; one on a child does not.
            return p_scenePart.GetComponent<MeshRenderer>() != null;
        }

        public void OnCadLoaded(GameObject p_object)
        {
            BeginOperation(EntityOperation.MULTI_CREATION);
            // Both operations are opened here and closed in reverse order, so every model and node
            // created during the walk falls inside them.
            NodeManager.BeginOperation(EntityOperation.MULTI_CREATION);
            m_creation.Selected.Add(CreateEntity(null, p_object));
            NodeManager.EndOperation();
            EndOperation();
        }

        protected override ModelEntity CreateEntityFromData(List<Behaviour> p_data)
        {
            ModelEntity entity = new ModelEntity(this);

            entity.CopyFeature(p_data);
            entity.Icon = IconName;

            return entity;
        }

        protected override ModelEntity CreateEntityFromScenePart(GameObject p_scenePart)
        {
            ModelEntity entity = new ModelEntity(this) { Icon = IconName };
            entity.BindScenePart(p_scenePart);
            // The "Triangle set" default applies only here; models created from data keep whatever
            // name the data gives.
            if (string.IsNullOrEmpty(entity.Name))
            {
                entity.Name = "Triangle set";
            }

            return entity;
        }


        protected override ModelEntity CreateEntityForceId(List<Behaviour> p_data, int p_id)
        {
            ModelEntity entity = new ModelEntity(this, p_id);

            entity.CopyFeature(p_data);
            entity.Icon = IconName;

            return entity;
        }

        protected override void PasteValue(ContextMenuItem<CopyDataHolder> p_item, Behaviour p_storedBehaviour)
        {
            // For APPEARANCE the method returns even when the stored behaviour is not a
            // MeshAppearanceBehaviour, so base.PasteValue never handles appearance.
            if (p_item.Context.Feature == Feature.APPEARANCE)
            {
                if (p_storedBehaviour is MeshAppearanceBehaviour meshAppearance)
                {
                    PastColors?.Invoke(meshAppearance.Colors);
                }

                return;
            }

            base.PasteValue(p_item, p_storedBehaviour);
        }

        /// <summary>
        /// Example: a root with a mesh, a child A without one and a grandchild B with one give
        /// model(root), then node(A) under it, then model(B) under A.
        /// </summary>
        private SceneEntity CreateEntity(Entity p_parent, GameObject p_object)
        {
            // The manager is chosen separately for each object in the hierarchy.
            IEntityManager manager = CanManageScenePart(p_object) ? this : NodeManager;
            SceneEntity entity = manager.CreateEntity(p_object, p_parent);

            foreach (Transform t in p_object.transform)
            {
                CreateEntity(entity, t.gameObject);
            }

            return entity;
        }

        public override void ContextMenuRequest(SceneEntity p_entity, List<IMenuItem> p_menu)
        {
            p_menu.Add(MenuCreator.CreateContextMenuItem("Save as library", () => OnEntitySavedInLibrary()));
            p_menu.Add(MenuCreator.CreateContextMenuItem("Export 3D Model", () => OnEntityExport(p_entity)));
            p_menu.Add(MenuCreator.CreateContextMenuItem("Move origin", () => OnMoveOrigin(p_entity)));
            // Merge is enabled only when CanGroup is set and returns true for the entity; the last
            // argument is the text given for the disabled case.
            p_menu.Add(MenuCreator.CreateContextMenuItem("Merge", () => GroupHierarchy?.Invoke(p_entity),
                () => CanGroup?.Invoke(p_entity) ?? false, "You can merge only 3D models and nodes"));
        }

        private void OnMoveOrigin(SceneEntity p_entity)
        {
            MoveOrigin?.Invoke(p_entity);
        }

        private SceneEntity DoCreatePrimitive(PrimitiveType p_primitiveType, bool p_shouldBeSelected = true,
            bool p_shouldBeAttached = true, SceneEntity p_parentEntity = null)
        {
            BeginOperation(EntityOperation.CREATION);
            primitiveType = p_primitiveType;
            ModelEntity entity = new ModelEntity(this);
            entity.BindScenePart(ScenePartCreator(entity));
            // With a parent, the primitive is attached under it and moved to the parent's world
            // position and rotation; without one, it stays where ScenePartCreator placed it.
            if (p_parentEntity != null)
            {
                p_parentEntity?.AddChildToRoot(entity, true);

                entity.ScenePart.transform.SetPositionAndRotation(p_parentEntity.ScenePart.transform.position,
                    p_parentEntity.ScenePart.transform.rotation);
            }

            // The selection and attachment flags pass straight through to finalization.
            FinalizeEntityCreation(entity, p_shouldBeSelected, p_shouldBeAttached);
            EndOperation();
            return entity;
        }
    }
}
