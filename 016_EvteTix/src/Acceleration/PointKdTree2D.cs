/*
 * Stores points in a k-d tree whose leaves hold point lists and whose inner nodes hold an axis and
 * a split value. Insert walks down to a leaf and splits it once it holds more than m_maxPerLeaf
 * points. Nearest runs a depth-first search that visits the near side first and the far side only
 * when the splitting line is closer than the best match so far.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace EvteTix.Acceleration
{
    /// <summary>
    /// Bucketed 2D k-d tree of (point, id) pairs: leaves hold up to maxPerLeaf points and split at
    /// the median of their wider axis. Supports insertion and nearest-neighbour queries.
    /// </summary>
    internal sealed class PointKdTree2D
    {
        private sealed class Node
        {
            /// <summary>
            /// A non-null list marks a leaf; SplitLeaf sets it to null once Low and High have taken
            /// the points.
            /// </summary>
            public List<(Vector2 p, int id)>? Points = new List<(Vector2, int)>();
            public int Axis;
            public float Split;
            public Node? Low, High;
        }

        private readonly int m_maxPerLeaf;
        private readonly Node m_root = new Node();
        private int m_count;

        public PointKdTree2D(int maxPerLeaf)
        {
            // Values below 1 are raised to 1.
            m_maxPerLeaf = Math.Max(1, maxPerLeaf);
        }

        public bool IsEmpty => m_count == 0;

        public void Insert(Vector2 point, int id)
        {
            Node l_node = m_root;
            while (l_node.Points == null)
                l_node = Coord(point, l_node.Axis) < l_node.Split ? l_node.Low! : l_node.High!;
            l_node.Points.Add((point, id));
            m_count++;
            if (l_node.Points.Count > m_maxPerLeaf) SplitLeaf(l_node);
        }

        private static float Coord(Vector2 p, int axis) => axis == 0 ? p.X : p.Y;

        private static void SplitLeaf(Node leaf)
        {
            var l_pts = leaf.Points!;
            Vector2 l_min = l_pts[0].p, l_max = l_pts[0].p;
            foreach (var (p, _) in l_pts)
            {
                l_min = Vector2.Min(l_min, p);
                l_max = Vector2.Max(l_max, p);
            }
            // When both extents are equal, X is chosen.
            int l_axis = l_max.X - l_min.X >= l_max.Y - l_min.Y ? 0 : 1;
            l_pts.Sort((a, b) => Coord(a.p, l_axis).CompareTo(Coord(b.p, l_axis)));
            float l_split = Coord(l_pts[l_pts.Count / 2].p, l_axis);
            // All points equal on the axis: keep the leaf oversized rather than split forever.
            if (l_split <= Coord(l_pts[0].p, l_axis)) return;

            leaf.Axis = l_axis;
            leaf.Split = l_split;
            leaf.Low = new Node();
            leaf.High = new Node();
            foreach (var e in l_pts)
                (Coord(e.p, l_axis) < l_split ? leaf.Low : leaf.High).Points!.Add(e);
            leaf.Points = null;
        }

        /// <summary>Nearest stored point and its id; throws on an empty tree.</summary>
        public (Vector2, int) Nearest(Vector2 query)
        {
            if (m_count == 0) throw new InvalidOperationException("The tree is empty.");
            (Vector2, int) l_best = default;
            float l_bestDist = float.PositiveInfinity;
            Search(m_root, query, ref l_best, ref l_bestDist);
            return l_best;
        }

        private static void Search(Node node, Vector2 query, ref (Vector2, int) best, ref float bestDist)
        {
            if (node.Points != null)
            {
                foreach (var (p, id) in node.Points)
                {
                    // Squared distances avoid square roots; when distances are equal, the first
                    // point found is kept.
                    float d = Vector2.DistanceSquared(p, query);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = (p, id);
                    }
                }
                return;
            }
            float l_diff = Coord(query, node.Axis) - node.Split;
            Node l_near = l_diff < 0 ? node.Low! : node.High!;
            Node l_far = l_diff < 0 ? node.High! : node.Low!;
            Search(l_near, query, ref best, ref bestDist);
            // Example: a query x of 3 against a split of 5 gives a squared gap of 4, so the far
            // side is searched only while the best squared distance exceeds 4.
            if (l_diff * l_diff < bestDist) Search(l_far, query, ref best, ref bestDist);
        }
    }
}
