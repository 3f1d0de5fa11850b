using System;
using System.Numerics;

namespace EvteTix.Algorithms;

/// <summary>
/// Jacobi eigenvalue decomposition for 3×3 symmetric matrices.
/// Computes eigenvalues and corresponding orthonormal eigenvectors; they can be sorted descending.
/// </summary>
internal static class SymmetricEigenSolver3x3
{
  /// <summary>
  /// Solves A·x = λ·x for a 3×3 symmetric matrix using Jacobi rotations.
  /// Output eigenvalues are unsorted; column p_v[r, i] is the eigenvector for p_eigenvalues[i].
  /// </summary>
  public static void Solve(ReadOnlySpan<float> p_m, Span<float> p_eigenvalues, Span<float> p_v)
  {
    // Copy matrix into mutable local
    Span<float> l_a = stackalloc float[9];
    // p_m must hold 9 floats; the input is copied and never modified.
    p_m.CopyTo(l_a);

    // Initialize eigenvectors as identity (column-major)
    p_v[0] = 1f;
    p_v[1] = 0f;
    p_v[2] = 0f;
    p_v[3] = 0f;
    p_v[4] = 1f;
    p_v[5] = 0f;
    p_v[6] = 0f;
    p_v[7] = 0f;
    p_v[8] = 1f;

    // Jacobi iterations — bounded iteration count is sufficient for 3×3
    const int c_maxIter = 32;
    // At most 32 sweeps are run. If the loop stops early, the current diagonal is returned as the
    // eigenvalues.
    for (int l_iter = 0; l_iter < c_maxIter; l_iter++)
    {
      // Check convergence: sum of absolute off-diagonal elements
      float l_offDiag = Math.Abs(l_a[1]) + Math.Abs(l_a[2]) + Math.Abs(l_a[5]);
      // Only the upper off-diagonal entries 1, 2 and 5 are checked, which relies on the matrix
      // being symmetric. The threshold is absolute, not scaled to the matrix's magnitude.
      if (l_offDiag < 1e-12f)
        break;

      // Process each off-diagonal element: (p,q) = (0,1), (0,2), (1,2)
      for (int l_p = 0; l_p < 2; l_p++)
      {
        for (int l_q = l_p + 1; l_q < 3; l_q++)
        {
          float l_apq = l_a[l_p * 3 + l_q];
          if (Math.Abs(l_apq) < 1e-12f)
            continue;

          float l_app = l_a[l_p * 3 + l_p];
          float l_aqq = l_a[l_q * 3 + l_q];

          // Compute rotation angle θ: cot(2θ) = (aqq - app) / (2 * apq)
          float l_tau = (l_aqq - l_app) / (2f * l_apq);
          // t is the smaller-magnitude root of t² + 2τt − 1 = 0, which keeps the rotation angle
          // within ±45° for stability. Example: when app equals aqq, τ = 0, t = 1 and c = s =
          // 1/√2.
          float l_t =
            l_tau >= 0f ? 1f / (l_tau + MathF.Sqrt(1f + l_tau * l_tau)) : 1f / (l_tau - MathF.Sqrt(1f + l_tau * l_tau));

          float l_c = 1f / MathF.Sqrt(1f + l_t * l_t);
          float l_s = l_t * l_c;

          // Apply Jacobi rotation to matrix: A' = J^T * A * J
          float l_newA_pp = l_c * l_c * l_app - 2f * l_s * l_c * l_apq + l_s * l_s * l_aqq;
          float l_newA_qq = l_s * l_s * l_app + 2f * l_s * l_c * l_apq + l_c * l_c * l_aqq;
          l_a[l_p * 3 + l_p] = l_newA_pp;
          l_a[l_q * 3 + l_q] = l_newA_qq;
          l_a[l_p * 3 + l_q] = 0f;
          l_a[l_q * 3 + l_p] = 0f;

          // Update remaining elements in row p and q
          int l_r = 3 - l_p - l_q;
          float l_aRp = l_a[l_r * 3 + l_p];
          float l_aRq = l_a[l_r * 3 + l_q];
          float l_newRp = l_c * l_aRp - l_s * l_aRq;
          float l_newRq = l_s * l_aRp + l_c * l_aRq;
          l_a[l_r * 3 + l_p] = l_a[l_p * 3 + l_r] = l_newRp;
          l_a[l_r * 3 + l_q] = l_a[l_q * 3 + l_r] = l_newRq;

          // Update eigenvector matrix: V = V * J
          for (int l_i = 0; l_i < 3; l_i++)
          {
            float l_vip = p_v[l_i * 3 + l_p];
            float l_viq = p_v[l_i * 3 + l_q];
            p_v[l_i * 3 + l_p] = l_c * l_vip - l_s * l_viq;
            p_v[l_i * 3 + l_q] = l_s * l_vip + l_c * l_viq;
          }
        }
      }
    }

    // Extract eigenvalues from diagonal
    p_eigenvalues[0] = l_a[0];
    p_eigenvalues[1] = l_a[4];
    p_eigenvalues[2] = l_a[8];
  }

  /// <summary>
  /// Sorts eigenvalues in descending order and permutes eigenvector columns accordingly.
  /// </summary>
  public static void SortDescending(Span<float> p_eigenvalues, Span<float> p_v)
  {
    // Simple selection sort for 3 elements
    for (int l_i = 0; l_i < 2; l_i++)
    {
      // Selection sort over three values; on ties the earlier index keeps its place.
      int l_maxIdx = l_i;
      for (int l_j = l_i + 1; l_j < 3; l_j++)
      {
        if (p_eigenvalues[l_j] > p_eigenvalues[l_maxIdx])
          l_maxIdx = l_j;
      }

      if (l_maxIdx != l_i)
      {
        // Swap eigenvalues
        (p_eigenvalues[l_i], p_eigenvalues[l_maxIdx]) = (p_eigenvalues[l_maxIdx], p_eigenvalues[l_i]);

        // Swap corresponding eigenvector columns
        for (int l_k = 0; l_k < 3; l_k++)
        {
          (p_v[l_k * 3 + l_i], p_v[l_k * 3 + l_maxIdx]) = (p_v[l_k * 3 + l_maxIdx], p_v[l_k * 3 + l_i]);
        }
      }
    }
  }

  /// <summary>Returns the determinant of a 3×3 matrix (column-major layout).</summary>
  public static float Determinant(ReadOnlySpan<float> p_m)
  {
    // The same formula holds for row-major input, because a matrix and its transpose have equal
    // determinants.
    return p_m[0] * (p_m[4] * p_m[8] - p_m[5] * p_m[7])
         - p_m[1] * (p_m[3] * p_m[8] - p_m[5] * p_m[6])
         + p_m[2] * (p_m[3] * p_m[7] - p_m[4] * p_m[6]);
  }
}
