/*
 * Builds small meshes and GameObject trees for tests: Standard-shader materials, objects that
 * carry a mesh and a material, Unity's cube primitive, a welded cube that can be appended to an
 * existing mesh, an open tube, and a depth-first walk of a transform hierarchy. The mesh builders
 * fill vertex and index lists, then assign vertices before triangles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EvteTix.Unity.Tests
{
    /// <summary>Small GameObject trees the tests build.</summary>
    internal static class Scenes
    {
        public static Material Standard(Color color, string name = "mat")
        {
            var l_mat = new Material(Shader.Find("Standard")) { name = name };
            l_mat.SetColor("_Color", color);
            return l_mat;
        }

        /// <summary>GameObject with a MeshFilter and a MeshRenderer holding the given mesh and material.</summary>
        public static GameObject WithMesh(string name, Mesh mesh, Material material, Transform parent = null)
        {
            var l_go = new GameObject(name);
            // Passing false keeps the new object's local position, rotation and scale at their
            // defaults under the parent instead of keeping its world pose.
            if (parent != null) l_go.transform.SetParent(parent, false);
            l_go.AddComponent<MeshFilter>().sharedMesh = mesh;
            l_go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return l_go;
        }

        /// <summary>Unity's cube primitive: 24 vertices, 4 per face, unit size, centred.</summary>
        public static Mesh Cube() => GameObject.CreatePrimitive(PrimitiveType.Cube).GetComponent<MeshFilter>().sharedMesh;

        /// <summary>Closed cube with 8 shared corners from min to min + size.</summary>
        public static Mesh WeldedCube(Vector3 min, float size = 1f, Mesh into = null)
        {
            // When into is given, its vertices and triangles are copied first and the new cube is
            // appended after them. For example, into with 8 vertices gives l_base 8, so the cube's
            // indices become 8 to 15.
            var l_v = new List<Vector3>(into != null ? into.vertices : new Vector3[0]);
            var l_t = new List<int>(into != null ? into.triangles : new int[0]);
            int l_base = l_v.Count;
            // Bits of the corner number choose the axes: bit 0 is x, bit 1 is y and bit 2 is z.
            // For example, i = 6 (binary 110) gives min + (0, size, size).
            for (int i = 0; i < 8; i++)
                l_v.Add(min + new Vector3((i & 1) != 0 ? size : 0, (i & 2) != 0 ? size : 0, (i & 4) != 0 ? size : 0));
            // These 36 indices make 12 triangles, two for each of the six faces.
            int[] l_idx = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            foreach (int i in l_idx) l_t.Add(l_base + i);
            var l_mesh = new Mesh { name = "cube", vertices = l_v.ToArray() };
            l_mesh.triangles = l_t.ToArray();
            return l_mesh;
        }

        /// <summary>Open tube along +Z with the given segments around and rings along.</summary>
        public static Mesh Tube(float radius, float length, int segments, int rings)
        {
            var l_v = new List<Vector3>();
            // Each of the rings + 1 cross-sections has segments vertices. For example, segments 4
            // and rings 2 give 12 vertices at z = 0, length/2 and length.
            for (int r = 0; r <= rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    double a = 2 * Math.PI * s / segments;
                    l_v.Add(new Vector3((float)(radius * Math.Cos(a)), (float)(radius * Math.Sin(a)), length * r / rings));
                }
            var l_t = new List<int>();
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    // The modulo wraps the last segment back to vertex 0 of its ring so the seam
                    // closes. Each quad becomes two triangles, and no end caps are added.
                    int a = r * segments + s, b = r * segments + (s + 1) % segments;
                    l_t.AddRange(new[] { a, b, b + segments, a, b + segments, a + segments });
                }
            var l_mesh = new Mesh { name = "tube", vertices = l_v.ToArray() };
            l_mesh.triangles = l_t.ToArray();
            return l_mesh;
        }

        /// <summary>
        /// Pre-order depth-first walk: the given transform comes first, then each child's whole
        /// subtree in sibling order.
        /// </summary>
        public static IEnumerable<Transform> Walk(Transform t)
        {
            yield return t;
            foreach (Transform c in t)
                foreach (Transform d in Walk(c)) yield return d;
        }
    }
}
