using System;
using System.Collections.Generic;
using System.Numerics;

namespace EvteTix.CircleFitting
{
    /// <summary>
    /// A cache of detected shapes consolidated from a mesh's boundary loops.
    /// </summary>
    public class ShapeCache
    {
        private readonly List<Shape> _shapes;
        private readonly Vector3[] _vertices;

        /// <summary>
        /// Gets all cached shapes.
        /// </summary>
        public IReadOnlyList<Shape> Shapes => _shapes;

        /// <summary>
        /// Creates a new shape cache.
        /// </summary>
        /// <param name="shapes">The detected shapes to cache.</param>
        /// <param name="vertices">The vertex array the shapes reference by index.</param>
        public ShapeCache(List<Shape> shapes, Vector3[] vertices)
        {
            _shapes = shapes ?? throw new ArgumentNullException(nameof(shapes));
            _vertices = vertices ?? throw new ArgumentNullException(nameof(vertices));
        }

        /// <summary>
        /// Returns the shape whose perpendicular distance to <paramref name="hitPoint"/> is smallest
        /// and below <paramref name="maxDistance"/>, or <c>null</c> if there is none.
        /// </summary>
        public Shape? GetClosestShape(Vector3 hitPoint, float maxDistance = float.MaxValue)
        {
            // An empty cache returns null without evaluating any distance.
            if (_shapes.Count == 0)
                return null;

            Shape? closest = null;
            // Starting at maxDistance makes the bound exclusive: a shape at exactly maxDistance is
            // not returned.
            float closestDist = maxDistance;

            for (int i = 0; i < _shapes.Count; i++)
            {
                Shape s = _shapes[i];
                float dist = s.DistanceToPoint(hitPoint, _vertices);
                // Strict less-than keeps the earliest shape on ties, so list order decides between
                // equally distant shapes.
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closest = s;
                }
            }

            return closest;
        }

        /// <summary>
        /// Returns every shape within <paramref name="maxDistance"/> of <paramref name="hitPoint"/>, paired
        /// with its distance, sorted ascending by distance. Empty list when nothing is in range.
        /// </summary>
        public List<(Shape Shape, float Distance)> GetShapesWithinDistance(Vector3 hitPoint, float maxDistance)
        {
            var results = new List<(Shape, float)>();
            if (_shapes.Count == 0)
                return results;

            for (int i = 0; i < _shapes.Count; i++)
            {
                Shape s = _shapes[i];
                float dist = s.DistanceToPoint(hitPoint, _vertices);
                // Unlike GetClosestShape this bound is inclusive, so a shape at exactly
                // maxDistance appears here but not there.
                if (dist <= maxDistance)
                    results.Add((s, dist));
            }

            // List.Sort is not stable, so shapes at equal distance may come back in any order.
            results.Sort((a, b) => a.Item2.CompareTo(b.Item2));
            return results;
        }
    }
}
