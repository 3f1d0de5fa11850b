/*
 * Builds robot entities for the generic entity manager in three ways: by copying a behaviour list,
 * by binding an existing scene object, or by copying a behaviour list under a fixed id. It adds no
 * state or events of its own.
 */
using System.Collections.Generic;
using UnityEngine;
using XRTwin.NetworkSynchronizer;

namespace XRTwin.Data
{
    public class RobotEntityManager : EntityManager<RobotEntity>
    {
        public RobotEntityManager(string p_iconName, XRModelConfiguration p_xrModelConfiguration) : base(p_iconName, p_xrModelConfiguration, 500)
        {
        }

        protected override RobotEntity CreateEntityFromData(List<Behaviour> p_data)
        {
            RobotEntity l_entity = new RobotEntity(this);
            l_entity.CopyFeature(p_data);

            return l_entity;
        }

        protected override RobotEntity CreateEntityFromScenePart(GameObject p_scenePart)
        {
            RobotEntity l_entity = new RobotEntity(this);
            l_entity.BindScenePart(p_scenePart);

            return l_entity;
        }

        /// <summary>
        /// The given id is passed to the entity constructor, so a recreated robot keeps the
        /// identity it was saved or synced with.
        /// </summary>
        protected override RobotEntity CreateEntityForceId(List<Behaviour> p_data, int p_id)
        {
            RobotEntity l_entity = new RobotEntity(this, p_id);
            l_entity.CopyFeature(p_data);

            return l_entity;
        }
    }
}
