/*
 * Represents a drawing entity whose only addition to the base entity is an appearance feature,
 * checked after the base features are configured; both constructors pass straight to the base.
 */
namespace XRTwin.Data
{
    /// <summary>
    /// Represents a drawing on a DrawingBoard.
    /// </summary>
    public class DrawingEntity : SceneEntity
    {
        #region ISceneEntity 
        public override EntityType EntityType => EntityType.DRAWING;
        #endregion

        #region Constructor
        internal DrawingEntity(IEntityManagerInternal p_manager) : base(p_manager) { }

        internal DrawingEntity(IEntityManagerInternal p_manager, int p_id) : base(p_manager, p_id) { }
        #endregion

        #region ISceneEntity
        protected override void ConfigureFeatures()
        {
            // Runs first so the appearance check below sees the features the base has already set
            // up.
            base.ConfigureFeatures();

            // Drawing
            if (!this.HasFeature(Feature.APPEARANCE))
            {
                this.AddFeature(Feature.APPEARANCE);
            }
        }
        #endregion
    }
}
