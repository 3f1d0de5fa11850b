using System;
using System.Collections.Generic;
using System.Numerics;
using EvteTix.CircleFitting;
using EvteTix.GeoCore;

namespace EvteTix
{
    /// <summary>
    /// Utility methods for geometric calculations
    /// </summary>
    public static class GeometryUtils
    {
        /// <summary>
        /// Calculate distance from point to line segment
        /// </summary>
        public static float DistanceToLineSegment(Vector3 point, Vector3 segmentStart, Vector3 segmentEnd)
        {
            // The closest point is the projection clamped to the segment. Example: segment
            // (0,0,0)-(2,0,0) and point (3,1,0) give t = 6/4 = 1.5, clamped to 1, so the closest
            // point is (2,0,0) at distance √2 ≈ 1.414.
            var segmentVec = segmentEnd - segmentStart;
            var lengthSquared = segmentVec.LengthSquared();

            // A squared length below 1e-10 means a length below 1e-5. Dividing by it would blow up
            // t.
            if (lengthSquared < 1e-10f)
            {
                // Degenerate segment (point)
                return Vector3.Distance(point, segmentStart);
            }

            // Project point onto line
            var t = Vector3.Dot(point - segmentStart, segmentVec) / lengthSquared;

            // Clamp to segment
            t = Math.Max(0, Math.Min(1, t));

            var projectedPoint = segmentStart + t * segmentVec;
            return Vector3.Distance(point, projectedPoint);
        }

        /// <summary>
        /// Projects a 3D point onto a plane defined by a coordinate system.
        /// </summary>
        /// <param name="point">The 3D point to project.</param>
        /// <param name="coordinateSystem">The plane coordinate system.</param>
        /// <returns>The projected 3D point.</returns>
        public static Vector3 ProjectPointToPlane(Vector3 point, PlaneCoordinateSystem coordinateSystem)
        {
            // Signed offset along the normal. Subtracting it lands on the plane only when Normal
            // is unit length.
            float distance = Vector3.Dot(point - coordinateSystem.Plane.Origin, coordinateSystem.Plane.Normal);
            return point - distance * coordinateSystem.Plane.Normal;
        }

        /// <summary>
        /// Checks if a 2D point is inside a polygon using the winding number algorithm.
        /// </summary>
        /// <param name="point">The 2D point to test.</param>
        /// <param name="polygon">The polygon vertices in 2D coordinates.</param>
        /// <returns>True if the point is inside the polygon.</returns>
        public static bool IsPointInPolygon2D(Point2D point, IList<Point2D> polygon)
        {
            // Fewer than three vertices enclose no area, so the point is never inside.
            if (polygon == null || polygon.Count < 3)
                return false;

            int windingNumber = 0;
            int n = polygon.Count;

            // Nonzero winding rule, which works for either vertex order. Wrapping to index 0 adds
            // the closing edge.
            for (int i = 0; i < n; i++)
            {
                var p1 = polygon[i];
                var p2 = polygon[(i + 1) % n];

                // Half-open crossing test: the start is at or below and the end above, or the
                // reverse. A vertex lying exactly at the point's height is counted once, not
                // twice.
                if (p1.Y <= point.Y)
                {
                    if (p2.Y > point.Y)
                    {
                        // An upward edge with the point strictly left adds one. A point exactly on
                        // the edge (IsLeft 0) is not counted.
                        if (IsLeft(p1, p2, point) > 0)
                            windingNumber++;
                    }
                }
                else
                {
                    if (p2.Y <= point.Y)
                    {
                        // A downward edge with the point strictly right subtracts one.
                        if (IsLeft(p1, p2, point) < 0)
                            windingNumber--;
                    }
                }
            }

            return windingNumber != 0;
        }

        /// <summary>
        /// Helper method to determine if a point is to the left of a line segment.
        /// </summary>
        private static float IsLeft(Point2D lineStart, Point2D lineEnd, Point2D point)
        {
            // Z of the cross product (lineEnd - lineStart) × (point - lineStart): positive means
            // left, negative right, zero collinear. Example: (0,0)→(1,0) with point (0,1) gives 1.
            return (lineEnd.X - lineStart.X) * (point.Y - lineStart.Y) -
                   (point.X - lineStart.X) * (lineEnd.Y - lineStart.Y);
        }

        /// <summary>
        /// Calculates the minimum distance from a 2D point to the boundary of a polygon.
        /// </summary>
        /// <param name="point">The 2D point to test.</param>
        /// <param name="polygon">The polygon vertices in 2D coordinates.</param>
        /// <returns>The minimum distance to the polygon boundary.</returns>
        public static float DistanceToPolygonBoundary2D(Point2D point, IList<Point2D> polygon)
        {
            // Two points already form a segment. Null or fewer returns float.MaxValue to mean no
            // boundary.
            if (polygon == null || polygon.Count < 2)
                return float.MaxValue;

            float minDistance = float.MaxValue;
            int n = polygon.Count;

            // Wraps to include the closing edge. With two vertices, the same segment is measured
            // twice.
            for (int i = 0; i < n; i++)
            {
                var p1 = polygon[i];
                var p2 = polygon[(i + 1) % n];

                float distance = DistanceToLineSegment2D(point, p1, p2);
                minDistance = Math.Min(minDistance, distance);
            }

            return minDistance;
        }

        /// <summary>
        /// Calculates the distance from a 2D point to a line segment.
        /// </summary>
        private static float DistanceToLineSegment2D(Point2D point, Point2D segmentStart, Point2D segmentEnd)
        {
            // Same clamped projection as the 3D overload, worked in plane coordinates.
            float dx = segmentEnd.X - segmentStart.X;
            float dy = segmentEnd.Y - segmentStart.Y;
            float lengthSquared = dx * dx + dy * dy;

            if (lengthSquared < 1e-10f)
            {
                // Degenerate segment (point)
                return Point2D.Distance(point, segmentStart);
            }

            // Project point onto line
            float px = point.X - segmentStart.X;
            float py = point.Y - segmentStart.Y;
            float t = (px * dx + py * dy) / lengthSquared;

            // Clamp to segment
            t = Math.Max(0, Math.Min(1, t));

            // Calculate closest point
            float closestX = segmentStart.X + t * dx;
            float closestY = segmentStart.Y + t * dy;

            // Return distance
            float distX = point.X - closestX;
            float distY = point.Y - closestY;
            return MathF.Sqrt(distX * distX + distY * distY);
        }

        /// <summary>
        /// Calculates the distance from a 3D point to a bounded plane.
        /// </summary>
        /// <param name="point">The 3D point to test.</param>
        /// <param name="vertices">The full vertex list.</param>
        /// <param name="vertexIndices">The indices of vertices defining the plane's boundary.</param>
        /// <param name="coordinateSystem">The plane coordinate system.</param>
        /// <returns>The distance to the plane if the point projects inside its boundary, otherwise the distance to the nearest boundary edge; float.MaxValue if the boundary has fewer than 3 valid vertices.</returns>
        public static float DistanceToBoundedPlane(Vector3 point, IList<Vector3> vertices, int[] vertexIndices, PlaneCoordinateSystem coordinateSystem)
        {
            // Containment is judged in 2D plane coordinates, but both returned distances are
            // measured in 3D.
            if (vertexIndices == null || vertexIndices.Length < 3)
                return float.MaxValue;

            // Project point to plane
            var projectedPoint = ProjectPointToPlane(point, coordinateSystem);
            var projected2D = PlaneFitting.ProjectPointToPlane(projectedPoint, coordinateSystem);

            // Create boundary polygon in 2D
            var boundary2D = new List<Point2D>(vertexIndices.Length);
            foreach (int index in vertexIndices)
            {
                // Out-of-range indices are dropped. If fewer than three remain, the result is
                // float.MaxValue.
                if (index >= 0 && index < vertices.Count)
                {
                    var v = vertices[index];
                    var boundary2D_point = PlaneFitting.ProjectPointToPlane(v, coordinateSystem);
                    boundary2D.Add(boundary2D_point);
                }
            }

            if (boundary2D.Count < 3)
                return float.MaxValue;

            // Check if point is inside polygon
            bool isInside = IsPointInPolygon2D(projected2D, boundary2D);
            
            if (isInside)
            {
                // Distance is straight line to the infinite plane
                var plane = coordinateSystem.Plane;
                // The projection lands inside, so the nearest point is the foot of the
                // perpendicular.
                return Math.Abs(plane.DistanceToPoint(point));
            }
            else
            {
                // Distance is to the boundary edge or corner
                float minDistance = float.MaxValue;
                
                // Check distance to each edge segment
                for (int i = 0; i < vertexIndices.Length; i++)
                {
                    // Walks the original index list, closing back to the first entry. An edge with
                    // either end out of range is skipped.
                    int i1 = vertexIndices[i];
                    int i2 = vertexIndices[(i + 1) % vertexIndices.Length];
                    
                    if (i1 >= 0 && i1 < vertices.Count && i2 >= 0 && i2 < vertices.Count)
                    {
                        float distance = GeometryUtils.DistanceToLineSegment(point, vertices[i1], vertices[i2]);
                        minDistance = Math.Min(minDistance, distance);
                    }
                }
                
                return minDistance;
            }
        }

        /// <summary>
        /// Calculates the distance from a 3D point to a bounded circle.
        /// </summary>
        /// <param name="point">The 3D point to test.</param>
        /// <param name="center">The center of the circle.</param>
        /// <param name="axis">The axis (normal) of the circle.</param>
        /// <param name="radius">The radius of the circle.</param>
        /// <param name="coordinateSystem">The plane coordinate system.</param>
        /// <returns>The distance to the bounded circle.</returns>
        public static float DistanceToBoundedCircle(Vector3 point, Vector3 center, Vector3 axis, float radius, PlaneCoordinateSystem coordinateSystem)
        {
            // Project point to plane
            var projectedPoint = ProjectPointToPlane(point, coordinateSystem);
            
            // Calculate distance along the circle axis
            var distanceToPlane = Math.Abs(Vector3.Dot(point - center, axis));
            
            // Calculate distance from center to projected point
            var centerToPoint = projectedPoint - center;
            // The axial and radial parts are combined below. The dot product gives the true axial
            // distance only for a unit-length axis.
            var distanceInPlane = centerToPoint.Length();
            
            // Within the radius, the nearest point lies straight along the axis. Beyond it, the
            // radial excess and the axial offset combine. Example: radius 1, radial distance 4 and
            // axial distance 4 give √(3² + 4²) = 5.
            if (distanceInPlane <= radius)
            {
                // Inside circle
                return distanceToPlane;
            }
            else
            {
                // Outside circle - distance to circle edge
                return MathF.Sqrt((distanceInPlane - radius) * (distanceInPlane - radius) + distanceToPlane * distanceToPlane);
            }
        }

        /// <summary>
        /// Calculates the AABB (Axis-Aligned Bounding Box) for a mesh.
        /// </summary>
        public static void CalculateBoundingBox(GeoMesh mesh, float padding, out Vector3 min, out Vector3 max)
        {
            // A mesh without positions or vertices gives a zero-size box at the origin, with no
            // padding applied.
            if (mesh.Positions == null || mesh.VertexCount == 0)
            {
                min = max = Vector3.Zero;
                return;
            }

            var positions = mesh.Positions.AsVector3Span();
            
            // Starts inverted so that the first vertex sets both bounds.
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            
            foreach (var v in positions)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }

            // Apply padding
            var size = max - min;
            var paddings = new[] { size.X, size.Y, size.Z };
            
            // Each axis is widened on both sides by padAmount.
            for (int i = 0; i < 3; i++)
            {
                float sizeI = paddings[i];
                float padAmount = Math.Max(padding, (padding - sizeI) * 0.5f);
                if (i == 0)
                {
                    min = new Vector3(min.X - padAmount, min.Y, min.Z);
                    max = new Vector3(max.X + padAmount, max.Y, max.Z);
                }
                else if (i == 1)
                {
                    min = new Vector3(min.X, min.Y - padAmount, min.Z);
                    max = new Vector3(max.X, max.Y + padAmount, max.Z);
                }
                else
                {
                    min = new Vector3(min.X, min.Y, min.Z - padAmount);
                    max = new Vector3(max.X, max.Y, max.Z + padAmount);
                }
            }
        }

        /// <summary>
        /// Calculates the AABB for a set of vertices.
        /// </summary>
        internal static void CalculateBoundingBox(IList<Vector3> vertices, int[] vertexIndices, float padding, out Vector3 min, out Vector3 max)
        {
            // Only in-range indices contribute. A null or empty index list gives a zero-size box
            // at the origin.
            if (vertexIndices == null || vertexIndices.Length == 0)
            {
                min = max = Vector3.Zero;
                return;
            }

            // Find min/max from vertices
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            
            foreach (int index in vertexIndices)
            {
                if (index >= 0 && index < vertices.Count)
                {
                    var v = vertices[index];
                    min = Vector3.Min(min, v);
                    max = Vector3.Max(max, v);
                }
            }

            // Apply padding
            var size = max - min;
            var paddings = new[] { size.X, size.Y, size.Z };
            
            for (int i = 0; i < 3; i++)
            {
                float sizeI = paddings[i];
                float padAmount = Math.Max(padding, (padding - sizeI) * 0.5f);
                if (i == 0)
                {
                    min = new Vector3(min.X - padAmount, min.Y, min.Z);
                    max = new Vector3(max.X + padAmount, max.Y, max.Z);
                }
                else if (i == 1)
                {
                    min = new Vector3(min.X, min.Y - padAmount, min.Z);
                    max = new Vector3(max.X, max.Y + padAmount, max.Z);
                }
                else
                {
                    min = new Vector3(min.X, min.Y, min.Z - padAmount);
                    max = new Vector3(max.X, max.Y, max.Z + padAmount);
                }
            }
        }
    }
}
