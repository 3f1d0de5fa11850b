// Namespaces of RalmeTor that files import but whose types none of the built files use: one
// placeholder type each, so that the using directives resolve.

namespace RalmeTor.Accessory { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    /// <summary>
    /// Every namespace here gets a class with the same simple name, Placeholder. That is legal
    /// because each class lives in its own namespace. A file that imports two of these namespaces
    /// can no longer use the bare name Placeholder without qualifying it. Being static and empty,
    /// the class cannot be instantiated, inherited or given instance members.
    /// </summary>
    public static class Placeholder { } }
namespace RalmeTor.Api { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Common { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Core.Attributes { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Core.Collision.Physics { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    /// <summary>
    /// Because RalmeTor.Core.Collision.Physics is declared, the simple name Physics binds to this
    /// namespace inside RalmeTor.Core.Collision or any namespace below it. That lookup happens
    /// before any using directive of the file is consulted. So code declared there that means
    /// UnityEngine.Physics has to write it qualified.
    /// </summary>
    public static class Placeholder { } }
namespace RalmeTor.Core.Commands { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Core.Converter { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Core.Electrics.Sensors { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Core.Joint { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Core.Mechanics { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    /// <summary>
    /// The five RalmeTor.Core.Mechanics.* declarations below also declare this namespace as their
    /// parent. An import of RalmeTor.Core.Mechanics would therefore already resolve through them
    /// alone. This class gives the parent namespace a type of its own as well.
    /// </summary>
    public static class Placeholder { } }
namespace RalmeTor.Core.Mechanics.Conveyor { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Core.Mechanics.Exploding { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Core.Mechanics.Generator { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Core.Mechanics.Hybrid { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Core.Mechanics.Pickpose { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Core.Mechanics.Radar { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Core.Plot { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Core.Scene { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Core.Utilities { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    /// <summary>
    /// RalmeTor.Core.Utilities is a different namespace from RalmeTor.Core.Utils, whose
    /// XdeCalibrationTool and XdeConveyorCreator the Studio scenes add as components. This class
    /// adds nothing to RalmeTor.Core.Utils.
    /// </summary>
    public static class Placeholder { } }
namespace RalmeTor.Extension { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.IOController { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Import { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Language { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Mathematics { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Robotics { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Serialisation { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    /// <summary>
    /// RalmeTor.Serialisation and RalmeTor.Serialization.LiveSync are distinct namespaces whose
    /// names differ in one letter. A using directive must match the spelling exactly, so each needs
    /// its own declaration.
    /// </summary>
    public static class Placeholder { } }
namespace RalmeTor.Serialization.LiveSync { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Template { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Tools { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.UI { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
namespace RalmeTor.Unity { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    /// <summary>
    /// With RalmeTor.Unity declared, a qualified name starting with "Unity." written inside any
    /// RalmeTor namespace binds to RalmeTor.Unity first. A top-level Unity namespace then has to be
    /// reached through global::. Names such as UnityEngine are not affected, because lookup matches
    /// whole identifiers.
    /// </summary>
    public static class Placeholder { } }
