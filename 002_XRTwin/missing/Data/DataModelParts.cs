// XRTwin's own data-model code, missing from the first commit: the behaviours and managers of
// the point-cloud and target entities, joined to Behaviour.CreateBehaviour and DataModelManagers.
// Other parts join theirs through the CreatePhysics*/CreateUser* hooks declared here.
namespace XRTwin.Data
{
    public abstract partial class Behaviour
    {
        static partial void CreateOtherBehaviour(Feature p_feature, EntityType p_entityType, ref Behaviour p_behaviour)
        {
            if (p_feature == Feature.POINTCLOUD)
                p_behaviour = new PointCloudBehaviour(p_feature);
            else if (p_feature == Feature.APPEARANCE && p_entityType == EntityType.POINTCLOUD)
                p_behaviour = new PCAppearanceBehaviour(p_feature);
            CreateCameraBehaviour(p_feature, ref p_behaviour);
            CreatePhysicsBehaviour(p_feature, p_entityType, ref p_behaviour);
            CreateUserBehaviour(p_feature, p_entityType, ref p_behaviour);
            CreateWebserviceBehaviour(p_feature, ref p_behaviour);
        }

        /// <summary>The webservice behaviours (Webservices.cs).</summary>
        static partial void CreateWebserviceBehaviour(Feature p_feature, ref Behaviour p_behaviour);

        /// <summary>The virtual camera's behaviour (CameraBehaviour.cs, built with AdditionalCamera).</summary>
        static partial void CreateCameraBehaviour(Feature p_feature, ref Behaviour p_behaviour);

        /// <summary>The rigid-body and shape behaviours, built with the physics part.</summary>
        static partial void CreatePhysicsBehaviour(Feature p_feature, EntityType p_entityType, ref Behaviour p_behaviour);

        /// <summary>The user behaviours, built with the parts they need.</summary>
        static partial void CreateUserBehaviour(Feature p_feature, EntityType p_entityType, ref Behaviour p_behaviour);
    }

    public partial class DataModelManagers
    {
        public PointCloudEntityManager PointClouds { get; private set; }
        public TargetEntityManager Targets { get; private set; }

        partial void CreateOtherManagers(XRModelConfiguration p_configuration)
        {
            All.Add(PointClouds = new PointCloudEntityManager("PointCloud", p_configuration));
            All.Add(Targets = new TargetEntityManager("Target", p_configuration));
            CreateCameraManagers(p_configuration);
            CreatePhysicsManagers(p_configuration);
            CreateUserManagers(p_configuration);
        }

        /// <summary>The virtual camera manager (CameraBehaviour.cs, built with AdditionalCamera).</summary>
        partial void CreateCameraManagers(XRModelConfiguration p_configuration);

        /// <summary>The rigid-body managers, built with the physics part.</summary>
        partial void CreatePhysicsManagers(XRModelConfiguration p_configuration);

        /// <summary>The player managers, built with the parts they need.</summary>
        partial void CreateUserManagers(XRModelConfiguration p_configuration);
    }
}
