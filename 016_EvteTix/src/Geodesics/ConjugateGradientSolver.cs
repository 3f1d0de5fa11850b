/*
 * Solves A x = b for a sparse matrix by conjugate gradients with a Jacobi (inverse-diagonal)
 * preconditioner, starting from x = 0. Solve builds the preconditioner once. Each iteration then
 * does one matrix-vector product through SparseMatrixCsr.Multiply, updates the iterate and the
 * residual, and forms the next search direction from the preconditioned residual. The result
 * carries the solution, a convergence flag, the iteration count and the final relative residual
 * ‖r‖/‖b‖.
 */
using System;

namespace EvteTix.Geodesics
{
    /// <summary>
    /// Jacobi-preconditioned conjugate gradient solver for symmetric positive definite sparse systems.
    /// </summary>
    public static class ConjugateGradientSolver
    {
        public static CgResult Solve(SparseMatrixCsr p_a, ReadOnlySpan<double> p_b, double p_relativeTolerance = 1e-8, int p_maxIterations = 0)
        {
            int n = p_a.RowCount;

            // A non-positive cap selects min(2n, 5000): n = 1000 gives 2000 iterations, and n =
            // 10000 gives 5000.
            if (p_maxIterations <= 0)
            {
                p_maxIterations = Math.Min(2 * n, 5000);
            }

            double b_norm = Norm(p_b);
            double[] x = new double[n];

            // A near-zero right-hand side returns the zero vector as converged after 0 iterations,
            // which also avoids dividing by b_norm below.
            if (b_norm < 1e-300)
            {
                return new CgResult(x, true, 0, 0.0);
            }

            double[] invDiag = BuildJacobiPreconditioner(p_a);
            double[] r = new double[n];
            // Because x starts at zero, the initial residual b - A x is b itself.
            p_b.CopyTo(r);

            double[] z = new double[n];
            ApplyPreconditioner(invDiag, r, z);

            double[] direction = (double[])z.Clone();
            double[] ad = new double[n];

            double rz = Dot(r, z);
            double rel_resid = Norm(r) / b_norm;
            int iter = 0;

            while (iter < p_maxIterations && rel_resid >= p_relativeTolerance)
            {
                p_a.Multiply(direction, ad);
                double denom = Dot(direction, ad);

                // A vanishing p·Ap stops the loop early, and convergence is then judged only by
                // the residual reached so far.
                if (Math.Abs(denom) < 1e-300)
                {
                    break;
                }

                double alpha = rz / denom;

                for (int i = 0; i < n; i++)
                {
                    x[i] += alpha * direction[i];
                    r[i] -= alpha * ad[i];
                }

                rel_resid = Norm(r) / b_norm;
                iter++;

                // Tested here, before preconditioning, so a converged step skips the direction
                // update it would not use.
                if (rel_resid < p_relativeTolerance)
                {
                    break;
                }

                ApplyPreconditioner(invDiag, r, z);
                double rz_new = Dot(r, z);
                double beta = rz_new / rz;

                for (int i = 0; i < n; i++)
                {
                    direction[i] = z[i] + beta * direction[i];
                }

                rz = rz_new;
            }

            bool converged = rel_resid < p_relativeTolerance;
            return new CgResult(x, converged, iter, rel_resid);
        }

        private static double[] BuildJacobiPreconditioner(SparseMatrixCsr p_a)
        {
            double[] diag = p_a.Diagonal();
            double[] invDiag = new double[diag.Length];

            for (int i = 0; i < diag.Length; i++)
            {
                // A zero or missing diagonal entry falls back to 1, which leaves that residual
                // component unscaled.
                invDiag[i] = Math.Abs(diag[i]) > 1e-300 ? 1.0 / diag[i] : 1.0;
            }

            return invDiag;
        }

        private static void ApplyPreconditioner(double[] p_invDiag, double[] p_r, double[] p_z)
        {
            for (int i = 0; i < p_r.Length; i++)
            {
                p_z[i] = p_invDiag[i] * p_r[i];
            }
        }

        private static double Dot(ReadOnlySpan<double> p_a, ReadOnlySpan<double> p_b)
        {
            double sum = 0;

            for (int i = 0; i < p_a.Length; i++)
            {
                sum += p_a[i] * p_b[i];
            }

            return sum;
        }

        private static double Norm(ReadOnlySpan<double> p_v)
        {
            return Math.Sqrt(Dot(p_v, p_v));
        }
    }
}
