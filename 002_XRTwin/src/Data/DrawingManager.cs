/*
 * Manages drawing entities, which are scene parts that carry a MeshRenderer. When a drawing's
 * GameObject hierarchy is loaded, the hierarchy is walked depth-first. Objects with a MeshRenderer
 * become drawing entities and all others are handed to NodeManager, and each new entity is
 * parented to the entity of its parent object. Both managers wrap the walk in nested
 * MULTI_CREATION operations, so NodeManager must be set before OnDrawingLoaded. Pasting an
 * APPEARANCE value does not use the base paste and raises PastColors instead.
 */
using System;
using UnityEngine;

namespace XRTwin.Data
{
    public class DrawingManager : EntityManager<DrawingEntity>
    {
        public event Action<Color[]> PastColors;

        public NodeManager NodeManager { get; set; }


        public DrawingManager(string p_iconName, XRModelConfiguration p_xrModelConfiguration) : base(p_iconName, p_xrModelConfiguration, 500)
        {
        }

        public override bool CanManageScenePart(GameObject p_scenePart)
        {
            // A scene part qualifies purely on having a MeshRenderer on the object itself; a
            // renderer on a child does not count.
            return p_scenePart.GetComponent<MeshRenderer>() != null;
        }

        protected override DrawingEntity CreateEntityFromData(System.Collections.Generic.List<Behaviour> p_data)
        {
            DrawingEntity l_e = new DrawingEntity(this);
            l_e.CopyFeature(p_data);

            l_e.Icon = IconName;
            RegisterConfigurations(l_e, l_e.EntityType);
            return l_e;
        }

        protected override DrawingEntity CreateEntityFromScenePart(GameObject p_scenePart)
        {
            DrawingEntity l_e = new DrawingEntity(this) { Icon = IconName };

            l_e.BindScenePart(p_scenePart, false);

            // BindScenePart copies the GameObject's name, so an unnamed object ends up called
            // "Drawing".
            if (string.IsNullOrEmpty(l_e.Name)) l_e.Name = "Drawing";
            return l_e;
        }

        protected override DrawingEntity CreateEntityForceId(System.Collections.Generic.List<Behaviour> p_data, int p_id)
        {
            DrawingEntity l_e = new DrawingEntity(this, p_id);
            l_e.CopyFeature(p_data);
            l_e.Icon = IconName;
            return l_e;
        }
        private SceneEntity CreateEntity(Entity p_parent, GameObject p_object)
        {
            // For example, a loaded root without a renderer that holds two mesh children becomes a
            // NodeManager entity with two drawing children. The parent entity is created before
            // its children so it can be passed to them as their parent.
            var l_manager = CanManageScenePart(p_object) ? (this as IEntityManager) : NodeManager;
            SceneEntity l_entity = l_manager.CreateEntity(p_object, p_parent);

            foreach (Transform l_child in p_object.transform)
                CreateEntity(l_entity, l_child.gameObject);

            return l_entity;
        }
        public void OnDrawingLoaded(GameObject p_object)
        {
            BeginOperation(EntityOperation.MULTI_CREATION);
            // Drawing operation opens first and closes last, so NodeManager's operation is fully
            // nested inside it.
            NodeManager.BeginOperation(EntityOperation.MULTI_CREATION);
            m_creation.Selected.Add(CreateEntity(null,p_object));
            NodeManager.EndOperation();
            EndOperation();
        }

        protected override void PasteValue(GARTATRO.RuntimeEditor.ContextMenuItem<EntityManager<DrawingEntity>.CopyDataHolder> l_item, Behaviour l_storedBehaviour)
        {
            // Every APPEARANCE paste stops here. Colors are broadcast only when the stored
            // behaviour is a MeshAppearanceBehaviour, and otherwise nothing is pasted.
            if (l_item.Context.Feature == Feature.APPEARANCE)
            {
                if (l_storedBehaviour is MeshAppearanceBehaviour l_meshAppearance)
                    PastColors?.Invoke(l_meshAppearance.Colors);
                return;
            }
            base.PasteValue(l_item, l_storedBehaviour);
        }
    }
}
