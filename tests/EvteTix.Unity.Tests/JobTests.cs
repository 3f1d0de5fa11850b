using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvteTix.Algorithms;
using EvteTix.GeoCore;
using UnityEngine;
using Xunit;

namespace EvteTix.Unity.Tests
{
    /// <summary>One test per EvteTix.Unity job, each on a small GameObject tree.</summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The 32-hex-digit Guid suffix keeps folders of different test instances apart, so two
        /// tests never write into the same place.
        /// </summary>
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "evtetixunity-" + Guid.NewGuid().ToString("N"));

        public JobTests() => Directory.CreateDirectory(m_dir);
        /// <summary>
        /// Recursive delete, so the folder goes even when a test has left GLB files in it.
        /// </summary>
        public void Dispose() => Directory.Delete(m_dir, true);

        /// <summary>
        /// Passes when the length of the difference is under 1e-4, which absorbs float rounding
        /// from matrix round trips.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-4f, $"{expected} != {actual}");
        /// <summary>
        /// Tolerance is 0.01 degrees of the angle between the two rotations.
        /// </summary>
        static void Near(Quaternion expected, Quaternion actual) => Assert.True(Quaternion.Angle(expected, actual) < 0.01f, $"{expected} != {actual}");

        /// <summary>A root with a rotated, scaled cube child that has a translated cube grandchild.</summary>
        static GameObject Tree()
        {
            // Root lifted to (0,1,0). Child a sits at (2,0,0), turned 90° about y and stretched to
            // 2 on y. Grandchild b is at local (0,0,3), which that turn maps to world (3,0,0), so
            // b ends at world (5,1,0). Rotation, non-uniform scale and a nested offset are all
            // present, so a round trip that drops any of them changes b.
            var l_root = new GameObject("root");
            l_root.transform.localPosition = new Vector3(0, 1, 0);
            GameObject l_a = Scenes.WithMesh("a", Scenes.Cube(), Scenes.Standard(Color.red, "red"), l_root.transform);
            l_a.transform.localPosition = new Vector3(2, 0, 0);
            l_a.transform.localRotation = Quaternion.Euler(0, 90, 0);
            l_a.transform.localScale = new Vector3(1, 2, 1);
            GameObject l_b = Scenes.WithMesh("b", Scenes.Cube(), Scenes.Standard(Color.blue, "blue"), l_a.transform);
            l_b.transform.localPosition = new Vector3(0, 0, 3);
            return l_root;
        }

        static void AssertSameTree(GameObject expected, GameObject actual)
        {
            // The names are compared as ordered sequences first. That also forces equal length, so
            // the index loop below cannot run past the shorter list and pairs nodes by their walk
            // position.
            List<Transform> l_exp = Scenes.Walk(expected.transform).ToList(), l_act = Scenes.Walk(actual.transform).ToList();
            Assert.Equal(l_exp.Select(t => t.name), l_act.Select(t => t.name));
            for (int i = 0; i < l_exp.Count; i++)
            {
                Near(l_exp[i].localPosition, l_act[i].localPosition);
                Near(l_exp[i].localRotation, l_act[i].localRotation);
                Near(l_exp[i].localScale, l_act[i].localScale);
                MeshFilter l_ef = l_exp[i].GetComponent<MeshFilter>(), l_af = l_act[i].GetComponent<MeshFilter>();
                // Both nodes must have a mesh or both must lack one. Only nodes with a MeshFilter
                // go on to the mesh and colour checks.
                Assert.Equal(l_ef == null, l_af == null);
                if (l_ef == null) continue;
                // Vertex and index arrays must match exactly, with no tolerance, and only the
                // material colour is compared.
                Assert.Equal(l_ef.sharedMesh.vertices, l_af.sharedMesh.vertices);
                Assert.Equal(l_ef.sharedMesh.triangles, l_af.sharedMesh.triangles);
                Assert.Equal(l_exp[i].GetComponent<MeshRenderer>().sharedMaterial.color, l_act[i].GetComponent<MeshRenderer>().sharedMaterial.color);
            }
        }

        [Fact]
        public void Converted_cube_keeps_its_mesh_and_material()
        {
            // Four different pixels (red, green, blue, white), so a texture coming back with its
            // pixels reordered or flipped fails the check at the end.
            var l_tex = new Texture2D(2, 2);
            l_tex.SetPixels32(new[] { new Color32(255, 0, 0, 255), new Color32(0, 255, 0, 255), new Color32(0, 0, 255, 255), new Color32(255, 255, 255, 255) });
            Material l_mat = Scenes.Standard(new Color(0.8f, 0.1f, 0.1f, 1f), "paint");
            l_mat.SetFloat("_Metallic", 0.3f);
            // Glossiness 0.6 is expected to come out as roughness 0.4 (1 − 0.6), and to come back
            // as 0.6 on the return trip.
            l_mat.SetFloat("_Glossiness", 0.6f);
            l_mat.SetTexture("_MainTex", l_tex);
            Mesh l_cube = Scenes.Cube();
            GameObject l_go = Scenes.WithMesh("cube", l_cube, l_mat);
            l_go.transform.localPosition = new Vector3(1, 2, 3);

            GeoNode l_node = GameObjectConverter.GameObjectToGeoNode(l_go);

            // 24 vertices and 36 indices: the cube's 12 triangles of 3 indices each, with four
            // corners per face.
            Assert.Equal(24, l_node.Mesh!.VertexCount);
            Assert.Equal(36, l_node.Mesh.Indices!.Length);
            GeoMaterial l_geoMat = l_node.Mesh.Material!;
            // The colour carries over component for component into a System.Numerics.Vector4.
            Assert.Equal(new System.Numerics.Vector4(0.8f, 0.1f, 0.1f, 1f), l_geoMat.BaseColorFactor);
            Assert.Equal(0.3f, l_geoMat.MetallicFactor, 5);
            Assert.Equal(0.4f, l_geoMat.RoughnessFactor, 5);
            Assert.False(l_geoMat.DoubleSided);

            // Converts the node back so the second half checks the full round trip: mesh arrays,
            // material floats, texture pixels and the local position.
            GameObject l_back = GeoNodeConverter.GeoNodeToGameObject(l_node);

            Mesh l_mesh = l_back.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(l_cube.vertices, l_mesh.vertices);
            Assert.Equal(l_cube.uv, l_mesh.uv);
            Assert.Equal(l_cube.triangles, l_mesh.triangles);
            Material l_backMat = l_back.GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal(l_mat.color, l_backMat.color);
            Assert.Equal(0.3f, l_backMat.GetFloat("_Metallic"), 5);
            Assert.Equal(0.6f, l_backMat.GetFloat("_Glossiness"), 5);
            Assert.Equal(l_tex.GetPixels32(), ((Texture2D)l_backMat.GetTexture("_MainTex")).GetPixels32());
            Near(new Vector3(1, 2, 3), l_back.transform.localPosition);
        }

        [Fact]
        public void Glb_export_of_a_tree_imports_back_with_the_same_hierarchy_and_transforms()
        {
            GameObject l_root = Tree();
            string l_path = Path.Combine(m_dir, "tree.glb");

            // Writes the GLB into this test's own folder and reads it straight back.
            GlbExportUtils.ExportToGlb(l_root, l_path);
            GameObject l_back = GlbImportUtils.ImportFromGlb(l_path);

            AssertSameTree(l_root, l_back);
        }

        [Fact]
        public async System.Threading.Tasks.Task Async_glb_export_and_import_give_the_same_tree()
        {
            GameObject l_root = Tree();
            string l_path = Path.Combine(m_dir, "tree-async.glb");

            // Same round trip as the synchronous test, awaited so the file is complete before it
            // is imported.
            await GlbExportUtils.ExportToGlbAsync(l_root, l_path);
            GameObject l_back = await GlbImportUtils.ImportFromGlbAsync(l_path);

            AssertSameTree(l_root, l_back);
        }

        [Fact]
        public void Dedup_shares_the_buffers_of_two_equal_cubes()
        {
            var l_root = new GameObject("root");
            Material l_mat = Scenes.Standard(Color.gray);
            Scenes.WithMesh("a", Scenes.Cube(), l_mat, l_root.transform);
            // Both cubes have identical mesh data. b is only moved through its transform, so
            // deduplication can treat the two meshes as equal.
            Scenes.WithMesh("b", Scenes.Cube(), l_mat, l_root.transform).transform.localPosition = new Vector3(3, 0, 0);

            GameObject l_result = SceneDedupUtils.DeduplicateGameObject(l_root, out DedupResult l_dedup);

            // 48 positions before (2 × 24) and 24 after shows the second cube's data collapsed
            // onto the first.
            Assert.Equal(48, l_dedup.OriginalPositionCount);
            Assert.Equal(24, l_dedup.UniquePositionCount);
            // Deduplication keeps the hierarchy, and b (child 1) still renders a full 24-vertex
            // cube.
            Assert.Equal(new[] { "root", "a", "b" }, Scenes.Walk(l_result.transform).Select(t => t.name));
            Assert.Equal(24, l_result.transform.GetChild(1).GetComponent<MeshFilter>().sharedMesh.vertexCount);
        }

        [Fact]
        public void Flatten_bakes_two_cubes_into_the_root()
        {
            var l_root = new GameObject("root");
            Material l_mat = Scenes.Standard(Color.gray);
            Scenes.WithMesh("a", Scenes.WeldedCube(Vector3.zero), l_mat, l_root.transform);
            // Moving b 10 along x makes the baked bounds run from 0 to 11 on x, while y and z stay
            // 0 to 1.
            Scenes.WithMesh("b", Scenes.WeldedCube(Vector3.zero), l_mat, l_root.transform).transform.localPosition = new Vector3(10, 0, 0);

            GameObject l_flat = SceneFlattenUtils.FlattenGameObject(l_root);

            // Flattening leaves no children and puts the baked mesh on the returned object.
            Assert.Equal(0, l_flat.transform.childCount);
            Mesh l_mesh = l_flat.GetComponent<MeshFilter>().sharedMesh;
            // 16 = 8 + 8, so the two welded cubes are concatenated without merging any vertex.
            Assert.Equal(16, l_mesh.vertexCount);
            Assert.Equal(new Vector3(0, 0, 0), l_mesh.bounds.min);
            Assert.Equal(new Vector3(11, 1, 1), l_mesh.bounds.max);
        }

        [Fact]
        public void Instance_detection_colours_equal_cubes_alike_and_leaves_the_shared_material()
        {
            var l_root = new GameObject("root");
            Material l_mat = Scenes.Standard(Color.gray);
            GameObject l_a = Scenes.WithMesh("a", Scenes.Cube(), l_mat, l_root.transform);
            GameObject l_b = Scenes.WithMesh("b", Scenes.Cube(), l_mat, l_root.transform);
            l_b.transform.localPosition = new Vector3(3, 0, 0);
            // The tube has no equal partner among the meshes, so it is the case that must keep the
            // original shared material.
            GameObject l_c = Scenes.WithMesh("c", Scenes.Tube(0.5f, 2f, 12, 2), l_mat, l_root.transform);

            SceneInstanceDetectionUtils.DetectInstancesAndColor(l_root);

            Color l_colA = l_a.GetComponent<MeshRenderer>().sharedMaterial.color;
            // a and b get the same non-grey colour. a's renderer now holds a different material
            // object, so the shared grey material itself is never recoloured, and c still uses it.
            Assert.NotEqual(Color.gray, l_colA);
            Assert.Equal(l_colA, l_b.GetComponent<MeshRenderer>().sharedMaterial.color);
            Assert.NotSame(l_mat, l_a.GetComponent<MeshRenderer>().sharedMaterial);
            Assert.Equal(Color.gray, l_mat.color);
            Assert.Same(l_mat, l_c.GetComponent<MeshRenderer>().sharedMaterial);
        }

        [Fact]
        public void Material_merge_joins_equal_and_near_colour_materials()
        {
            var l_root = new GameObject("root");
            Scenes.WithMesh("a", Scenes.Cube(), Scenes.Standard(Color.red, "r1"), l_root.transform);
            Scenes.WithMesh("b", Scenes.Cube(), Scenes.Standard(Color.red, "r2"), l_root.transform);
            // r3's red of 0.999 differs from r1 and r2 only slightly, so it is expected to fall
            // within the merge tolerance and join them.
            Scenes.WithMesh("c", Scenes.Cube(), Scenes.Standard(new Color(0.999f, 0, 0), "r3"), l_root.transform);

            GameObject l_result = SceneMaterialMergeUtils.MergeMaterials(l_root, out MaterialMergeResult l_merge);

            // Three materials become one, and all three children end up pointing at the same
            // material object.
            Assert.Equal(3, l_merge.MaterialCountBefore);
            Assert.Equal(1, l_merge.MaterialCountAfter);
            Assert.Same(l_result.transform.GetChild(0).GetComponent<MeshRenderer>().sharedMaterial,
                        l_result.transform.GetChild(1).GetComponent<MeshRenderer>().sharedMaterial);
            Assert.Same(l_result.transform.GetChild(0).GetComponent<MeshRenderer>().sharedMaterial,
                        l_result.transform.GetChild(2).GetComponent<MeshRenderer>().sharedMaterial);
        }

        [Fact]
        public void Unweld_then_weld_of_a_cube()
        {
            GameObject l_cube = Scenes.WithMesh("cube", Scenes.Cube(), Scenes.Standard(Color.gray));

            // Unwelding gives one vertex per index: 12 triangles × 3 = 36. Each call processes one
            // mesh, hence the counts of 1.
            GameObject l_soup = SceneWeldUtils.UnweldGameObject(l_cube, out int l_unwelded);
            GameObject l_welded = SceneWeldUtils.WeldGameObject(l_soup, out int l_weldedCount);

            Assert.Equal(1, l_unwelded);
            Assert.Equal(1, l_weldedCount);
            Assert.Equal(36, l_soup.GetComponent<MeshFilter>().sharedMesh.vertexCount);
            Mesh l_mesh = l_welded.GetComponent<MeshFilter>().sharedMesh;
            // Welding returns to 24, not 8. Corners shared by faces stay apart, so the weld merges
            // only vertices that agree in more than position.
            Assert.Equal(24, l_mesh.vertexCount);
            Assert.Equal(36, l_mesh.triangles.Length);
        }

        [Fact]
        public void Connected_components_split_two_disjoint_cubes()
        {
            // One mesh holding two welded cubes, the second 3 along x, with no shared vertex or
            // edge between them.
            Mesh l_two = Scenes.WeldedCube(new Vector3(3, 0, 0), 1f, Scenes.WeldedCube(Vector3.zero));
            GameObject l_go = Scenes.WithMesh("pair", l_two, Scenes.Standard(Color.gray));

            GameObject l_split = SceneConnectedComponentsUtils.SplitConnectedComponents(l_go, out int l_count);

            // The split leaves the original object without a mesh and gives it one child per
            // component, each named with the "_component" suffix and holding one cube's 8
            // vertices.
            Assert.Equal(2, l_count);
            Assert.Null(l_split.GetComponent<MeshFilter>());
            Assert.Equal(2, l_split.transform.childCount);
            foreach (Transform l_part in l_split.transform)
            {
                Assert.Equal("pair_component", l_part.name);
                Assert.Equal(8, l_part.GetComponent<MeshFilter>().sharedMesh.vertexCount);
            }
        }

        [Fact]
        public void Shape_detection_finds_the_tube_ends_as_circles_in_world_space()
        {
            var l_root = new GameObject("root");
            GameObject l_tube = Scenes.WithMesh("tube", Scenes.Tube(0.5f, 2f, 32, 4), Scenes.Standard(Color.gray), l_root.transform);
            // The tube is moved to x = 5 under the root, so circle centres only match when the
            // detector applies the child's transform.
            l_tube.transform.localPosition = new Vector3(5, 0, 0);

            List<DetectedShape> l_shapes = ShapeDetectionUtils.DetectShapes(l_root);

            // Keeps only circles and sorts them by z, so index 0 is the end at z = 0 and index 1
            // the end at z = 2.
            List<DetectedShape> l_circles = l_shapes.Where(s => s.Type == DetectedShape.ShapeType.Circle).OrderBy(s => s.Center.z).ToList();
            Assert.Equal(2, l_circles.Count);
            Near(new Vector3(5, 0, 0), l_circles[0].Center);
            Near(new Vector3(5, 0, 2), l_circles[1].Center);
            Assert.All(l_circles, c => Assert.InRange(c.Radius, 0.49f, 0.51f));
            // Each rim must carry as many boundary vertices as the tube's 32 segments around it.
            Assert.All(l_circles, c => Assert.Equal(32, c.BoundaryVertices.Length));
        }

        [Fact]
        public void Mass_properties_are_logged_per_mesh()
        {
            // A welded cube of side 2 from the origin: volume 2³ = 8 and centre of mass at
            // (1,1,1).
            GameObject l_go = Scenes.WithMesh("massCube", Scenes.WeldedCube(Vector3.zero, 2f), Scenes.Standard(Color.gray));

            MassPropertiesUtils.ComputeAndLog(l_go);

            // Single requires exactly one matching line in the run-wide log, which the unique
            // object name makes possible.
            string l_line = Logs().Single(m => m.Contains("Mass Properties 'massCube'"));
            Assert.Contains("Volume=8.000000", l_line);
            Assert.Contains("CoM=(1.0000, 1.0000, 1.0000)", l_line);
        }

        /// <summary>
        /// Copies the messages while holding the list's lock, so entries added at the same time
        /// cannot disturb the enumeration.
        /// </summary>
        internal static List<string> Logs() { lock (UnityEngine.Debug.Logs) return UnityEngine.Debug.Logs.Select(e => e.Message).ToList(); }

        [Fact]
        public void Cable_detection_traces_a_tube_and_adds_its_centreline()
        {
            // A tube of length 10 along z. Its centreline should lie within 0.05 of the z axis and
            // between z = 0 and z = 10, with 0.01 slack at each end.
            GameObject l_go = Scenes.WithMesh("cable", Scenes.Tube(0.5f, 10f, 24, 40), Scenes.Standard(Color.gray));

            Assert.True(CableDetectionUtils.DetectCableAndVisualize(l_go));

            // The centreline is added as a child named after the scanned object with
            // "_Cable_Medial_Axis" appended, as a mesh of line segments.
            Transform l_axis = l_go.transform.Find("cable_Cable_Medial_Axis");
            Mesh l_line = l_axis.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(MeshTopology.Lines, l_line.GetTopology(0));
            Assert.True(l_line.vertexCount >= 2);
            Assert.All(l_line.vertices, v => Assert.True(new Vector2(v.x, v.y).magnitude < 0.05f && v.z > -0.01f && v.z < 10.01f, v.ToString()));
        }

        [Fact]
        public void Cable_centreline_of_a_moved_child_lies_on_the_child_tube()
        {
            var l_root = new GameObject("root");
            GameObject l_cable = Scenes.WithMesh("cable", Scenes.Tube(0.5f, 10f, 24, 40), Scenes.Standard(Color.gray), l_root.transform);
            l_cable.transform.localPosition = new Vector3(3, 0, 0);
            // The cable is moved and turned 90° about y under the root, so a centreline built in
            // the wrong space would miss the tube.
            l_cable.transform.localRotation = Quaternion.Euler(0, 90, 0);

            Assert.True(CableDetectionUtils.DetectCableAndVisualize(l_root));

            Transform l_axis = l_root.transform.Find("root_Cable_Medial_Axis");
            // Each axis vertex goes from the axis object's space to world, then into the cable's
            // local space, where it must lie near the tube's local z axis.
            Assert.All(l_axis.GetComponent<MeshFilter>().sharedMesh.vertices.Select(v => l_cable.transform.InverseTransformPoint(l_axis.TransformPoint(v))),
                v => Assert.True(new Vector2(v.x, v.y).magnitude < 0.05f, v.ToString()));
        }

        [Fact]
        public void Slicing_a_moved_cube_gives_one_closed_square_of_lines()
        {
            GameObject l_go = Scenes.WithMesh("cube", Scenes.Cube(), Scenes.Standard(Color.gray));
            // The cube is moved to z = 10 and the plane is given in world space at z = 10.2. Slice
            // points therefore come out at local z = 0.2, inside the cube's −0.5 to 0.5 span.
            l_go.transform.localPosition = new Vector3(0, 0, 10);

            Mesh l_slice = MeshSliceUtils.SliceMesh(l_go.GetComponent<MeshFilter>(), new Plane(Vector3.forward, new Vector3(0, 0, 10.2f)));

            Assert.Equal(MeshTopology.Lines, l_slice.GetTopology(0));
            // 4 side corners plus one point where each side face's diagonal crosses the plane
            Assert.Equal(8, l_slice.vertexCount);
            Assert.All(l_slice.vertices, v => Assert.Equal(0.2f, v.z, 4));
            Near(new Vector3(-0.5f, -0.5f, 0.2f), l_slice.bounds.min);
            Near(new Vector3(0.5f, 0.5f, 0.2f), l_slice.bounds.max);
            // Counts how often each of the 8 vertices appears in the line indices. A count of 2
            // for every vertex means each point joins exactly two segments, so the lines close
            // into loops.
            int[] l_degree = new int[8];
            foreach (int i in l_slice.GetIndices(0)) l_degree[i]++;
            Assert.All(l_degree, d => Assert.Equal(2, d));
        }

        [Fact]
        public void Slicing_a_stretched_cube_with_a_tilted_plane_cuts_along_that_plane()
        {
            GameObject l_go = Scenes.WithMesh("cube", Scenes.Cube(), Scenes.Standard(Color.gray));
            l_go.transform.localScale = new Vector3(1, 4, 1);
            // A plane through the origin with normal (0,1,1)/√2, so its distance term is 0 and a
            // point on it has dot(normal, point) = 0.
            var l_plane = new Plane(new Vector3(0, 1, 1).normalized, Vector3.zero);

            Mesh l_slice = MeshSliceUtils.SliceMesh(l_go.GetComponent<MeshFilter>(), l_plane);

            Assert.True(l_slice.vertexCount >= 4);
            // Each slice vertex, mapped to world through the stretched transform, must satisfy the
            // plane equation within 1e-4. This only holds when the cut accounts for the y scale of
            // 4.
            Assert.All(l_slice.vertices, v => Assert.True(Mathf.Abs(Vector3.Dot(l_plane.normal, l_go.transform.TransformPoint(v)) + l_plane.distance) < 1e-4f, v.ToString()));
        }
    }
}
