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

// A namespace CadImporterEvteTix imports and takes no type from. It is GARTATRO.CadEx's, but it
// cannot be declared in GARTATRO.CadExchanger, where it would hide the FileReader class from the
// GARTATRO.CadEx.* namespaces; here it only serves XRTwin's import.
namespace GARTATRO.CadEx.FileReader { internal static class NamespacePlaceholder { } }

// XRTwin namespace SceneLoaderService imports and takes no type from.
namespace XRTwin.UI.MeshLibrary { internal static class XRProjectNamespacePlaceholder { } }

// XRTwin's own namespaces that IAsbMedia and CombinedMeshController import but take no type from: one placeholder each.
namespace XRTwin.Controllers.Output.UIElements { internal static class NamespacePlaceholder { } }
namespace XRTwin.ApplicationModel.Models { internal static class NamespacePlaceholder { } }
namespace XRTwin.Logging
{
    // CombinedMeshController aliases these two names and uses neither.
    internal interface ILogger { }
    internal static class Logger { }
}

// XRTwin's own namespaces that the mode states import but take no type from: one placeholder each
// so the imports resolve.
namespace XRTwin.Titan { internal static class NamespacePlaceholder { } }
namespace XRTwin.UI.Tooltips.LayoutInfo { internal static class NamespacePlaceholder { } }
