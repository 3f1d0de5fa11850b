// Stands in for UnityEngine.Random (seeded pseudo-random numbers), UnityEngine.Assertions and the
// profiling markers (UnityEngine.Profiling.Profiler, Unity.Profiling.ProfilerMarker, which do nothing).
using System;

namespace UnityEngine
{
    public static partial class Random
    {
        /// <summary>
        /// Fixed seed, so every run gives the same sequence; Unity seeds its generator differently
        /// at each start.
        /// </summary>
        static System.Random s_Rng = new System.Random(0);
        /// <summary>
        /// Never 1, unlike Unity's, which can return 1.
        /// </summary>
        public static float value => (float)s_Rng.NextDouble();
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax) => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, valueMin, valueMax, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin, float alphaMax)
        {
            Color c = Color.HSVToRGB(Mathf.Lerp(hueMin, hueMax, value), Mathf.Lerp(saturationMin, saturationMax, value), Mathf.Lerp(valueMin, valueMax, value), true);
            c.a = Mathf.Lerp(alphaMin, alphaMax, value);
            return c;
        }
    }
}

namespace UnityEngine.Assertions
{
    // The suite imports UnityEngine.Assertions and UnityEngine.Assertions.Must but calls nothing in them.
    internal static class NamespacePlaceholder { }
}
namespace UnityEngine.Assertions.Must
{
    internal static class NamespacePlaceholder { }
}

namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        public static void BeginSample(string name) { }
        public static void EndSample() { }
    }
}
namespace Unity.Profiling
{
    public partial struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
    }
}
