using System.Numerics;

namespace EvteTix
{
    /// <summary>
    /// Oriented Bounding Box.
    /// </summary>
    public readonly struct Obb
    {
        /// <summary>Center of the bounding box.</summary>
        public Vector3 Center { get; init; }

        /// <summary>4x4 rotation matrix.</summary>
        public Matrix4x4 Rotation { get; init; }

        /// <summary>Half extents, add/subtract from Center in OBB space for a min/max range.</summary>
        public Vector3 HalfExtents { get; init; }

        /// <summary>
        /// Values are stored as given; the sign of the half extents is not checked.
        /// </summary>
        public Obb(Vector3 center, Matrix4x4 rotation, Vector3 halfExtents)
        {
            Center = center;
            Rotation = rotation;
            HalfExtents = halfExtents;
        }

        /// <summary>
        /// Full edge lengths are twice the half extents. Example: halves (1, 2, 3) give 2·4·6 = 48.
        /// </summary>
        public float Volume => 8 * HalfExtents.X * HalfExtents.Y * HalfExtents.Z;
    }
}
