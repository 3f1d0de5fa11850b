// Stands in for UnityEngine.Time: frame clock, advanced by the stand-in's frame loop.
namespace UnityEngine
{
    public partial class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static int frameCount { get; internal set; }
    }
}
