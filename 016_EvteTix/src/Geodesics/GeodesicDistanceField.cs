namespace EvteTix.Geodesics
{
    /// <summary>
    /// Per-vertex geodesic distances from one or more source vertices, with convergence info.
    /// </summary>
    public readonly struct GeodesicDistanceField
    {
        /// <summary>
        /// One distance per vertex. Values are shifted so that the mean over the sources is zero.
        /// </summary>
        public float[] Distances { get; }
        /// <summary>
        /// True only when both linear solves reached their tolerance.
        /// </summary>
        public bool Converged { get; }

        internal GeodesicDistanceField(float[] p_distances, bool p_converged)
        {
            Distances = p_distances;
            Converged = p_converged;
        }
    }
}
