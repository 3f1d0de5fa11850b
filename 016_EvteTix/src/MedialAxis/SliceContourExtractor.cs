/*
 * Splits a mesh slice into its connected rings and fits a circle to each ring. A union-find over
 * the welded slice graph's edge pairs groups the vertices into components. Each large enough
 * component is projected into the slice plane's 2D frame and fitted with a hyper circle fit. Fits
 * with too high a residual are dropped, and the rest have their centers mapped back to 3D.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using EvteTix.CircleFitting;
using EvteTix.Slicing;

namespace EvteTix.MedialAxis
{
    /// <summary>
    /// A fitted circular contour from a single connected piece of a mesh slice.
    /// </summary>
    public readonly struct SliceContour
    {
        public Vector3 Center { get; }

        public float Radius { get; }

        public double NormalizedResidual { get; }

        /// <summary>
        /// Number of welded slice vertices in the ring that the circle was fitted to.
        /// </summary>
        public int VertexCount { get; }

        public SliceContour(Vector3 p_center, float p_radius, double p_normalizedResidual, int p_vertexCount)
        {
            Center = p_center;
            Radius = p_radius;
            NormalizedResidual = p_normalizedResidual;
            VertexCount = p_vertexCount;
        }
    }

    /// <summary>
    /// Extracts one circular contour per connected ring in a mesh slice.
    /// Uses a plane slice and per-ring 2D circle fitting.
    /// </summary>
    public static class SliceContourExtractor
    {
        /// <summary>
        /// Extracts one circular contour per connected ring in <paramref name="p_slice"/>.
        /// </summary>
        public static List<SliceContour> Extract(MeshSliceResult p_slice, int p_minVertices = 6, double p_maxNormalizedResidual = 0.4)
        {
            List<SliceContour> contours = new List<SliceContour>();
            WeldedSliceGraph graph = p_slice.GetWeldedGraph();
            int vertexCount = graph.Vertices.Count;
            // With fewer vertices in total than the minimum, no single ring can qualify, so an
            // empty list is returned rather than null.
            if (vertexCount < p_minVertices)
            {
                return contours;
            }

            // Union-find parent array in which every vertex starts as its own root.
            int[] parent = new int[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                parent[i] = i;
            }

            IReadOnlyList<int> flatEdges = graph.Edges;
            // Edges form a flat list of index pairs, so [0,1,1,2] joins 0 with 1 and then 1 with
            // 2. The e + 1 bound ignores a trailing unpaired entry.
            for (int e = 0; e + 1 < flatEdges.Count; e += 2)
            {
                Union(parent, flatEdges[e], flatEdges[e + 1]);
            }

            // Vertices are keyed by their final root, so each entry holds one connected ring.
            Dictionary<int, List<int>> components = new Dictionary<int, List<int>>();
            for (int i = 0; i < vertexCount; i++)
            {
                int root = Find(parent, i);
                if (!components.TryGetValue(root, out List<int>? list))
                {
                    list = new List<int>();
                    components[root] = list;
                }

                list.Add(i);
            }

            PlaneCoordinateSystem coordinateSystem = p_slice.CoordinateSystem;
            foreach (List<int> component in components.Values)
            {
                if (component.Count < p_minVertices)
                {
                    continue;
                }

                List<Point2D> projected = new List<Point2D>(component.Count);
                foreach (int vi in component)
                {
                    Vector3 vertex = graph.Vertices[vi];
                    projected.Add(PlaneFitting.ProjectPointToPlane(vertex, coordinateSystem));
                }

                FitResult fit;
                try
                {
                    // A ring the fitter rejects with an ArgumentException is skipped, so the other
                    // rings can still yield contours.
                    fit = CircleFitter.FitCircleHyper(projected, p_minVertices, false);
                }
                catch (ArgumentException)
                {
                    continue;
                }

                // A residual above the limit (0.4 by default) marks the ring as not circular
                // enough.
                if (fit.NormalizedResidual > p_maxNormalizedResidual)
                {
                    continue;
                }

                // Maps the 2D center back into 3D along the plane axes, so a center of (2, 3)
                // becomes Origin + 2·UAxis + 3·VAxis.
                Vector3 center3D = coordinateSystem.Plane.Origin + fit.Circle.Center.X * coordinateSystem.UAxis + fit.Circle.Center.Y * coordinateSystem.VAxis;

                contours.Add(new SliceContour(center3D, fit.Circle.Radius, fit.NormalizedResidual, component.Count));
            }

            return contours;
        }

        private static int Find(int[] p_parent, int p_x)
        {
            while (p_parent[p_x] != p_x)
            {
                // Path halving: each visited node is re-pointed to its grandparent, which shortens
                // later lookups.
                p_parent[p_x] = p_parent[p_parent[p_x]];
                p_x = p_parent[p_x];
            }

            return p_x;
        }

        private static void Union(int[] p_parent, int p_a, int p_b)
        {
            int rootA = Find(p_parent, p_a);
            int rootB = Find(p_parent, p_b);
            if (rootA != rootB)
            {
                // Hangs A's root under B's root; when both are already in the same set, nothing
                // changes.
                p_parent[rootA] = rootB;
            }
        }
    }
}
