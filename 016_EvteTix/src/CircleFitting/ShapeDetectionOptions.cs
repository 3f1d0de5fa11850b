namespace EvteTix.CircleFitting
{
    /// <summary>
    /// Configuration options for shape detection parameters.
    /// </summary>
    public class ShapeDetectionOptions
    {
        /// <summary>Maximum plane fitting residual in world units. Loops with deviation beyond this are rejected.</summary>
        public double MaxPlaneResidual { get; set; } = 1e-3;

        /// <summary>Maximum normalized circle residual (absolute residual / radius). Used as the primary circle acceptance criterion.</summary>
        public double MaxNormalizedCircleResidual { get; set; } = 0.1;

        /// <summary>Maximum absolute circle residual in world units. A loop is only accepted as a circle when this AND <see cref="MaxNormalizedCircleResidual"/> are satisfied.</summary>
        public double MaxCircleResidual { get; set; } = double.MaxValue;

        /// <summary>Minimum angular coverage in radians (~180°) that a candidate circle must span to be accepted.</summary>
        public float MinArcCoverageRadians { get; set; } = 3.141592653589793f;

        /// <summary>Maximum allowed circle radius as a multiple of the loop's 2D bounding-box diagonal. Rejects loops where the fit radius is implausibly large for the actual geometry (contaminated boundary loop).</summary>
        public float MaxCircleRadiusBboxFactor { get; set; } = 2f;

        /// <summary>Whether to deduplicate near-identical shapes (same type, same vertex count, matching center/radius/axis).</summary>
        public bool DeduplicateShapes { get; set; } = true;

        /// <summary>Maximum center distance in world units for two shapes to be considered duplicates.</summary>
        public float CenterTolerance { get; set; } = 1e-3f;

        /// <summary>Maximum radius difference in world units for two shapes to be considered duplicates.</summary>
        public float RadiusTolerance { get; set; } = 1e-3f;

        /// <summary>Maximum axis direction difference (as 1 - |dot|) for two shapes to be considered duplicates.</summary>
        public float AxisTolerance { get; set; } = 1e-3f;

        /// <summary>Whether to merge two circles whose axes lie on the same line (different centers along the axis).</summary>
        internal bool MergeCoaxialShapes { get; set; } = false;

        /// <summary>Maximum perpendicular distance between coax axes (used when <see cref="MergeCoaxialShapes"/> is true).</summary>
        internal float CoaxialCenterTolerance { get; set; } = 1e-3f;

        /// <summary>Whether to merge circles that share the same center (concentric pair), keeping the larger radius.</summary>
        internal bool MergeConcentricShapes { get; set; } = false;
    }
}
