/*
 * Small helpers for Unity rects and vectors: growing a Rect to cover a point, lifting a Vector2 to
 * 3D, a per-component reciprocal, and swizzles that keep some axes of a Vector3 and zero the
 * others.
 */
using UnityEngine;

namespace GARTATRO.Tools
{
    public static class MathExtensions
    {
        /// <summary>
        /// Returns a copy grown just enough to contain the point. Rect is a struct, so the caller's
        /// rect is untouched. For example, (x 0, y 0, w 2, h 2) with the point (5, -1) becomes (0,
        /// -1, 5, 3).
        /// </summary>
        public static Rect Encapsulate(this Rect p_self, Vector2 p_point)
        {
            if (p_self.Contains(p_point))
                return p_self;

            if (p_point.x < p_self.x)
            {
                p_self.width += p_self.x - p_point.x;
                p_self.x = p_point.x;
            }

            // This check runs after the left edge may have moved, so it tests against the updated
            // right edge.
            if (p_point.x > p_self.x + p_self.width)
            {
                p_self.width = p_point.x - p_self.x;
            }

            if (p_point.y < p_self.y)
            {
                p_self.height += p_self.y - p_point.y;
                p_self.y = p_point.y;
            }

            if (p_point.y > p_self.y + p_self.height)
            {
                p_self.height = p_point.y - p_self.y;
            }

            return p_self;
        }

        public static Vector3 ToV3(this Vector2 p_self, float p_z)
        {
            return new Vector3(p_self.x, p_self.y, p_z);
        }

        /// <summary>
        /// A zero component gives an infinite result, as float division does.
        /// </summary>
        public static Vector3 Inverse(this Vector3 p_self)
        {
            return new Vector3(1.0f / p_self.x, 1.0f / p_self.y, 1.0f / p_self.z);
        }

        /// <summary>
        /// These helpers keep only the named axes. GetScreenBounds adds and subtracts them to reach
        /// the box corners.
        /// </summary>
        public static Vector3 x(this Vector3 p_self)
        {
            return new Vector3(p_self.x, 0.0f, 0.0f);
        }
        public static Vector3 y(this Vector3 p_self)
        {
            return new Vector3(0.0f, p_self.y, 0.0f);
        }
        public static Vector3 z(this Vector3 p_self)
        {
            return new Vector3(0.0f, 0.0f, p_self.z);
        }

        public static Vector3 xy(this Vector3 p_self)
        {
            return new Vector3(p_self.x, p_self.y, 0.0f);
        }

        public static Vector3 yz(this Vector3 p_self)
        {
            return new Vector3(0.0f, p_self.y, p_self.z);
        }

        public static Vector3 xz(this Vector3 p_self)
        {
            return new Vector3(p_self.x, 0.0f, p_self.z);
        }
    }
}
