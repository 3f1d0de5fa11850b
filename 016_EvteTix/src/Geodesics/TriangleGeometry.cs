/*
 * Computes the cotangents of a triangle's three interior angles as dot product over cross-product
 * length of the two edge vectors leaving each corner, returning 0 for near-parallel edges.
 */
using System.Numerics;

namespace EvteTix.Geodesics
{
    /// <summary>
    /// Low-level triangle geometry primitives shared by geodesic discretisations.
    /// </summary>
    internal static class TriangleGeometry
    {
        public static (double CotA, double CotB, double CotC) Cotangents(Vector3 p_a, Vector3 p_b, Vector3 p_c, float p_minCrossLength)
        {
            double cotA = Cotangent(p_b - p_a, p_c - p_a, p_minCrossLength);
            double cotB = Cotangent(p_a - p_b, p_c - p_b, p_minCrossLength);
            double cotC = Cotangent(p_a - p_c, p_b - p_c, p_minCrossLength);
            return (cotA, cotB, cotC);
        }

        public static double Cotangent(Vector3 p_u, Vector3 p_v, float p_minCrossLength)
        {
            float cross = Vector3.Cross(p_u, p_v).Length();
            if (cross < p_minCrossLength)
            {
                return 0.0;
            }

            // This is cos/sin with the shared |u||v| cancelled: u = (1,0,0) and v = (1,1,0) give 1
            // / 1 = 1 for 45°.
            return (double)Vector3.Dot(p_u, p_v) / cross;
        }
    }
}
