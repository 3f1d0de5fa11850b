// XRTwin's own data-model code, missing from the first commit: the per-entity handlers every
// bound scene entity builds (web-service subscriber and publisher, part source).
namespace XRTwin.Data
{
    /// <summary>Receives web-service values for an entity and applies them through its transform handler.</summary>
    public partial class NetworkSubscriberHandler
    {
        protected readonly SceneEntity m_entity;
        private readonly ITransformHandler m_transformHandler;

        public NetworkSubscriberHandler(SceneEntity p_entity, ITransformHandler p_transformHandler)
        {
            m_entity = p_entity;
            m_transformHandler = p_transformHandler;
            SyncWithData();
        }
    }

    /// <summary>Publishes an entity's values to the web services.</summary>
    public partial class NetworkPublisherHandler
    {
        protected readonly SceneEntity m_entity;
        private readonly ITransformHandler m_transformHandler;

        public NetworkPublisherHandler(SceneEntity p_entity, ITransformHandler p_transformHandler)
        {
            m_entity = p_entity;
            m_transformHandler = p_transformHandler;
            SyncWithData();
        }
    }

    /// <summary>Makes an entity a source of parts spawned during simulation.</summary>
    public class PartSourceHandler
    {

        public PartSourceHandler(ITransformHandler p_transformHandler)
        {
        }

        /// <summary>How many copies of the part the source makes (edited in PartSourceComponent).</summary>
        public int DuplicateNumCopies { get; set; } = 1;
    }
}
