/*
 * Holds the player entity and treats the first entity in the manager as the current player. A
 * player can be built from behaviour data inside a creation operation, or as a default with no
 * data. Both paths register configurations and notify creation before the scene object exists, so
 * ScenePartCreator receives an entity whose configurations are already registered.
 * ReplacePlayerScenePart swaps the bound object inside an update operation and raises
 * PlayerScenePartReplaced only after that operation ends.
 */
using System.Collections.Generic;
using System.Linq;

namespace XRTwin.Data
{
    public class PlayerEntityManager : EntityManager<PlayerEntity>
    {
        public PlayerEntityManager(string p_iconName, XRModelConfiguration p_xrModelConfiguration) : base(p_iconName,
            p_xrModelConfiguration, 1)
        {
        }

        /// <summary>
        /// Null when the manager holds no entity.
        /// </summary>
        public PlayerEntity CurrentPlayer => m_entities.FirstOrDefault();

        public event System.Action<PlayerEntity> PlayerScenePartReplaced;

        protected override PlayerEntity CreateEntityFromData(List<Behaviour> p_data)
        {
            PlayerEntity entity = new PlayerEntity(this);
            entity.CopyFeature(p_data);
            return entity;
        }

        protected override PlayerEntity CreateEntityFromScenePart(UnityEngine.GameObject p_scenePart)
        {
            PlayerEntity entity = new PlayerEntity(this);
            entity.BindScenePart(p_scenePart);
            return entity;
        }

        protected override PlayerEntity CreateEntityForceId(List<Behaviour> p_data, int p_id)
        {
            PlayerEntity entity = new PlayerEntity(this, p_id);
            entity.CopyFeature(p_data);
            return entity;
        }

        public PlayerEntity CreatePlayerFromData(List<Behaviour> p_behaviours)
        {
            BeginOperation(EntityOperation.CREATION);
            PlayerEntity entity = new PlayerEntity(this);

            entity.CopyFeature(p_behaviours);

            RegisterConfigurations(entity, entity.EntityType);

            NotifyEntityCreation(entity);

            // The scene object is created last, after notification, and still inside the
            // operation.
            entity.BindScenePart(ScenePartCreator?.Invoke(entity));
            EndOperation();

            return entity;
        }

        /// <summary>
        /// Unlike CreatePlayerFromData, this path is not wrapped in Begin/EndOperation and copies
        /// no behaviour data.
        /// </summary>
        public PlayerEntity CreateDefaultPlayer()
        {
            PlayerEntity entity = new PlayerEntity(this);

            RegisterConfigurations(entity, entity.EntityType);

            NotifyEntityCreation(entity);

            entity.BindScenePart(ScenePartCreator?.Invoke(entity));

            return entity;
        }

        public void ReplacePlayerScenePart(PlayerEntity p_entity, UnityEngine.GameObject p_scenePart)
        {
            BeginOperation(EntityOperation.UPDATE_GAME_OBJECT);
            p_entity.BindScenePart(p_scenePart);
            UpdateScenePart(p_entity);
            EndOperation();
            // Raised after EndOperation, so listeners see the completed update.
            PlayerScenePartReplaced?.Invoke(p_entity);
        }
    }
}
