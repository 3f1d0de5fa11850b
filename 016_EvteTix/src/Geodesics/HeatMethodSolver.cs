/*
 * Computes approximate geodesic distances on a triangle mesh from a set of source vertices in
 * three stages. Heat first diffuses from the sources in one implicit step, solving (M + tL) u = δ
 * with the precomputed lumped mass M and cotangent Laplacian L. The heat's per-face gradient is
 * then normalised and negated into a unit direction field. Its integrated divergence at each
 * vertex becomes the right-hand side of a Poisson solve with L plus a tiny diagonal ridge. Both
 * solves go through ConjugateGradientSolver, and the resulting potential is shifted so the sources
 * average zero. When no extent is passed, a Dijkstra pass over mesh edges, backed by a private
 * binary min-heap, estimates it.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using EvteTix.GeoCore;
using EvteTix.Topology;

namespace EvteTix.Geodesics
{
    /// <summary>
    /// Geodesic distance on a triangle mesh via the discrete heat method:
    /// implicit heat diffusion from unit impulses at the source vertices, normalised face gradients,
    /// integrated divergence at vertices, and a final Poisson solve with a small diagonal ridge.
    /// </summary>
    public static class HeatMethodSolver
    {
        /// <summary>
        /// Computes geodesic distances from the given source vertices.
        /// </summary>
        public static GeodesicDistanceField Compute(
            GeoMesh p_mesh,
            MeshAdjacency p_adjacency,
            CotangentLaplacian.Result p_laplacianResult,
            IReadOnlyList<int> p_sourceVertexIndices,
            double p_timeScaleFactor = 1.0,
            float? p_precomputedExtent = null)
        {
            if (p_mesh.Positions == null || p_mesh.Indices == null)
            {
                throw new ArgumentException("Mesh must have positions and indices.", nameof(p_mesh));
            }

            if (p_sourceVertexIndices == null || p_sourceVertexIndices.Count == 0)
            {
                throw new ArgumentException("At least one source vertex is required.", nameof(p_sourceVertexIndices));
            }

            // Vectors here are sized by the adjacency's vertex count and indexed against the
            // Laplacian's rows, so both need the same vertex numbering.
            int vertexCount = p_adjacency.VertexCount;
            var laplacian = p_laplacianResult.Laplacian;

            // Only the first source seeds the extent estimate when none is passed in.
            float extent = p_precomputedExtent ?? EstimateGeodesicExtent(p_mesh, p_adjacency, p_sourceVertexIndices[0]);
            // Diffusion time is factor * h * max(extent, h), where h is the mean edge length: h =
            // 0.1, extent 5 and factor 1 give t = 0.5.
            double t = p_timeScaleFactor * p_laplacianResult.MeanEdgeLength * Math.Max(extent, p_laplacianResult.MeanEdgeLength);

            // A non-positive time, for example when the mean edge length is 0, is replaced by
            // 1e-8.
            if (t <= 0.0)
            {
                t = 1e-8;
            }

            // IMPLICIT: (M + t*L) u = delta.
            double[] rhsDelta = new double[vertexCount];
            // A repeated source index simply sets the same entry to 1 again.
            foreach (int s in p_sourceVertexIndices)
            {
                rhsDelta[s] = 1.0;
            }

            // L is scaled by t first, and the lumped mass is then added to its diagonal, giving M
            // + t L.
            var heatMatrix = SparseMatrixCsr.AddDiagonal(laplacian.Scale(t), p_laplacianResult.LumpedMass);
            var uResult = ConjugateGradientSolver.Solve(heatMatrix, rhsDelta, p_relativeTolerance: 1e-8);
            var heat = uResult.X;

            // Normalised per-face gradient: X_F = -(N x (p_j - p_k) f_i + ...) / (2 * A_F)
            var positions = p_mesh.Positions.AsVector3Span();
            int[] indices = p_mesh.Indices;
            int triangleCount = indices.Length / 3;

            // Same degeneracy threshold as CotangentLaplacian.Build, so the faces skipped here
            // match the ones that got no weight there.
            var localAabb = p_mesh.GetLocalAabb();
            float modelScale = Math.Max(Vector3.Distance(localAabb.Min, localAabb.Max), 1e-12f);
            float degenerateCrossLenSq = 1e-10f * modelScale * modelScale;

            var faceGradients = new Vector3[triangleCount];

            for (int f = 0; f < triangleCount; f++)
            {
                int a = indices[f * 3];
                int b = indices[f * 3 + 1];
                int c = indices[f * 3 + 2];

                if (a == b || b == c || c == a)
                {
                    continue;
                }

                Vector3 pa = positions[a];
                Vector3 pb = positions[b];
                Vector3 pc = positions[c];

                Vector3 faceNormal = Vector3.Cross(pb - pa, pc - pa);
                float doubleArea = faceNormal.Length();

                if (doubleArea < degenerateCrossLenSq)
                {
                    continue;
                }

                // The unnormalised cross product has length 2A, so this division gives the unit
                // normal and the later one gives the 1/(2A) factor of the gradient formula.
                Vector3 n = faceNormal / doubleArea;
                float fa = (float)heat[a];
                float fb = (float)heat[b];
                float fc = (float)heat[c];

                Vector3 gradF = (fa * Vector3.Cross(n, pc - pb) + fb * Vector3.Cross(n, pa - pc) + fc * Vector3.Cross(n, pb - pa)) / doubleArea;
                // Negated so that the sources get the minimum distance.
                float gradLenAtFace = gradF.Length();
                // Faces with near-flat heat get a zero vector and add nothing to the divergence.
                faceGradients[f] = gradLenAtFace > 1e-20f ? -(gradF / gradLenAtFace) : Vector3.Zero;
            }

            // Integrated divergence at each vertex, using the same cotangents as the Laplacian.
            var divergence = new double[vertexCount];

            // Each vertex's divergence sums over its incident triangles from the CSR adjacency.
            // Area-degenerate faces still appear there but carry a zero direction, while
            // index-repeating faces are absent.
            for (int v = 0; v < vertexCount; v++)
            {
                double sumDiv = 0.0;
                int start = p_adjacency.VertexTriangleOffsets[v];
                int end = p_adjacency.VertexTriangleOffsets[v + 1];

                for (int k = start; k < end; k++)
                {
                    int f = p_adjacency.VertexTriangleIndices[k];
                    int a = indices[f * 3];
                    int b = indices[f * 3 + 1];
                    int c = indices[f * 3 + 2];

                    Vector3 pa = positions[a];
                    Vector3 pb = positions[b];
                    Vector3 pc = positions[c];

                    var cots = TriangleGeometry.Cotangents(pa, pb, pc, degenerateCrossLenSq);

                    // Cotangents are recomputed per incident face with the same threshold the
                    // Laplacian used.
                    sumDiv += DivergenceContribution(v, a, b, c, pa, pb, pc, cots.CotA, cots.CotB, cots.CotC, faceGradients[f]);
                }

                // The half comes from the cotangent divergence formula, and the minus sign matches
                // L, whose diagonal is positive.
                divergence[v] = -0.5 * sumDiv;
            }

            // Small ridge relative to the mean diagonal regularises the singular Laplacian.
            var diagonal = laplacian.Diagonal();
            double meanAbsDiag = 0.0;

            for (int i = 0; i < diagonal.Length; i++)
            {
                meanAbsDiag += Math.Abs(diagonal[i]);
            }

            // An empty or all-zero diagonal falls back to 1 so eps stays positive.
            meanAbsDiag = diagonal.Length > 0 ? meanAbsDiag / diagonal.Length : 1.0;
            if (meanAbsDiag <= 0.0) meanAbsDiag = 1.0;

            double[] ridge = new double[vertexCount];
            // eps is 1e-10 of the mean absolute diagonal, so a mean of 6 adds 6e-10 to every
            // diagonal entry and lifts the constant null space of L, whose rows sum to zero.
            double eps = 1e-10 * meanAbsDiag;
            for (int i = 0; i < vertexCount; i++)
            {
                ridge[i] = eps;
            }

            var poissonMatrix = SparseMatrixCsr.AddDiagonal(laplacian, ridge);
            var fResult = ConjugateGradientSolver.Solve(poissonMatrix, divergence, p_relativeTolerance: 1e-8);
            var potential = fResult.X;

            // The potential is fixed only up to a constant; subtracting its mean over the sources
            // makes the sources average zero distance.
            double mean = 0.0;
            foreach (int s in p_sourceVertexIndices)
            {
                mean += potential[s];
            }

            mean /= p_sourceVertexIndices.Count;

            var distances = new float[vertexCount];

            for (int i = 0; i < vertexCount; i++)
            {
                distances[i] = (float)(potential[i] - mean);
            }

            // Converged is true only when both CG solves met their tolerance.
            return new GeodesicDistanceField(distances, uResult.Converged && fResult.Converged);
        }

        /// <summary>
        /// Projects the face's direction onto the two edges leaving vertex v, weighting each by the
        /// cotangent of the angle opposite that edge.
        /// </summary>
        private static double DivergenceContribution(
            int p_v,
            int p_a,
            int p_b,
            int p_c,
            Vector3 p_pa,
            Vector3 p_pb,
            Vector3 p_pc,
            double p_cotA,
            double p_cotB,
            double p_cotC,
            Vector3 p_x)
        {
            if (p_v == p_a)
            {
                return p_cotB * Vector3.Dot(p_pc - p_pa, p_x) + p_cotC * Vector3.Dot(p_pb - p_pa, p_x);
            }

            if (p_v == p_b)
            {
                return p_cotA * Vector3.Dot(p_pc - p_pb, p_x) + p_cotC * Vector3.Dot(p_pa - p_pb, p_x);
            }

            // Reached for v == c, since the caller passes only faces listed for v in the
            // adjacency.
            return p_cotA * Vector3.Dot(p_pb - p_pc, p_x) + p_cotB * Vector3.Dot(p_pa - p_pc, p_x);
        }

        /// <summary>
        /// Single-source Dijkstra over the edge graph; returns the maximum finite distance.
        /// </summary>
        public static float EstimateGeodesicExtent(GeoMesh p_mesh, MeshAdjacency p_adjacency, int p_source)
        {
            int vertexCount = p_adjacency.VertexCount;
            var positions = p_mesh.Positions.AsVector3Span();
            int[] indices = p_mesh.Indices;

            // Unreached vertices keep +∞ and are left out of the final maximum.
            var dist = new float[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                dist[i] = float.PositiveInfinity;
            }

            dist[p_source] = 0.0f;
            var visited = new bool[vertexCount];
            // A vertex can be pushed several times as its distance drops; stale entries are
            // dropped by the visited check on pop.
            var heap = new MinHeap(vertexCount);
            heap.Push(0.0f, p_source);

            while (heap.Count > 0)
            {
                var (d, u) = heap.Pop();

                if (visited[u])
                {
                    continue;
                }

                visited[u] = true;
                int start = p_adjacency.VertexTriangleOffsets[u];
                int end = p_adjacency.VertexTriangleOffsets[u + 1];

                // Neighbours are found through incident triangles, so an edge shared by two faces
                // is relaxed twice with the same result.
                for (int k = start; k < end; k++)
                {
                    int f = p_adjacency.VertexTriangleIndices[k];
                    int a = indices[f * 3];
                    int b = indices[f * 3 + 1];
                    int c = indices[f * 3 + 2];

                    RelaxEdge(u, a, positions, dist, visited, heap);
                    RelaxEdge(u, b, positions, dist, visited, heap);
                    RelaxEdge(u, c, positions, dist, visited, heap);
                }
            }

            // Starting the maximum at 0 means an isolated source yields 0.
            float maxFinite = 0.0f;
            for (int i = 0; i < vertexCount; i++)
            {
                if (!float.IsPositiveInfinity(dist[i]))
                {
                    maxFinite = Math.Max(maxFinite, dist[i]);
                }
            }

            return maxFinite;
        }

        private static void RelaxEdge(int p_from, int p_to, ReadOnlySpan<Vector3> p_positions, float[] p_dist, bool[] p_visited, MinHeap p_heap)
        {
            // Self-references and settled vertices are skipped, because settled ones already hold
            // their final distance.
            if (p_to == p_from || p_visited[p_to])
            {
                return;
            }

            float nd = p_dist[p_from] + Vector3.Distance(p_positions[p_from], p_positions[p_to]);
            if (nd < p_dist[p_to])
            {
                p_dist[p_to] = nd;
                p_heap.Push(nd, p_to);
            }
        }

        /// <summary>
        /// Binary min-heap of float priorities, with a parallel array holding the vertex index of
        /// each entry.
        /// </summary>
        private sealed class MinHeap
        {
            private float[] m_priorities;
            private int[] m_values;
            private int m_count;

            public MinHeap(int p_capacity)
            {
                // Capacity is at least 4 and doubles when full, since repeated pushes can exceed
                // the vertex count.
                int cap = Math.Max(p_capacity, 4);
                m_priorities = new float[cap];
                m_values = new int[cap];
                m_count = 0;
            }

            public int Count => m_count;

            public void Push(float p_priority, int p_value)
            {
                if (m_count == m_priorities.Length)
                {
                    Array.Resize(ref m_priorities, m_priorities.Length * 2);
                    Array.Resize(ref m_values, m_values.Length * 2);
                }

                int i = m_count++;
                m_priorities[i] = p_priority;
                m_values[i] = p_value;
                SiftUp(i);
            }

            /// <summary>
            /// Callers check Count first; the last element moves to the root and sifts down.
            /// </summary>
            public (float Priority, int Value) Pop()
            {
                float priority = m_priorities[0];
                int value = m_values[0];

                m_count--;
                m_priorities[0] = m_priorities[m_count];
                m_values[0] = m_values[m_count];
                SiftDown(0);

                return (priority, value);
            }

            private void SiftUp(int p_i)
            {
                int i = p_i;

                while (i > 0)
                {
                    int parent = (i - 1) / 2;
                    // An equal priority stops the climb and stays below its parent.
                    if (m_priorities[parent] <= m_priorities[i])
                    {
                        break;
                    }

                    Swap(i, parent);
                    i = parent;
                }
            }

            private void SiftDown(int p_i)
            {
                int i = p_i;

                while (true)
                {
                    int left = 2 * i + 1;
                    int right = 2 * i + 2;
                    int smallest = i;

                    if (left < m_count && m_priorities[left] < m_priorities[smallest])
                    {
                        smallest = left;
                    }

                    if (right < m_count && m_priorities[right] < m_priorities[smallest])
                    {
                        smallest = right;
                    }

                    if (smallest == i)
                    {
                        break;
                    }

                    Swap(i, smallest);
                    i = smallest;
                }
            }

            private void Swap(int p_a, int p_b)
            {
                (m_priorities[p_a], m_priorities[p_b]) = (m_priorities[p_b], m_priorities[p_a]);
                (m_values[p_a], m_values[p_b]) = (m_values[p_b], m_values[p_a]);
            }
        }
    }
}
