/*
 * Extension methods that copy vectors component by component between System.Numerics and
 * UnityEngine, in both directions, for two, three and four components. Both sides store
 * single-precision floats, so a round trip returns the same values.
 */
using UnityEngine;

namespace EvteTix.Unity
{
    public static class UnityVectorConverters
    {
        public static Vector2 ToUnity(this System.Numerics.Vector2 p_v)
        {
            return new Vector2(p_v.X, p_v.Y);
        }

        public static Vector3 ToUnity(this System.Numerics.Vector3 p_v)
        {
            return new Vector3(p_v.X, p_v.Y, p_v.Z);
        }

        public static Vector4 ToUnity(this System.Numerics.Vector4 p_v)
        {
            return new Vector4(p_v.X, p_v.Y, p_v.Z, p_v.W);
        }

        /// <summary>
        /// Unity exposes lower-case fields x, y, z and w, which map one to one onto the Numerics
        /// fields X, Y, Z and W.
        /// </summary>
        public static System.Numerics.Vector2 ToNumerics(this Vector2 p_v)
        {
            return new System.Numerics.Vector2(p_v.x, p_v.y);
        }

        public static System.Numerics.Vector3 ToNumerics(this Vector3 p_v)
        {
            return new System.Numerics.Vector3(p_v.x, p_v.y, p_v.z);
        }

        public static System.Numerics.Vector4 ToNumerics(this Vector4 p_v)
        {
            return new System.Numerics.Vector4(p_v.x, p_v.y, p_v.z, p_v.w);
        }
    }
}
