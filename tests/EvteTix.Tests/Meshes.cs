/*
 * Builds the small indexed meshes the tests run on: cubes, open tubes, flat grids, and two meshes
 * joined into one. Each builder fills a flat x, y, z float list and a triangle index list and
 * hands both to GeoMesh.FromArrays. Vertex numbering follows the loops, so tests can pick vertices
 * by index.
 */
using System;
using System.Collections.Generic;
using EvteTix.GeoCore;

namespace EvteTix.Tests
{
    /// <summary>Small meshes the tests build.</summary>
    internal static class Meshes
    {
        /// <summary>Welded axis-aligned cube from min to min + size, outward winding.</summary>
        public static GeoMesh Cube(float x = 0, float y = 0, float z = 0, float size = 1)
        {
            var l_pos = new List<float>();
            // Bits 0, 1 and 2 of i choose x, y and z: i = 5 (binary 101) gives the corner (x +
            // size, y, z + size).
            for (int i = 0; i < 8; i++)
            {
                l_pos.Add(x + ((i & 1) != 0 ? size : 0));
                l_pos.Add(y + ((i & 2) != 0 ? size : 0));
                l_pos.Add(z + ((i & 4) != 0 ? size : 0));
            }
            // Each face lists two triangles counter-clockwise seen from outside; for the unit
            // cube, -z's 0, 2, 1 gives (0,1,0) x (1,0,0) = (0,0,-1).
            int[] l_idx =
            {
                0, 2, 1, 1, 2, 3, // -z
                4, 5, 6, 5, 7, 6, // +z
                0, 1, 4, 1, 5, 4, // -y
                2, 6, 3, 3, 6, 7, // +y
                0, 4, 2, 2, 4, 6, // -x
                1, 3, 5, 3, 7, 5  // +x
            };
            return GeoMesh.FromArrays(l_pos.ToArray(), l_idx);
        }

        /// <summary>Open tube along +Z: segments around, rings along; boundary circles at both ends.</summary>
        public static GeoMesh Tube(float radius, float length, int segments, int rings)
        {
            var l_pos = new List<float>();
            // There are rings + 1 circles of segments vertices, vertex r * segments + s; Tube(0.5,
            // 10, 24, 40) has 984 vertices.
            for (int r = 0; r <= rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    double a = 2 * Math.PI * s / segments;
                    l_pos.Add((float)(radius * Math.Cos(a)));
                    l_pos.Add((float)(radius * Math.Sin(a)));
                    l_pos.Add(length * r / rings);
                }
            var l_idx = new List<int>();
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    // The modulo wraps the last segment back to vertex 0 of its ring, closing the
                    // tube around; c and d are the same corners one ring up.
                    int a = r * segments + s, b = r * segments + (s + 1) % segments;
                    int c = a + segments, d = b + segments;
                    // Two triangles per quad gives rings * segments * 2 triangles: 1920 for 24 x
                    // 40.
                    l_idx.AddRange(new[] { a, b, d, a, d, c });
                }
            return GeoMesh.FromArrays(l_pos.ToArray(), l_idx.ToArray());
        }

        /// <summary>Flat n x n grid of unit squares in the XY plane.</summary>
        public static GeoMesh Grid(int n)
        {
            var l_pos = new List<float>();
            for (int j = 0; j <= n; j++)
                for (int i = 0; i <= n; i++)
                    l_pos.AddRange(new float[] { i, j, 0 });
            var l_idx = new List<int>();
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int a = j * (n + 1) + i;
                    // Each unit square splits along the diagonal from a to a + n + 2,
                    // counter-clockwise seen from +Z; for n = 3, a = 0 gives 0, 1, 5 and 0, 5, 4.
                    l_idx.AddRange(new[] { a, a + 1, a + n + 2, a, a + n + 2, a + n + 1 });
                }
            return GeoMesh.FromArrays(l_pos.ToArray(), l_idx.ToArray());
        }

        /// <summary>Two meshes' primitives side by side in one single-primitive mesh.</summary>
        public static GeoMesh Join(GeoMesh a, GeoMesh b)
        {
            var l_pos = new List<float>(a.Positions!.AsSpan().ToArray());
            l_pos.AddRange(b.Positions!.AsSpan().ToArray());
            var l_idx = new List<int>(a.Indices!);
            // b's indices are shifted past a's vertices so they still point at b's positions.
            foreach (int i in b.Indices!) l_idx.Add(i + a.Positions.ElementCount);
            return GeoMesh.FromArrays(l_pos.ToArray(), l_idx.ToArray());
        }
    }
}
