namespace System
{
    /// <summary>
    /// net48 lacks System.MathF: the single-precision functions EvteTix calls, over System.Math.
    /// </summary>
    internal static class MathF
    {
        public const float PI = 3.14159265f;

        public static float Abs(float x) => Math.Abs(x);

        public static float Max(float x, float y) => Math.Max(x, y);

        public static float Sqrt(float x) => (float)Math.Sqrt(x);

        public static float Cos(float x) => (float)Math.Cos(x);

        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);

        public static float Ceiling(float x) => (float)Math.Ceiling(x);
    }
}
