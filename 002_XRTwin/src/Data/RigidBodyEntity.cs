/*
 * Scene entity of type RIGIDBODY that adds PHYSICS and STATISTICS features and builds a rigid body
 * handler and an actuator handler, both over the entity's TransformHandler.
 */
namespace XRTwin.Data
{
    public class RigidBodyEntity : SceneEntity
    {
        private RigidBodyHandler m_rigidBodyHandler;
        private ActuatorHandler m_actuatorHandler;

        public override EntityType EntityType => EntityType.RIGIDBODY;

        public RigidBodyHandler RigidBodyHandler => m_rigidBodyHandler;

        public ActuatorHandler ActuatorHandler => m_actuatorHandler;

        internal RigidBodyEntity(IEntityManagerInternal p_manager)
            : base(p_manager)
        {}

        internal RigidBodyEntity(IEntityManagerInternal p_manager, int p_id)
            : base(p_manager, p_id)
        {}

        protected override void ConfigureFeatures()
        {
            base.ConfigureFeatures();

            if (!HasFeature(Feature.PHYSICS))
            {
                AddFeature(Feature.PHYSICS);
            }

            if (!HasFeature(Feature.STATISTICS))
            {
                AddFeature(Feature.STATISTICS);
            }
        }

        protected override void ConfigureHandlers()
        {
            // Base configuration runs before TransformHandler is passed to both handlers below.
            base.ConfigureHandlers();

            // The as cast yields null when the manager is not a RigidBodyEntityManager, and that
            // null is passed on to RigidBodyHandler.
            var l_manager = Manager as RigidBodyEntityManager;
            m_rigidBodyHandler = new RigidBodyHandler(TransformHandler, l_manager, this);
            m_actuatorHandler = new ActuatorHandler(this, TransformHandler);
        }
    }
}
