/*
 * Provides an immutable axis-aligned box held as two corner vectors, Min and Max. Boxes can be
 * built from point sets, grown by a gap or merged, and tested for overlap. Volume and diagonal
 * length are derived from the corners.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace EvteTix
{
    /// <summary>
    /// Axis-Aligned Bounding Box
    /// </summary>
    public readonly struct Aabb
    {
        /// <summary>
        /// Nothing enforces Min &lt;= Max per axis. An inverted box is representable and is handled
        /// by Volume.
        /// </summary>
        public Vector3 Min { get; init; }
        public Vector3 Max { get; init; }

        public Aabb(Vector3 min, Vector3 max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>
        /// Seeds both corners with the first point and folds in the rest, so a single point gives a
        /// zero-size box.
        /// </summary>
        public static Aabb FromPoints(ReadOnlySpan<Vector3> points)
        {
            if (points.IsEmpty)
                throw new ArgumentException("Points collection cannot be empty.", nameof(points));

            var min = points[0];
            var max = points[0];

            for (int i = 1; i < points.Length; i++)
            {
                min = Vector3.Min(min, points[i]);
                max = Vector3.Max(max, points[i]);
            }

            return new Aabb(min, max);
        }

        /// <summary>
        /// An IEnumerable cannot be indexed, so the corners start at the float extremes and a flag
        /// detects an empty sequence, which throws like the span overload.
        /// </summary>
        public static Aabb FromPoints(IEnumerable<Vector3> points)
        {
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            bool hasPoints = false;

            foreach (var p in points)
            {
                hasPoints = true;
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }

            if (!hasPoints)
                throw new ArgumentException("Points collection cannot be empty.", nameof(points));

            return new Aabb(min, max);
        }

        /// <summary>
        /// Moves each face outward by gap on every axis. A negative gap shrinks the box and can
        /// invert it.
        /// </summary>
        public Aabb Expanded(float gap)
        {
            var delta = new Vector3(gap, gap, gap);
            return new Aabb(Min - delta, Max + delta);
        }

        public float Volume
        {
            get
            {
                var size = Max - Min;
                // Negative extents are clamped to zero, so for Min (0,0,0) and Max (2,-1,3) the
                // volume is 0 rather than -6.
                return MathF.Max(0, size.X) * MathF.Max(0, size.Y) * MathF.Max(0, size.Z);
            }
        }

        public float DiagonalLength => (Max - Min).Length();

        /// <summary>
        /// Gives the smallest box that contains both inputs, taken per axis.
        /// </summary>
        public static Aabb Union(Aabb a, Aabb b) =>
            new(Vector3.Min(a.Min, b.Min), Vector3.Max(a.Max, b.Max));

        /// <summary>
        /// Uses inclusive comparisons, so boxes that only touch on a face, edge or corner count as
        /// intersecting.
        /// </summary>
        public bool Intersects(Aabb other) =>
            Min.X <= other.Max.X && Max.X >= other.Min.X &&
            Min.Y <= other.Max.Y && Max.Y >= other.Min.Y &&
            Min.Z <= other.Max.Z && Max.Z >= other.Min.Z;
    }
}
