// Namespaces of the runtime editor (and the GARTATRO utility namespaces) that XRTwin's files import but take no type from; one
// placeholder each so the imports resolve.
namespace GARTATRO.RuntimeEditor.Controllers { internal static class NamespacePlaceholder { } }
namespace GARTATRO.RuntimeEditor.DialogWindow { internal static class NamespacePlaceholder { } }
namespace GARTATRO.RuntimeEditor.Graphics { internal static class NamespacePlaceholder { } }
namespace GARTATRO.RuntimeEditor.Inspector { internal static class NamespacePlaceholder { } }
namespace GARTATRO.RuntimeEditor.Inspector.Viewers { internal static class NamespacePlaceholder { } }
namespace GARTATRO.RuntimeEditor.Key { internal static class NamespacePlaceholder { } }
namespace GARTATRO.RuntimeEditor.ModelView { internal static class NamespacePlaceholder { } }
namespace GARTATRO.RuntimeEditor.Models { internal static class NamespacePlaceholder { } }
namespace GARTATRO.RuntimeEditor.RecordActions { internal static class NamespacePlaceholder { } }
namespace GARTATRO.RuntimeEditor.SceneView { internal static class NamespacePlaceholder { } }
namespace GARTATRO.RuntimeEditor.Window.Common.DialogWindow { internal static class NamespacePlaceholder { } }
namespace GARTATRO.RuntimeEditor.Window.Utilities { internal static class NamespacePlaceholder { } }
namespace GARTATRO.Utility { internal static class NamespacePlaceholder { } }
namespace GARTATRO.Utility.Unity { internal static class NamespacePlaceholder { } }
namespace GARTATRO.ModelView { internal static class NamespacePlaceholder { } }
namespace GARTATRO.Foundation.Extensions { internal static class NamespacePlaceholder { } }
namespace RuntimeEditor { internal static class NamespacePlaceholder { } }
