/*
 * IModelConfiguration that gives every entity type the same permissions: the Default() hierarchy
 * and inspector settings, built once in the constructor. The type argument is ignored. The structs
 * are returned by value, so callers cannot change the stored defaults.
 */
namespace XRTwin.Data
{
    public class ModelConfiguration : IModelConfiguration
    {
        private HierarchyConfiguration m_defaultHierarchyConfiguration;
        private InspectorConfiguration m_defaultInspectorConfiguration;

        public ModelConfiguration()
        {
            m_defaultHierarchyConfiguration = HierarchyConfiguration.Default();

            m_defaultInspectorConfiguration = InspectorConfiguration.Default();
        }

        public HierarchyConfiguration GetHierarchyConfiguration(EntityType p_type)
        {
            return m_defaultHierarchyConfiguration;
        }

        public InspectorConfiguration GetInspectorConfiguration(EntityType p_type)
        {
            return m_defaultInspectorConfiguration;
        }
    }
}
