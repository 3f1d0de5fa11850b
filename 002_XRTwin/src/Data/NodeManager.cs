/*
 * Manages plain scene nodes, which are entities without their own mesh, such as empty nodes and
 * the mesh-less parts of imported hierarchies. Nodes restored from data are named "Empty Node"
 * when no name was stored. Nodes bound to an existing scene object take that object's name. New
 * empty nodes go through a CreateNodeAction wrapping DoCreateNode. That method opens a creation
 * operation, asks ScenePartCreator for a scene object, optionally attaches the node to a parent,
 * and finalizes it. Move-origin and merge menu actions are forwarded to delegates set from
 * outside.
 */
using System;
using System.Collections.Generic;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using Action = System.Action;

namespace XRTwin.Data
{
    public class NodeManager : EntityManager<SceneEntity>
    {
        public Action<SceneEntity> GroupHierarchy { get; set; }
        public Func<SceneEntity, bool> CanGroup { get; set; }

        /// <summary>
        /// Created in the constructor; CreateNode runs through its Do method.
        /// </summary>
        private readonly CreateNodeAction m_createNodeAction;
        public Action<SceneEntity> MoveOrigin;

        public NodeManager(string p_iconName, XRModelConfiguration p_xrModelConfiguration) : base(p_iconName,
            p_xrModelConfiguration, 500)
        {
            m_createNodeAction = new CreateNodeAction(DoCreateNode);
        }

        public SceneEntity CreateNode(bool p_shouldBeSelected = true, bool p_shouldBeAttached = true)
        {
            return m_createNodeAction.Do(p_shouldBeSelected, p_shouldBeAttached);
        }

        protected override SceneEntity CreateEntityFromData(List<Behaviour> p_data)
        {
            SceneEntity entity = new SceneEntity(this) { Icon = IconName };

            entity.CopyFeature(p_data);

            if (string.IsNullOrEmpty(entity.Name))
            {
                // Applied only after CopyFeature, so a stored name is kept.
                entity.Name = "Empty Node";
            }

            return entity;
        }

        protected override SceneEntity CreateEntityFromScenePart(GameObject p_scenePart)
        {
            // The name comes from the scene object and is set before BindScenePart.
            SceneEntity entity = new SceneEntity(this) { Icon = IconName, Name = p_scenePart.name };
            entity.BindScenePart(p_scenePart);
            return entity;
        }

        protected override SceneEntity CreateEntityForceId(List<Behaviour> p_data, int p_id)
        {
            SceneEntity entity = new SceneEntity(this, p_id) { Icon = IconName };

            entity.CopyFeature(p_data);

            if (string.IsNullOrEmpty(entity.Name))
            {
                entity.Name = "Empty Node";
            }

            return entity;
        }

        public override void ContextMenuRequest(SceneEntity p_entity, List<IMenuItem> p_menu)
        {
            p_menu.Add(MenuCreator.CreateContextMenuItem("Save as library", () => OnEntitySavedInLibrary()));
            p_menu.Add(MenuCreator.CreateContextMenuItem("Export 3D Model", () => OnEntityExport(p_entity)));
            p_menu.Add(MenuCreator.CreateContextMenuItem("Move origin", () => OnMoveOrigin(p_entity)));
            // Merge is enabled only when CanGroup is set and returns true, as in ModelManager.
            p_menu.Add(MenuCreator.CreateContextMenuItem("Merge", () => GroupHierarchy?.Invoke(p_entity),
                () => CanGroup?.Invoke(p_entity) ?? false, "You can merge only 3D models and nodes"));
        }

        private SceneEntity DoCreateNode(bool p_shouldBeSelected, bool p_shouldBeAttached,
            SceneEntity p_parentEntity = null)
        {
            BeginOperation(EntityOperation.CREATION);
            SceneEntity node = new SceneEntity(this) { Name = "Empty Node" };
            // ScenePartCreator is called null-conditionally; if it is unset, BindScenePart
            // receives null.
            node.BindScenePart(ScenePartCreator?.Invoke(node));
            // Unlike DoCreatePrimitive, this copies no position or rotation from the parent.
            p_parentEntity?.AddChildToRoot(node, true);
            FinalizeEntityCreation(node, p_shouldBeSelected, p_shouldBeAttached);
            EndOperation();
            return node;
        }

        private void OnMoveOrigin(SceneEntity p_entity)
        {
            MoveOrigin?.Invoke(p_entity);
        }
    }
}
