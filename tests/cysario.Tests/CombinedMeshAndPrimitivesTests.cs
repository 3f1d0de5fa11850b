/*
 * Checks the combined-mesh code and the point-cloud primitive detector using hand-built cubes.
 * Cube and CubeObject make a unit cube and place it in a hierarchy, and WorldVertices maps a mesh
 * into world space. Near compares two point sets regardless of order, so a combine or uncombine is
 * judged by whether every vertex stays at its world position. The last test runs detection over an
 * empty tree and expects no output objects.
 */
using System.Collections.Generic;
using System.Linq;
using cysario.unity;
using cysario.unity.combinedmesh;
using UnityEngine;
using Xunit;

namespace cysario.Tests
{
    /// <summary>Combining a GameObject tree into one mesh and back (001); point-cloud primitive detection (018).</summary>
    public class CombinedMeshAndPrimitivesTests
    {
        /// <summary>A unit cube mesh: 24 vertices (4 per face) with normals, 12 triangles.</summary>
        static Mesh Cube()
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                // u must not be parallel to n: it is up for the x faces and right for the rest,
                // and v = n × u completes the face's axes.
                Vector3 u = n.x != 0 ? Vector3.up : Vector3.right;
                Vector3 v = Vector3.Cross(n, u);
                int start = vertices.Count;
                foreach (var (a, b) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                {
                    // Example: for n = right, u = up and v = forward, corner (-1, -1) gives (1,
                    // -1, -1) × 0.5 = (0.5, -0.5, -0.5), so every corner lies on a cube spanning
                    // -0.5 to 0.5.
                    vertices.Add((n + u * a + v * b) * 0.5f);
                    normals.Add(n);
                }
                // Two triangles per face, fanned from its first corner: (0, 1, 2) and (0, 2, 3).
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            return new Mesh { name = "cube", vertices = vertices.ToArray(), normals = normals.ToArray(), triangles = triangles.ToArray() };
        }

        static GameObject CubeObject(string name, Transform parent, Vector3 position, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.AddComponent<MeshFilter>().sharedMesh = Cube();
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }

        static Vector3[] WorldVertices(GameObject go)
        {
            return go.GetComponent<MeshFilter>().sharedMesh.vertices.Select(go.transform.TransformPoint).ToArray();
        }

        static void Near(IEnumerable<Vector3> expected, IEnumerable<Vector3> actual)
        {
            // Both sets are sorted by x, then y, then z, so matching points line up by index
            // whatever order the mesh stores them in; each pair must then lie within 1e-4.
            Vector3[] e = expected.OrderBy(p => p.x).ThenBy(p => p.y).ThenBy(p => p.z).ToArray();
            Vector3[] a = actual.OrderBy(p => p.x).ThenBy(p => p.y).ThenBy(p => p.z).ToArray();
            Assert.Equal(e.Length, a.Length);
            for (int i = 0; i < e.Length; i++)
            {
                Assert.InRange((e[i] - a[i]).magnitude, 0f, 1e-4f);
            }
        }

        [Fact]
        public void TwoCubesCombinedAndUncombinedKeepVerticesAndWorldPositions()
        {
            var material = new Material(Shader.Find("Standard"));
            var root = new GameObject("root");
            // With root at x = 10, cube a's centre is at (10, 2, 0) and b's at (10, 0, 3) in world
            // space, and before records all 48 world vertices.
            root.transform.position = new Vector3(10, 0, 0);
            GameObject a = CubeObject("a", root.transform, new Vector3(0, 2, 0), material);
            GameObject b = CubeObject("b", root.transform, new Vector3(0, 0, 3), material);
            Vector3[] before = WorldVertices(a).Concat(WorldVertices(b)).ToArray();

            (OptimizedCombinedMesh comb, Dictionary<int, int> uids) = OptimizedCombinedMesh.CombineAll(root);

            Mesh combined = comb.GetComponent<MeshFilter>().sharedMesh;
            // 48 = 24 + 24, and there is one submesh because both cubes share the same material.
            Assert.Equal(48, combined.vertexCount);
            Assert.Equal(1, combined.subMeshCount);
            Near(before, WorldVertices(comb.gameObject));

            Dictionary<int, GameObject> parts = comb.UncombineAll();

            GameObject[] cubes = parts.Values.Where(go => go.GetComponent<MeshFilter>() != null && go.GetComponent<MeshFilter>().sharedMesh != null).ToArray();
            Assert.Equal(2, cubes.Length);
            Assert.All(cubes, go => Assert.Equal(24, go.GetComponent<MeshFilter>().sharedMesh.vertexCount));
            Near(before, cubes.SelectMany(WorldVertices));
        }

        [Fact]
        public void CombineSkipsAMeshWithoutRendererAndKeepsNormalsOfAScaledRotatedCube()
        {
            var material = new Material(Shader.Find("Standard"));
            var root = new GameObject("root");
            var scaled = new GameObject("scaled");
            scaled.transform.SetParent(root.transform, false);
            // A scale of (3, 1, 1) over a 45° z rotation shears the cube, so its normals can't be
            // transformed the same way as its positions.
            scaled.transform.localScale = new Vector3(3, 1, 1);
            GameObject cube = CubeObject("a", scaled.transform, Vector3.zero, material);
            cube.transform.localRotation = Quaternion.Euler(0, 0, 45);
            CombinedMesh.Create(scaled);
            Object.DestroyImmediate(scaled);
            var hidden = new GameObject("hidden");
            hidden.transform.SetParent(root.transform, false);
            hidden.AddComponent<MeshFilter>().sharedMesh = Cube();
            CubeObject("b", root.transform, new Vector3(5, 0, 0), material);

            GameObject combined = CombinedMesh.Combine(root);

            Mesh mesh = combined.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(72, mesh.vertexCount);
            int[] t = mesh.triangles;
            Vector3[] v = mesh.vertices, n = mesh.normals;
            // Only 72 indices, two cubes' worth: the renderer-less hidden cube adds no triangles.
            Assert.Equal(72, t.Length);
            // Cube b at x = 5 spans x 4.5 to 5.5, so its 36 indices are the only ones past 4; the
            // sheared cube reaches only about ±2.1 (3 × √2/2).
            Assert.Equal(36, t.Count(i => v[i].x > 4));
            for (int i = 0; i < t.Length; i += 3)
            {
                // The face normal from the cross product must be parallel to the stored normal at
                // its first corner. Abs accepts either winding, so only the normal's axis is
                // checked.
                Vector3 face = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]).normalized;
                Assert.InRange(Mathf.Abs(Vector3.Dot(face, n[t[i]])), 0.9999f, 1.0001f);
            }
        }

        [Fact]
        public void PrimitiveDetectionOnAnEmptyTreeYieldsNoPrimitives()
        {
            var cloud = new GameObject("cloud");
            var detection = cloud.AddComponent<OctopclPrimitiveDetection>();
            detection.pointcloud = cloud.AddComponent<OctopclTree>();
            // PlaneAndCylinder makes both kinds of primitive be sought, matching the two object
            // names checked below.
            detection.primitive_to_detect = OctopclPrimitiveDetection.PRIMITIVE_TYPE.PlaneAndCylinder;

            detection.Extract();

            // A non-zero Manager shows that Extract created the tree's native handle even though
            // the tree holds no points.
            Assert.NotEqual(System.IntPtr.Zero, detection.pointcloud.Manager);
            Assert.Null(GameObject.Find("planes"));
            Assert.Null(GameObject.Find("cylinders"));
        }
    }
}
