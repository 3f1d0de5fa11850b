// Stands in for XDE engine namespaces that the suite's files import with `using` but take no
// type from: one placeholder type each, so that the imports resolve.

namespace XdeXML { public static class XdeNamespacePlaceholder { } }
namespace xde_cs { public static class XdeNamespacePlaceholder { } }
namespace xde_cs.unity { public static class XdeNamespacePlaceholder { } }
namespace xmp { public static class XdeNamespacePlaceholder { } }
namespace mp_serialisation { public static class XdeNamespacePlaceholder { } }
namespace xsim_core_sdk_cs { public static class XdeNamespacePlaceholder { } }
namespace xsim_sdk_cs { public static class XdeNamespacePlaceholder { } }
namespace xsm_core_sdk_cs { public static class XdeNamespacePlaceholder { } }
namespace xsm_mp_serialisation { public static class XdeNamespacePlaceholder { } }
namespace wamp_cs { public static class XdeNamespacePlaceholder { } }
namespace xde_transform { public static class XdeNamespacePlaceholder { } }
namespace xde_sdk { public static class XdeNamespacePlaceholder { } }
namespace xde_rpc { public static class XdeNamespacePlaceholder { } }
namespace xde_plugin { public static class XdeNamespacePlaceholder { } }
namespace xdeio { public static class XdeNamespacePlaceholder { } }
namespace XdeCore { public static class XdeNamespacePlaceholder { } }
namespace XdeStudio { public static class XdeNamespacePlaceholder { } }
namespace XdeUnity { public static class XdeNamespacePlaceholder { } }
namespace XdeProject { public static class XdeNamespacePlaceholder { } }
namespace XdeCoreSerializer { public static class XdeNamespacePlaceholder { } }
namespace libxsm_mp_cs { public static class XdeNamespacePlaceholder { } }
namespace libxsm_mp_cs.msgs_mp.sdin { public static class XdeNamespacePlaceholder { } }
namespace libxsm_mp_cs.msgs_mp.sdout { public static class XdeNamespacePlaceholder { } }
namespace xde.core { public static class XdeNamespacePlaceholder { } }
namespace xde.commands.studio { public static class XdeNamespacePlaceholder { } }
namespace xde.runtime.timeline { public static class XdeNamespacePlaceholder { } }
namespace xde.control.unity { public static class XdeNamespacePlaceholder { } }
namespace xde.robots.robot_arm { public static class XdeNamespacePlaceholder { } }
namespace xde.devices.interfaces { public static class XdeNamespacePlaceholder { } }
namespace xde.utils { public static class XdeNamespacePlaceholder { } }
namespace xde.csm.model { public static class XdeNamespacePlaceholder { } }
namespace xde.dynamics { public static class XdeNamespacePlaceholder { } }
namespace xde.csharp { public static class XdeNamespacePlaceholder { } }
namespace xde.kinematics { public static class XdeNamespacePlaceholder { } }
namespace xde.serialization.msgpack { public static class XdeNamespacePlaceholder { } }
namespace xde_types.scene { public static class XdeNamespacePlaceholder { } }
namespace xde_types.synthesis { public static class XdeNamespacePlaceholder { } }
namespace xde_types.core.monitoring { public static class XdeNamespacePlaceholder { } }
namespace xsm.serialization { public static class XdeNamespacePlaceholder { } }
namespace BulletXde { public static class XdeNamespacePlaceholder { } }

// Stands in for the XDE engine's `cs` namespace, which PlayerAttach imports beside xsm and takes
// no type from: one placeholder type, so that the import resolves.
namespace cs { public static class XdeNamespacePlaceholder { } }
