/*
 * Round-trips a built scene through GlbExporter and GlbImporter and checks that names, transforms,
 * a raw node extension, exact cube geometry, material factors, and the embedded PNG with its
 * sampler all survive. It also checks that two nodes sharing a mesh return as instances under an
 * anchor. A second test uses the separate-file glTF form with quantized positions, and a third
 * expects a truncated file to be refused. Each test works in its own temp folder, deleted on
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using EvteTix.GeoCore;
using EvteTix.IO;
using Xunit;

namespace EvteTix.Tests
{
    /// <summary>glTF/GLB import (GlbImporter over CgltfNative) on files EvteTix's exporter writes.</summary>
    public class GlbImportTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own folder; the Guid
        /// "N" format gives 32 hex digits with no dashes.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "evtetix-" + Guid.NewGuid().ToString("N"));

        public GlbImportTests() => Directory.CreateDirectory(m_dir);

        /// <summary>
        /// Recursive, so the textures subfolder written by the .gltf export is removed too.
        /// </summary>
        public void Dispose() => Directory.Delete(m_dir, true);

        private static readonly byte[] s_png = Images.Png(2, 2);

        /// <summary>root(1,2,3) → cube with textured material and a raw node extension, and two
        /// leaves sharing one tube mesh (exported with GPU instancing).</summary>
        private static GeoNode Scene()
        {
            GeoMesh l_cube = Meshes.Cube();
            l_cube.Material = new GeoMaterial
            {
                Name = "red",
                BaseColorFactor = new Vector4(1, 0, 0, 1),
                RoughnessFactor = 0.25f,
                AlphaMode = GeoAlphaMode.Blend,
                Ior = new GeoIor { Ior = 1.4f },
                BaseColorTexture = new GeoTexture
                {
                    ImageData = s_png,
                    MimeType = "image/png",
                    Sampler = new GeoSampler { MagFilter = GeoTextureFilter.Nearest, WrapS = GeoTextureWrap.ClampToEdge }
                }
            };
            var l_root = new GeoNode { Name = "root", Translation = new Vector3(1, 2, 3) };
            l_root.Children.Add(new GeoNode
            {
                Name = "cube",
                Mesh = l_cube,
                Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.5f),
                Extensions = new Dictionary<string, string> { ["EXT_test"] = "{\"id\":7}" }
            });
            GeoMesh l_tube = Meshes.Tube(0.5f, 2f, 8, 2);
            l_root.Children.Add(new GeoNode { Name = "pipe", Mesh = l_tube, Translation = new Vector3(5, 0, 0) });
            l_root.Children.Add(new GeoNode { Name = "pipe2", Mesh = l_tube, Translation = new Vector3(7, 0, 0) });
            return l_root;
        }

        [Fact]
        public void Glb_import_reads_back_nodes_meshes_materials_textures_and_instances()
        {
            string l_path = Path.Combine(m_dir, "scene.glb");
            // Quantize is off here so positions can be compared exactly below; the .gltf test
            // turns it on and compares with a tolerance.
            GlbExporter.Export(Scene(), l_path, new GlbExportOptions { Quantize = false });

            GeoNode l_root = Assert.Single(GlbImporter.Import(l_path));

            Assert.Equal("root", l_root.Name);
            Assert.Equal(new Vector3(1, 2, 3), l_root.Translation);
            // Children are looked up by name, so the test does not depend on the order in which
            // the importer returns them.
            GeoNode l_cube = l_root.Children.Single(c => c.Name == "cube");
            // The rotation is 0.5 rad about Y, so W = cos(0.25) ≈ 0.9689 and 2·acos(W) gives back
            // 0.5, checked to 4 decimal places.
            Assert.Equal(0.5f, 2 * Math.Acos(l_cube.Rotation.W), 4);
            Assert.Equal("{\"id\":7}", l_cube.Extensions!["EXT_test"]);
            // Compared with a freshly built cube: with quantization off, positions and index order
            // must come back exactly.
            Assert.Equal(Meshes.Cube().Positions!.AsSpan().ToArray(), l_cube.Mesh!.Positions!.AsSpan().ToArray());
            Assert.Equal(Meshes.Cube().Indices, l_cube.Mesh.Indices);

            GeoMaterial l_mat = l_cube.Mesh.Material!;
            Assert.Equal("red", l_mat.Name);
            Assert.Equal(new Vector4(1, 0, 0, 1), l_mat.BaseColorFactor);
            Assert.Equal(0.25f, l_mat.RoughnessFactor);
            Assert.Equal(GeoAlphaMode.Blend, l_mat.AlphaMode);
            Assert.Equal(1.4f, l_mat.Ior!.Ior);
            Assert.Equal(s_png, l_mat.BaseColorTexture!.ImageData);
            Assert.Equal(GeoTextureFilter.Nearest, l_mat.BaseColorTexture.Sampler!.MagFilter);
            Assert.Equal(GeoTextureWrap.ClampToEdge, l_mat.BaseColorTexture.Sampler.WrapS);

            // The two pipes came back as GPU instances under the anchor node, sharing one mesh.
            GeoNode l_pipe = l_root.Children.Single(c => c.Name == "pipe");
            Assert.Equal(2, l_pipe.Children.Count);
            // Same checks reference identity, so the importer must give both instances one GeoMesh
            // object, not two equal copies.
            Assert.Same(l_pipe.Children[0].Mesh, l_pipe.Children[1].Mesh);
            // Offsets are relative to the anchor: pipe2 at x = 7 minus pipe at x = 5 gives (2, 0,
            // 0).
            Assert.Equal(new Vector3(2, 0, 0), l_pipe.Children[1].Translation);
        }

        [Fact]
        public void Gltf_import_keeps_external_images_as_uris_and_dequantizes_positions()
        {
            string l_path = Path.Combine(m_dir, "scene.gltf");
            GlbExporter.Export(Scene(), l_path, new GlbExportOptions { Format = ExportFormat.Gltf, Quantize = true });

            GeoNode l_root = Assert.Single(GlbImporter.Import(l_path));

            GeoNode l_cube = l_root.Children.Single(c => c.Name == "cube");
            GeoTexture l_tex = l_cube.Mesh!.Material!.BaseColorTexture!;
            Assert.Equal("textures/image0.png", l_tex.Uri);
            Assert.Null(l_tex.ImageData);
            float[] l_expected = Meshes.Cube().Positions!.AsSpan().ToArray();
            float[] l_actual = l_cube.Mesh.Positions!.AsSpan().ToArray();
            Assert.Equal(l_expected.Length, l_actual.Length);
            // Three decimal places allow for the precision that quantization loses; the lengths
            // are checked first so the loop cannot index past l_actual.
            for (int i = 0; i < l_expected.Length; i++) Assert.Equal(l_expected[i], l_actual[i], 3);
        }

        [Fact]
        public void Import_refuses_broken_files()
        {
            string l_path = Path.Combine(m_dir, "broken.glb");
            File.WriteAllBytes(l_path, new byte[] { 0x67, 0x6C, 0x54, 0x46, 2, 0, 0, 0, 12, 0, 0, 0 });
            // A failed parse is expected to surface as InvalidOperationException rather than as an
            // empty node list.
            Assert.Throws<InvalidOperationException>(() => GlbImporter.Import(l_path));
        }
    }
}
