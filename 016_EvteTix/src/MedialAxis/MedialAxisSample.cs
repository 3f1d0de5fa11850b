using System.Numerics;

namespace EvteTix.MedialAxis
{
    /// <summary>
    /// One sample along the traced medial axis centerline.
    /// </summary>
    public readonly struct MedialAxisSample
    {
        public Vector3 Center { get; }

        public float Radius { get; }

        /// <summary>
        /// 0 for samples from 3D tracing; only slice-based samples carry a 2D fit residual.
        /// </summary>
        public double NormalizedResidual { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MedialAxisSample"/> struct.
        /// </summary>
        /// <param name="p_center">Centerline position.</param>
        /// <param name="p_radius">Local cable radius at this position.</param>
        /// <param name="p_normalizedResidual">Slice fit residual (2D when sampled from a plane slice). 0 in 3D sampling.</param>
        public MedialAxisSample(Vector3 p_center, float p_radius, double p_normalizedResidual)
        {
            Center = p_center;
            Radius = p_radius;
            NormalizedResidual = p_normalizedResidual;
        }
    }
}
