using System;
using System.Collections.Generic;
using System.Numerics;

namespace EvteTix.CircleFitting
{
    /// <summary>
    /// Represents a detected closed shape with fitted geometry.
    /// </summary>
    public class Shape
    {
        /// <summary>
        /// Enumeration of supported shape types.
        /// </summary>
        public enum Type
        {
            /// <summary>Unknown or unrecognized shape.</summary>
            UNKNOWN,
            
            /// <summary>Planar shape (rectangle, triangle, or irregular polygon).</summary>
            PLANE,
            
            /// <summary>Circular shape fitted to vertex loop.</summary>
            CIRCLE,
            
            /// <summary>Hexagonal nut shape fitted and measured against standard sizes.</summary>
            HEXAGON,

            // The names EvteTix.Unity's ShapeDetectionUtils uses for the same values.
            PlanarPolygon = PLANE,
            Circle = CIRCLE,
            HexagonalPrism = HEXAGON
        }
        
        /// <summary>The type of shape detected.</summary>
        public Type ShapeType;
        
        /// <summary>The 3D center point of the shape.</summary>
        public Vector3 Center;
        
        /// <summary>The axis vector for circles, or normal for planes.</summary>
        public Vector3 Axis;
        
        /// <summary>The radius for circles or hexagons (nut outer radius).</summary>
        public float Radius;
        
        /// <summary>The across-flats distance (distance between opposite sides of hexagon).</summary>
        public float AcrossFlats;
        
        /// <summary>The standard nut size name matching across-flats measurement.</summary>
        public string? SizeName;
        
        /// <summary>The indices of vertices forming this shape boundary.</summary>
        public int[] VertexIndices = Array.Empty<int>();
        
        /// <summary>The 3D plane fit result for this shape.</summary>
        public PlaneFitting.FitResult? PlaneFit;
        
        /// <summary>The 2D circle fit result for circular shapes.</summary>
        public FitResult? CircleFit;

        /// <summary>Minimum corner of the padded world-space AABB (populated by <see cref="ShapeDetection.CreateShapeCache"/>).</summary>
        public Vector3 BoundingBoxMin;

        /// <summary>Maximum corner of the padded world-space AABB (populated by <see cref="ShapeDetection.CreateShapeCache"/>).</summary>
        public Vector3 BoundingBoxMax;

        /// <summary>
        /// Gets the perpendicular distance from a 3D point to this shape.
        /// Returns float.MaxValue if the shape has no valid fit data.
        /// </summary>
        /// <param name="point">The 3D point to measure from.</param>
        /// <param name="vertices">The full vertex array.</param>
        /// <returns>The perpendicular distance to the shape in world units.</returns>
        public float DistanceToPoint(Vector3 point, IList<Vector3> vertices)
        {
            // Shapes without a plane fit can never be the closest shape because they report
            // float.MaxValue.
            if (!PlaneFit.HasValue)
                return float.MaxValue;

            // Planes measure against their own boundary polygon, while circles and hexagons both
            // use the circle model, so a hexagon is treated as its circumscribed circle of radius
            // Radius.
            return ShapeType switch
            {
                Type.PLANE => GeometryUtils.DistanceToBoundedPlane(
                    point, 
                    vertices, 
                    VertexIndices, 
                    PlaneFit!.Value.CoordinateSystem),
                Type.CIRCLE or Type.HEXAGON => GeometryUtils.DistanceToBoundedCircle(
                    point, 
                    Center, 
                    Axis, 
                    Radius, 
                    PlaneFit!.Value.CoordinateSystem),
                _ => float.MaxValue
            };
        }
    }
}
