using System;

namespace EvteTix.CircleFitting
{
    /// <summary>
    /// Table lookup picks the entry closest to the measurement among those whose tolerance band
    /// contains it; only on an exact tie does the earlier entry in declaration order win.
    /// </summary>
    public static class HexagonNutSizes
    {
        /// <summary>
        /// Standard metric and imperial nut size across flats (mm).
        /// Order: M3..M24 by label, then 1/4"..3/4" by increasing size.
        /// </summary>
        public static readonly (string Name, float AcrossFlats, float Tolerance)[] StandardSizes =
        {
            // Metric
            ("M3", 5.5f, 0.3f),
            ("M4", 7.0f, 0.3f),
            ("M5", 8.0f, 0.3f),
            ("M6", 10.0f, 0.3f),
            ("M8", 13.0f, 0.4f),
            ("M10", 16.0f, 0.4f),
            ("M10", 17.0f, 0.4f),
            ("M12", 18.0f, 0.4f),
            ("M12", 19.0f, 0.4f),
            ("M16", 24.0f, 0.5f),
            ("M20", 30.0f, 0.6f),
            ("M24", 36.0f, 0.7f),

            // Imperial (Fractional inch)
            ("1/4\"", 11.11f, 0.4f),
            ("5/16\"", 12.7f, 0.4f),
            ("3/8\"", 14.29f, 0.4f),
            ("7/16\"", 16.67f, 0.4f),
            ("1/2\"", 19.05f, 0.5f),
            ("9/16\"", 21.43f, 0.5f),
            ("5/8\"", 23.81f, 0.5f),
            ("3/4\"", 28.58f, 0.6f),
        };

        /// <summary>
        /// Match an across-flats measurement to the closest hex nut size.
        /// Returns the size name if within tolerance, or null if no match.
        /// </summary>
        /// <param name="acrossFlatsMM">Measured across-flats in millimeters.</param>
        /// <returns>Size name or null (e.g., "M6", "M12", "3/8\"").</returns>
        public static string? MatchSize(float acrossFlatsMM)
        {
            // Linear scan keeps the closest size within tolerance, e.g. 16.6 lies within both
            // "M10" at 17.0 and "7/16\"" at 16.67, and "7/16\"" is chosen as the nearer.
            string? best = null;
            float bestDiff = float.MaxValue;
            foreach (var (name, expected, tolerance) in StandardSizes)
            {
                float diff = Math.Abs(acrossFlatsMM - expected);
                if (diff <= tolerance && diff < bestDiff)
                {
                    best = name;
                    bestDiff = diff;
                }
            }
            // Null means no entry's band contains the value, including NaN input since every
            // comparison with NaN is false.
            return best;
        }
    }
}
