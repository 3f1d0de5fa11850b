using System;
using System.Collections.Generic;
using System.Numerics;

namespace EvteTix.CircleFitting
{
    /// <summary>
    /// 3D Plane representation using the plane equation: Ax + By + Cz + D = 0
    /// where (A, B, C) is the normal vector and D is the distance from origin.
    /// </summary>
    public struct Plane3D
    {
        /// <summary>
        /// Gets the normal vector of the plane.
        /// </summary>
        public Vector3 Normal { get; }

        /// <summary>
        /// Gets the distance from the origin to the plane.
        /// </summary>
        public float Distance { get; }

        /// <summary>
        /// Gets the origin point used for plane fitting (centroid of fitted points).
        /// </summary>
        public Vector3 Origin { get; }

        /// <summary>
        /// Creates a new 3D plane.
        /// </summary>
        /// <param name="normal">The normal vector (should be normalized).</param>
        /// <param name="distance">The distance from origin to plane.</param>
        /// <param name="origin">The origin point used for fitting.</param>
        public Plane3D(Vector3 normal, float distance, Vector3 origin)
        {
            Normal = normal;
            Distance = distance;
            Origin = origin;
        }

        /// <summary>
        /// Calculates the signed distance from a point to the plane.
        /// Positive values are in the direction of the normal, negative values are opposite.
        /// </summary>
        /// <param name="point">The 3D point to test.</param>
        /// <returns>The signed distance to the plane.</returns>
        public float DistanceToPoint(Vector3 point)
        {
            // Plane equation: Ax + By + Cz + D = 0
            // Distance = Normal · Point + D (since Normal is normalized)
            return Vector3.Dot(Normal, point) + Distance;
        }

        /// <summary>
        /// Returns a string representation of the plane in Hessian normal form.
        /// </summary>
        /// <returns>A formatted string showing the plane parameters.</returns>
        public override string ToString()
        {
            return $"Plane(Normal: ({Normal.X:F3}, {Normal.Y:F3}, {Normal.Z:F3}), Distance: {Distance:F3})";
        }
    }

    /// <summary>
    /// Coordinate system for projecting 3D points onto a plane.
    /// Contains an orthonormal basis (U and V axes) lying in the plane.
    /// </summary>
    public struct PlaneCoordinateSystem
    {
        /// <summary>
        /// Gets the plane this coordinate system belongs to.
        /// </summary>
        public Plane3D Plane { get; }

        /// <summary>
        /// Gets the U axis vector (lies in the plane, normalized).
        /// </summary>
        public Vector3 UAxis { get; }

        /// <summary>
        /// Gets the V axis vector (lies in the plane, perpendicular to U, normalized).
        /// </summary>
        public Vector3 VAxis { get; }

        /// <summary>
        /// Creates a new 3D plane coordinate system.
        /// </summary>
        /// <param name="plane">The plane this coordinate system belongs to.</param>
        /// <param name="uAxis">The U axis vector (should be normalized and lie in the plane).</param>
        /// <param name="vAxis">The V axis vector (should be normalized, perpendicular to U, and lie in the plane).</param>
        public PlaneCoordinateSystem(Plane3D plane, Vector3 uAxis, Vector3 vAxis)
        {
            Plane = plane;
            UAxis = uAxis;
            VAxis = vAxis;
        }
    }

    /// <summary>
    /// Plane fitting algorithms for 3D point clouds.
    /// </summary>
    public static class PlaneFitting
    {
        /// <summary>
        /// Result of a plane fitting operation.
        /// </summary>
        public struct FitResult
        {
            /// <summary>
            /// Gets the fitted 3D plane.
            /// </summary>
            public Plane3D Plane { get; }

            /// <summary>
            /// Gets the 3D coordinate system for projecting points onto this plane.
            /// </summary>
            public PlaneCoordinateSystem CoordinateSystem { get; }

            /// <summary>
            /// Gets the root mean square (RMS) residual error of the fit.
            /// </summary>
            public double Residual { get; }

            /// <summary>
            /// Creates a new plane fit result.
            /// </summary>
            /// <param name="plane">The fitted plane.</param>
            /// <param name="coordinateSystem">The projection coordinate system.</param>
            /// <param name="residual">The RMS residual error.</param>
            public FitResult(Plane3D plane, PlaneCoordinateSystem coordinateSystem, double residual)
            {
                Plane = plane;
                CoordinateSystem = coordinateSystem;
                Residual = residual;
            }
        }

        /// <summary>
        /// Fits a 3D plane to a set of 3D points using orthogonal regression.
        /// Uses eigenvalue decomposition to find the plane that minimizes the sum of squared
        /// perpendicular distances from the points to the plane.
        /// </summary>
        /// <param name="points">The 3D points to fit. Must contain at least 3 points.</param>
        /// <returns>The plane fitting result.</returns>
        /// <exception cref="ArgumentNullException">Thrown when points is null.</exception>
        /// <exception cref="ArgumentException">Thrown when less than 3 points are provided.</exception>
        public static FitResult FitPlane(List<Vector3> points)
        {
            if (points == null)
                throw new ArgumentNullException(nameof(points));

            // Fewer than 3 points cannot define a plane; collinear points pass this check but
            // leave the normal direction undetermined.
            int n = points.Count;
            if (n < 3)
                throw new ArgumentException("At least 3 points are required to fit a plane.", nameof(points));

            // Calculate the centroid (mean) of all points
            Vector3 centroid = Vector3.Zero;
            foreach (var point in points)
            {
                centroid += point;
            }
            centroid /= n;

            // Calculate the covariance matrix elements
            double xx = 0, yy = 0, zz = 0, xy = 0, xz = 0, yz = 0;
            foreach (var point in points)
            {
                double dx = point.X - centroid.X;
                double dy = point.Y - centroid.Y;
                double dz = point.Z - centroid.Z;

                xx += dx * dx;
                yy += dy * dy;
                zz += dz * dz;
                xy += dx * dy;
                xz += dx * dz;
                yz += dy * dz;
            }

            // Average the covariance values
            xx /= n;
            // Dividing by n only scales the matrix; the eigenvectors and therefore the normal are
            // unchanged.
            yy /= n;
            zz /= n;
            xy /= n;
            xz /= n;
            yz /= n;

            // Find the smallest eigenvalue and corresponding eigenvector
            // The eigenvector corresponding to the smallest eigenvalue is the plane normal
            Vector3 normal = FindSmallestEigenvector(xx, yy, zz, xy, xz, yz);
            // The normal comes back from power iteration already unit length in the normal path,
            // but the fallback vector from the solver is normalized here too so Hessian form
            // holds.
            normal = Vector3.Normalize(normal);

            // Calculate plane distance (Hessian normal form)
            float distance = -Vector3.Dot(normal, centroid);

            // Distance is computed against the centroid, so the centroid always lies on the fitted
            // plane and serves as the projection origin.
            var plane = new Plane3D(normal, distance, centroid);
            var coordinateSystem = CreateCoordinateSystem(plane);
            // Residual is RMS perpendicular distance in world units, compared directly against
            // MaxPlaneResidual.
            double residual = CalculateResidual(points, plane);

            return new FitResult(plane, coordinateSystem, residual);
        }

        /// <summary>
        /// Finds the eigenvector corresponding to the smallest eigenvalue using inverse power iteration.
        /// This is a more accurate approach that directly targets the smallest eigenvalue.
        /// </summary>
        private static Vector3 FindSmallestEigenvector(double xx, double yy, double zz, double xy, double xz, double yz)
        {
            // Since we're dealing with a 3x3 symmetric matrix, we can compute eigenvalues more robustly
            // using inverse power iteration which directly converges to the smallest eigenvalue

            // First, find an initial estimate of the smallest eigenvalue
            double trace = xx + yy + zz;
            // Scaling by the trace keeps the eigenvectors and makes the shift below and the
            // solver's 1e-10 singularity check independent of the point set's size.
            if (trace > 0) { xx /= trace; yy /= trace; zz /= trace; xy /= trace; xz /= trace; yz /= trace; trace = 1; }
            // A negative shift lies below every eigenvalue of the positive semidefinite
            // covariance matrix, so the smallest eigenvalue is always the one nearest the shift;
            // it is kept tiny so that even an elongated set's small middle eigenvalue lies far
            // from it.
            
            double shift = -trace * 1e-8; // Tiny negative shift (1e-8 of trace) for inverse iteration

            // If shift is too close to zero, use a different strategy
            if (shift > -1e-10)
            {
                // When all points coincide the trace is zero; a minimal negative shift keeps the
                // shifted matrix nonsingular.
                shift = -1e-10;
            }

            // Initialize with a non-zero starting vector
            Vector3 x = new Vector3(0.577f, 0.577f, 0.577f); // Unit vector in (1,1,1)/sqrt(3)
            // previousX trails x by one step, so the convergence test compares the new estimate
            // with the estimate from two iterations back.
            Vector3 previousX = x;

            // Inverse power iteration
            for (int iteration = 0; iteration < 50; iteration++)
            {
                // Solve (A - shift*I) * y = x
                double a11 = xx - shift;
                double a12 = xy;
                double a13 = xz;
                double a22 = yy - shift;
                double a23 = yz;
                double a33 = zz - shift;

                // Solve the 3x3 system manually (Ax = b)
                Vector3 y = SolveLinearSystem3x3(a11, a12, a13, a12, a22, a23, a13, a23, a33, x.X, x.Y, x.Z);

                // Check if solution is valid
                float yLength = y.Length();
                // A near-zero solution means the shifted matrix is degenerate for this start
                // vector; only on the first pass are the three axis vectors tried as alternative
                // right-hand sides.
                if (yLength < 1e-10f)
                {
                    // Matrix is singular or nearly singular, try different approach
                    if (iteration == 0)
                    {
                        // Restart with the unit axis vectors
                        var testVectors = new[] { new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, 1f) };
                        foreach (var testVec in testVectors)
                        {
                            y = SolveLinearSystem3x3(a11, a12, a13, a12, a22, a23, a13, a23, a33, testVec.X, testVec.Y, testVec.Z);
                            yLength = y.Length();
                            if (yLength > 1e-10f)
                            {
                                x = y / yLength;
                                break;
                            }
                        }
                        // If all three axis vectors also give a near-zero solution, the initial
                        // (1,1,1) direction is returned unchanged.
                        if (yLength < 1e-10f)
                            break;
                    }
                    else
                    {
                        // After the first iteration a collapse keeps the last good estimate
                        // instead of restarting.
                        break;
                    }
                }
                else
                {
                    // Normalize new estimate
                    y /= yLength;
                }

                // Check for convergence using proper measure
                float similarity = Math.Abs(1.0f - Math.Abs(Vector3.Dot(y, previousX)));
                // The absolute dot accepts a sign flip between iterations as converged, since v
                // and -v are the same normal.
                previousX = x;
                x = y;

                // Convergence threshold
                if (similarity < 1e-7f)
                    break;
            }

            // Returns after at most 50 iterations even if the similarity threshold was never
            // reached.
            return x;
        }

        /// <summary>
        /// Solves a 3x3 linear system using Gaussian elimination with partial pivoting.
        /// </summary>
        private static Vector3 SolveLinearSystem3x3(double a11, double a12, double a13, double a21, double a22, double a23,
                                             double a31, double a32, double a33, double b1, double b2, double b3)
        {
            // Augmented matrix
            double[] a = new double[] {
                a11, a12, a13, b1,
                a21, a22, a23, b2,
                a31, a32, a33, b3
            };

            // Gaussian elimination with partial pivoting
            for (int i = 0; i < 3; i++)
            {
                // Find pivot
                int maxRow = i;
                // Row-major 3x4 augmented layout: element (r, c) lives at a[r * 4 + c], column 3
                // holding the right-hand side.
                double maxVal = Math.Abs(a[i * 4 + i]);
                for (int k = i + 1; k < 3; k++)
                {
                    if (Math.Abs(a[k * 4 + i]) > maxVal)
                    {
                        maxRow = k;
                        maxVal = Math.Abs(a[k * 4 + i]);
                    }
                }

                // Swap rows
                if (maxRow != i)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        double temp = a[i * 4 + k];
                        a[i * 4 + k] = a[maxRow * 4 + k];
                        a[maxRow * 4 + k] = temp;
                    }
                }

                // Check for singularity
                if (Math.Abs(a[i * 4 + i]) < 1e-10)
                {
                    // A singular pivot returns the +Z axis instead of a solution; callers see a
                    // unit-length vector and cannot tell it from a real result.
                    return new Vector3(0f, 0f, 1f); // Return approximate result
                }

                // Eliminate column
                for (int k = i + 1; k < 3; k++)
                {
                    double factor = a[k * 4 + i] / a[i * 4 + i];
                    for (int j = i; j < 4; j++)
                    {
                        // Starting j at i is enough because columns left of i are already zero in
                        // rows below i.
                        a[k * 4 + j] -= factor * a[i * 4 + j];
                    }
                }
            }

            // Back substitution
            double z = a[2 * 4 + 3] / a[2 * 4 + 2]; // z = x_3
            // Back substitution divides by the diagonal; each pivot was checked against 1e-10
            // above, so none of these are zero.
            double y = (a[1 * 4 + 3] - a[1 * 4 + 2] * z) / a[1 * 4 + 1]; // y = x_2
            double x0 = (a[0 * 4 + 3] - a[0 * 4 + 2] * z - a[0 * 4 + 1] * y) / a[0 * 4 + 0]; // x = x_1

            return new Vector3((float)x0, (float)y, (float)z);
        }

        /// <summary>
        /// Creates an orthonormal coordinate system for the plane.
        /// </summary>
        private static PlaneCoordinateSystem CreateCoordinateSystem(Plane3D plane)
        {
            // The normal is assumed unit length; U and V are orthonormal only if it is.
            Vector3 normal = plane.Normal;

            // Choose an arbitrary vector not parallel to the normal
            Vector3 arbitrary = Math.Abs(normal.X) < 0.9f ? new Vector3(1, 0, 0) : new Vector3(0, 1, 0);

            // Calculate the U axis (perpendicular to normal)
            Vector3 uAxis = Vector3.Cross(normal, arbitrary);
            // The arbitrary vector switches to Y when the normal is within about 26 degrees of X,
            // so the cross product never becomes near zero.
            uAxis = Vector3.Normalize(uAxis);

            // Calculate the V axis (perpendicular to both normal and U)
            Vector3 vAxis = Vector3.Cross(normal, uAxis);
            // Cross of two orthogonal unit vectors is already unit length; the normalize only
            // removes float drift.
            vAxis = Vector3.Normalize(vAxis);

            // U and V depend only on the normal, so two loops with the same normal share the same
            // 2D axes but not the same origin.
            return new PlaneCoordinateSystem(plane, uAxis, vAxis);
        }

        /// <summary>
        /// Calculates the RMS residual error of the plane fit.
        /// </summary>
        private static double CalculateResidual(List<Vector3> points, Plane3D plane)
        {
            double sumSquaredDistances = 0;

            foreach (var point in points)
            {
                // Squaring makes the Abs redundant; the sum is accumulated in double to limit
                // rounding over many points.
                float distance = Math.Abs(plane.DistanceToPoint(point));
                sumSquaredDistances += distance * distance;
            }

            // points.Count is at least 3 here because FitPlane checks it first.
            return Math.Sqrt(sumSquaredDistances / points.Count);
        }

        /// <summary>
        /// Projects a 3D point onto a plane's coordinate system, converting it to 2D coordinates.
        /// </summary>
        /// <param name="point">The 3D point to project.</param>
        /// <param name="coordinateSystem">The plane coordinate system to use for projection.</param>
        /// <returns>The 2D coordinates of the projected point.</returns>
        public static Point2D ProjectPointToPlane(Vector3 point, PlaneCoordinateSystem coordinateSystem)
        {
            // Vector from plane origin to the point
            Vector3 vectorToPoint = point - coordinateSystem.Plane.Origin;

            // Project point onto plane (remove the normal component first)
            float distanceToPlane = Vector3.Dot(vectorToPoint, coordinateSystem.Plane.Normal);
            // Removing the normal component makes off-plane noise not change u and v; the result
            // is relative to Plane.Origin, so 2D centers must be mapped back by adding Origin.
            Vector3 pointOnPlane = vectorToPoint - distanceToPlane * coordinateSystem.Plane.Normal;

            // Project onto U and V axes to get 2D coordinates
            float u = Vector3.Dot(pointOnPlane, coordinateSystem.UAxis);
            float v = Vector3.Dot(pointOnPlane, coordinateSystem.VAxis);

            // Coordinates are in world units along U and V, so 2D radii and residuals keep the
            // mesh's scale.
            return new Point2D(u, v);
        }

        /// <summary>
        /// Projects multiple 3D points onto a plane's coordinate system, converting them to 2D coordinates.
        /// </summary>
        /// <param name="points">The 3D points to project.</param>
        /// <param name="coordinateSystem">The plane coordinate system to use for projection.</param>
        /// <returns>The 2D coordinates of the projected points.</returns>
        public static List<Point2D> ProjectPointsToPlane(List<Vector3> points, PlaneCoordinateSystem coordinateSystem)
        {
            // Output order matches input order, which later arc-coverage and hexagon code rely on
            // only through the set of points, not their sequence.
            var result = new List<Point2D>(points.Count);

            foreach (var point in points)
            {
                result.Add(ProjectPointToPlane(point, coordinateSystem));
            }

            return result;
        }
    }
}
