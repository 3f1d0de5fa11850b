/*
 * Scene entity of type ENVIRONMENT that ensures the ENVIRONMENT feature is present on top of the
 * base features, and clears its children with notifications.
 */
namespace XRTwin.Data
{
    public class EnvironmentEntity : SceneEntity
    {
        public override EntityType EntityType => EntityType.ENVIRONMENT;

        internal EnvironmentEntity(IEntityManagerInternal p_manager)
            : base(p_manager)
        {}

        internal EnvironmentEntity(IEntityManagerInternal p_manager, int p_id)
            : base(p_manager, p_id)
        {}

        protected override void ConfigureFeatures()
        {
            base.ConfigureFeatures();

            if (!HasFeature(Feature.ENVIRONMENT))
            {
                AddFeature(Feature.ENVIRONMENT);
            }
        }

        public override void Clear()
        {
            if (HasParent)
            {
                Parent.RemoveChild(this);
            }

            foreach (var l_entity in m_children)
            {
                // Unlike Entity.Clear, each detached child raises EntityReParented, because
                // SetParent notifies by default.
                l_entity.SetParent(null);
            }

            m_children.Clear();
        }
    }
}
