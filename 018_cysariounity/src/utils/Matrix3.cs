namespace cysario.unity.utils
{
    /// <summary>
    /// A 3x3 matrix of doubles, row-major fields m11..m33 (rigid-body inertia axes in the Studio's
    /// metadata and scene files).
    /// </summary>
    public class Matrix3
    {
        public double m11, m12, m13, m21, m22, m23, m31, m32, m33;

        public static Matrix3 identity()
        {
            return new Matrix3 { m11 = 1, m22 = 1, m33 = 1 };
        }
    }

    /// <summary>
    /// A symmetric 3x3 matrix stored by its upper triangle (a rigid body's inertia matrix).
    /// </summary>
    public class Matrix3s
    {
        public double m11, m12, m13, m22, m23, m33;
    }
}
