/*
 * A scene entity of type VIRTUAL_CAMERA that makes sure it has the CAMERA feature. When its
 * handlers are set up, it wraps the camera behaviour, the scene part's AdditionalCamera component
 * and its manager in an AdditionalCameraHandler, which is exposed read-only.
 */
using UnityEngine;

namespace XRTwin.Data
{
    public class VirtualCameraEntity : SceneEntity
    {
        private AdditionalCameraHandler m_additionalCameraHandler;

        public override EntityType EntityType => EntityType.VIRTUAL_CAMERA;

        internal VirtualCameraEntity(IEntityManagerInternal p_manager) : base(p_manager)
        {
        }

        internal VirtualCameraEntity(IEntityManagerInternal p_manager, int p_id) : base(p_manager, p_id)
        {
        }

        protected override void ConfigureFeatures()
        {
            base.ConfigureFeatures();

            if (!HasFeature(Feature.CAMERA))
            {
                AddFeature(Feature.CAMERA);
            }
        }

        protected override void ConfigureHandlers()
        {
            base.ConfigureHandlers();

            // Stays null if no CameraBehaviour is found for CAMERA, and is then passed to the
            // handler as null.
            CameraBehaviour p_cameraBehaviour = null;
            this.TryGetBehaviour(Feature.CAMERA, out p_cameraBehaviour);

            // The as cast gives null when the owning manager is not a VirtualCameraEntityManager,
            // rather than throwing.
            m_additionalCameraHandler = new AdditionalCameraHandler(p_cameraBehaviour, ScenePart.GetComponent<AdditionalCamera>(), m_manager as VirtualCameraEntityManager);
        }

        public AdditionalCameraHandler AdditionalCameraHandler => m_additionalCameraHandler;
    }
}
