// XRTwin's own namespaces that xrsim's files import but take no type from: one placeholder each.
namespace XRTwin.Controllers.Output.UIElements { internal static class NamespacePlaceholder { } }
