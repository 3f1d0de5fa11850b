// A cysario namespace EnvironmentManager imports and takes no type from (its types are in
// cysario.unity.utils); declared here so the environment classes XRTwin's scene loader uses
// build.
namespace cysario.unity.util { internal static class StudioNamespacePlaceholder { } }
