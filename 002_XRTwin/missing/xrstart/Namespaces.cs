// XRTwin's own namespaces that the mode states import but take no type from: one placeholder each
// so the imports resolve.
namespace XRTwin.Titan { internal static class NamespacePlaceholder { } }
namespace XRTwin.UI.Tooltips.LayoutInfo { internal static class NamespacePlaceholder { } }
