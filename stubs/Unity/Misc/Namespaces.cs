// Stands in for the namespaces Flux, Kinematics and Attributes, which Studio popups (Camera, Checker,
// Chrono) import from an asset that is not in the repo and take no type from: one placeholder type
// each, so that the using directives resolve.
namespace Flux { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    internal static class Placeholder { } }
namespace Kinematics { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    internal static class Placeholder { } }
namespace Attributes { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    internal static class Placeholder { } }
