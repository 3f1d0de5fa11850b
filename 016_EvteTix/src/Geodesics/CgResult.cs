/*
 * Holds what a conjugate-gradient solve returns. The constructor stores the given array reference
 * as X rather than a copy, so X shares storage with the caller's array.
 */
namespace EvteTix.Geodesics
{
    /// <summary>Result of a conjugate-gradient solve: solution vector and convergence data.</summary>
    public readonly struct CgResult
    {
        public double[] X { get; }
        public bool Converged { get; }
        public int Iterations { get; }
        public double RelativeResidual { get; }

        public CgResult(double[] x, bool converged, int iterations, double relativeResidual)
        {
            X = x;
            Converged = converged;
            Iterations = iterations;
            RelativeResidual = relativeResidual;
        }
    }
}
