/*
 * Answers nearest-point queries by keeping each point's position in a k-d tree with its list index
 * as payload, so a query returns an index into the caller's point list.
 */
using System.Collections.Generic;
using EvteTix.Acceleration;

namespace EvteTix.Triangulation.Internal
{
    internal sealed class KdTreeNearPointLocator : INearPointLocator
    {
        private readonly PointKdTree2D m_tree = new(32);

        public bool IsEmpty => m_tree.IsEmpty;

        /// <summary>
        /// Index i is stored with point i, so results stay valid only while p_points keeps its
        /// order.
        /// </summary>
        public void Initialize(IReadOnlyList<Vec2d> p_points)
        {
            for (int i = 0; i < p_points.Count; i++)
            {
                m_tree.Insert(p_points[i].ToVector2(), i);
            }
        }

        public void AddPoint(int p_index, IReadOnlyList<Vec2d> p_points)
            => m_tree.Insert(p_points[p_index].ToVector2(), p_index);

        public int NearPoint(Vec2d p_pos, IReadOnlyList<Vec2d> p_points)
            => m_tree.Nearest(p_pos.ToVector2()).Item2;
    }
}
