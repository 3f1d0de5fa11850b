namespace EvteTix.CircleFitting;

/// <summary>
/// Provides methods for fitting geometric circles to point sets.
/// </summary>
public static class CircleFitter
{
    /// <summary>
    /// Six points is the default minimum for a general fit; the three-point solver below is
    /// separate and needs no minimum.
    /// </summary>
    private const int MinCircleVertices = 6;
	public const double DefaultMaxNormalizedResidual = 0.0003;

	/// <summary>
	/// Fits a circle to a set of points using an algebraic least-squares method.
	/// </summary>
	/// <param name="points">The points to fit the circle to.</param>
	/// <param name="minCircleVertices">The minimum number of points required for circle fitting.</param>
	/// <returns>A tuple containing the fitted circle and the residual error.</returns>
	/// <exception cref="ArgumentNullException">Thrown when points is null.</exception>
	/// <exception cref="ArgumentException">Thrown when there are fewer than <paramref name="minCircleVertices"/> input points.</exception>
	/// <param name="sampleEdges">When true, edge midpoints are included in the residual calculation, giving a residual that better reflects true geometric circularity (penalizes bulging/non-circular shapes). When false, only vertex points are used.</param>
	public static FitResult FitCircleHyper(List<Point2D> points, int minCircleVertices = MinCircleVertices, bool sampleEdges = true)
    {
        if (points == null) throw new ArgumentNullException(nameof(points));

        int n = points.Count;
        if (n < minCircleVertices) throw new ArgumentException($"At least {minCircleVertices} points are required to fit a circle.", nameof(points));

        double mx = 0, my = 0;
        double sumXX = 0, sumYY = 0, sumXY = 0;
        double sumXXX = 0, sumYYY = 0, sumXYY = 0, sumXXY = 0;

        // Accumulate the power sums of the coordinates.
        foreach (var p in points)
        {
            double x = p.X;
            double y = p.Y;
            double xx = x * x;
            double yy = y * y;

            mx += x;
            my += y;

            sumXX += xx;
            sumYY += yy;
            sumXY += x * y;
            sumXXX += xx * x;
            sumYYY += yy * y;
            sumXYY += x * yy;
            sumXXY += xx * y;
        }
        // Despite the _avg names, these are plain sums over the points, not means; the 3x3 system
        // below is built from sums with n as the count term.
        double xx_avg = sumXX;
        double xy_avg = sumXY;
        double x_avg = mx;
        double yx_avg = sumXY;
        double yy_avg = sumYY;
        double y_avg = my;
        double xx2_avg = mx;
        double yy2_avg = my;
        double n_d = n;
        double p1_sum = sumXXX + sumXYY;
        double p2_sum = sumXXY + sumYYY;
        double x2_y2_sum = sumXX + sumYY;

        // This determinant is of the system [Sxx Sxy Sx; Sxy Syy Sy; Sx Sy n] for x² + y² = A·x +
        // B·y + C.
        double det22_denom = xx_avg * (yy_avg * n_d - y_avg * yy2_avg) - xy_avg * (yx_avg * n_d - y_avg * xx2_avg) + x_avg * (yx_avg * yy2_avg - yy_avg * xx2_avg);
        // A near-zero determinant, for example when points lie on a line, falls back to the
        // centroid as center and the mean distance to it as radius.
        if (Math.Abs(det22_denom) < 1e-10)
        {
            float mean2x = (float)(mx / n);
            float mean2y = (float)(my / n);

            float meanRadius = 0;
			Circle circle;
			foreach (var point in points)
            {
				meanRadius += Point2D.Distance(point, new Point2D(mean2x, mean2y));
            }
            meanRadius /= n;
            circle = new Circle(new Point2D(mean2x, mean2y), meanRadius);

            double fittingError = CalculateResidual(points, circle, sampleEdges);
            return new FitResult(circle, fittingError);
        }

        // Solve the normal equations with Cramer's rule.
        double detX = p1_sum * (yy_avg * n_d - y_avg * yy2_avg) - xy_avg * (p2_sum * n_d - y_avg * x2_y2_sum) + x_avg * (p2_sum * yy2_avg - yy_avg * x2_y2_sum);
        double detY = xx_avg * (p2_sum * n_d - y_avg * x2_y2_sum) - p1_sum * (yx_avg * n_d - y_avg * xx2_avg) + x_avg * (yx_avg * x2_y2_sum - p2_sum * xx2_avg);
        double detC = xx_avg * (yy_avg * x2_y2_sum - p2_sum * yy2_avg) - xy_avg * (yx_avg * x2_y2_sum - p2_sum * xx2_avg) + p1_sum * (yx_avg * yy2_avg - yy_avg * xx2_avg);

        // A and B are twice the center coordinates, so they are halved below.
        double intermediate_center_x = detX / det22_denom;
        double intermediate_center_y = detY / det22_denom;
        double intermediate_sq = detC / det22_denom;

        float center_x = (float)(intermediate_center_x / 2.0);
        float center_y = (float)(intermediate_center_y / 2.0);
        // Here r² = (A/2)² + (B/2)² + C; a slightly negative value from rounding is clamped to
        // zero before the square root.
        float inverse_radius_sq = (float)(intermediate_center_x * intermediate_center_x / 4.0 + intermediate_center_y * intermediate_center_y / 4.0 + intermediate_sq);
        float radius = (float)Math.Sqrt(Math.Max(0, inverse_radius_sq));

        var fittedCircle = new Circle(new Point2D(center_x, center_y), radius);
        double err = CalculateResidual(points, fittedCircle, sampleEdges);
        
        return new FitResult(fittedCircle, err);
    }

	/// <summary>
	/// Calculates the RMS error of the points relative to the fitted circle,
	/// using the difference between each sample's distance to the center and the radius.
	/// <paramref name="sampleEdges"/> determines whether edge samples are included.
	/// </summary>
	private static double CalculateResidual(List<Point2D> points, Circle circle, bool sampleEdges = true)
	{
		double err = 0;
		int totalSamples = 0;

		// Sample vertices
		foreach (var p in points)
		{
			var diff = Math.Abs(Point2D.Distance(p, circle.Center) - circle.Radius);
			err += diff * diff;
			totalSamples++;
		}

		// Sample edge midpoints for higher fidelity residual calculation
		if (sampleEdges && points.Count >= 2)
		{
			for (int i = 0; i < points.Count; i++)
			{
				var p1 = points[i];
				// The wrap from the last point to the first treats the points as a closed loop in
				// the given order.
				var p2 = points[(i + 1) % points.Count];

				float edgeDist = Point2D.Distance(p1, p2);
				// Scale sample count based on edge length relative to circle radius
				int samples;
				// Longer edges get more samples: under 5% of the radius gets 1, under 30% gets 3,
				// otherwise 5. For example, radius 10 and an edge of 2 gives 3 samples at t =
				// 0.25, 0.5 and 0.75.
				if (edgeDist < circle.Radius * 0.05f) samples = 1;
				else if (edgeDist < circle.Radius * 0.3f) samples = 3;
				else samples = 5;

				for (int s = 1; s <= samples; s++)
				{
					float t = s / (float)(samples + 1);
					var midPt = new Point2D(p1.X + t * (p2.X - p1.X), p1.Y + t * (p2.Y - p1.Y));
					var diff = Math.Abs(Point2D.Distance(midPt, circle.Center) - circle.Radius);
					err += diff * diff;
					totalSamples++;
				}
			}
		}

		// totalSamples is at least the point count, which the caller's minimum keeps above zero.
		return Math.Sqrt(err / totalSamples);
	}

	/// <summary>
	/// Fits a circle to exactly 3 points. Uses exact algebraic solution.
	/// </summary>
	internal static Circle FitCircleThreePoints(Point2D p1, Point2D p2, Point2D p3)
    {
        float x1 = p1.X, y1 = p1.Y;
        float x2 = p2.X, y2 = p2.Y;
        float x3 = p3.X, y3 = p3.Y;

        // D is twice the signed area of the triangle times two; it is zero when the three points
        // are collinear.
        float D = 2 * (x1 * (y2 - y3) + x2 * (y3 - y1) + x3 * (y1 - y2));
        if (Math.Abs(D) < 1e-10f) throw new ArgumentException("Points are collinear, cannot fit a unique circle.");

        float x1sq_y1sq = x1 * x1 + y1 * y1;
        float x2sq_y2sq = x2 * x2 + y2 * y2;
        float x3sq_y3sq = x3 * x3 + y3 * y3;

        float Ux = (x1sq_y1sq * (y2 - y3) + x2sq_y2sq * (y3 - y1) + x3sq_y3sq * (y1 - y2)) / D;
        float Uy = (x1sq_y1sq * (x3 - x2) + x2sq_y2sq * (x1 - x3) + x3sq_y3sq * (x2 - x1)) / D;

        var center = new Point2D(Ux, Uy);
        // The radius is measured to p1 only; the other two points are at the same distance apart
        // from rounding.
        float dx = Point2D.Distance(center, p1);

        return new Circle(center, dx);
    }
}
