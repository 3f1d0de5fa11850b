// cysario namespaces that Studio files import but take no type from: one placeholder type each, so
// that the using directives resolve.
namespace cysario.unity.util { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    internal static class Placeholder { } }
namespace cysario.unity.kinematics { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    internal static class Placeholder { } }
