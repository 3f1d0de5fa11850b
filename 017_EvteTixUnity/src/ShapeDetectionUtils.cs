/*
 * Finds geometric shapes on every mesh under a root GameObject and reports them in world space.
 * Each MeshFilter's shared mesh is converted to a GeoMesh. Each primitive that has positions is
 * wrapped in its own single-primitive GeoMesh and passed to ShapeDetection, and every resulting
 * shape is converted using that MeshFilter's transform. Meshes whose conversion throws
 * ConversionException are logged and skipped, while other exceptions propagate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using EvteTix.GeoCore;
using EvteTix.CircleFitting;
using static EvteTix.GeoCore.GeoAttributeExtensions;

namespace EvteTix.Unity
{
    public static class ShapeDetectionUtils
    {
        public static List<DetectedShape> DetectShapes(
            GameObject p_root,
            ShapeDetectionOptions p_options = null)
        {
            if (p_root == null)
            {
                throw new ConversionException(
                    "Root GameObject is null",
                    "Cannot detect shapes on null GameObject");
            }

            var results = new List<DetectedShape>();

            // Passing true includes inactive children, so shapes are also found on disabled
            // objects.
            var meshFilters = p_root.GetComponentsInChildren<MeshFilter>(true);
            foreach (var meshFilter in meshFilters)
            {
                var mesh = meshFilter.sharedMesh;
                // Filters without an assigned mesh are skipped without a log entry.
                if (mesh == null) continue;

                GeoMesh geoMesh;
                try
                {
                    geoMesh = MeshConverter.UnityMeshToGeoMesh(mesh, "");
                }
                catch (ConversionException e)
                {
                    Debug.LogWarning($"[EvteTix] Skipped mesh '{mesh.name}': {e.Message}");
                    continue;
                }

                foreach (var primitive in geoMesh.Primitives)
                {
                    if (primitive.Positions == null) continue;

                    // Isolating the primitive makes the shape's vertex indices point into that
                    // primitive's positions, which ConvertShape reads back.
                    var primitiveMesh = new GeoMesh();
                    primitiveMesh.Primitives.Add(primitive);

                    var shapes = ShapeDetection.DetectShapes(primitiveMesh, p_options);

                    foreach (var shape in shapes)
                    {
                        results.Add(ConvertShape(shape, primitiveMesh, meshFilter.transform));
                    }
                }
            }

            return results;
        }

        private static DetectedShape ConvertShape(
            Shape p_shape,
            GeoMesh p_geoMesh,
            Transform p_transform)
        {
            Vector3 localCenter = ToUnity(p_shape.Center);
            Vector3 localAxis   = ToUnity(p_shape.Axis);

            Vector3 worldCenter = p_transform.TransformPoint(localCenter);
            // The direction is rotated without applying scale or position and then normalized,
            // while the center goes through the full transform.
            Vector3 worldAxis   = p_transform.TransformDirection(localAxis).normalized;

            var allPositions = p_geoMesh.Positions.AsVector3Span();
            var boundaryVertices = new Vector3[p_shape.VertexIndices.Length];
            for (int i = 0; i < p_shape.VertexIndices.Length; i++)
            {
                var local = ToUnity(allPositions[p_shape.VertexIndices[i]]);
                boundaryVertices[i] = p_transform.TransformPoint(local);
            }

            // Radius is the mean world-space distance from the boundary vertices to the center, so
            // object scale is included; points at 1 and 3 units give 2, and no vertices give 0.
            float radius = 0f;
            if (boundaryVertices.Length > 0)
            {
                foreach (var v in boundaryVertices)
                    radius += (v - worldCenter).magnitude;
                radius /= boundaryVertices.Length;
            }

            // AcrossFlats and SizeName are copied exactly as ShapeDetection reported them, without
            // applying the transform.
            return new DetectedShape
            {
                Type                  = ConvertShapeType(p_shape.ShapeType),
                Center                = worldCenter,
                Axis                  = worldAxis,
                Radius                = radius,
                AcrossFlats           = p_shape.AcrossFlats,
                SizeName              = p_shape.SizeName,
                BoundaryVertices      = boundaryVertices
            };
        }

        private static Vector3 ToUnity(System.Numerics.Vector3 p_v)
        {
            return new Vector3(p_v.X, p_v.Y, p_v.Z);
        }

        /// <summary>
        /// Shape types with no mapping here become Unknown rather than throwing.
        /// </summary>
        private static DetectedShape.ShapeType ConvertShapeType(Shape.Type p_type)
        {
            switch (p_type)
            {
                case Shape.Type.PlanarPolygon:  return DetectedShape.ShapeType.Plane;
                case Shape.Type.Circle:          return DetectedShape.ShapeType.Circle;
                case Shape.Type.HexagonalPrism:  return DetectedShape.ShapeType.Hexagon;
                default:                         return DetectedShape.ShapeType.Unknown;
            }
        }
    }
}
