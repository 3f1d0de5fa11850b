using System.Collections.Generic;
using System.Numerics;
using EvteTix.Acceleration;
using EvteTix.GeoCore;

#pragma warning disable S2368, S6564

#nullable disable

namespace EvteTix.Intersection
{
    /// <summary>
    /// Mesh wrapper that adapts a <see cref="GeoMesh"/> for BVH acceleration
    /// and intersection detection.
    /// </summary>
    public sealed partial class IntersectionMesh
    {
        /// <summary>
        /// Gets the mesh index within the engine's mesh collection.
        /// </summary>
        public int MeshId { get; }

        /// <summary>
        /// Gets the vertex positions of this mesh.
        /// </summary>
        public Vector3[] Vertices { get; }

        /// <summary>
        /// Gets the triangle indices: every consecutive triple forms a triangle.
        /// </summary>
        public int[] TriangleIndices { get; }

        /// <summary>
        /// Gets the axis-aligned bounding volume of this entire mesh.
        /// </summary>
        public Aabb Bounds => m_meshBounds;
        private readonly Aabb m_meshBounds;

        /// <summary>
        /// Gets the number of triangles in this mesh.
        /// </summary>
        public int TriangleCount => TriangleIndices.Length / 3;

        /// <summary>
        /// Gets the per-triangle axis-aligned bounding volumes.
        /// </summary>
        public Aabb[] TriangleBounds { get; }

        /// <summary>
        /// Creates a new intersection mesh from explicit vertex and triangle data.
        /// </summary>
        internal IntersectionMesh(int meshId, IList<Vector3> vertices, IList<int> triangleIndices)
        {
            MeshId = meshId;

            // Vertices and indices are copied into arrays, so later changes to the input lists
            // have no effect.
            Vertices = new Vector3[vertices.Count];
            for (int i = 0; i < vertices.Count; i++)
            {
                Vertices[i] = vertices[i];
            }

            TriangleIndices = new int[triangleIndices.Count];
            for (int i = 0; i < triangleIndices.Count; i++)
            {
                TriangleIndices[i] = triangleIndices[i];
            }

            // Leftover indices past the last full triple are ignored.
            int triCount = TriangleIndices.Length / 3;
            TriangleBounds = new Aabb[triCount];

            if (triCount == 0)
            {
                // A mesh with no triangles gets default bounds, not the inverted min and max
                // starting values below.
                m_meshBounds = default;
                return;
            }

            // Min and max start at opposite extremes so the first triangle sets both.
            var meshMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var meshMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);

            for (int triIndex = 0; triIndex < triCount; triIndex++)
            {
                GetTriangleVertices(triIndex, out Vector3 v0, out Vector3 v1, out Vector3 v2);

                var triMin = Vector3.Min(Vector3.Min(v0, v1), v2);
                var triMax = Vector3.Max(Vector3.Max(v0, v1), v2);

                TriangleBounds[triIndex] = new Aabb(triMin, triMax);
                meshMin = Vector3.Min(meshMin, triMin);
                meshMax = Vector3.Max(meshMax, triMax);
            }

            m_meshBounds = new Aabb(meshMin, meshMax);
        }

        /// <summary>
        /// Gets the three vertices of a triangle by its index.
        /// </summary>
        /// <param name="triIndex">Zero-based triangle index.</param>
        /// <param name="v0">First vertex.</param>
        /// <param name="v1">Second vertex.</param>
        /// <param name="v2">Third vertex.</param>
        public void GetTriangleVertices(int triIndex, out Vector3 v0, out Vector3 v1, out Vector3 v2)
        {
            // Indices are not range-checked; an out-of-range index throws when the array is read.
            int baseOffset = triIndex * 3;
            v0 = Vertices[TriangleIndices[baseOffset]];
            v1 = Vertices[TriangleIndices[baseOffset + 1]];
            v2 = Vertices[TriangleIndices[baseOffset + 2]];
        }
    }
}
