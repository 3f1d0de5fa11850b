/*
 * Creates target entities that are tied to keypoint transforms. CreateTargetEntity wraps one
 * scene-part creation in a creation operation and then points the entity's target handler at the
 * keypoint. Clones are made with the GARTATRO Clone extension instead of the base copy.
 */
using GARTATRO.Tools;
using System.Collections.Generic;
using UnityEngine;
using XRTwin.NetworkSynchronizer;

namespace XRTwin.Data
{
    public class TargetEntityManager : EntityManager<TargetEntity>
    {
        public TargetEntityManager(string p_iconName, XRModelConfiguration p_xrModelConfiguration) : base(p_iconName, p_xrModelConfiguration, 500)
        {
        }

        /// <summary>
        /// The entity is built from the keypoint's own GameObject. Target is assigned after
        /// EndOperation, so during the operation the handler does not yet hold the keypoint.
        /// </summary>
        public TargetEntity CreateTargetEntity(Transform p_keypoint)
        {
            BeginOperation(EntityOperation.CREATION);

            TargetEntity l_targetEntity = CreateEntity(() => CreateEntityFromScenePart(p_keypoint.gameObject), false, false);

            EndOperation();

            l_targetEntity.TargetPointHandler.Target = p_keypoint;
            return l_targetEntity;
        }

        protected override TargetEntity CreateEntityFromData(List<Behaviour> p_data)
        {
            TargetEntity l_entity = new TargetEntity(this);
            l_entity.CopyFeature(p_data);

            return l_entity;
        }

        protected override TargetEntity CreateEntityFromScenePart(GameObject p_scenePart)
        {
            TargetEntity l_entity = new TargetEntity(this);
            l_entity.BindScenePart(p_scenePart);

            return l_entity;
        }
        /// <summary>
        /// The given id is passed to the entity constructor so the entity keeps its existing
        /// identity.
        /// </summary>
        protected override TargetEntity CreateEntityForceId(List<Behaviour> p_data, int p_id)
        {
            TargetEntity l_entity = new TargetEntity(this, p_id);
            l_entity.CopyFeature(p_data);

            return l_entity;
        }
        protected override GameObject CloneScenePart(GameObject p_scenePart) => p_scenePart.Clone();
    }
}
