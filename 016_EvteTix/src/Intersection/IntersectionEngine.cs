using System;
using System.Collections.Generic;
using EvteTix.Acceleration;
using EvteTix.GeoCore;

#pragma warning disable S2368, S6564

#nullable disable

namespace EvteTix.Intersection
{
    /// <summary>
    /// High-level engine for detecting intersections between meshes using
    /// the existing BVH acceleration and triangle intersection infrastructure.
    /// Returns triangle-level intersection results suitable for downstream colorization.
    /// </summary>
    public sealed class IntersectionEngine
    {
        private readonly List<GeoMesh> m_meshData;
        private IntersectionMesh[] m_meshes;
        private Bvh[] m_bvhs;
        private Aabb[] m_bounds;
        private bool m_isBuilt;

        /// <summary>
        /// Creates a new intersection engine from pre-loaded mesh data.
        /// </summary>
        /// <param name="meshes">The meshes to test for intersections.</param>
        public IntersectionEngine(IEnumerable<GeoMesh> meshes)
        {
            // The meshes are copied into a list, so later changes to the source collection do not
            // reach the engine.
            m_meshData = new List<GeoMesh>(meshes);
        }

        /// <summary>
        /// Builds BVH accelerators and converts meshes to the internal <see cref="IntersectionMesh"/>
        /// representation. Must be called before any query methods.
        /// </summary>
        public void BuildAccelerators()
        {
            int meshCount = m_meshData.Count;
            m_meshes = new IntersectionMesh[meshCount];
            m_bvhs = new Bvh[meshCount];
            m_bounds = new Aabb[meshCount];

            // The index of each mesh becomes its MeshId and its key in the query results.
            for (int meshIndex = 0; meshIndex < meshCount; meshIndex++)
            {
                m_meshes[meshIndex] = new IntersectionMesh(meshIndex, m_meshData[meshIndex]);
                // The value 4 is a build parameter passed straight to Bvh.Build.
                m_bvhs[meshIndex] = Bvh.Build(m_meshes[meshIndex], 4);
                m_bounds[meshIndex] = m_meshes[meshIndex].Bounds;
            }

            m_isBuilt = true;
        }

        /// <summary>
        /// Finds which meshes have intersecting triangles (triangle-level test, not just AABB overlap).
        /// </summary>
        /// <param name="gap">Tolerance margin. Use 0 for exact intersection detection.</param>
        /// <returns>Set of mesh indices with at least one triangle intersection.</returns>
        public IReadOnlyCollection<int> GetIntersectingMeshes(float gap)
        {
            EnsureBuilt();

            var intersectingMeshes = new HashSet<int>();

            // Only pairs whose bounds overlap within the gap go on to the triangle test, which is
            // much costlier.
            var pairs = BroadPhase.FindOverlappingPairs(m_bounds, gap);
            foreach (var (firstMesh, secondMesh) in pairs)
            {
                var (firstTris, secondTris) = BvhTraversal.FindIntersectingTriangles(
                    m_meshes[firstMesh], m_bvhs[firstMesh],
                    m_meshes[secondMesh], m_bvhs[secondMesh],
                    gap);

                // A pair counts as intersecting only when the first mesh reports triangles; both
                // meshes are then marked.
                if (firstTris.Count > 0)
                {
                    intersectingMeshes.Add(firstMesh);
                    intersectingMeshes.Add(secondMesh);
                }
            }

            return intersectingMeshes;
        }

        /// <summary>
        /// Finds all triangles involved in intersections, grouped by mesh index.
        /// </summary>
        /// <param name="gap">Tolerance margin. Use 0 for exact intersection detection.</param>
        /// <returns>
        /// A dictionary mapping mesh index to the set of triangle indices that intersect other meshes.
        /// Meshes with no intersecting triangles are absent from the dictionary.
        /// </returns>
        public IReadOnlyDictionary<int, HashSet<int>> GetIntersectingTriangles(float gap)
        {
            EnsureBuilt();

            var result = new Dictionary<int, HashSet<int>>();

            // The same pair filter and triangle test as GetIntersectingMeshes, so both queries
            // agree on which meshes appear.
            var pairs = BroadPhase.FindOverlappingPairs(m_bounds, gap);
            foreach (var (firstMesh, secondMesh) in pairs)
            {
                var (firstTris, secondTris) = BvhTraversal.FindIntersectingTriangles(
                    m_meshes[firstMesh], m_bvhs[firstMesh],
                    m_meshes[secondMesh], m_bvhs[secondMesh],
                    gap);

                if (firstTris.Count > 0)
                {
                    if (!result.TryGetValue(firstMesh, out var firstSet))
                    {
                        firstSet = new HashSet<int>();
                        result[firstMesh] = firstSet;
                    }

                    // A mesh can meet several others, so triangle sets from every pair are merged
                    // rather than replaced.
                    firstSet.UnionWith(firstTris);

                    if (!result.TryGetValue(secondMesh, out var secondSet))
                    {
                        secondSet = new HashSet<int>();
                        result[secondMesh] = secondSet;
                    }

                    secondSet.UnionWith(secondTris);
                }
            }

            return result;
        }

        /// <summary>
        /// Guards every query, since the arrays stay null until BuildAccelerators runs.
        /// </summary>
        private void EnsureBuilt()
        {
            if (!m_isBuilt)
            {
                throw new InvalidOperationException(
                    "BuildAccelerators() must be called before query methods.");
            }
        }
    }
}
