/*
 * A rigid transform made of a position and a rotation. It composes frames, maps points, and copies
 * poses to and from Unity transforms in world or local space. Products chain frames, and the
 * inverse undoes one, so d.inverse * d yields the identity up to float rounding.
 */
using UnityEngine;

namespace cysario.unity.math
{
    /// <summary>
    /// A rigid displacement (frame): a position and a rotation, in float. Composition reads
    /// right to left: (a * b) maps a point through b, then through a.
    /// </summary>
    public struct Displacement
    {
        public Vector3 position;
        public Quaternion rotation;

        public Displacement(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Displacement(float px, float py, float pz, float qx, float qy, float qz, float qw)
            : this(new Vector3(px, py, pz), new Quaternion(qx, qy, qz, qw)) { }

        public static Displacement identity => new Displacement(Vector3.zero, Quaternion.identity);

        public Displacement inverse
        {
            get
            {
                Quaternion inv = Quaternion.Inverse(rotation);
                // Rotating the negated position back undoes the translation: for position (1,0,0)
                // and identity rotation, the inverse moves by (-1,0,0).
                return new Displacement(inv * -position, inv);
            }
        }

        public static Displacement operator *(Displacement a, Displacement b)
        {
            // b's position is rotated into a's frame before a's offset is added. The rotation
            // product follows the same order, because Unity's quaternion product applies the right
            // operand first.
            return new Displacement(a.position + a.rotation * b.position, a.rotation * b.rotation);
        }

        public static Vector3 operator *(Displacement d, Vector3 point)
        {
            // Rotates the point first, then translates it.
            return d.position + d.rotation * point;
        }

        public static Displacement FromTransformWorld(Transform t) => new Displacement(t.position, t.rotation);

        public static Displacement FromTransformLocal(Transform t) => new Displacement(t.localPosition, t.localRotation);

        /// <summary>
        /// Setting world values leaves Unity to derive the local ones from the current parent.
        /// </summary>
        public void ToTransformWorld(Transform t)
        {
            t.position = position;
            t.rotation = rotation;
        }

        public void ToTransformLocal(Transform t)
        {
            t.localPosition = position;
            t.localRotation = rotation;
        }
    }
}
