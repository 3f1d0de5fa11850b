/*
 * Builds, for each vertex, the list of triangles that use it, stored in CSR form: the triangles of
 * vertex v are VertexTriangleIndices from VertexTriangleOffsets[v] up to VertexTriangleOffsets[v +
 * 1]. Build does a two-pass counting sort over the index buffer. It counts per-vertex degrees,
 * prefix-sums them into offsets, then scatters triangle numbers through a copy of the offsets.
 */
using System;
using EvteTix.GeoCore;

namespace EvteTix.Geodesics
{
    /// <summary>
    /// Vertex-to-triangle adjacency in CSR form for indexed triangle meshes.
    /// </summary>
    public sealed class MeshAdjacency
    {
        public int VertexCount { get; }
        public int[] VertexTriangleOffsets { get; }
        public int[] VertexTriangleIndices { get; }

        private MeshAdjacency(int p_vertexCount, int[] p_offsets, int[] p_indices)
        {
            VertexCount = p_vertexCount;
            VertexTriangleOffsets = p_offsets;
            VertexTriangleIndices = p_indices;
        }

        public static MeshAdjacency Build(GeoMesh p_mesh)
        {
            if (p_mesh.Positions == null || p_mesh.Indices == null)
            {
                throw new ArgumentException("Mesh must have positions and indices.", nameof(p_mesh));
            }

            int vertexCount = p_mesh.VertexCount;
            int[] indices = p_mesh.Indices;
            int triangleCount = indices.Length / 3;

            var degree = new int[vertexCount];

            for (int t = 0; t < triangleCount; t++)
            {
                int a = indices[t * 3];
                int b = indices[t * 3 + 1];
                int c = indices[t * 3 + 2];

                // Index-repeating triangles are skipped in both passes so counts and fills agree;
                // area-degenerate triangles are kept.
                if (a == b || b == c || c == a)
                {
                    continue;
                }

                degree[a]++;
                degree[b]++;
                degree[c]++;
            }

            var offsets = new int[vertexCount + 1];

            // Running sum: degrees [2, 1, 3] give offsets [0, 2, 3, 6].
            for (int i = 0; i < vertexCount; i++)
            {
                offsets[i + 1] = offsets[i] + degree[i];
            }

            // The cursor copy advances per fill while offsets stay intact, so each vertex's list
            // ends in increasing triangle order.
            var cursor = (int[])offsets.Clone();
            var triangles = new int[offsets[vertexCount]];

            for (int t = 0; t < triangleCount; t++)
            {
                int a = indices[t * 3];
                int b = indices[t * 3 + 1];
                int c = indices[t * 3 + 2];

                if (a == b || b == c || c == a)
                {
                    continue;
                }

                triangles[cursor[a]++] = t;
                triangles[cursor[b]++] = t;
                triangles[cursor[c]++] = t;
            }

            return new MeshAdjacency(vertexCount, offsets, triangles);
        }
    }
}
