using System;
using System.Numerics;

namespace EvteTix.Algorithms
{
    internal static partial class KabschSolver
    {
        /// <summary>
        /// Kabsch core: both point sets are centred on their centroids, H = sum(src_i ⊗ tgt_i) is
        /// decomposed through the eigenvectors V of HᵀH and U = H·V / σ, and R = V·diag(1,1,d)·Uᵀ
        /// with d = sign(det V · det U), so the result is a proper rotation taking the centred
        /// source onto the centred target.
        /// </summary>
        private static Matrix4x4 ComputeRotationCore(ReadOnlySpan<Vector3> p_source, ReadOnlySpan<Vector3> p_target)
        {
            Vector3 l_srcCentroid = Vector3.Zero, l_tgtCentroid = Vector3.Zero;
            for (int i = 0; i < p_source.Length; i++)
            {
                l_srcCentroid += p_source[i];
                l_tgtCentroid += p_target[i];
            }
            l_srcCentroid /= p_source.Length;
            l_tgtCentroid /= p_source.Length;

            Span<float> l_h = stackalloc float[9];
            for (int i = 0; i < p_source.Length; i++)
            {
                Vector3 s = p_source[i] - l_srcCentroid, t = p_target[i] - l_tgtCentroid;
                l_h[0] += s.X * t.X; l_h[1] += s.X * t.Y; l_h[2] += s.X * t.Z;
                l_h[3] += s.Y * t.X; l_h[4] += s.Y * t.Y; l_h[5] += s.Y * t.Z;
                l_h[6] += s.Z * t.X; l_h[7] += s.Z * t.Y; l_h[8] += s.Z * t.Z;
            }

            Span<float> l_m = stackalloc float[9];
            ComputeHTH(l_h, l_m);

            Span<float> l_eigenvalues = stackalloc float[3];
            Span<float> l_v = stackalloc float[9];
            SymmetricEigenSolver3x3.Solve(l_m, l_eigenvalues, l_v);
            SymmetricEigenSolver3x3.SortDescending(l_eigenvalues, l_v);

            Span<float> l_u = stackalloc float[9];
            FillLeftSingularVectors(l_h, l_v, l_eigenvalues, l_u);

            float l_d = SymmetricEigenSolver3x3.Determinant(l_v) * SymmetricEigenSolver3x3.Determinant(l_u) < 0f ? -1f : 1f;
            return BuildMatrix(l_v, l_u, l_d);
        }
    }
}
