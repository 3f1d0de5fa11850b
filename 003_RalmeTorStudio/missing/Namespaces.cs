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
