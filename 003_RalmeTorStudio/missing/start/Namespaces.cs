// cysario.unity.tools is imported by XdeAsbTrajectoryReader (which ObjectManager uses) but none of
// its types is used: one placeholder type so that the using directive resolves.
namespace cysario.unity.tools { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    internal static class Placeholder { } }
