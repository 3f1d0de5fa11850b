/*
 * Finds which triangles of one mesh touch, cross or come close to triangles of another mesh. A
 * depth-first walk over pairs of BVH nodes starts at both roots and drops any pair whose boxes are
 * farther apart than the gap. It splits the larger box, or the only inner node, until both nodes
 * are leaves. The triangles of each leaf pair are then filtered by their own boxes and tested
 * exactly. The exact test is a separating-axis check, followed by a distance search only when the
 * gap is positive. Each result set holds indices into its own mesh, and lists each triangle once
 * however many partners it has.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using EvteTix.Acceleration;

namespace EvteTix.Intersection
{
    /// <summary>
    /// Walks two BVHs together and tests the triangle pairs of overlapping leaves. Two triangles
    /// count when they touch or cross, or, with a positive gap, when they come within gap.
    /// </summary>
    internal static class BvhTraversal
    {
        public static (HashSet<int> FirstTriangles, HashSet<int> SecondTriangles) FindIntersectingTriangles(
            IntersectionMesh meshA, Bvh bvhA, IntersectionMesh meshB, Bvh bvhB, float gap)
        {
            var l_first = new HashSet<int>();
            var l_second = new HashSet<int>();
            // Node 0 is taken as the root, so an empty tree yields two empty sets.
            if (bvhA.Nodes.Length == 0 || bvhB.Nodes.Length == 0) return (l_first, l_second);

            // A negative gap is treated as 0, so only touching or crossing triangles count.
            float l_margin = Math.Max(0f, gap);
            // An explicit stack of node pairs replaces recursion, so deep trees cannot overflow
            // the call stack.
            var l_stack = new Stack<(int, int)>();
            l_stack.Push((0, 0));
            while (l_stack.Count > 0)
            {
                var (ia, ib) = l_stack.Pop();
                BvhNode a = bvhA.Nodes[ia], b = bvhB.Nodes[ib];
                // Boxes are grown by the margin, so two boxes 0.3 apart on X pass with gap 0.5 and
                // fail with gap 0.2. This test is per axis and only prunes; the exact distance is
                // checked later.
                if (!Overlap(a.Bounds, b.Bounds, l_margin)) continue;

                if (a.IsLeaf && b.IsLeaf)
                {
                    for (int i = a.Start; i < a.Start + a.Count; i++)
                    {
                        int ta = bvhA.TriangleIndices[i];
                        for (int j = b.Start; j < b.Start + b.Count; j++)
                        {
                            int tb = bvhB.TriangleIndices[j];
                            // This cheap box rejection runs before the exact test. TriangleBounds
                            // is indexed by the mesh's triangle index, not by position in the
                            // BVH's list.
                            if (!Overlap(meshA.TriangleBounds[ta], meshB.TriangleBounds[tb], l_margin)) continue;
                            meshA.GetTriangleVertices(ta, out var a0, out var a1, out var a2);
                            meshB.GetTriangleVertices(tb, out var b0, out var b1, out var b2);
                            if (TrianglesWithin(a0, a1, a2, b0, b1, b2, l_margin))
                            {
                                l_first.Add(ta);
                                l_second.Add(tb);
                            }
                        }
                    }
                }
                else if (b.IsLeaf || (!a.IsLeaf && Size(a.Bounds) >= Size(b.Bounds)))
                {
                    l_stack.Push((a.Left, ib));
                    l_stack.Push((a.Right, ib));
                }
                else
                {
                    l_stack.Push((ia, b.Left));
                    l_stack.Push((ia, b.Right));
                }
            }
            return (l_first, l_second);
        }

        /// <summary>
        /// The squared diagonal is enough to compare sizes, so no square root is taken.
        /// </summary>
        private static float Size(Aabb box) => (box.Max - box.Min).LengthSquared();

        /// <summary>
        /// The comparisons are inclusive, so boxes that only share a face still overlap.
        /// </summary>
        private static bool Overlap(Aabb a, Aabb b, float margin) =>
            a.Min.X <= b.Max.X + margin && b.Min.X <= a.Max.X + margin &&
            a.Min.Y <= b.Max.Y + margin && b.Min.Y <= a.Max.Y + margin &&
            a.Min.Z <= b.Max.Z + margin && b.Min.Z <= a.Max.Z + margin;

        /// <summary>True when the triangles touch, cross, or are at most gap apart.</summary>
        internal static bool TrianglesWithin(Vector3 a0, Vector3 a1, Vector3 a2, Vector3 b0, Vector3 b1, Vector3 b2, float gap)
        {
            // Exact contact counts whatever the gap; the gap only adds near misses.
            if (TrianglesIntersect(a0, a1, a2, b0, b1, b2)) return true;
            if (gap <= 0f) return false;

            // Separated triangles: their distance is reached at a vertex of one against the other
            // triangle, or between two edges.
            float l_best = float.MaxValue;
            // Each pair takes six point-to-triangle and nine edge-to-edge distances. For example,
            // two parallel triangles stacked 0.4 apart give 0.4 from a vertex query, so they count
            // with gap 0.5 and not with gap 0.3.
            Span<Vector3> l_a = stackalloc Vector3[] { a0, a1, a2 };
            Span<Vector3> l_b = stackalloc Vector3[] { b0, b1, b2 };
            for (int i = 0; i < 3; i++)
            {
                l_best = Math.Min(l_best, Vector3.Distance(l_a[i], ClosestPointOnTriangle(l_a[i], b0, b1, b2)));
                l_best = Math.Min(l_best, Vector3.Distance(l_b[i], ClosestPointOnTriangle(l_b[i], a0, a1, a2)));
                for (int j = 0; j < 3; j++)
                    l_best = Math.Min(l_best, SegmentDistance(l_a[i], l_a[(i + 1) % 3], l_b[j], l_b[(j + 1) % 3]));
            }
            return l_best <= gap;
        }

        /// <summary>
        /// Separating-axis test over the two normals, the nine edge-edge cross products and the
        /// in-plane edge normals (for coplanar pairs). Touching counts as intersecting.
        /// </summary>
        private static bool TrianglesIntersect(Vector3 a0, Vector3 a1, Vector3 a2, Vector3 b0, Vector3 b1, Vector3 b2)
        {
            Span<Vector3> ea = stackalloc Vector3[] { a1 - a0, a2 - a1, a0 - a2 };
            Span<Vector3> eb = stackalloc Vector3[] { b1 - b0, b2 - b1, b0 - b2 };
            // The normals are left unnormalised; Separated normalises each axis itself.
            Vector3 na = Vector3.Cross(ea[0], ea[1]), nb = Vector3.Cross(eb[0], eb[1]);

            // Any axis with disjoint projections proves the triangles apart, so each check returns
            // at once. The triangles intersect only when all 17 candidate axes overlap.
            if (Separated(na, a0, a1, a2, b0, b1, b2) || Separated(nb, a0, a1, a2, b0, b1, b2)) return false;
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                    if (Separated(Vector3.Cross(ea[i], eb[j]), a0, a1, a2, b0, b1, b2)) return false;
                // These in-plane edge normals matter for coplanar triangles. There, every edge
                // cross product is parallel to the shared normal, and the normal axis alone never
                // separates.
                if (Separated(Vector3.Cross(na, ea[i]), a0, a1, a2, b0, b1, b2)) return false;
                if (Separated(Vector3.Cross(nb, eb[i]), a0, a1, a2, b0, b1, b2)) return false;
            }
            return true;
        }

        private static bool Separated(Vector3 axis, Vector3 a0, Vector3 a1, Vector3 a2, Vector3 b0, Vector3 b1, Vector3 b2)
        {
            float l_len = axis.Length();
            // A near-zero axis cannot separate anything and is skipped. Examples are the cross
            // product of parallel edges or the normal of a degenerate triangle.
            if (l_len < 1e-12f) return false;
            axis /= l_len;
            float pa0 = Vector3.Dot(axis, a0), pa1 = Vector3.Dot(axis, a1), pa2 = Vector3.Dot(axis, a2);
            float pb0 = Vector3.Dot(axis, b0), pb1 = Vector3.Dot(axis, b1), pb2 = Vector3.Dot(axis, b2);
            float minA = Math.Min(pa0, Math.Min(pa1, pa2)), maxA = Math.Max(pa0, Math.Max(pa1, pa2));
            float minB = Math.Min(pb0, Math.Min(pb1, pb2)), maxB = Math.Max(pb0, Math.Max(pb1, pb2));
            // The comparisons are strict, so projections that meet at a single value still
            // overlap, and touching counts as intersecting.
            return maxA < minB || maxB < minA;
        }

        /// <summary>
        /// Finds the closest point by Voronoi regions, trying in turn vertex a, vertex b, edge ab,
        /// vertex c, edge ac and edge bc. Only then does it take the interior point from
        /// barycentric weights.
        /// </summary>
        private static Vector3 ClosestPointOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            // p lies on the far side of a from both edges ab and ac, so a is closest.
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            // In the interior case, va, vb and vc are proportional to the barycentric weights of
            // a, b and c.
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        /// <summary>
        /// Finds the closest points of two segments as a parameter s on the first and t on the
        /// second, each clamped to [0, 1]. The cases where one or both segments shrink to a point
        /// are handled first.
        /// </summary>
        private static float SegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= 1e-12f && e <= 1e-12f) return r.Length();
            if (a <= 1e-12f)
            {
                s = 0;
                t = Math.Clamp(f / e, 0f, 1f);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f)
                {
                    t = 0;
                    s = Math.Clamp(-c / a, 0f, 1f);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    // Parallel segments, where denom is 0, start from s = 0 and rely on the
                    // clamping of t below.
                    s = denom != 0 ? Math.Clamp((b * f - c * e) / denom, 0f, 1f) : 0f;
                    t = (b * s + f) / e;
                    // When t falls outside [0, 1], clamp it and recompute s for that end. For
                    // example, t = 1.4 becomes 1, and s becomes the projection of q2 onto the
                    // first segment.
                    if (t < 0) { t = 0; s = Math.Clamp(-c / a, 0f, 1f); }
                    else if (t > 1) { t = 1; s = Math.Clamp((b - c) / a, 0f, 1f); }
                }
            }
            return Vector3.Distance(p1 + d1 * s, p2 + d2 * t);
        }
    }
}
