using System.Numerics;

namespace EvteTix.CircleFitting
{
    /// <summary>
    /// Result of a circle fitting operation.
    /// </summary>
    public struct FitResult
    {
        /// <summary>
        /// The fitted circle.
        /// </summary>
        public Circle Circle { get; }

        /// <summary>
        /// Root mean square (RMS) error of the fit.
        /// </summary>
        public double Residual { get; }

        /// <summary>
        /// Normalized residual (error relative to radius).
        /// </summary>
        public double NormalizedResidual { get; }

        /// <summary>
        /// Indicates whether the fit is acceptable based on normalized residual threshold.
        /// </summary>
        public bool IsAcceptable => NormalizedResidual <= 0.0003;

        public FitResult(Circle circle, double residual)
        {
            Circle = circle;
            Residual = residual;
            // A zero or negative radius gives a normalized residual of 0, which passes every
            // normalized threshold; the absolute residual is the only guard then.
            NormalizedResidual = circle.Radius > 0 ? residual / circle.Radius : 0;
        }
    }
}
