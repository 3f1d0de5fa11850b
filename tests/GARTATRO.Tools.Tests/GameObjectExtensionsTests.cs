/*
 * Checks the GameObject extensions from GARTATRO.Tools: MergeByMaterial, Clone and GetWorldBounds.
 * xUnit creates the class anew for each test, so the constructor resets Host every time. The class
 * sits in the non-parallel "engine" collection, so the shared engine state is not touched by other
 * tests at the same time.
 */
using System.Linq;
using GARTATRO.Tools;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace GARTATRO.Tools.Tests
{
    [Collection("engine")]
    public class GameObjectExtensionsTests
    {
        /// <summary>
        /// Tag has a public field and a private serialized field behind a property, so Clone is
        /// checked on both kinds.
        /// </summary>
        public class Tag : MonoBehaviour { public int count; [SerializeField] private string label; public string Label { get => label; set => label = value; } }

        public GameObjectExtensionsTests() => Host.Reset();

        /// <summary>
        /// The quad has three submeshes; submeshes 0 and 2 will be given the same material.
        /// </summary>
        static Mesh ThreeSubmeshQuad()
        {
            var m = new Mesh();
            m.vertices = new[] { Vector3.zero, Vector3.up, Vector3.right, new Vector3(1, 1, 0) };
            m.subMeshCount = 3;
            m.SetTriangles(new[] { 0, 1, 2 }, 0);
            m.SetTriangles(new[] { 2, 1, 3 }, 1);
            m.SetTriangles(new[] { 0, 2, 1 }, 2);
            return m;
        }

        [Fact]
        public void MergeByMaterial_joins_submeshes_of_one_material_once_per_shared_mesh()
        {
            // Both parts share one mesh and the material array a, b, a, so submeshes 0 and 2 both
            // use a.
            Material a = new Material(Shader.Find("Standard")), b = new Material(Shader.Find("Standard"));
            Mesh mesh = ThreeSubmeshQuad();
            var root = new GameObject("model");
            foreach (var name in new[] { "left", "right" })
            {
                var part = new GameObject(name);
                part.transform.SetParent(root.transform);
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = new[] { a, b, a };
            }

            root.MergeByMaterial();

            // Submesh 2 is appended to submesh 0, giving 0, 1, 2, 0, 2, 1, while b's triangles
            // stay at index 1. The same triangles appear only once, although two renderers share
            // the mesh.
            Assert.Equal(2, mesh.subMeshCount);
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 1 }, mesh.GetTriangles(0));
            Assert.Equal(new[] { 2, 1, 3 }, mesh.GetTriangles(1));
            // Each renderer's materials shrink to match the two submeshes.
            foreach (var r in root.GetComponentsInChildren<MeshRenderer>())
                Assert.Equal(new[] { a, b }, r.sharedMaterials);
        }

        [Fact]
        public void Clone_copies_pose_name_and_component_fields_but_not_children()
        {
            var source = new GameObject("source");
            source.transform.position = new Vector3(1, 2, 3);
            source.transform.rotation = Quaternion.Euler(0, 90, 0);
            var tag = source.AddComponent<Tag>();
            tag.count = 4; tag.Label = "part";
            // This child shows that Clone does not copy children.
            new GameObject("child").transform.SetParent(source.transform);

            GameObject clone = source.Clone();

            Assert.Equal("source", clone.name);
            Assert.Equal(source.transform.position, clone.transform.position);
            Assert.Equal(source.transform.rotation, clone.transform.rotation);
            var copy = clone.GetComponent<Tag>();
            Assert.NotSame(tag, copy);
            // The copied component is a new instance attached to the clone, not the original.
            Assert.Same(clone, copy.gameObject);
            Assert.Equal(4, copy.count);
            Assert.Equal("part", copy.Label);
            Assert.Equal(0, clone.transform.childCount);
        }

        [Fact]
        public void GetWorldBounds_unites_active_renderers_in_world_space()
        {
            var root = new GameObject("root");
            root.transform.position = new Vector3(10, 0, 0);
            var a = GameObject.CreatePrimitive(PrimitiveType.Cube);
            a.transform.SetParent(root.transform, false);
            var b = GameObject.CreatePrimitive(PrimitiveType.Cube);
            b.transform.SetParent(root.transform, false);
            b.transform.localPosition = new Vector3(0, 2, 0);
            b.transform.localScale = new Vector3(1, 3, 1);
            var hidden = GameObject.CreatePrimitive(PrimitiveType.Cube);
            hidden.transform.SetParent(root.transform, false);
            hidden.transform.localPosition = new Vector3(0, -50, 0);
            hidden.SetActive(false);

            Bounds bounds = root.GetWorldBounds();

            // The root sits at x 10. Cube a spans y from -0.5 to 0.5, and b, at y 2 with a scale
            // of 3, spans 0.5 to 3.5. Their union is centred at y 1.5 with height 4 and 1 wide in
            // x; the inactive cube at -50 is left out.
            Assert.Equal(new Vector3(10, 1.5f, 0), bounds.center);
            Assert.Equal(new Vector3(1, 4, 1), bounds.size);
            // An object without renderers yields a default Bounds.
            Assert.Equal(new Bounds(), new GameObject("empty").GetWorldBounds());
        }
    }
}
