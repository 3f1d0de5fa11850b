// Stands in for UnityEngine.Time: frame clock, advanced by the stand-in's frame loop (UnityStandIn.Host).
namespace UnityEngine
{
    public partial class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// The host sets this value here. Unity reads it from a real clock that keeps running
        /// between frames.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        internal static float LevelLoadTime;
        public static int frameCount { get; internal set; }

        internal static void Reset() { time = deltaTime = unscaledTime = unscaledDeltaTime = realtimeSinceStartup = fixedTime = LevelLoadTime = 0f; frameCount = 0; timeScale = 1f; }
    }
}
