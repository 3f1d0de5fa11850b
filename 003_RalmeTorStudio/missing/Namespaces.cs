// Namespaces of RalmeTor.Studio that files import but whose types none of the built files use: one
// placeholder type each, so that the using directives resolve. (Not RalmeTor.Studio.Utils: it would
// capture Utils.Plugins.Path, meant as RalmeTor.Core.Utils.)

namespace RalmeTor.Studio.Actions { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Studio.Assets.Utils { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Studio.Assets.Utils.Serialisation { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Studio.Interaction { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Studio.Runtime { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Studio.Serializer { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Studio.Serializer.assembly { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Studio.SerializerV6b { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Studio.SerializerV7b { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Studio.Serializers { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Studio.Settings { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Studio.XdeAPI { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }

// cysario.unity.tools is imported by XdeAsbTrajectoryReader (which ObjectManager uses) but none of
// its types is used: one placeholder type so that the using directive resolves.
namespace cysario.unity.tools { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    internal static class Placeholder { } }

// Namespace Brain: imported by XdeRigidBodySerializer (V5), none of its types is used.
namespace Brain { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
// Namespace cysario.unity._internal: imported by SerializerV7/XdeRigidBodySerializer, none of its types is used.
namespace cysario.unity._internal { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }

// RalmeTor.Studio namespace that XRTwin's CadexSettings imports but takes no type from.
namespace RalmeTor.Studio.Editor { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class EditorNamespacePlaceholder { } }

// A cysario namespace EnvironmentManager imports and takes no type from (its types are in
// cysario.unity.utils); declared here so the environment classes XRTwin's scene loader uses
// build.
namespace cysario.unity.util { internal static class StudioNamespacePlaceholder { } }
