using System.Collections.Generic;
using System.Numerics;

namespace EvteTix.MedialAxis
{
    public class MedialAxisResult
    {
        public bool IsCable { get; init; }

        /// <summary>
        /// Estimated cable diameter: twice the median of the per-step radii, or the cap diameter
        /// when no radii are available.
        /// </summary>
        public float Diameter { get; init; }

        /// <summary>
        /// Never set by Trace, so it keeps its default of false there.
        /// </summary>
        public bool IsTubular { get; init; }

        /// <summary>
        /// True if a loop or branch is detected.
        /// </summary>
        public bool HasLoop { get; init; }

        public CableRejectionCode RejectionCode { get; init; }

        public string? RejectionReason { get; init; }

        /// <summary>
        /// The full medial axis polyline (2 caps + interior centerline).
        /// </summary>
        public List<Vector3> Polyline { get; init; } = new();

        /// <summary>
        /// The samples along the interior medial axis centerline.
        /// </summary>
        public List<MedialAxisSample> Samples { get; init; } = new();

        /// <summary>
        /// The caps identified along the medial axis.
        /// </summary>
        public CableCapResult? Caps { get; init; }
    }
}
