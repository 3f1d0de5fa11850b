/*
 * Scene entity of type ROBOT with no features or handlers of its own beyond those of SceneEntity.
 */
namespace XRTwin.Data
{
    public class RobotEntity : SceneEntity
    {
        public override EntityType EntityType => EntityType.ROBOT;

        internal RobotEntity(IEntityManagerInternal p_manager)
            : base(p_manager)
        {}

        internal RobotEntity(IEntityManagerInternal p_manager, int p_id)
            : base(p_manager, p_id)
        {}
    }
}
