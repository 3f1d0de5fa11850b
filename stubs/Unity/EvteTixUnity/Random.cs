// Stands in for UnityEngine.Random (ColorHSV, as EvteTix.Unity's instance colouring uses it),
// drawn from System.Random.
namespace UnityEngine
{
    public static partial class Random
    {
        static readonly System.Random s_Rng = new System.Random();

        static float Range(float min, float max) => min + (float)s_Rng.NextDouble() * (max - min);

        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax)
            => Color.HSVToRGB(Range(hueMin, hueMax), Range(saturationMin, saturationMax), Range(valueMin, valueMax), true);
    }
}
