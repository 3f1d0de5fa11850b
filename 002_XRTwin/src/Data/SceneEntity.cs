/*
 * Entity that can be bound to a Unity GameObject, keeping the object's name, local transform and
 * active state in step with its IDENTITY and TRANSFORM behaviours. Constructors add both features
 * when absent and create a transform handler with no GameObject. BindScenePart, or AttachScenePart
 * followed by ConfigureScenePart, links the object, rebuilds the transform, network and
 * part-source handlers around its real transform, and initialises every behaviour. Child
 * insertion, replacement and removal are mirrored onto the GameObject hierarchy, while cloning,
 * destroying and cleaning are delegated to the owning manager.
 */
using LS.XRTwin.Network.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace XRTwin.Data
{

    /// <summary>
    /// Class <c>SceneEntity</c>
    /// Represents an entity within the Scene
    /// </summary>
    public class SceneEntity : Entity
    {
        /// <summary>
        /// The bound GameObject, null while unbound; it is written through ScenePart so that
        /// IDENTITY stays in step.
        /// </summary>
        private GameObject m_scenePart;

        protected ITransformHandler m_transformHandler;
        protected NetworkSubscriberHandler m_networkSubscriberHandler;
        protected NetworkPublisherHandler m_networkPublisherHandler;
        private PartSourceHandler m_partSourceHandler;

        /// <summary>
        /// The name lives in the IDENTITY behaviour. The setter also renames the GameObject and
        /// calls OnNameChanged, but only while a scene part is bound.
        /// </summary>
        public sealed override string Name
        {
            get
            {
                TryGetBehaviour(Feature.IDENTITY, out IdentityBehaviour l_behaviour);
                return l_behaviour.name;
            }
            set
            {
                TryGetBehaviour(Feature.IDENTITY, out IdentityBehaviour l_behaviour);
                l_behaviour.name = value;

                if (ScenePart != null)
                {
                    ScenePart.name = value;
                    OnNameChanged(value);
                }
            }
        }

        public GameObject ScenePart
        {
            get => m_scenePart;
            // The GameObject's instance id is stored in IDENTITY.scenePart, and the polygon count
            // is recomputed only when that id changes. Unbinding stores -1 and recomputes with
            // null.
            protected set
            {
                m_scenePart = value;
                if (value != null)
                {
                    TryGetBehaviour(Feature.IDENTITY, out IdentityBehaviour l_behaviour);
                    if (l_behaviour.scenePart != value.GetInstanceID())
                    {
                        l_behaviour.scenePart = value.GetInstanceID();
                        if(TryGetBehaviour(Feature.STATISTICS, out StatisticsBehaviour l_statisticsBehaviour))
                            l_statisticsBehaviour.ComputePolygoneCount(value);
                    }
                }
                else
                {
                    TryGetBehaviour(Feature.IDENTITY, out IdentityBehaviour l_behaviour);
                    l_behaviour.scenePart = -1;
                    if (TryGetBehaviour(Feature.STATISTICS, out StatisticsBehaviour l_statisticsBehaviours))
                        l_statisticsBehaviours.ComputePolygoneCount(null);
                }
            }
        }

        public event Action<Battlehub.RTHandles.BaseHandle> TransformUpdated;


        /// <summary>
        /// Null values are ignored. While bound, the handler's position, Euler rotation in degrees
        /// and scale are applied to the local transform and copied into TRANSFORM, then
        /// TransformUpdated fires with no handle. While unbound, the handler is only stored.
        /// </summary>
        public ITransformHandler TransformHandler
        {
            get => m_transformHandler;
            private set
            {
                if (value == null)
                    return;

                m_transformHandler = value;
                if (ScenePart == null)
                    return;


                ScenePart.transform.SetLocalPositionAndRotation(value.Position, Quaternion.Euler(value.Rotation));
                ScenePart.transform.localScale = value.Scale;


                if (TryGetBehaviour(Feature.TRANSFORM, out TransformBehaviour l_transformBehaviours))
                {
                    l_transformBehaviours.position = value.Position;
                    l_transformBehaviours.rotation = value.Rotation;
                    l_transformBehaviours.scale = value.Scale;
                }


                TransformUpdated?.Invoke(null);
            }
        }

        public NetworkSubscriberHandler NetworkSubscriberHandler => m_networkSubscriberHandler;

        public NetworkPublisherHandler NetworkPublisherHandler => m_networkPublisherHandler;

        public PartSourceHandler PartSourceHandler => m_partSourceHandler;


        /// <summary>
        /// Instantiate a non-bound default SceneEntity
        /// </summary>
        internal SceneEntity() : base()
        {
            // ConfigureFeatures must run first so that the IDENTITY lookup in the ScenePart setter
            // and the TRANSFORM lookup below find their behaviours. Being virtual, a derived
            // override runs here before the derived constructor's own body.
            ConfigureFeatures();
            ScenePart = null;

            if (TryGetBehaviour(Feature.TRANSFORM, out TransformBehaviour l_transformBehaviours))
                TransformHandler = new TransformHandler(l_transformBehaviours, null, HierarchyConfiguration.Default());
        }

        internal SceneEntity(IEntityManagerInternal p_manager) : base(p_manager)
        {
            ConfigureFeatures();
            ScenePart = null;

            if (TryGetBehaviour(Feature.TRANSFORM, out TransformBehaviour l_transformBehaviours))
                TransformHandler = new TransformHandler(l_transformBehaviours, null, HierarchyConfiguration.Default());
        }

        internal SceneEntity(IEntityManagerInternal p_manager, int p_id) : base(p_manager,p_id)
        {
            ConfigureFeatures();
            ScenePart = null;

            if (TryGetBehaviour(Feature.TRANSFORM, out TransformBehaviour l_transformBehaviours))
                TransformHandler = new TransformHandler(l_transformBehaviours, null, HierarchyConfiguration.Default());
        }

        /// <summary>
        /// Order matters. ScenePart is set first so that Name and the parent's reparenting see the
        /// new object. Data is reset before handlers are rebuilt around the real transform, and
        /// behaviours are initialised before the subclass hook runs. A null object is ignored.
        /// </summary>
        public void BindScenePart(GameObject p_scenePart, bool p_resetScenePartFromData = false)
        {
            if (p_scenePart == null)
                return;

            ScenePart = p_scenePart;
            Name = ScenePart.name;
            Parent?.ReparentScenePart(this);


            if (p_resetScenePartFromData)
                ResetScenePartFromData();

            ConfigureHandlers();

            InitFeatures();
            ConfigureScenePart(p_scenePart);
        }

        /// <summary>
        /// Only links and names the object. Reparenting, handlers and behaviour initialisation wait
        /// for ConfigureScenePart(), which also always resets the object from data.
        /// </summary>
        internal void AttachScenePart(GameObject p_scenePart)
        {
            if (p_scenePart == null)
                return;

            ScenePart = p_scenePart;
            Name = ScenePart.name;
        }

        internal void ConfigureScenePart()
        {
            if (ScenePart == null)
                return;

            Parent?.ReparentScenePart(this);

            ResetScenePartFromData();
            ConfigureHandlers();

            InitFeatures();
            ConfigureScenePart(ScenePart);
        }

        /// <summary>
        /// Pushes the stored TRANSFORM values into the local transform and sets the object active
        /// from IDENTITY.isSelfVisible.
        /// </summary>
        private void ResetScenePartFromData()
        {
            ResetTransformToData();
            TryGetBehaviour(Feature.IDENTITY, out IdentityBehaviour l_identity);
            ScenePart.SetActive(l_identity.isSelfVisible);
        }

        private void ResetTransformToData()
        {
            TryGetBehaviour(Feature.TRANSFORM, out TransformBehaviour l_behaviour);
            ScenePart.transform.localPosition = l_behaviour.position;
            ScenePart.transform.localRotation = Quaternion.Euler(l_behaviour.rotation);
            ScenePart.transform.localScale = l_behaviour.scale;

        }

        protected virtual void ConfigureScenePart(GameObject p_scenePart)
        {
        }

        protected virtual void ConfigureFeatures()
        {
            if (!HasFeature(Feature.IDENTITY))
                AddFeature(Feature.IDENTITY);
            if (!HasFeature(Feature.TRANSFORM))
                AddFeature(Feature.TRANSFORM);
        }

        /// <summary>
        /// The transform handler is built first because the network and part-source handlers take
        /// it. Without a TRANSFORM behaviour they receive the handler that already exists.
        /// </summary>
        protected virtual void ConfigureHandlers()
        {
            if (TryGetBehaviour(Feature.TRANSFORM, out TransformBehaviour l_transformBehaviours))
                TransformHandler = new TransformHandler(l_transformBehaviours, ScenePart.transform, HierarchyConfiguration);

            m_networkSubscriberHandler = new NetworkSubscriberHandler(this, TransformHandler);
            m_networkPublisherHandler = new NetworkPublisherHandler(this, TransformHandler);
            m_partSourceHandler = new PartSourceHandler(TransformHandler);
        }

        protected void InitFeatures()
        {
            foreach (Behaviour l_behaviour in Behaviours)
            {
                l_behaviour.Init(this);
            }
        }


        #region IEntity Methods
        /// <summary>
        /// The GameObjects are swapped only when both children are bound to different objects. The
        /// new one moves under this object and the old one is detached to the scene root, keeping
        /// its world pose.
        /// </summary>
        public override void ReplaceChild(Entity p_newChild, Entity p_oldEntity)
        {
            base.ReplaceChild(p_newChild, p_oldEntity);
            if (p_newChild is SceneEntity && p_oldEntity is SceneEntity)
            {
                SceneEntity l_newChild = (SceneEntity)p_newChild;
                SceneEntity l_oldEntity = (SceneEntity)p_oldEntity;

                if (l_newChild.ScenePart != null
                    && l_oldEntity.ScenePart != null
                    && l_newChild.ScenePart != l_oldEntity.ScenePart)
                {
                    ReparentScenePart(l_newChild);
                    l_oldEntity.ScenePart.transform.SetParent(null, true);
                }
            }
        }

        /// <summary>
        /// Base removal is always asked not to reset. Detaching the child's GameObject to the root,
        /// keeping its world pose, happens here only when p_resetTransform is true.
        /// </summary>
        public override void RemoveChild(Entity p_child, bool p_resetTransform = false)
        {
            base.RemoveChild(p_child, false);

            if (p_resetTransform && p_child is SceneEntity)
            {
                SceneEntity l_child = (SceneEntity)p_child;
                if (l_child.ScenePart != null)
                {
                    l_child.ScenePart.transform.SetParent(null, true);
                }
            }
        }

        public override void InsertChild(Entity p_child, int p_index)
        {
            base.InsertChild(p_child, p_index);

            // The child must be a SceneEntity, otherwise the cast throws InvalidCastException.
            ReparentScenePart((SceneEntity)p_child);
        }

        public override void Clone()
        {
            m_manager.CloneEntity(this);
        }

        public override void Destroy(HashSet<IEntityManager> p_managers)
        {
            m_manager.DestroyEntity(this,p_managers);
        }

        public override void Clean()
        {
            m_manager.CleanEntity(this);
        }

        /// <summary>
        /// After the base clear, a bound object is destroyed through the manager's
        /// ScenePartDestructor when one is set, and otherwise with Object.Destroy.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            if (ScenePart != null)
            {
                if (m_manager.ScenePartDestructor != null)
                    m_manager.ScenePartDestructor.Invoke(this);
                else
                    UnityEngine.Object.Destroy(m_scenePart);
            }
        }

        /// <summary>
        /// Unbinds without destroying anything; children are recursed over a snapshot array, and a
        /// child that is not a SceneEntity makes Cast throw.
        /// </summary>
        public void ClearScenePart(bool p_clearInChildren = true)
        {
            ScenePart = null;

            if (p_clearInChildren)
            {
                foreach (SceneEntity l_child in m_children.Cast<SceneEntity>().ToArray())
                {
                    l_child.ClearScenePart(p_clearInChildren);
                }
            }
        }


        /// <summary>
        /// Reparenting happens only when both sides are bound and the child's
        /// HierarchyConfiguration allows it. The child keeps its world pose.
        /// </summary>
        public override void ReparentScenePart(Entity p_child)
        {
            if (p_child is SceneEntity
                && ScenePart != null
                && ((SceneEntity)p_child).ScenePart != null
                && ((SceneEntity)p_child).HierarchyConfiguration.canReparentScenePart)
            {
                ((SceneEntity)p_child).ScenePart.transform.SetParent(ScenePart.transform, true);
            }
        }


        public override void RefreshTransformHandler()
        {
            m_transformHandler?.Refresh();
            TransformUpdated?.Invoke(null);
            // The transform data changed (a handle's drop, a reparent): its manager reports it.
            m_manager?.OnEntitiesDataUpdated(this);
        }
        #endregion


        /// <summary>
        /// The passed value is not used; position, rotation and scale updates all just refresh from
        /// the handler.
        /// </summary>
        public void OnPositionUpdated(Vector3 p_position)
        {
            RefreshTransformHandler();
        }

        public void OnRotationUpdated(Vector3 p_rotation)
        {
            RefreshTransformHandler();
        }
        public void OnScaleUpdated(Vector3 p_scale)
        {
            RefreshTransformHandler();
        }


    }
}
