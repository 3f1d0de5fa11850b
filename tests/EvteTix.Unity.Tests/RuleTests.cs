/*
 * Pins down the rules the jobs rest on. These cover what conversion accepts or refuses, how
 * submeshes and UVs map to primitives, how alpha modes, maps and render pipelines convert in both
 * directions, and how a conversion context adds extensions and joint frames. They also cover how
 * shared meshes and several roots import, and how utilities respond to input they cannot use.
 * Parallel test runs are switched off for the whole assembly because one test changes a global
 * render pipeline setting. Each instance gets its own temp directory, which is removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvteTix.GeoCore;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// The render-pipeline test sets Unity's global GraphicsSettings; tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvteTix.Unity.Tests
{
    /// <summary>The rules the EvteTix.Unity jobs rest on: validation, submesh and UV mapping,
    /// material modes and pipelines, conversion context, sharing, and the utilities' fall-backs.</summary>
    public class RuleTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits, making the directory unique per test instance.
        /// </summary>
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "evtetixunity-" + Guid.NewGuid().ToString("N"));

        public RuleTests() => Directory.CreateDirectory(m_dir);
        public void Dispose() => Directory.Delete(m_dir, true);

        [Fact]
        public void Conversion_takes_meshes_without_renderer_and_refuses_renderers_without_material()
        {
            var l_root = new GameObject("root");
            // "bare" has a mesh filter but no renderer, which alone is only a warning.
            new GameObject("bare").AddComponent<MeshFilter>().sharedMesh = Scenes.Cube();
            // Found by name, then parented while keeping its local transform values.
            GameObject.Find("bare").transform.SetParent(l_root.transform, false);
            // "nomat" has a renderer whose material is null.
            Scenes.WithMesh("nomat", Scenes.Cube(), null, l_root.transform);
            // "nofilter" has a renderer but no mesh filter.
            new GameObject("nofilter").AddComponent<MeshRenderer>().transform.SetParent(l_root.transform, false);

            // A mesh without a renderer is only a warning: it is converted.
            var l_err = Assert.Throws<ConversionException>(() => GameObjectConverter.GameObjectToGeoNode(l_root));
            // Conversion fails as a whole but gathers every problem as a diagnostic; the warning
            // about "bare" is not among them.
            Assert.DoesNotContain(l_err.Diagnostics, d => d.Contains("'bare' has MeshFilter but no MeshRenderer"));
            Assert.Contains(l_err.Diagnostics, d => d.Contains("'nomat' has MeshRenderer but no material"));
            // Converted on its own, "bare" succeeds and carries its mesh.
            Assert.NotNull(GameObjectConverter.GameObjectToGeoNode(l_root.transform.Find("bare").gameObject).Mesh);

            // The async converter checks on the caller's thread, before any task starts.
            var l_async = Assert.IsType<ConversionException>(Record.Exception(() => { GameObjectConverterAsync.GameObjectToGeoNodeAsync(l_root); }));
            // The async path reports the object with a renderer but no filter.
            Assert.DoesNotContain(l_async.Diagnostics, d => d.Contains("'bare' has MeshFilter but no MeshRenderer"));
            Assert.Contains(l_async.Diagnostics, d => d.Contains("'nofilter' has MeshRenderer but no MeshFilter"));
        }

        [Fact]
        public void Materials_stay_with_their_submesh_when_empty_or_line_submeshes_are_skipped()
        {
            // Four vertices are shared by submeshes of different kinds.
            var l_mesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.up, Vector3.forward } };
            // Submesh 0 holds triangles, 1 stays empty, 2 holds lines, and 3 holds triangles.
            l_mesh.subMeshCount = 4;
            l_mesh.SetTriangles(new[] { 0, 1, 2 }, 0);
            l_mesh.SetIndices(new[] { 0, 3 }, MeshTopology.Lines, 2);
            l_mesh.SetTriangles(new[] { 0, 2, 3 }, 3);
            GameObject l_go = Scenes.WithMesh("parts", l_mesh, null);
            // The materials follow submesh order: red, green, yellow, blue.
            l_go.GetComponent<MeshRenderer>().sharedMaterials = new[] { Color.red, Color.green, Color.yellow, Color.blue }.Select(c => Scenes.Standard(c)).ToArray();
            // Only submeshes 0 and 3 become primitives. Expecting red then blue shows that
            // materials are picked by submesh index, not by their position among the kept
            // primitives.
            var l_expected = new[] { new System.Numerics.Vector4(1, 0, 0, 1), new System.Numerics.Vector4(0, 0, 1, 1) };

            GeoNode l_node = GameObjectConverter.GameObjectToGeoNode(l_go);
            Assert.Equal(l_expected, l_node.Mesh!.Primitives.Select(p => p.Material!.BaseColorFactor));
            // The async converter is run to completion on the test thread and must give the same
            // result.
            GeoNode l_async = GameObjectConverterAsync.GameObjectToGeoNodeAsync(l_go).GetAwaiter().GetResult();
            Assert.Equal(l_expected, l_async.Mesh!.Primitives.Select(p => p.Material!.BaseColorFactor));
        }

        [Fact]
        public void Submeshes_become_compact_primitives_and_uvs_flip_both_ways()
        {
            var l_mesh = new Mesh();
            // Vertex i sits at (i, 0, i % 2), so each position identifies its index.
            l_mesh.vertices = Enumerable.Range(0, 8).Select(i => new Vector3(i, 0, i % 2)).ToArray();
            l_mesh.uv = Enumerable.Range(0, 8).Select(i => new Vector2(0, 0.25f)).ToArray();
            l_mesh.subMeshCount = 3;
            // Submesh 0 uses vertices 4..7, submesh 2 uses 0..2, and submesh 1 is left empty.
            l_mesh.SetTriangles(new[] { 4, 5, 6, 5, 7, 6 }, 0);
            l_mesh.SetTriangles(new[] { 0, 1, 2 }, 2);

            GeoMesh l_geo = MeshConverter.UnityMeshToGeoMesh(l_mesh, "m");

            Assert.Equal(2, l_geo.Primitives.Count); // the empty submesh 1 is skipped
            // Indices are renumbered to the primitive's own vertices: 4→0, 5→1, 6→2, 7→3, so
            // 4,5,6,5,7,6 becomes 0,1,2,1,3,2.
            Assert.Equal(new[] { 0, 1, 2, 1, 3, 2 }, l_geo.Primitives[0].Indices);
            Assert.Equal(new float[] { 4, 0, 0, 5, 0, 1, 6, 0, 0, 7, 0, 1 }, l_geo.Primitives[0].Positions!.AsSpan().ToArray());
            // V is flipped on the way in: 1 - 0.25 = 0.75.
            Assert.Equal(0.75f, l_geo.Primitives[1].TexCoords0!.AsSpan()[1]);

            Mesh l_back = MeshConverter.GeoMeshToUnityMesh(l_geo);
            Assert.Equal(2, l_back.subMeshCount);
            // The primitives' vertices are concatenated on the way back: 4 + 3 = 7.
            Assert.Equal(7, l_back.vertexCount);
            // The second primitive's indices are offset by the first primitive's 4 vertices: 0,1,2
            // becomes 4,5,6.
            Assert.Equal(new[] { 4, 5, 6 }, l_back.GetIndices(1));
            // Flipping V back restores 0.25 on every vertex.
            Assert.All(l_back.uv, uv => Assert.Equal(0.25f, uv.y, 6));

            // Three normals for eight vertices must be refused with a single diagnostic.
            l_mesh.normals = new Vector3[3];
            var l_err = Assert.Throws<ConversionException>(() => MeshConverter.UnityMeshToGeoMesh(l_mesh, "m"));
            Assert.Contains("normal array size mismatch: 3 !== 8", Assert.Single(l_err.Diagnostics));
        }

        [Fact]
        public void Material_modes_and_maps_survive_the_round_trip_and_unknown_shaders_are_refused()
        {
            // Unlit/Color is not a shader the converter accepts, so it throws.
            Assert.Throws<ConversionException>(() => MaterialConverter.UnityMaterialToGeoMaterial(new Material(Shader.Find("Unlit/Color"))));

            Material l_cutout = Scenes.Standard(Color.white, "leaf");
            // The cutout mode is read from the RenderType tag, and Cull off is read as
            // double-sided.
            l_cutout.SetOverrideTag("RenderType", "TransparentCutout");
            l_cutout.SetFloat("_Cutoff", 0.3f);
            l_cutout.SetFloat("_Cull", (float)CullMode.Off);
            var l_gloss = new Texture2D(1, 1);
            l_gloss.SetPixels32(new[] { new Color32(200, 0, 0, 191) }); // R = metallic, A = smoothness
            l_cutout.SetTexture("_MetallicGlossMap", l_gloss);

            GeoMaterial l_geo = MaterialConverter.UnityMaterialToGeoMaterial(l_cutout);
            Assert.Equal(GeoAlphaMode.AlphaCutoff, l_geo.AlphaMode);
            Assert.Equal(0.3f, l_geo.AlphaCutoff);
            Assert.True(l_geo.DoubleSided);
            var l_mr = new Texture2D(1, 1);
            l_mr.LoadImage(l_geo.MetallicRoughnessTexture!.ImageData);
            // The metallic-roughness map puts roughness in G (255 - 191 = 64) and metallic in B
            // (200), with R = 0 and A = 255.
            Assert.Equal(new Color32(0, 64, 200, 255), l_mr.GetPixels32()[0]); // G = roughness, B = metallic

            Material l_back = MaterialConverter.GeoMaterialToUnityMaterial(l_geo);
            // A cutout material goes into render queue 2450.
            Assert.Equal(2450, l_back.renderQueue);
            Assert.Equal("TransparentCutout", l_back.GetTag("RenderType", false));
            Assert.Equal(0.3f, l_back.GetFloat("_Cutoff"));
            Assert.Equal(0f, l_back.GetFloat("_Cull"));
            // On the way back, metallic fills RGB (200), and smoothness returns in alpha (255 - 64
            // = 191).
            Assert.Equal(new Color32(200, 200, 200, 191), ((Texture2D)l_back.GetTexture("_MetallicGlossMap")).GetPixels32()[0]);
            Assert.True(l_back.IsKeywordEnabled("_METALLICGLOSSMAP"));
        }

        /// <summary>
        /// An empty pipeline asset whose only distinguishing trait is its type name. The test below
        /// expects that name alone to switch the converter to URP Lit.
        /// </summary>
        sealed class UniversalRenderPipelineAsset : RenderPipelineAsset { }

        [Fact]
        public void Materials_follow_the_active_render_pipeline()
        {
            var l_geo = new GeoMaterial { Name = "g", BaseColorFactor = new System.Numerics.Vector4(0.2f, 0.4f, 0.6f, 1f), MetallicFactor = 0.5f, RoughnessFactor = 0.25f };
            // This changes a global setting. The finally block resets it to null, so later
            // conversions use Standard again.
            GraphicsSettings.defaultRenderPipeline = new UniversalRenderPipelineAsset();
            try
            {
                Material l_urp = MaterialConverter.GeoMaterialToUnityMaterial(l_geo);
                Assert.Equal("Universal Render Pipeline/Lit", l_urp.shader.name);
                Assert.Equal(new Color(0.2f, 0.4f, 0.6f, 1f), l_urp.GetColor("_BaseColor"));
                // Smoothness is 1 - roughness: 1 - 0.25 = 0.75.
                Assert.Equal(0.75f, l_urp.GetFloat("_Smoothness"));

                // The URP material must convert back through _BaseColor and _Smoothness to the
                // original factors.
                GeoMaterial l_again = MaterialConverter.UnityMaterialToGeoMaterial(l_urp);
                Assert.Equal(l_geo.BaseColorFactor, l_again.BaseColorFactor);
                Assert.Equal(0.25f, l_again.RoughnessFactor);
                Assert.Equal(0.5f, l_again.MetallicFactor);
            }
            finally { GraphicsSettings.defaultRenderPipeline = null; }
            Assert.Equal("Standard", MaterialConverter.GeoMaterialToUnityMaterial(l_geo).shader.name);
        }

        [Fact]
        public void Blend_and_cutoff_materials_get_their_blend_state()
        {
            Material l_blend = MaterialConverter.GeoMaterialToUnityMaterial(new GeoMaterial { Name = "b", AlphaMode = GeoAlphaMode.Blend });
            // The blend mode sets source-alpha and one-minus-source-alpha factors and enables the
            // blend keyword.
            Assert.Equal((float)BlendMode.SrcAlpha, l_blend.GetFloat("_SrcBlend"));
            Assert.Equal((float)BlendMode.OneMinusSrcAlpha, l_blend.GetFloat("_DstBlend"));
            Assert.True(l_blend.IsKeywordEnabled("_ALPHABLEND_ON"));
            // The cutoff mode enables the alpha-test keyword instead.
            Assert.True(MaterialConverter.GeoMaterialToUnityMaterial(new GeoMaterial { Name = "c", AlphaMode = GeoAlphaMode.AlphaCutoff }).IsKeywordEnabled("_ALPHATEST_ON"));
        }

        [Fact]
        public void Context_adds_extensions_and_joint_frames_and_skips_joints_without_definition()
        {
            GameObject l_arm = Scenes.WithMesh("arm", Scenes.Cube(), Scenes.Standard(Color.gray));
            var l_hinge = new GameObject("hinge");
            // The hinge offset becomes the joint frame's translation.
            l_hinge.transform.localPosition = new Vector3(0, 0.5f, 0);
            // The providers run once per converted GameObject. Every object gets an extension
            // holding its own name and a Motion, but only "arm" gets a joint definition.
            var l_context = new GeoConversionContext
            {
                ExtensionsProvider = go => new Dictionary<string, string> { ["EXT_test"] = "{\"id\":\"" + go.name + "\"}" },
                PhysicsProvider = go => new GameObjectPhysics
                {
                    Motion = new GeoMotion(),
                    Joint = new GameObjectJointSpec { Definition = go.name == "arm" ? new GeoPhysicsJointDefinition() : null, ConnectedNode = GeoConnectedNodeData.FromGameObject(l_hinge), EnableCollision = true }
                }
            };

            GeoNode l_node = GameObjectConverter.GameObjectToGeoNode(l_arm, l_context);

            Assert.Equal("{\"id\":\"arm\"}", l_node.Extensions!["EXT_test"]);
            // The joint adds exactly one child, a frame node named after the object with
            // "_jointFrame" appended.
            GeoNode l_frame = Assert.Single(l_node.Children);
            Assert.Equal("arm_jointFrame", l_frame.Name);
            Assert.Equal(new System.Numerics.Vector3(0, 0.5f, 0), l_frame.Translation);
            // The joint points at that same frame node object.
            Assert.Same(l_frame, l_node.Joint!.ConnectedNode);
            Assert.True(l_node.Joint.EnableCollision);

            // With a null definition, no joint and no frame child are made, yet Motion is still
            // set.
            GeoNode l_other = GameObjectConverter.GameObjectToGeoNode(l_hinge, l_context);
            Assert.Null(l_other.Joint);
            Assert.Empty(l_other.Children);
            Assert.NotNull(l_other.Motion);

            string l_path = Path.Combine(m_dir, "ext.glb");
            // Passing the context to export writes the extension into the file, where the first
            // imported root node reads it back.
            GlbExportUtils.ExportToGlb(l_arm, l_path, new EvteTix.IO.GlbExportOptions(), new GlbAlgoOptions(), l_context);
            Assert.Equal("{\"id\":\"arm\"}", GlbImportUtils.ImportToGeoNodes(l_path)[0].Extensions!["EXT_test"]);
        }

        [Fact]
        public void Several_roots_import_under_a_group_named_after_the_file()
        {
            GameObject l_a = Scenes.WithMesh("a", Scenes.Cube(), Scenes.Standard(Color.red));
            GameObject l_b = Scenes.WithMesh("b", Scenes.Cube(), Scenes.Standard(Color.green));
            string l_path = Path.Combine(m_dir, "pair.glb");

            // Each GameObject in the array is written as its own root.
            GlbExportUtils.ExportToGlb(new[] { l_a, l_b }, l_path);

            // Importing the roots returns them separately and in order.
            Assert.Equal(new[] { "a", "b" }, GlbImportUtils.ImportRootsFromGlb(l_path).Select(g => g.name));
            GameObject l_group = GlbImportUtils.ImportFromGlb(l_path);
            // A plain import wraps several roots in one group named after the file without its
            // extension.
            Assert.Equal("pair", l_group.name);
            Assert.Equal(new[] { "a", "b" }, l_group.transform.Cast<Transform>().Select(t => t.name));
        }

        [Fact]
        public void Export_algorithms_merge_materials_drop_small_meshes_and_write_equal_cubes_as_instances()
        {
            var l_root = new GameObject("root");
            Scenes.WithMesh("a", Scenes.Cube(), Scenes.Standard(Color.red, "r1"), l_root.transform);
            Scenes.WithMesh("b", Scenes.Cube(), Scenes.Standard(Color.red, "r2"), l_root.transform).transform.localPosition = new Vector3(3, 0, 0);
            GameObject l_tiny = Scenes.WithMesh("tiny", Scenes.Cube(), Scenes.Standard(Color.red, "r3"), l_root.transform);
            // Scaled to 0.01, "tiny" falls below the 0.1 threshold and is dropped.
            l_tiny.transform.localScale = Vector3.one * 0.01f;
            string l_path = Path.Combine(m_dir, "algo.glb");
            var l_algo = new GlbAlgoOptions { MergeByMaterials = true, Dedup = true, InstanceDetection = true, SmallMeshRemover = true, SmallMeshThreshold = 0.1f };

            GlbExportUtils.ExportToGlb(l_root, l_path, new EvteTix.IO.GlbExportOptions(), l_algo);
            GameObject l_back = GlbImportUtils.ImportFromGlb(l_path);

            // The two cubes come back as GPU instances under the first one's node, sharing mesh and material.
            Transform[] l_parts = Scenes.Walk(l_back.transform).Where(t => t.GetComponent<MeshFilter>() != null).ToArray();
            // Only the two full-size cubes remain, at world X 0 and 3.
            Assert.Equal(2, l_parts.Length);
            Assert.Equal(new[] { 0f, 3f }, l_parts.Select(t => t.position.x));
            // The instances reference one mesh object and one material object.
            Assert.Same(l_parts[0].GetComponent<MeshFilter>().sharedMesh, l_parts[1].GetComponent<MeshFilter>().sharedMesh);
            Assert.Same(l_parts[0].GetComponent<MeshRenderer>().sharedMaterial, l_parts[1].GetComponent<MeshRenderer>().sharedMaterial);
        }

        [Fact]
        public async System.Threading.Tasks.Task Nodes_sharing_a_geo_mesh_share_one_unity_mesh_and_unnamed_nodes_take_the_material_name()
        {
            GeoMesh l_shared = MeshConverter.UnityMeshToGeoMesh(Scenes.Cube());
            l_shared.Material = new GeoMaterial { Name = "steel" };
            var l_root = new GeoNode { Name = "root" };
            // The first child has no name, so it takes its name from the material.
            l_root.Children.Add(new GeoNode { Mesh = l_shared });
            l_root.Children.Add(new GeoNode { Name = "second", Mesh = l_shared });

            GameObject l_sync = GeoNodeConverter.GeoNodeToGameObject(l_root);
            // The async converter takes a list of roots and returns one GameObject per root.
            GameObject l_async = (await GeoNodeConverterAsync.GeoNodesToGameObjectsAsync(new List<GeoNode> { l_root }))[0];

            foreach (GameObject l_go in new[] { l_sync, l_async })
            {
                Transform l_first = l_go.transform.GetChild(0), l_second = l_go.transform.GetChild(1);
                Assert.Equal("steel", l_first.name);
                // Nodes that share one GeoMesh get the same Unity Mesh and Material objects.
                Assert.Same(l_first.GetComponent<MeshFilter>().sharedMesh, l_second.GetComponent<MeshFilter>().sharedMesh);
                Assert.Same(l_first.GetComponent<MeshRenderer>().sharedMaterial, l_second.GetComponent<MeshRenderer>().sharedMaterial);
            }
        }

        [Fact]
        public void Utilities_leave_single_parts_alone_and_report_what_they_cannot_use()
        {
            GameObject l_cube = Scenes.WithMesh("solo", Scenes.WeldedCube(Vector3.zero), Scenes.Standard(Color.gray));

            // A single connected part counts as 1, and the mesh stays on the object with no
            // children added.
            GameObject l_split = SceneConnectedComponentsUtils.SplitConnectedComponents(l_cube, out int l_count);
            Assert.Equal(1, l_count);
            Assert.Equal(0, l_split.transform.childCount);
            Assert.Equal(8, l_split.GetComponent<MeshFilter>().sharedMesh.vertexCount);

            // A cube is not a cable, so detection returns false and adds no axis child.
            Assert.False(CableDetectionUtils.DetectCableAndVisualize(l_cube));
            Assert.Equal(0, l_cube.transform.childCount);
            // A plane at y=5 misses the unit cube, so no slice mesh is returned.
            Assert.Null(MeshSliceUtils.SliceMesh(l_cube.GetComponent<MeshFilter>(), new Plane(Vector3.up, new Vector3(0, 5, 0))));

            // A flat sheet has no volume: it gets a warning and the next mesh is still computed.
            var l_root = new GameObject("massRoot");
            // A single triangle encloses no volume.
            Mesh l_sheet = new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.up } };
            l_sheet.triangles = new[] { 0, 1, 2 };
            Scenes.WithMesh("sheet", l_sheet, Scenes.Standard(Color.gray), l_root.transform);
            Scenes.WithMesh("solid", Scenes.WeldedCube(Vector3.zero), Scenes.Standard(Color.gray), l_root.transform);
            MassPropertiesUtils.ComputeAndLog(l_root);
            List<string> l_logs = JobTests.Logs();
            // The sheet logs a zero-volume warning, and the solid cube is still computed with
            // volume 1.
            Assert.Contains(l_logs, m => m.StartsWith("[EvteTix] Mass Properties 'sheet': Mesh has zero volume"));
            Assert.Contains(l_logs, m => m.StartsWith("[EvteTix] Mass Properties 'solid': Volume=1.000000"));
        }
    }
}
