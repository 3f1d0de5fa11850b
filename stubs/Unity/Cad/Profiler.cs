// Stands in for UnityEngine.Profiling.Profiler: samples are not recorded.
namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static void BeginSample(string name) { }
        public static void EndSample() { }
    }
}
