/*
 * Keeps one current environment entity, plus a list of available environment descriptions supplied
 * from outside. Both CreateEnvironment overloads replace the current entity, then register its
 * configurations, then notify creation, so observers receive an entity whose configurations are
 * already registered. The protected factory overrides build entities from behaviour data or from
 * an existing scene object. The data-driven overload reuses the forced-id factory. Removal goes
 * through the base class first and then drops the current reference if it pointed at the removed
 * entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARTATRO.RuntimeEditor;
using static XRTwin.UI.EnvironmentLibrary;
using Action = System.Action;
using Environment = XRTwin.UI.EnvironmentLibrary.Environment;

namespace XRTwin.Data
{
    public class EnvironmentEntityManager : EntityManager<EnvironmentEntity>
    {
        /// <summary>
        /// Holds only the latest entity from either CreateEnvironment overload; a previous one is
        /// overwritten here without being removed from the manager.
        /// </summary>
        private EnvironmentEntity m_currentEnv;
        /// <summary>
        /// Null until SetEnvironments is called.
        /// </summary>
        private List<Environment> m_environments;
        public EnvironmentEntity Current => m_currentEnv;
        public List<Environment> Environments => m_environments;

        public event Action EnvironmentChanged;

        public EnvironmentEntityManager(string p_iconName, XRModelConfiguration p_xrModelConfiguration) : base(
            p_iconName, p_xrModelConfiguration, 1)
        {
        }

        public void SetEnvironments(IEnumerable<Environment> p_environments)
        {
            // ToList builds a new list, so later changes to the caller's sequence do not appear in
            // Environments; a null argument throws.
            m_environments = p_environments.ToList();
        }

        public EnvironmentEntity CreateEnvironment(ushort p_identifier)
        {
            m_currentEnv = new EnvironmentEntity(this);
            // The identifier is stored on the entity's ENVIRONMENT behaviour rather than on the
            // entity itself.
            m_currentEnv.TryGetBehaviour(Feature.ENVIRONMENT, out EnvironmentBehaviour envBehavior);
            envBehavior.identifier = p_identifier;

            RegisterConfigurations(m_currentEnv, m_currentEnv.EntityType);
            NotifyEntityCreation(m_currentEnv);

            return m_currentEnv;
        }

        public EnvironmentEntity CreateEnvironment(List<Behaviour> p_behaviours, int p_id)
        {
            // The forced-id factory passes p_id to the entity constructor.
            m_currentEnv = CreateEntityForceId(p_behaviours, p_id);
            RegisterConfigurations(m_currentEnv, m_currentEnv.EntityType);
            NotifyEntityCreation(m_currentEnv);
            return m_currentEnv;
        }

        public override async void RemoveEntity(Entity p_entity)
        {
            // Base removal runs before the current reference is checked.
            base.RemoveEntity(p_entity);
            // Current is cleared only when the removed entity is the current environment.
            if (ReferenceEquals(p_entity, m_currentEnv))
                m_currentEnv = null;
        }

        protected override EnvironmentEntity CreateEntityFromData(List<Behaviour> p_data)
        {
            EnvironmentEntity entity = new EnvironmentEntity(this);
            entity.CopyFeature(p_data);
            return entity;
        }

        protected override EnvironmentEntity CreateEntityFromScenePart(UnityEngine.GameObject p_scenePart)
        {
            EnvironmentEntity entity = new EnvironmentEntity(this);
            entity.BindScenePart(p_scenePart);
            return entity;
        }

        protected override EnvironmentEntity CreateEntityForceId(List<Behaviour> p_data, int p_id)
        {
            EnvironmentEntity entity = new EnvironmentEntity(this, p_id);
            entity.CopyFeature(p_data);
            return entity;
        }
    }
}
