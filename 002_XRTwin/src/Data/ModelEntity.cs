/*
 * Scene entity of type MODEL. After the base features it adds APPEARANCE, SHAPE and STATISTICS,
 * each only when missing, so an entity that already carries some of them, for example after
 * CopyFeature, gets no duplicates.
 */
namespace XRTwin.Data
{
	public class ModelEntity : SceneEntity
    {
		public override EntityType EntityType => EntityType.MODEL;

        internal ModelEntity (IEntityManagerInternal p_manager)
			: base(p_manager)
        {}

        internal ModelEntity(IEntityManagerInternal p_manager, int p_id ) 
            : base(p_manager, p_id )
        {}

        protected override void ConfigureFeatures()
        {
            base.ConfigureFeatures();

            if (!HasFeature(Feature.APPEARANCE))
            {
                AddFeature(Feature.APPEARANCE);
            }

            if (!HasFeature(Feature.SHAPE))
            {
                AddFeature(Feature.SHAPE);
            }

            if (!HasFeature(Feature.STATISTICS))
            {
                AddFeature(Feature.STATISTICS);
            }
        }
	}
}
