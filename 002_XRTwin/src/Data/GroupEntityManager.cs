/*
 * Creates group entities, giving each the manager's icon and naming it "Combined" when neither the
 * data nor the bound scene object supplied a name. The three factory overrides differ only in
 * their source: behaviour data, a scene object, or data with a forced id. The context menu offers
 * save, export, move-origin and unmerge actions. The last two are forwarded to delegates assigned
 * from outside, and nothing happens while those delegates are unset.
 */
using System;
using System.Collections.Generic;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using Action = System.Action;

namespace XRTwin.Data
{
    public class GroupEntityManager : EntityManager<GroupEntity>
    {
        /// <summary>
        /// Called by the "Unmerge" menu item with the clicked entity; the null-conditional call
        /// does nothing if it is unassigned.
        /// </summary>
        public Action<SceneEntity> UncombineEntity;
        public Action<SceneEntity> MoveOrigin;

        public GroupEntityManager(string p_iconName, XRModelConfiguration p_xrModelConfiguration) : base(p_iconName,
            p_xrModelConfiguration, props: 500)
        {
        }

        protected override GroupEntity CreateEntityFromData(List<Behaviour> p_data)
        {
            GroupEntity entity = new GroupEntity(this) { Icon = IconName };
            entity.CopyFeature(p_data);
            // The check runs after CopyFeature, so a name stored in the data takes precedence over
            // the default.
            if (string.IsNullOrEmpty(entity.Name))
            {
                entity.Name = "Combined";
            }

            return entity;
        }

        protected override GroupEntity CreateEntityFromScenePart(GameObject p_scenePart)
        {
            GroupEntity entity = new GroupEntity(this) { Icon = IconName };
            entity.BindScenePart(p_scenePart);
            if (string.IsNullOrEmpty(entity.Name))
            {
                entity.Name = "Combined";
            }

            return entity;
        }

        protected override GroupEntity CreateEntityForceId(List<Behaviour> p_data, int p_id)
        {
            GroupEntity entity = new GroupEntity(this, p_id) { Icon = IconName };
            entity.CopyFeature(p_data);
            if (string.IsNullOrEmpty(entity.Name))
            {
                entity.Name = "Combined";
            }

            return entity;
        }

        private void OnMoveOrigin(SceneEntity p_entity)
        {
            MoveOrigin?.Invoke(p_entity);
        }

        public override void ContextMenuRequest(SceneEntity p_entity, List<IMenuItem> p_menu)
        {
            // Unlike the other items, "Save as library" is not given the clicked entity.
            p_menu.Add(MenuCreator.CreateContextMenuItem("Save as library", OnEntitySavedInLibrary));
            p_menu.Add(MenuCreator.CreateContextMenuItem("Export 3D Model", () => OnEntityExport(p_entity)));
            p_menu.Add(MenuCreator.CreateContextMenuItem("Move origin", () => OnMoveOrigin(p_entity)));
            p_menu.Add(MenuCreator.CreateContextMenuItem("Unmerge", () => UncombineEntity?.Invoke(p_entity)));
        }
    }
}
