/*
 * Creates virtual camera entities from a prefab and keeps a running count that is used to name new
 * cameras. The constructor subscribes to the manager's own created, removed and cleaned events.
 * The counter goes up and down once per event, and a clean resets it to zero. SetCameraPrefab must
 * be called before any camera is instantiated. Camera pastes copy the stored camera behaviour into
 * the entity's handler, and other features go to the base class.
 */
using GARTATRO.RuntimeEditor;
using System.Collections.Generic;
using UnityEngine;
using XRTwin.NetworkSynchronizer;

namespace XRTwin.Data
{
    public class VirtualCameraEntityManager : EntityManager<VirtualCameraEntity>
    {
        /// <summary>
        /// Changes once per event, not once per entity in the event.
        /// </summary>
        private int m_camerasCount;
        private GameObject m_prefab;

        /// <summary>
        /// Lookup delegates assigned from outside. They are null until set.
        /// </summary>
        public System.Func<int, SceneEntity> ScreenPartProvider;

        public System.Func<GameObject, SceneEntity> GetEntityFromGameobject;

        public VirtualCameraEntityManager(string p_iconName, XRModelConfiguration p_xrModelConfiguration) : base(p_iconName, p_xrModelConfiguration, 500)
        {
            m_camerasCount = 0;
            EntitiesRemoved += OnEntitiesRemoved;
            EntitiesCleaned += OnEntitiesCleaned;
            EntitiesCreated += OnEntitiesCreated;
        }

        /// <summary>
        /// Only instantiates the prefab. No entity is created or registered.
        /// </summary>
        public GameObject CreateVirtualCamera()
        {
            return GameObject.Instantiate(m_prefab);
        }

        /// <summary>
        /// The name uses the count before this creation. For example, with two cameras counted the
        /// new one is named "Camera 3", and the created event then raises the count to 3. It is
        /// added to the selection only when p_select is true, inside the CREATION bracket.
        /// </summary>
        public VirtualCameraEntity OnCreateAdditionCamera(bool p_select = false)
        {
            GameObject l_gameObject = GameObject.Instantiate(m_prefab);

            BeginOperation(EntityOperation.CREATION);

            VirtualCameraEntity newCamera = CreateEntity(l_gameObject) as VirtualCameraEntity;
            newCamera.Name = $"Camera {m_camerasCount + 1}";

            if (p_select)
            {
                m_creation.Selected.Add(newCamera);
            }

            EndOperation();

            return newCamera;
        }

        public void SetCameraPrefab(GameObject p_gameObject)
        {
            m_prefab = p_gameObject;
        }

        private void OnEntitiesCreated(EntityCreationEvent p_event)
        {
            m_camerasCount++;
        }

        private void OnEntitiesRemoved(IEnumerable<SceneEntity> p_event)
        {
            m_camerasCount--;
        }
        private void OnEntitiesCleaned(IEnumerable<SceneEntity> p_event)
        {
            m_camerasCount = 0;
        }

        protected override VirtualCameraEntity CreateEntityFromData(List<Behaviour> p_data)
        {
            VirtualCameraEntity l_entity = new VirtualCameraEntity(this);
            l_entity.CopyFeature(p_data);

            return l_entity;
        }

        protected override VirtualCameraEntity CreateEntityFromScenePart(GameObject p_scenePart)
        {
            VirtualCameraEntity l_entity = new VirtualCameraEntity(this);
            l_entity.BindScenePart(p_scenePart);

            return l_entity;
        }

        protected override VirtualCameraEntity CreateEntityForceId(List<Behaviour> p_data, int p_id)
        {
            VirtualCameraEntity l_entity = new VirtualCameraEntity(this, p_id);
            l_entity.CopyFeature(p_data);

            return l_entity;
        }
        /// <summary>
        /// Handles only CAMERA. It returns silently when the target is not a VirtualCameraEntity or
        /// the stored behaviour is not a CameraBehaviour. After copying, it reports the data
        /// update.
        /// </summary>
        protected override void PasteValue(ContextMenuItem<CopyDataHolder> p_item, Behaviour p_storedBehaviour)
        {
            if (p_item.Context.Feature == Feature.CAMERA)
            {
                if (p_item.Context.Entity is not VirtualCameraEntity l_entity)
                {
                    return;
                }

                if (p_storedBehaviour is not CameraBehaviour l_cameraBehaviour)
                    return;
                l_entity.AdditionalCameraHandler.CopyBehaviour(l_cameraBehaviour);
                OnEntitiesDataUpdated(p_item.Context.Entity);
            }
            else
            {
                base.PasteValue(p_item, p_storedBehaviour);
            }
        }
    }
}
