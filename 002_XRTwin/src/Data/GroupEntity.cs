/*
 * Scene entity of type GROUP. After the base configuration it adds STATISTICS only when it is
 * missing, so configuring the entity again does not duplicate it.
 */
namespace XRTwin.Data
{
    public class GroupEntity : SceneEntity
    {
        public override EntityType EntityType => EntityType.GROUP;

        internal GroupEntity(IEntityManagerInternal p_manager)
            : base(p_manager)
        {}

        internal GroupEntity(IEntityManagerInternal p_manager, int p_id)
            : base(p_manager, p_id)
        {}

        protected override void ConfigureFeatures()
        {
            base.ConfigureFeatures();

            if (!HasFeature(Feature.STATISTICS))
            {
                AddFeature(Feature.STATISTICS);
            }
        }
    }
}
