/*
 * Round-trips meshes through GlbExporter with meshopt compression on and back through GlbImporter,
 * comparing what returns with the input. xUnit makes a new instance for each test, so the
 * constructor creates a private temporary folder and Dispose deletes it. Tube builds a textured
 * tube, shifted off the origin, with normals and UVs. Near and Triangles compare attribute arrays
 * within a tolerance and compare triangles regardless of which corner comes first.
 */
using System;
using System.IO;
using System.Linq;
using EvteTix.GeoCore;
using EvteTix.IO;
using Xunit;

namespace EvteTix.Tests
{
    /// <summary>EXT_meshopt_compression: GlbExporter writes it (MeshEncoder over libmeshoptimizer), GlbImporter reads it back.</summary>
    public class MeshoptTests : IDisposable
    {
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "evtetix-" + Guid.NewGuid().ToString("N"));

        public MeshoptTests() => Directory.CreateDirectory(m_dir);

        public void Dispose() => Directory.Delete(m_dir, true);

        /// <summary>Textured tube with radial normals and UVs, so the oct (normals) and exp (positions, UVs) filters run.</summary>
        private static GeoMesh Tube()
        {
            GeoMesh l_tube = Meshes.Tube(0.5f, 2f, 12, 3);
            float[] l_pos = l_tube.Positions!.AsSpan().ToArray();
            // 12 segments by 3 rings give 48 vertices.
            int l_n = l_pos.Length / 3;
            var l_normals = new float[l_n * 3];
            var l_uv = new float[l_n * 2];
            for (int i = 0; i < l_n; i++)
            {
                // The angle is taken before the shift below, so the normals stay radial about the
                // tube's axis and unit length.
                double a = Math.Atan2(l_pos[i * 3 + 1], l_pos[i * 3]);
                l_normals[i * 3] = (float)Math.Cos(a);
                l_normals[i * 3 + 1] = (float)Math.Sin(a);
                // u runs from 0 to 1 around the tube as the angle goes from -pi to pi; v is z over
                // the 2-unit length, also 0 to 1.
                l_uv[i * 2] = (float)((a + Math.PI) / (2 * Math.PI));
                l_uv[i * 2 + 1] = l_pos[i * 3 + 2] / 2f;
            }
            // Away from the origin: the positions' bounds must not hold 0 (the importer checked them against zeros).
            for (int i = 0; i < l_n; i++) l_pos[i * 3] += 5;
            GeoMesh l_mesh = GeoMesh.FromArrays(l_pos, l_tube.Indices!, l_normals, l_uv);
            // UVs are written only for a material that samples them.
            l_mesh.Material = new GeoMaterial { BaseColorTexture = new GeoTexture { ImageData = Images.Png(2, 2), MimeType = "image/png" } };
            return l_mesh;
        }

        private static void Near(float[] expected, float[] actual, double tolerance)
        {
            Assert.Equal(expected.Length, actual.Length);
            // A tolerance of 0 demands equality; the message names the first index that fails.
            for (int i = 0; i < expected.Length; i++) Assert.True(Math.Abs(expected[i] - actual[i]) <= tolerance, $"[{i}] {expected[i]} vs {actual[i]}");
        }

        private static int[][] Triangles(int[] indices) =>
            Enumerable.Range(0, indices.Length / 3).Select(t =>
            {
                int[] c = { indices[t * 3], indices[t * 3 + 1], indices[t * 3 + 2] };
                // Rotates each triangle to start at its smallest index while keeping cyclic order:
                // (5, 2, 9) becomes (2, 9, 5), but a flipped (2, 5, 9) stays different.
                int r = Array.IndexOf(c, c.Min());
                return new[] { c[r], c[(r + 1) % 3], c[(r + 2) % 3] };
            }).ToArray();

        [Theory]
        [InlineData(ExportFormat.Glb, true)]
        [InlineData(ExportFormat.Gltf, false)]
        public void Meshopt_export_imports_back_within_quantisation(ExportFormat format, bool quantize)
        {
            GeoMesh l_mesh = Tube();
            string l_path = Path.Combine(m_dir, format == ExportFormat.Glb ? "tube.glb" : "tube.gltf");
            GlbExporter.Export(new GeoNode { Name = "tube", Mesh = l_mesh }, l_path,
                new GlbExportOptions { Format = format, Quantize = quantize, MeshoptCompression = true });
            // The extension name must appear in the file; reading a .glb as text still finds it
            // because the JSON chunk is stored as plain text.
            Assert.Contains("EXT_meshopt_compression", File.ReadAllText(l_path));

            GeoNode l_node = Assert.Single(GlbImporter.Import(l_path));

            GeoMesh l_back = l_node.Mesh!;
            Assert.Equal("tube", l_node.Name);
            // The index codec may rotate a triangle's corners; it keeps the triangles and their winding.
            Assert.Equal(Triangles(l_mesh.Indices!), Triangles(l_back.Indices!));
            // Quantised output may differ by 1e-3 on positions and UVs and by 0.02 on normals;
            // unquantised output must match exactly.
            double l_tol = quantize ? 1e-3 : 0;
            Near(l_mesh.Positions!.AsSpan().ToArray(), l_back.Positions!.AsSpan().ToArray(), l_tol);
            Near(l_mesh.TexCoords0!.AsSpan().ToArray(), l_back.TexCoords0!.AsSpan().ToArray(), l_tol);
            Near(l_mesh.Normals!.AsSpan().ToArray(), l_back.Normals!.AsSpan().ToArray(), quantize ? 0.02 : 0);
        }

        [Fact]
        public void Meshopt_import_refuses_a_corrupt_compressed_stream()
        {
            string l_path = Path.Combine(m_dir, "bad.glb");
            GlbExporter.Export(new GeoNode { Name = "tube", Mesh = Tube() }, l_path, new GlbExportOptions { MeshoptCompression = true });
            byte[] l_file = File.ReadAllBytes(l_path);
            // A GLB starts with a 12-byte header and an 8-byte JSON chunk header, with the JSON
            // length at byte 12; the BIN chunk's 8-byte header follows, so its data starts at 28
            // plus that length.
            int l_bin = 28 + BitConverter.ToInt32(l_file, 12);
            Assert.Equal(0xA0, l_file[l_bin]);   // vertex codec header of the first compressed view
            // Flipping all eight bits breaks the header while leaving the file length unchanged.
            l_file[l_bin] ^= 0xFF;
            File.WriteAllBytes(l_path, l_file);

            // The importer must throw instead of returning garbled geometry.
            Assert.Throws<InvalidOperationException>(() => GlbImporter.Import(l_path));
        }

        [Fact]
        public void Meshopt_export_keeps_rgb_and_rgba_vertex_colours_of_two_meshes()
        {
            var l_root = new GeoNode { Name = "root" };
            foreach (int l_arity in new[] { 3, 4 })
            {
                GeoMesh l_mesh = Meshes.Cube();
                // Arity 3 and 4 give RGB and RGBA colours cycling through 0, 1/7, ..., 6/7; the
                // first child is c3 and the second c4.
                l_mesh.Colors0 = new GeoAttribute<float>(Enumerable.Range(0, l_mesh.VertexCount * l_arity).Select(i => (i % 7) / 7f).ToArray(), l_arity);
                l_root.Children.Add(new GeoNode { Name = "c" + l_arity, Mesh = l_mesh });
            }
            string l_path = Path.Combine(m_dir, "colours.glb");
            GlbExporter.Export(l_root, l_path, new GlbExportOptions { MeshoptCompression = true });

            GeoNode l_back = Assert.Single(GlbImporter.Import(l_path));
            // The colours must come back exactly and in child order, so the importer must keep the
            // children in export order.
            for (int i = 0; i < 2; i++)
                Assert.Equal(l_root.Children[i].Mesh!.Colors0!.AsSpan().ToArray(), l_back.Children[i].Mesh!.Colors0!.AsSpan().ToArray());
        }
    }
}
