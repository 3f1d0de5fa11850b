using System;
using System.Numerics;

namespace EvteTix.CircleFitting
{
    /// <summary>
    /// Simple 2D point structure.
    /// </summary>
    public struct Point2D
    {
        public float X { get; set; }
        public float Y { get; set; }

        public Point2D(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static float Distance(Point2D a, Point2D b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            // Computed in float and widened to double only for the square root.
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
    }

    /// <summary>
    /// Represents a fitted circle with center and radius.
    /// </summary>
    public struct Circle
    {
        public Point2D Center { get; set; }
        public float Radius { get; set; }

        public Circle(Point2D center, float radius)
        {
            Center = center;
            Radius = radius;
        }

        /// <summary>
        /// Checks if a point lies within the circle.
        /// </summary>
        public bool Contains(Point2D point)
        {
            // Points exactly on the boundary count as inside.
            return Point2D.Distance(Center, point) <= Radius;
        }

        public override string ToString()
        {
            return $"Circle(Center: ({Center.X}, {Center.Y}), Radius: {Radius})";
        }
    }
}
