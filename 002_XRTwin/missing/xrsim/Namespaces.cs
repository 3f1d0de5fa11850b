// XRTwin's own namespaces that IAsbMedia and CombinedMeshController import but take no type from: one placeholder each.
namespace XRTwin.Controllers.Output.UIElements { internal static class NamespacePlaceholder { } }
namespace XRTwin.ApplicationModel.Models { internal static class NamespacePlaceholder { } }
namespace XRTwin.Logging
{
    // CombinedMeshController aliases these two names and uses neither.
    internal interface ILogger { }
    internal static class Logger { }
}
