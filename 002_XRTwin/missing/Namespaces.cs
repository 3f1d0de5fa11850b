// XRTwin's own namespaces that the first commit's files import but take no type from: one
// placeholder each so the imports resolve.
namespace XRTwin.NetworkSynchronizer { internal static class NamespacePlaceholder { } }
namespace XRTwin.Network.NetworkObjects { internal static class NamespacePlaceholder { } }
namespace XRTwin.AppLogic { internal static class NamespacePlaceholder { } }
namespace XRTwin.Data.Extensions { internal static class NamespacePlaceholder { } }
namespace XRTwin.Common { internal static class NamespacePlaceholder { } }
namespace XRTwin.AppLogic.Menu { internal static class NamespacePlaceholder { } }
namespace XRTwin.PreCompiledUtils { internal static class NamespacePlaceholder { } }
namespace XRTwin.AppLogic.NetSync { internal static class NamespacePlaceholder { } }
namespace XRTwin.AppLogic.Serialization { internal static class NamespacePlaceholder { } }
namespace XRTwin.AppLogic.Windows.Data.Project { internal static class NamespacePlaceholder { } }
namespace XRTwin.Launcher { internal static class NamespacePlaceholder { } }
namespace XRTwin.AppLogic.Scene.Ergo { internal static class NamespacePlaceholder { } }
namespace XRTwin.AppLogic.Scene.OfflineProvenance { internal static class NamespacePlaceholder { } }
namespace XRTwin.Networking.Client { internal static class NamespacePlaceholder { } }
namespace XRTwin.Networking.Events { internal static class NamespacePlaceholder { } }
namespace XRTwin.Networking.Services { internal static class NamespacePlaceholder { } }
namespace XRTwin.Ergonomics { internal static class NamespacePlaceholder { } }
namespace XRTwin.Physics.Extension { internal static class NamespacePlaceholder { } }
namespace RalmeTor.Studio.Data { internal static class XRTwinNamespacePlaceholder { } }
namespace RalmeTor.Studio.Design { internal static class XRTwinNamespacePlaceholder { } }
namespace RalmeTor.Studio.Model { internal static class XRTwinNamespacePlaceholder { } }
namespace Interact.Server { internal static class XRTwinNamespacePlaceholder { } }
