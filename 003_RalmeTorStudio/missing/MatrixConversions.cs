using xde_types;
using cysario.unity.utils;

namespace RalmeTor.Studio
{
    /// <summary>
    /// Conversions between the 3x3 matrices of the engine's Unity layer and the engine's
    /// matrix_double (rows x cols, row-major data), as the Studio's serializers write them.
    /// A Matrix3s goes out as the full symmetric 3x3 matrix. (In RalmeTor.Studio so that the
    /// serializers, all nested in it, find the extensions.)
    /// </summary>
    public static class MatrixConversions
    {
        public static matrix_double getAsXsmMatrix(this Matrix3 m)
        {
            return Make(m.m11, m.m12, m.m13, m.m21, m.m22, m.m23, m.m31, m.m32, m.m33);
        }

        public static matrix_double getAsXsmMatrix(this Matrix3s m)
        {
            return Make(m.m11, m.m12, m.m13, m.m12, m.m22, m.m23, m.m13, m.m23, m.m33);
        }

        public static void fillFromXsmMatrix(this Matrix3 m, matrix_double x)
        {
            var d = x.data;
            m.m11 = d[0]; m.m12 = d[1]; m.m13 = d[2];
            m.m21 = d[3]; m.m22 = d[4]; m.m23 = d[5];
            m.m31 = d[6]; m.m32 = d[7]; m.m33 = d[8];
        }

        public static void fillFromXsmMatrix(this Matrix3s m, matrix_double x)
        {
            var d = x.data;
            m.m11 = d[0]; m.m12 = d[1]; m.m13 = d[2];
            m.m22 = d[4]; m.m23 = d[5]; m.m33 = d[8];
        }

        static matrix_double Make(params double[] values)
        {
            var r = new matrix_double { rows = 3, cols = 3 };
            r.data.AddRange(values);
            return r;
        }
    }
}
