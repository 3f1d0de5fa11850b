using System;
using System.Numerics;
using EvteTix.GeoCore;

namespace EvteTix.Algorithms
{
    /// <summary>
    /// Computes the rotation-only orientation that best maps one mesh's positions onto another's,
    /// per the Kabsch algorithm via SVD. Reflections are excluded by construction.
    /// </summary>
    internal static partial class KabschSolver
    {
        /// <summary>
        /// Computes the rotation that best aligns the source positions to the target,
        /// subject to a proper rotation constraint (det(R) = +1, no reflection).
        /// Both inputs must share the same vertex count; positions correspond by index.
        /// </summary>
        /// <param name="p_source">Source mesh, whose positions are rotated.</param>
        /// <param name="p_target">Target mesh, whose positions are the alignment reference.</param>
        /// <returns>
        /// Transformation matrix with rotation in the upper-left 3×3 block, identity elsewhere.
        /// </returns>
        /// <exception cref="ArgumentException">Thrown when either mesh lacks positions, when their vertex counts differ, or when both are empty.</exception>
        public static Matrix4x4 ComputeRotation(GeoMesh p_source, GeoMesh p_target)
        {
            // Positions are paired by index, so equal counts are required and vertex order must
            // correspond in both meshes.
            if (p_source.Positions == null)
            { throw new ArgumentException("Source mesh must have positions.", nameof(p_source)); }

            if (p_target.Positions == null)
            { throw new ArgumentException("Target mesh must have positions.", nameof(p_target)); }

            ReadOnlySpan<Vector3> l_srcPositions = p_source.Positions.AsVector3Span();
            ReadOnlySpan<Vector3> l_tgtPositions = p_target.Positions.AsVector3Span();

            if (l_srcPositions.Length != l_tgtPositions.Length)
            { throw new ArgumentException("Source and target meshes must have the same vertex count."); }

            if (l_srcPositions.Length == 0)
            { throw new ArgumentException("Meshes must have at least one vertex.", nameof(p_source)); }

            // The solver requires both meshes to have the same, non-zero number of positions
            // before running the core computation.
            return ComputeRotationCore(l_srcPositions, l_tgtPositions);
        }

        /// <summary>
        /// Computes H^T H directly into a pre-allocated destination span without
        /// heap allocation. Exploits symmetry of H^T H to fill only the upper
        /// triangle and mirror to the lower one (6 dot products vs. 9).
        /// </summary>
        /// <param name="p_h">
        /// Row-major 3×3 cross-covariance matrix H = sum(src_i ⊗ tgt_i),
        /// stored as a 9-element span in row-major order.
        /// </param>
        /// <param name="p_m">
        /// Output span for H^T H, stored as a 9-element span in row-major order.
        /// For M[r*3+c] it computes the dot product of columns r and c of H.
        /// </param>
        private static void ComputeHTH(ReadOnlySpan<float> p_h, Span<float> p_m)
        {
            // Call this matrix H^T H. For M[r*3+c], it computes the dot product of H's columns r and c.
            for (int l_r = 0; l_r < 3; l_r++)
            {
                // Only the upper triangle is computed (c >= r), giving 6 dot products, because H^T
                // H is symmetric.
                for (int l_c = l_r; l_c < 3; l_c++)
                {
                    // We dot column r with column c
                    float l_val = p_h[l_r] * p_h[l_c]         // Row 0 contribution
                                + p_h[3 + l_r] * p_h[3 + l_c] // Row 1 contribution
                                + p_h[6 + l_r] * p_h[6 + l_c];// Row 2 contribution

                    p_m[l_r * 3 + l_c] = l_val;
                    // When r equals c this writes the diagonal entry twice with the same value.
                    p_m[l_c * 3 + l_r] = l_val; // Mirrored to lower triangle
                }
            }
        }

        /// <summary>
        /// Computes U = H @ V / S where S = sqrt(eigenvalues).
        /// Handles degenerate columns (zero eigenvalues) by using Gram-Schmidt fallback.
        /// </summary>
        /// <param name="p_h">
        /// Row-major 3×3 cross-covariance matrix H,
        /// stored as a 9-element span in row-major order.
        /// </param>
        /// <param name="p_v">3×3 eigenvector matrix in row-major order: columns are eigenvectors of H^T H.</param>
        /// <param name="p_eigenvalues">Length-3 span of eigenvalues, sorted descending.</param>
        /// <param name="p_u">
        /// Output: 3×3 row-major matrix whose columns are the left singular vectors U.
        /// Entries for degenerate columns are set via Gram-Schmidt completion.
        /// </param>
        private static void FillLeftSingularVectors(
            System.ReadOnlySpan<float> p_h,
            System.ReadOnlySpan<float> p_v,
            System.ReadOnlySpan<float> p_eigenvalues,
            Span<float> p_u)
        {
            // Holds the lowest degenerate column index, or 3 when every column is valid.
            int l_firstDegenerate = 3; // track which columns need Gram-Schmidt

            for (int l_j = 0; l_j < 3; l_j++)
            {
                // Negative eigenvalues from rounding are clamped to 0 before the square root.
                float l_sigma = MathF.Sqrt(MathF.Max(0f, p_eigenvalues[l_j]));

                // A singular value below 1e-10 counts as degenerate, for example with coplanar or
                // collinear positions.
                if (l_sigma < 1e-10f) // This is a degenerate column
                {
                    if (l_j < l_firstDegenerate) l_firstDegenerate = l_j;
                    continue;
                }

                // V is stored row-major with eigenvectors as columns, so column j is at indices j,
                // 3+j and 6+j.
                float l_v_x = p_v[l_j];
                float l_v_y = p_v[3 + l_j];
                float l_v_z = p_v[6 + l_j];

                float l_hv_x = p_h[0] * l_v_x + p_h[1] * l_v_y + p_h[2] * l_v_z;
                float l_hv_y = p_h[3] * l_v_x + p_h[4] * l_v_y + p_h[5] * l_v_z;
                float l_hv_z = p_h[6] * l_v_x + p_h[7] * l_v_y + p_h[8] * l_v_z;

                // Normalize (should ideally be divided by sigma, normalizing is more robust)
                float l_mag = MathF.Sqrt(l_hv_x * l_hv_x + l_hv_y * l_hv_y + l_hv_z * l_hv_z);

                // H·v can vanish even when sigma is above the threshold; such a column is treated
                // as degenerate too.
                if (l_mag < 1e-10f)
                {
                    if (l_j < l_firstDegenerate) l_firstDegenerate = l_j;
                    continue;
                }
                p_u[l_j] = l_hv_x / l_mag;
                p_u[3 + l_j] = l_hv_y / l_mag;
                p_u[6 + l_j] = l_hv_z / l_mag;
            }

            // Columns after the first degenerate one are overwritten, including any valid ones
            // computed above.
            FillDegenerateUColumns(p_u, l_firstDegenerate);
        }

        /// <summary>
        /// Fills degenerate columns of the left singular vector matrix U using Gram-Schmidt completion.
        /// </summary>
        /// <param name="p_u">3×3 row-major matrix of left singular vectors (as columns); valid columns are preserved and overwritten columns complete the rotation.</param>
        /// <param name="p_firstDegenerate">Index of the first degenerate column found during FillLeftSingularVectors, or 3 if none were found.</param>
        private static void FillDegenerateUColumns(Span<float> p_u, int p_firstDegenerate)
        {
            // With no usable column, identity is the fallback rotation.
            if (p_firstDegenerate == 0)
            {
                // All columns degenerate. Return identity.
                p_u[0] = 1f; p_u[1] = 0f; p_u[2] = 0f;
                p_u[3] = 0f; p_u[4] = 1f; p_u[5] = 0f;
                p_u[6] = 0f; p_u[7] = 0f; p_u[8] = 1f;
            }
            else if (p_firstDegenerate == 1)
            {
                // Find a vector not parallel to first singular vector
                // using fixed candidates
                float l_a_x = p_u[0], l_a_y = p_u[3], l_a_z = p_u[6];

                // Candidates: if a is not close to the Y axis, use (0,1,0); otherwise (0,0,1)
                float l_c_x, l_c_y, l_c_z;
                // The 0.9 cutoff keeps the candidate far from parallel to a, so the projection
                // below cannot shrink to zero length.
                if (MathF.Abs(l_a_y) < 0.9f)
                { l_c_x = 0f; l_c_y = 1f; l_c_z = 0f; }
                else
                { l_c_x = 0f; l_c_y = 0f; l_c_z = 1f; }

                // Project out first singular vector
                float l_d = l_c_x * l_a_x + l_c_y * l_a_y + l_c_z * l_a_z;
                l_c_x -= l_d * l_a_x; l_c_y -= l_d * l_a_y; l_c_z -= l_d * l_a_z;

                float l_cMag = MathF.Sqrt(l_c_x * l_c_x + l_c_y * l_c_y + l_c_z * l_c_z);
                l_c_x /= l_cMag; l_c_y /= l_cMag; l_c_z /= l_cMag;

                // Store in column 1
                p_u[1] = l_c_x; p_u[4] = l_c_y; p_u[7] = l_c_z;

                // Cross product for column 2
                p_u[2] = l_a_y * l_c_z - l_a_z * l_c_y;
                // a × c gives a unit third column orthogonal to the other two, forming a
                // right-handed basis.
                p_u[5] = l_a_z * l_c_x - l_a_x * l_c_z;
                p_u[8] = l_a_x * l_c_y - l_a_y * l_c_x;
            }
            else
            { // Otherwise the last column is completed from the cross product of the first two.
                float l_c0x = p_u[0], l_c0y = p_u[3], l_c0z = p_u[6];
                float l_c1x = p_u[1], l_c1y = p_u[4], l_c1z = p_u[7];

                // cross for unit vectors is length 1. No normalization is strictly required.
                p_u[2] = l_c0y * l_c1z - l_c0z * l_c1y;
                // The result is only unit length if the first two columns are orthonormal; no
                // renormalisation is done here.
                p_u[5] = l_c0z * l_c1x - l_c0x * l_c1z;
                p_u[8] = l_c0x * l_c1y - l_c0y * l_c1x;
            }
        }

        /// <summary>
        /// Builds the rotation matrix from V, U and the reflection correction d.
        /// </summary>
        private static Matrix4x4 BuildMatrix(
            ReadOnlySpan<float> p_v, // 3×3 eigenvector matrix V
            ReadOnlySpan<float> p_u, // 3×3 left singular vectors U
            float p_d)
        {
            // d = ±1 corrects for reflection so that the result is a proper rotation.

            // Result column 0
            float l_r00 = p_v[0] * p_u[0] + p_v[1] * p_u[1] + p_d * p_v[2] * p_u[2];
            // Computes R = V·diag(1,1,d)·U^T. The d factor on the third column flips it when
            // needed so that det(R) = +1.
            float l_r10 = p_v[3] * p_u[0] + p_v[4] * p_u[1] + p_d * p_v[5] * p_u[2];
            float l_r20 = p_v[6] * p_u[0] + p_v[7] * p_u[1] + p_d * p_v[8] * p_u[2];

            // Result column 1
            float l_r01 = p_v[0] * p_u[3] + p_v[1] * p_u[4] + p_d * p_v[2] * p_u[5];
            float l_r11 = p_v[3] * p_u[3] + p_v[4] * p_u[4] + p_d * p_v[5] * p_u[5];
            float l_r21 = p_v[6] * p_u[3] + p_v[7] * p_u[4] + p_d * p_v[8] * p_u[5];

            // Result column 2
            float l_r02 = p_v[0] * p_u[6] + p_v[1] * p_u[7] + p_d * p_v[2] * p_u[8];
            float l_r12 = p_v[3] * p_u[6] + p_v[4] * p_u[7] + p_d * p_v[5] * p_u[8];
            float l_r22 = p_v[6] * p_u[6] + p_v[7] * p_u[7] + p_d * p_v[8] * p_u[8];

            // Matrix4x4 takes its arguments row by row, so the r00, r10, r20 column is stored as
            // the first row; with row-vector Transform this applies R to column vectors.
            return new System.Numerics.Matrix4x4(
                l_r00, l_r10, l_r20, 0f,
                l_r01, l_r11, l_r21, 0f,
                l_r02, l_r12, l_r22, 0f,
                0f, 0f, 0f, 1f
            );
        }
    }
}
