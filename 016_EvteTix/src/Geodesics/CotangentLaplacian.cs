/*
 * Assembles the cotangent Laplacian matrix, per-vertex lumped areas and the mean edge length of an
 * indexed triangle mesh in one pass over its triangles. Each valid triangle adds a third of its
 * area to each corner and half the cotangent of each angle to the edge opposite it, accumulated in
 * dictionaries keyed by EdgeKey. The edge weights then become symmetric triplets, which
 * SparseMatrixCsr.FromTriplets turns into a CSR matrix. HeatMethodSolver consumes all three
 * outputs.
 */
using System;
using System.Collections.Generic;
using EvteTix.GeoCore;
using EvteTix.Topology;

namespace EvteTix.Geodesics
{
    /// <summary>
    /// Discrete cotangent Laplace-Beltrami operator assembled on a triangle mesh.
    /// </summary>
    public static class CotangentLaplacian
    {
        public readonly struct Result
        {
            public SparseMatrixCsr Laplacian { get; }
            public double[] LumpedMass { get; }
            public double MeanEdgeLength { get; }

            internal Result(SparseMatrixCsr p_laplacian, double[] p_lumpedMass, double p_meanEdgeLength)
            {
                Laplacian = p_laplacian;
                LumpedMass = p_lumpedMass;
                MeanEdgeLength = p_meanEdgeLength;
            }
        }

        public static Result Build(GeoMesh p_mesh)
        {
            if (p_mesh.Positions == null || p_mesh.Indices == null)
            {
                throw new ArgumentException("Mesh must have positions and indices.", nameof(p_mesh));
            }

            var positions = p_mesh.Positions.AsVector3Span();
            int[] indices = p_mesh.Indices;
            int vertexCount = p_mesh.VertexCount;
            int triangleCount = indices.Length / 3;

            var localAabb = p_mesh.GetLocalAabb();
            // The threshold scales with the squared bounding-box diagonal, so a diagonal of 10
            // gives 1e-10 * 100 = 1e-8; the floor keeps a zero-size box from producing a zero
            // threshold.
            float modelScale = Math.Max(System.Numerics.Vector3.Distance(localAabb.Min, localAabb.Max), 1e-12f);
            float degenerateCrossLenSq = 1e-10f * modelScale * modelScale;

            var edgeWeights = new Dictionary<EdgeKey, double>(triangleCount * 3 / 2);
            var edgeLengths = new Dictionary<EdgeKey, float>(triangleCount * 3 / 2);
            var lumpedMass = new double[vertexCount];

            for (int t = 0; t < triangleCount; t++)
            {
                int a = indices[t * 3];
                int b = indices[t * 3 + 1];
                int c = indices[t * 3 + 2];

                // Triangles that repeat a vertex index contribute nothing to mass, weights or
                // lengths.
                if (a == b || b == c || c == a)
                {
                    continue;
                }

                System.Numerics.Vector3 pa = positions[a];
                System.Numerics.Vector3 pb = positions[b];
                System.Numerics.Vector3 pc = positions[c];

                float crossLen = System.Numerics.Vector3.Cross(pb - pa, pc - pa).Length();
                if (crossLen < degenerateCrossLenSq)
                {
                    continue;
                }

                double area = 0.5 * crossLen;
                // Barycentric lumping: a triangle of area 0.6 adds 0.2 to each of its three
                // vertices.
                lumpedMass[a] += area / 3.0;
                lumpedMass[b] += area / 3.0;
                lumpedMass[c] += area / 3.0;

                var cots = TriangleGeometry.Cotangents(pa, pb, pc, degenerateCrossLenSq);

                // Each edge takes half the cotangent of the angle opposite it; an edge shared by
                // two triangles sums both halves into (cot α + cot β) / 2.
                AccumulateEdgeWeight(edgeWeights, new EdgeKey(b, c), 0.5 * cots.CotA);
                AccumulateEdgeWeight(edgeWeights, new EdgeKey(a, c), 0.5 * cots.CotB);
                AccumulateEdgeWeight(edgeWeights, new EdgeKey(a, b), 0.5 * cots.CotC);

                // TryAdd keeps the first length seen, so each edge key counts once in the mean.
                edgeLengths.TryAdd(new EdgeKey(b, c), System.Numerics.Vector3.Distance(pb, pc));
                edgeLengths.TryAdd(new EdgeKey(a, c), System.Numerics.Vector3.Distance(pa, pc));
                edgeLengths.TryAdd(new EdgeKey(a, b), System.Numerics.Vector3.Distance(pa, pb));
            }

            var triplets = new List<(int Row, int Col, double Value)>(edgeWeights.Count * 2 + vertexCount);
            var diagonal = new double[vertexCount];

            foreach (var kvp in edgeWeights)
            {
                int v1 = kvp.Key.v1;
                int v2 = kvp.Key.v2;
                double w = kvp.Value;

                // Off-diagonals get -w and the diagonal gets the sum of w, so every row of the
                // result sums to zero.
                triplets.Add((v1, v2, -w));
                triplets.Add((v2, v1, -w));
                diagonal[v1] += w;
                diagonal[v2] += w;
            }

            for (int i = 0; i < vertexCount; i++)
            {
                // A zero diagonal, as for a vertex in no valid triangle, is left out of the matrix
                // rather than stored.
                if (diagonal[i] != 0.0)
                {
                    triplets.Add((i, i, diagonal[i]));
                }
            }

            var laplacian = SparseMatrixCsr.FromTriplets(vertexCount, vertexCount, triplets);

            double meanEdgeLength = 0.0;
            // With no valid edges the mean stays 0.
            if (edgeLengths.Count > 0)
            {
                double sum = 0.0;
                foreach (float len in edgeLengths.Values)
                {
                    sum += len;
                }

                meanEdgeLength = sum / edgeLengths.Count;
            }

            return new Result(laplacian, lumpedMass, meanEdgeLength);
        }

        private static void AccumulateEdgeWeight(Dictionary<EdgeKey, double> p_weights, EdgeKey p_edge, double p_value)
        {
            p_weights[p_edge] = p_weights.TryGetValue(p_edge, out double existing) ? existing + p_value : p_value;
        }
    }
}
