// Namespace Brain: imported by XdeRigidBodySerializer (V5), none of its types is used.
namespace Brain { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
// Namespace cysario.unity._internal: imported by SerializerV7/XdeRigidBodySerializer, none of its types is used.
namespace cysario.unity._internal { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
