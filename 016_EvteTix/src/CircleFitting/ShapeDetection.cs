using System;
using System.Collections.Generic;
using System.Numerics;
using EvteTix.GeoCore;
using EvteTix.Topology;

namespace EvteTix.CircleFitting
{
    /// <summary>
    /// Static API for detecting and consolidating closed shapes from mesh boundaries.
    /// </summary>
    public static class ShapeDetection
    {
        /// <summary>
        /// Builds a hexagon from a 6-vertex boundary loop.
        /// </summary>
        /// <param name="points2D">2D projected boundary points (exactly 6 expected).</param>
        /// <param name="circleFit">2D circle fit result (needed for center and radius).</param>
        /// <param name="planeFit">3D plane fit result for projecting back to 3D.</param>
        /// <param name="vertexIndices">The mesh vertex indices forming this hexagon.</param>
        /// <returns>A hexagon Shape; its size name is null when the across-flats matches no standard size.</returns>
        private static Shape? TryDetectHexagon(List<Point2D> points2D, CircleFitting.FitResult circleFit, 
            PlaneFitting.FitResult planeFit, int[] vertexIndices)
        {
            // The circle fitted to six vertices gives the center; circumradius is then averaged
            // from the points rather than taken from the fit.
            Point2D center2D = circleFit.Circle.Center;
            float circumradius = 0f;

            // Calculate circumradius = average distance from center to boundary points
            foreach (var p in points2D)
            {
                float dx = p.X - center2D.X;
                float dy = p.Y - center2D.Y;
                circumradius += MathF.Sqrt(dx * dx + dy * dy);
            }
            // Averaging over all points spreads corner error; points2D holds exactly 6 points on
            // the path that calls this.
            circumradius /= points2D.Count;

            // Across-flats = 2 × inradius = 2 × (circumradius × √3/2) = √3 × circumradius
            float acrossFlats = circumradius * MathF.Sqrt(3f);

            // Project center back to 3D
            Vector3 center3D = planeFit.Plane.Origin 
                             + center2D.X * planeFit.CoordinateSystem.UAxis
                             + center2D.Y * planeFit.CoordinateSystem.VAxis;

            Vector3 axis = planeFit.Plane.Normal;
            // A failed size match still yields a hexagon with a null SizeName; this method never
            // returns null.
            string? sizeName = HexagonNutSizes.MatchSize(acrossFlats);

            return new Shape
            {
                ShapeType = Shape.Type.HEXAGON,
                Center = center3D,
                Axis = axis,
                VertexIndices = vertexIndices,
                Radius = circumradius,
                AcrossFlats = acrossFlats,
                SizeName = sizeName,
                PlaneFit = planeFit,
                CircleFit = circleFit
            };
        }

        /// <summary>
        /// Detects a circle shape from a 2D circle fit result.
        /// </summary>
        /// <param name="points2D">2D projected boundary points.</param>
        /// <param name="circleFit">2D circle fit result.</param>
        /// <param name="planeFit">3D plane fit result for projecting back to 3D.</param>
        /// <param name="vertexIndices">The mesh vertex indices forming this circle.</param>
        /// <returns>A circle Shape.</returns>
        private static Shape DetectCircle(List<Point2D> points2D, CircleFitting.FitResult circleFit, 
            PlaneFitting.FitResult planeFit, int[] vertexIndices)
        {
            // The circle shape keeps the fit radius unchanged; AcrossFlats and SizeName stay at
            // their defaults.
            float radius = circleFit.Circle.Radius;

            // Project center back to 3D
            Vector3 center3D = planeFit.Plane.Origin 
                             + circleFit.Circle.Center.X * planeFit.CoordinateSystem.UAxis
                             + circleFit.Circle.Center.Y * planeFit.CoordinateSystem.VAxis;

            Vector3 axis = planeFit.Plane.Normal;

            return new Shape
            {
                ShapeType = Shape.Type.CIRCLE,
                Center = center3D,
                Axis = axis,
                VertexIndices = vertexIndices,
                Radius = radius,
                PlaneFit = planeFit,
                CircleFit = circleFit
            };
        }

        /// <summary>
        /// Detects shapes from all closed boundary loops in the mesh.
        /// </summary>
        /// <param name="mesh">The mesh to analyze.</param>
        /// <param name="options">Detection options and thresholds.</param>
        /// <returns>A list of detected shapes.</returns>
        public static List<Shape> DetectShapes(GeoMesh mesh, ShapeDetectionOptions? options = null)
        {
            if (mesh == null)
                throw new ArgumentNullException(nameof(mesh));
            if (mesh.Positions == null)
                throw new ArgumentException("Mesh has no positions.", nameof(mesh));

            options ??= new ShapeDetectionOptions();

            // Indices outside the position array are dropped below, so a loop can shrink below its
            // recorded index count.
            var vertices = GeoAttributeExtensions.AsVector3Span(mesh.Positions);
            var boundaryLoops = MeshBoundaryEdgeFinder.FindAndOrderBoundaryLoops(mesh);
            var shapes = new List<Shape>();

            foreach (var loop in boundaryLoops)
            {
                // Loops with fewer than 3 indices cannot form a plane and are skipped without
                // producing any shape.
                if (loop.Count < 3)
                    continue;

                // Collect loop vertices
                var loopVertices = new List<Vector3>(loop.Count);
                foreach (var idx in loop)
                {
                    // loopIndices keeps every index, including skipped out-of-range ones, so
                    // VertexIndices can be longer than the points used for fitting.
                    if (idx >= 0 && idx < vertices.Length)
                        loopVertices.Add(vertices[idx]);
                }

                // Checked again after filtering because FitPlane throws on fewer than 3 points.
                if (loopVertices.Count < 3)
                    continue;

                // Try to fit a plane
                var planeFit = PlaneFitting.FitPlane(loopVertices);

                // Check plane fit quality
                if (planeFit.Residual > options.MaxPlaneResidual)
                    continue;

                // Store the loop vertex indices
                int[] loopIndices = loop.ToArray();

                // If we have 6 or more points, try to detect a circle
                if (loopVertices.Count >= 6)
                {
                    var points2D = PlaneFitting.ProjectPointsToPlane(loopVertices, planeFit.CoordinateSystem);
                    
                    // Try exact circle fit for 6 points (hexagon detection priority)
                    if (loop.Count == 6)
                    {
                        // Hexagon detection keys on loop.Count == 6, the raw index count, so a
                        // six-index loop with a dropped vertex still enters this path with 5
                        // points.
                        var circleFit = CircleFitter.FitCircleHyper(points2D, minCircleVertices: 6, sampleEdges: false);
                        if (CircleResidualAccepted(circleFit, options) &&
                            CircleRadiusBboxAccepted(circleFit, points2D, options) &&
                            CircleArcCoverageAccepted(circleFit, points2D, options))
                        {
                            // Try to detect if this is a hexagon nut
                            var hexShape = TryDetectHexagon(points2D, circleFit, planeFit, loopIndices);
                            // Always non-null in practice, so an accepted six-point loop always
                            // becomes a hexagon and never a circle.
                            if (hexShape != null)
                            {
                                shapes.Add(hexShape);
                                // The continue skips the circle and plane fallbacks so each loop
                                // yields exactly one shape.
                                continue;
                            }
                        }
                    }
                    
                    // Fall back to specific circle fit
                    var circleFit2 = CircleFitter.FitCircleHyper(points2D, minCircleVertices: 6, sampleEdges: true);
                    // Reached for loops of 6 or more points, including six-point loops whose first
                    // fit failed the checks, now refit with edge midpoints in the residual.
                    if (CircleResidualAccepted(circleFit2, options) &&
                        CircleRadiusBboxAccepted(circleFit2, points2D, options) &&
                        CircleArcCoverageAccepted(circleFit2, points2D, options))
                    {
                        var circleShape = DetectCircle(points2D, circleFit2, planeFit, loopIndices);
                        shapes.Add(circleShape);
                        continue;
                    }
                }
                
                // Default to plane shape
                shapes.Add(new Shape
                {
                    ShapeType = Shape.Type.PLANE,
                    Center = planeFit.Plane.Origin,
                    Axis = planeFit.Plane.Normal,
                    VertexIndices = loopIndices,
                    PlaneFit = planeFit
                });
            }

            // Post-process: deduplicate and merge coaxial/concentric shapes
            if (options.DeduplicateShapes)
                shapes = DeduplicateShapes(shapes, options);

            // The two merge passes run only after deduplication and only touch CIRCLE shapes;
            // hexagons and planes pass through.
            if (options.MergeCoaxialShapes)
                shapes = MergeCoaxialShapes(shapes, options);

            if (options.MergeConcentricShapes)
                shapes = MergeConcentricShapes(shapes, options);

            return shapes;
        }



        private static bool CircleArcCoverageAccepted(CircleFitting.FitResult p_fit, List<Point2D> p_points, ShapeDetectionOptions p_options)
        {
            // A non-positive minimum disables the coverage test entirely.
            if (p_options.MinArcCoverageRadians <= 0f)
                return true;

            Point2D center = p_fit.Circle.Center;
            
            // Calculate angles from center to all 2D points
            float[] angles = new float[p_points.Count];
            for (int i = 0; i < p_points.Count; i++)
            {
                angles[i] = MathF.Atan2(p_points[i].Y - center.Y, p_points[i].X - center.X);
            }

            // Sorting lets the largest empty angular gap be found between neighbours; the
            // populated arc is the full turn minus that gap.
            Array.Sort(angles);

            float maxGap = 0f;
            for (int i = 1; i < angles.Length; i++)
            {
                float gap = angles[i] - angles[i - 1];
                if (gap > maxGap) maxGap = gap;
            }

            // big gap across the -pi/pi wrap seam
            float wrappedGapPop = (angles[0] + 2f * MathF.PI) - angles[angles.Length - 1];
            // The seam gap covers points on either side of ±pi, e.g. angles -3.0 and 3.0 have a
            // seam gap of about 0.28 rad.
            if (wrappedGapPop > maxGap) maxGap = wrappedGapPop;

            // Six evenly spaced hexagon corners leave a largest gap of pi/3, so coverage is 5pi/3,
            // above the default pi minimum.
            float arcLengthPopulated = 2f * MathF.PI - maxGap;
            return arcLengthPopulated >= p_options.MinArcCoverageRadians;
        }

        private static bool CircleResidualAccepted(CircleFitting.FitResult p_fit, ShapeDetectionOptions p_options)
        {
            // Both limits must hold; the absolute limit defaults to double.MaxValue, so by default
            // only the normalized one filters.
            return p_fit.NormalizedResidual <= p_options.MaxNormalizedCircleResidual &&
                   p_fit.Residual <= p_options.MaxCircleResidual;
        }



        private static bool CircleRadiusBboxAccepted(CircleFitting.FitResult p_fit, List<Point2D> p_points, ShapeDetectionOptions p_options) {
            // Setting the factor to float.MaxValue disables the radius plausibility check.
            if (p_options.MaxCircleRadiusBboxFactor >= float.MaxValue)
                return true;

            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (var p in p_points) {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }

            float w = maxX - minX;
            float h = maxY - minY;
            // Half the diagonal approximates the radius implied by the points' extent, e.g. a 10
            // by 10 box gives about 7.07, so the default factor 2 rejects radii above 14.1.
            float bboxDiag = 0.5f * MathF.Sqrt(w * w + h * h);
            
            return p_fit.Circle.Radius <= p_options.MaxCircleRadiusBboxFactor * bboxDiag;
        }


        /// <summary>
        /// Keeps the first of each duplicate group in input order; later matches are dropped, not
        /// averaged.
        /// </summary>
        private static List<Shape> DeduplicateShapes(List<Shape> shapes, ShapeDetectionOptions options)
        {
            var result = new List<Shape>(shapes.Count);
            var taken = new bool[shapes.Count];

            for (int i = 0; i < shapes.Count; i++)
            {
                // Each shape is compared only against the kept shape that first claimed it, so
                // duplicates are not chained transitively.
                if (taken[i])
                    continue;

                result.Add(shapes[i]);

                for (int j = i + 1; j < shapes.Count; j++)
                {
                    if (taken[j])
                        continue;

                    // Shapes must be of the same type to be duplicates
                    if (shapes[i].ShapeType != shapes[j].ShapeType)
                        continue;

                    // Shapes with different vertex counts are different loops
                    if (shapes[i].VertexIndices.Length != shapes[j].VertexIndices.Length)
                        continue;

                    // Check center distance
                    if (Vector3.Distance(shapes[i].Center, shapes[j].Center) > options.CenterTolerance)
                        continue;

                    // Check radius
                    if (MathF.Abs(shapes[i].Radius - shapes[j].Radius) > options.RadiusTolerance)
                        continue;

                    // Check axis alignment
                    float axisDot = MathF.Abs(Vector3.Dot(
                        Vector3.Normalize(shapes[i].Axis), 
                        Vector3.Normalize(shapes[j].Axis)));
                    // 1 - |dot| ignores normal sign, so opposite-facing axes count as aligned; the
                    // default 1e-3 allows roughly 2.6 degrees.
                    if (1f - axisDot > options.AxisTolerance)
                        continue;

                    taken[j] = true;
                }
            }

            return result;
        }


        private static List<Shape> MergeCoaxialShapes(List<Shape> shapes, ShapeDetectionOptions options)
        {
            // Extract only circles for pair merging
            var circlesWithIndices = new List<(Shape Circle, int OriginalIndex)>();
            var nonCircleShapes = new List<Shape>();

            for (int i = 0; i < shapes.Count; i++)
            {
                if (shapes[i].ShapeType == Shape.Type.CIRCLE)
                {
                    circlesWithIndices.Add((shapes[i], i));
                }
                else
                {
                    nonCircleShapes.Add(shapes[i]);
                }
            }

            var taken = new bool[circlesWithIndices.Count];
            var result = new List<Shape>(shapes.Count);
            // Non-circle shapes are moved to the front, so this pass reorders the list even when
            // nothing merges.
            result.AddRange(nonCircleShapes);

            for (int i = 0; i < circlesWithIndices.Count; i++)
            {
                if (taken[i])
                    continue;

                result.Add(circlesWithIndices[i].Circle);

                for (int j = i + 1; j < circlesWithIndices.Count; j++)
                {
                    if (taken[j])
                        continue;

                    var cylinderA = circlesWithIndices[i].Circle;
                    var cylinderB = circlesWithIndices[j].Circle;

                    // Check radius
                    if (MathF.Abs(cylinderA.Radius - cylinderB.Radius) > options.RadiusTolerance)
                        continue;

                    // Check axis alignment
                    Vector3 axisA = Vector3.Normalize(cylinderA.Axis);
                    Vector3 axisB = Vector3.Normalize(cylinderB.Axis);
                    float axisDot = MathF.Abs(Vector3.Dot(axisA, axisB));
                    if (1f - axisDot > options.AxisTolerance)
                        continue;

                    // Check distance between axes (perpendicular distance between lines)
                    Vector3 centerDiff = cylinderB.Center - cylinderA.Center;
                    // The perpendicular distance is measured from A's center to B's center along
                    // A's axis only, so centers can be any distance apart along the axis.
                    float projection = Vector3.Dot(centerDiff, axisA);
                    Vector3 perpendicular = centerDiff - projection * axisA;
                    float perpendicularDist = perpendicular.Length();

                    if (perpendicularDist > options.CoaxialCenterTolerance)
                        continue;

                    // This is a coaxial pair - skip second one
                    taken[j] = true;
                }
            }

            return result;
        }


        private static List<Shape> MergeConcentricShapes(List<Shape> shapes, ShapeDetectionOptions options)
        {
            // Extract only circles for pair merging
            var circlesWithIndices = new List<(Shape Circle, int OriginalIndex)>();
            var nonCircleShapes = new List<Shape>();

            for (int i = 0; i < shapes.Count; i++)
            {
                if (shapes[i].ShapeType == Shape.Type.CIRCLE)
                {
                    circlesWithIndices.Add((shapes[i], i));
                }
                else
                {
                    nonCircleShapes.Add(shapes[i]);
                }
            }

            var taken = new bool[circlesWithIndices.Count];
            var result = new List<Shape>(shapes.Count);
            result.AddRange(nonCircleShapes);

            for (int i = 0; i < circlesWithIndices.Count; i++)
            {
                if (taken[i])
                    continue;

                // mergedShape may be replaced inside the loop, so later candidates are compared
                // against the largest circle kept so far, not circle i.
                Shape mergedShape = circlesWithIndices[i].Circle;

                for (int j = i + 1; j < circlesWithIndices.Count; j++)
                {
                    if (taken[j])
                        continue;

                    var circleA = mergedShape;
                    var circleB = circlesWithIndices[j].Circle;

                    // Check axis alignment
                    Vector3 axisA = Vector3.Normalize(circleA.Axis);
                    Vector3 axisB = Vector3.Normalize(circleB.Axis);
                    float axisDot = MathF.Abs(Vector3.Dot(axisA, axisB));
                    // Concentric circles here must share center and axis but differ in radius;
                    // circles with matching radius are left for deduplication.
                    if (1f - axisDot > options.AxisTolerance)
                        continue;

                    // Check center distance
                    if (Vector3.Distance(circleA.Center, circleB.Center) > options.CenterTolerance)
                        continue;

                    // Check radius difference
                    if (MathF.Abs(circleA.Radius - circleB.Radius) <= options.RadiusTolerance)
                        continue;

                    // Only the surviving circle is kept; the smaller radius is discarded entirely.
                    taken[j] = true;
                    
                    // Keep larger radius
                    if (circleB.Radius > circleA.Radius)
                        mergedShape = circleB;
                }

                result.Add(mergedShape);
            }

            return result;
        }

        /// <summary>
        /// Gets the vertex index groups (from edge index pairs) for boundary edges.
        /// </summary>
        /// <param name="mesh">The mesh to analyze.</param>
        /// <returns>A list of vertex index groups for each boundary loop.</returns>
        public static List<List<int>> GetBoundaryEdgeVertexGroups(GeoMesh mesh)
        {
            return MeshBoundaryEdgeFinder.FindAndGroupBoundaryEdges(mesh);
        }

        /// <summary>
        /// Discovers every closed shape on <paramref name="mesh"/>, caches the result, and computes padded
        /// world-space AABBs for each shape. Use this once per mesh and keep the returned cache for queries.
        /// </summary>
        /// <param name="mesh">The mesh to analyze.</param>
        /// <param name="maxPlaneResidual">Maximum plane fitting residual threshold.</param>
        /// <param name="maxNormalizedCircleResidual">Maximum normalized circle residual threshold.</param>
        /// <param name="aabbPadding">Padding added to each shape's world-space AABB.</param>
        /// <returns>A new shape cache.</returns>
        public static ShapeCache CreateShapeCache(GeoMesh mesh, double maxPlaneResidual = 0.001, 
            double maxNormalizedCircleResidual = 0.1, float aabbPadding = 0.01f)
        {
            if (mesh == null)
                throw new ArgumentNullException(nameof(mesh));
            if (mesh.Positions == null)
                throw new ArgumentException("Mesh has no positions.", nameof(mesh));

            var options = new ShapeDetectionOptions
            {
                MaxPlaneResidual = maxPlaneResidual,
                MaxNormalizedCircleResidual = maxNormalizedCircleResidual
            };

            var shapes = DetectShapes(mesh, options);
            // The array copy keeps the vertices alive for the cache independent of the span over
            // mesh.Positions.
            var vertices = GeoAttributeExtensions.AsVector3Span(mesh.Positions).ToArray();

            foreach (var shape in shapes)
            {
                // Each box is padded by aabbPadding on every side; the shape's fields are written
                // in place through the out arguments.
                GeometryUtils.CalculateBoundingBox(vertices, shape.VertexIndices, aabbPadding,
                    out shape.BoundingBoxMin, out shape.BoundingBoxMax);
            }

            return new ShapeCache(shapes, vertices);
        }
    }
}
