using System.Collections.Generic;
using EvteTix.CircleFitting;
using EvteTix.GeoCore;
using EvteTix.Slicing;
using UnityEngine;

namespace EvteTix.Unity
{
    /// <summary>
    /// Utility class for mesh slicing operations in Unity.
    /// Converts Unity mesh data and plane to EvteTix, performs slicing, and returns LINES mesh.
    /// </summary>
    public static class MeshSliceUtils
    {
        /// <summary>
        /// Slice a GameObject's mesh with a world-space plane.
        /// Returns a LINES topology mesh containing the cross-section.
        /// </summary>
        /// <param name="p_sourceMeshFilter">Source GameObject's MeshFilter.</param>
        /// <param name="p_worldPlane">Slicing plane in world space.</param>
        /// <returns>New mesh with LINES topology, or null if no intersection.</returns>
        /// <exception cref="ConversionException">If source mesh is invalid.</exception>
        public static Mesh SliceMesh(MeshFilter p_sourceMeshFilter, Plane p_worldPlane)
        {
            if (p_sourceMeshFilter == null)
            {
                throw new ConversionException(
                    "Source MeshFilter is null",
                    "Cannot slice null MeshFilter"
                );
            }

            Mesh l_sourceMesh = p_sourceMeshFilter.sharedMesh;
            if (l_sourceMesh == null)
            {
                throw new ConversionException(
                    "Source mesh is null",
                    "MeshFilter.sharedMesh is null or not assigned"
                );
            }

            // Convert Unity Mesh to GeoMesh
            GeoMesh l_geoMesh;
            try
            {
                l_geoMesh = MeshConverter.UnityMeshToGeoMesh(l_sourceMesh);
            }
            catch (ConversionException)
            {
                throw;
            }
            catch (System.Exception l_err)
            {
                throw new ConversionException(
                    $"Failed to convert Unity mesh to GeoMesh: {l_err.Message}",
                    l_err
                );
            }

            // A mesh whose submeshes were all empty yields no primitives, and slicing then reports
            // no intersection.
            if (l_geoMesh.Primitives.Count == 0)
            {
                return null;
            }

            // Transform world-space plane to local (mesh) space by hand:
            // plane surface: dot(n_w, x_w) + d_w = 0.
            // Local surface: dot(n_l, x_l) + d_l = 0.
            // Invariants: n_l = (transpose(localToWorld) * n_w).normalized,p_l = worldToLocal.transformPoint(p_w)
            // Since d = -dot(n, p): d_l = -dot(n_l, p_l)
            Plane3D l_localPlane = TransformWorldPlaneToLocal(p_worldPlane, p_sourceMeshFilter.transform);

            // 把每个 primitive 作为单例 GeoMesh 丢进 MeshSlicer，只收 segments。
            // 跨 primitive 重复坐标由下面的 WeldedSliceGraph 处理，无需在拆分层做去重。
            var l_allSegments = new List<SliceSegment>();
            foreach (GeoPrimitive l_primitive in l_geoMesh.Primitives)
            {
                if (l_primitive.Positions == null || l_primitive.Positions.ElementCount == 0)
                {
                    continue;
                }

                GeoMesh l_singlePrimMesh = new GeoMesh();
                l_singlePrimMesh.Primitives.Add(l_primitive);

                try
                {
                    // Each primitive is sliced alone; a failure is logged and skipped so the other
                    // submeshes still contribute segments.
                    MeshSliceResult l_result = MeshSlicer.Slice(l_singlePrimMesh, l_localPlane);
                    l_allSegments.AddRange(l_result.Segments);
                }
                catch (System.Exception l_err)
                {
                    UnityEngine.Debug.LogWarning(
                        $"[EvteTix] Failed to slice submesh: {l_err.Message}"
                    );
                }
            }

            if (l_allSegments.Count == 0)
            {
                return null;
            }

            // Segments from separate primitives can repeat endpoints; the welded graph merges them
            // into shared vertices.
            WeldedSliceGraph l_graph = WeldedSliceGraph.Build(l_allSegments);

            return BuildLinesMesh(l_graph);
        }

        /// <summary>
        /// Transform a plane defined in world space to the local coordinate space
        /// of a GameObject's mesh.
        /// </summary>
        private static Plane3D TransformWorldPlaneToLocal(Plane p_worldPlane, Transform p_meshTransform)
        {
            Vector3 l_wn = p_worldPlane.normal;
            // Unity planes satisfy dot(n, x) + distance = 0, so -distance * n is the point on the
            // plane nearest the origin.
            Vector3 l_wp = -p_worldPlane.distance * l_wn; // any point on the plane

            // Re-normalised because a scaled transform changes the direction's length; the offset
            // below depends on a unit normal.
            Vector3 l_ln = p_meshTransform.localToWorldMatrix.transpose.MultiplyVector(l_wn).normalized;
            Vector3 l_lp = p_meshTransform.InverseTransformPoint(l_wp);

            float l_offset = -Vector3.Dot(l_ln, l_lp);
            return new Plane3D(l_ln.ToNumerics(), l_offset, l_lp.ToNumerics());
        }

        /// <summary>
        /// Build a Unity LINES mesh from a WeldedSliceGraph.
        /// Vertices are emitted directly from the deduplicated Vertices list;
        /// indices use the Edges pairs directly.
        /// </summary>
        private static Mesh BuildLinesMesh(WeldedSliceGraph p_graph)
        {
            Vector3[] l_vertices = new Vector3[p_graph.Vertices.Count];
            for (int i = 0; i < p_graph.Vertices.Count; i++)
            {
                l_vertices[i] = p_graph.Vertices[i].ToUnity();
            }

            Mesh l_mesh = new Mesh
            {
                name = "SliceMesh",
                vertices = l_vertices
            };

            int[] l_indices = new int[p_graph.Edges.Count];
            for (int i = 0; i < p_graph.Edges.Count; i++)
            {
                // Edges is a flat list of index pairs, each pair forming one line segment.
                l_indices[i] = p_graph.Edges[i];
            }

            l_mesh.SetIndices(l_indices, MeshTopology.Lines, 0);
            return l_mesh;
        }
    }
}
