/*
 * Manages the scenario entity and tracks the most recent one as Current. Every creation path
 * assigns m_currentScenario, so the last scenario created replaces the previous reference.
 * Removing any entity clears Current. CreateScenario wraps the creation in an operation bracket
 * and then lifts the new scenario to a height of 2.
 */
using System.Collections.Generic;
using UnityEngine;
using XRTwin.NetworkSynchronizer;

namespace XRTwin.Data
{
    public class ScenarioEntityManager : EntityManager<ScenarioEntity>
    {
        /// <summary>
        /// Set by every creation path and cleared by RemoveEntity. It is null before any creation
        /// and after any removal.
        /// </summary>
        private ScenarioEntity m_currentScenario;

        public ScenarioEntity Current => m_currentScenario;

        public ScenarioEntityManager(string p_iconName, XRModelConfiguration p_xrModelConfiguration) : base(p_iconName, p_xrModelConfiguration, 1)
        {
        }

        protected override ScenarioEntity CreateEntityFromData(List<Behaviour> p_data)
        {
            ScenarioEntity l_entity = new ScenarioEntity(this);
            l_entity.CopyFeature(p_data);
            m_currentScenario = l_entity;

            return l_entity;
        }

        protected override ScenarioEntity CreateEntityFromScenePart(GameObject p_scenePart)
        {
            ScenarioEntity l_entity = new ScenarioEntity(this);
            l_entity.BindScenePart(p_scenePart);
            m_currentScenario = l_entity;

            return l_entity;
        }

        protected override ScenarioEntity CreateEntityForceId(List<Behaviour> p_data, int p_id)
        {
            ScenarioEntity l_entity = new ScenarioEntity(this, p_id);
            l_entity.CopyFeature(p_data);
            m_currentScenario = l_entity;

            return l_entity;
        }

        /// <summary>
        /// BeginOperation and EndOperation must stay paired around CreateEntity. The position is
        /// set only after EndOperation returns, so it is applied outside the creation operation.
        /// </summary>
        public ScenarioEntity CreateScenario(GameObject p_scenePart)
        {
            BeginOperation(EntityOperation.CREATION);
            m_currentScenario = CreateEntity(p_scenePart) as ScenarioEntity;
            EndOperation();
            m_currentScenario.TransformHandler.Position = new Vector3(0, 2f, 0);

            return m_currentScenario;
        }

        /// <summary>
        /// Clears Current whichever entity was removed, even one that is not the current scenario.
        /// </summary>
        public override void RemoveEntity(Entity p_entity)
        {
            base.RemoveEntity(p_entity);
            m_currentScenario = null;
        }
    }
}
