using System.Collections.Generic;
using System.Numerics;

namespace EvteTix.Triangulation.Internal
{
    /// <summary>Double-precision 2D point used by the exact predicates.</summary>
    internal readonly struct Vec2d
    {
        public readonly double X;
        public readonly double Y;

        public Vec2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public Vector2 ToVector2() => new Vector2((float)X, (float)Y);
    }

    /// <summary>Side of a directed line a point lies on.</summary>
    internal enum PtLineLocation
    {
        Left,
        Right,
        OnLine
    }

    /// <summary>
    /// Where a point lies relative to a triangle. OnEdge1..3 are consecutive:
    /// GeometricPredicates.EdgeNeighborIndex subtracts OnEdge1.
    /// </summary>
    internal enum PtTriLocation
    {
        Inside,
        Outside,
        OnEdge1,
        OnEdge2,
        OnEdge3,
        OnVertex
    }

    /// <summary>Finds the stored point nearest to a query position.</summary>
    internal interface INearPointLocator
    {
        bool IsEmpty { get; }

        void Initialize(IReadOnlyList<Vec2d> p_points);

        void AddPoint(int p_index, IReadOnlyList<Vec2d> p_points);

        int NearPoint(Vec2d p_pos, IReadOnlyList<Vec2d> p_points);
    }
}
