using System;
using System.Collections.Generic;
using System.Numerics;
using EvteTix.CircleFitting;
using EvteTix.GeoCore;
using EvteTix.Topology;

namespace EvteTix.Slicing
{
    /// <summary>A line segment where a triangle crosses the slicing plane.</summary>
    public readonly struct SliceSegment
    {
        public readonly Vector3 Start;
        public readonly Vector3 End;

        public SliceSegment(Vector3 start, Vector3 end)
        {
            Start = start;
            End = end;
        }
    }

    /// <summary>Segments of one plane slice with the plane's in-plane U/V frame.</summary>
    public sealed class MeshSliceResult
    {
        public List<SliceSegment> Segments { get; }
        public PlaneCoordinateSystem CoordinateSystem { get; }

        public MeshSliceResult(List<SliceSegment> segments, PlaneCoordinateSystem coordinateSystem)
        {
            Segments = segments;
            CoordinateSystem = coordinateSystem;
        }

        /// <summary>Segments joined into a graph of shared vertices.</summary>
        public WeldedSliceGraph GetWeldedGraph() => WeldedSliceGraph.Build(Segments);
    }

    /// <summary>Cuts the triangles of a mesh with a plane into line segments.</summary>
    public static class MeshSlicer
    {
        /// <summary>
        /// Slices every triangle of every primitive. A vertex exactly on the plane counts as being
        /// on the positive side, so a triangle touching the plane at one vertex gives no segment and
        /// an edge lying in the plane is emitted once by the triangle below it.
        /// </summary>
        public static MeshSliceResult Slice(GeoMesh mesh, Plane3D plane)
        {
            var l_segments = new List<SliceSegment>();
            foreach (var l_prim in mesh.Primitives)
            {
                if (l_prim.Positions == null || l_prim.Indices == null) continue;
                var l_pos = l_prim.Positions.AsVector3Span();
                int[] l_idx = l_prim.Indices;
                Span<Vector3> l_v = stackalloc Vector3[3];
                Span<float> l_d = stackalloc float[3];
                for (int t = 0; t + 2 < l_idx.Length; t += 3)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        l_v[k] = l_pos[l_idx[t + k]];
                        l_d[k] = plane.DistanceToPoint(l_v[k]);
                    }

                    Vector3 l_a = default;
                    int l_found = 0;
                    for (int k = 0; k < 3; k++)
                    {
                        int n = (k + 1) % 3;
                        if ((l_d[k] >= 0) == (l_d[n] >= 0)) continue;
                        float l_t = l_d[k] / (l_d[k] - l_d[n]);
                        Vector3 l_p = l_v[k] + (l_v[n] - l_v[k]) * l_t;
                        if (l_found++ == 0) l_a = l_p;
                        else l_segments.Add(new SliceSegment(l_a, l_p));
                    }
                }
            }
            return new MeshSliceResult(l_segments, CreateCoordinateSystem(plane));
        }

        /// <summary>Orthonormal U/V axes in the plane, chosen as PlaneFitting chooses them.</summary>
        private static PlaneCoordinateSystem CreateCoordinateSystem(Plane3D plane)
        {
            Vector3 l_normal = plane.Normal;
            Vector3 l_arbitrary = Math.Abs(l_normal.X) < 0.9f ? Vector3.UnitX : Vector3.UnitY;
            Vector3 l_u = Vector3.Normalize(Vector3.Cross(l_normal, l_arbitrary));
            Vector3 l_vAxis = Vector3.Normalize(Vector3.Cross(l_normal, l_u));
            return new PlaneCoordinateSystem(plane, l_u, l_vAxis);
        }
    }

    /// <summary>
    /// Slice segments with equal endpoints (within a tolerance relative to the slice size) merged
    /// into shared vertices; Edges holds vertex index pairs, degenerate and repeated edges dropped.
    /// </summary>
    public sealed class WeldedSliceGraph
    {
        public IReadOnlyList<Vector3> Vertices { get; }
        public IReadOnlyList<int> Edges { get; }

        private WeldedSliceGraph(List<Vector3> vertices, List<int> edges)
        {
            Vertices = vertices;
            Edges = edges;
        }

        public static WeldedSliceGraph Build(List<SliceSegment> segments)
        {
            var l_vertices = new List<Vector3>();
            var l_edges = new List<int>();
            if (segments.Count == 0) return new WeldedSliceGraph(l_vertices, l_edges);

            Vector3 l_min = segments[0].Start, l_max = l_min;
            foreach (var s in segments)
            {
                l_min = Vector3.Min(l_min, Vector3.Min(s.Start, s.End));
                l_max = Vector3.Max(l_max, Vector3.Max(s.Start, s.End));
            }
            float l_tol = Math.Max(1e-6f, (l_max - l_min).Length() * 1e-5f);

            var l_grid = new Dictionary<(long, long, long), List<int>>();
            int Weld(Vector3 p)
            {
                long cx = (long)Math.Floor(p.X / l_tol), cy = (long)Math.Floor(p.Y / l_tol), cz = (long)Math.Floor(p.Z / l_tol);
                for (long x = cx - 1; x <= cx + 1; x++)
                    for (long y = cy - 1; y <= cy + 1; y++)
                        for (long z = cz - 1; z <= cz + 1; z++)
                            if (l_grid.TryGetValue((x, y, z), out var l_cell))
                                foreach (int i in l_cell)
                                    if (Vector3.Distance(l_vertices[i], p) <= l_tol) return i;

                l_vertices.Add(p);
                if (!l_grid.TryGetValue((cx, cy, cz), out var l_own)) l_grid[(cx, cy, cz)] = l_own = new List<int>();
                l_own.Add(l_vertices.Count - 1);
                return l_vertices.Count - 1;
            }

            var l_seen = new HashSet<EdgeKey>();
            foreach (var s in segments)
            {
                int a = Weld(s.Start), b = Weld(s.End);
                if (a == b || !l_seen.Add(new EdgeKey(a, b))) continue;
                l_edges.Add(a);
                l_edges.Add(b);
            }
            return new WeldedSliceGraph(l_vertices, l_edges);
        }
    }
}
