// XRTwin's own namespaces that the first commit's files import but take no type from: one
// placeholder each so the imports resolve.
namespace XRTwin.NetworkSynchronizer { internal static class NamespacePlaceholder { } }
namespace XRTwin.Network.NetworkObjects { internal static class NamespacePlaceholder { } }
namespace XRTwin.AppLogic { internal static class NamespacePlaceholder { } }
namespace XRTwin.Data.Extensions { internal static class NamespacePlaceholder { } }
