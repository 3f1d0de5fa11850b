// Stand-in for the maker's LS.* libraries whose namespaces the suite names only in `using` lines:
// one placeholder type per namespace, so that those lines resolve. (Namespaces that hold a
// stand-in type or a sub-namespace need none.)
namespace LS.CADExchanger.Runtime { internal static class NamespacePlaceholder { } }
namespace LS.Common.Command { internal static class NamespacePlaceholder { } }
namespace LS.Common.Data { internal static class NamespacePlaceholder { } }
namespace LS.Common.Physics.DynamicsModule.Descriptors { internal static class NamespacePlaceholder { } }
namespace LS.Common.Physics.DynamicsModule.Inspector { internal static class NamespacePlaceholder { } }
namespace LS.Common.Physics.DynamicsModules { internal static class NamespacePlaceholder { } }
namespace LS.Common.Utils { internal static class NamespacePlaceholder { } }
namespace LS.DataStructure { internal static class NamespacePlaceholder { } }
namespace LS.IO { internal static class NamespacePlaceholder { } }
namespace LS.Launcher.UI { internal static class NamespacePlaceholder { } }
namespace LS.Media { internal static class NamespacePlaceholder { } }
namespace LS.Utility.Core { internal static class NamespacePlaceholder { } }
namespace LS.Utility.Extension { internal static class NamespacePlaceholder { } }
namespace LS.Utility.Extensions { internal static class NamespacePlaceholder { } }
namespace LS.Utility.Reflection { internal static class NamespacePlaceholder { } }
namespace LS.Utility.Thread { internal static class NamespacePlaceholder { } }
namespace LS.Utility.Unity.Runtime.Helpers { internal static class NamespacePlaceholder { } }
namespace LS.Utility.Unity.Runtime.Thread { internal static class NamespacePlaceholder { } }
namespace LS.XRSuite.DesignSystem.Launcher { internal static class NamespacePlaceholder { } }
namespace LS.XRSuite.DesignSystem.NavigationControler.Events { internal static class NamespacePlaceholder { } }
namespace LS.XRSuite.DesignSystem.Runtime.Launcher { internal static class NamespacePlaceholder { } }
namespace LS.XRSuite.NetworkData.Annotation { internal static class NamespacePlaceholder { } }
namespace LS.XRSuite.RuntimeEditor { internal static class NamespacePlaceholder { } }
namespace LS.XRTwin.Network.Data { internal static class NamespacePlaceholder { } }
namespace LS.XRTwin.UI.Configuration { internal static class NamespacePlaceholder { } }
namespace XRSuite.Core.IO { internal static class NamespacePlaceholder { } }
