/*
 * Checks that meshes written with EXT_meshopt_compression by GlbExporter come back through
 * GlbImporter. The cases are a textured tube round-tripped as GLB with quantisation and as glTF
 * without, a GLB whose first compressed byte is flipped so import must throw, RGB and RGBA vertex
 * colours on two meshes, and a hand-written glTF whose one compressed view interleaves position
 * and normal, encoded directly through the native meshopt_encodeVertexBuffer. Tube builds the
 * shared input, and Near and Triangles compare results so that quantisation error and rotated
 * triangle corners are tolerated. Each test runs in its own temporary directory, created in the
 * constructor and removed in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using EvteTix.GeoCore;
using EvteTix.IO;
using Xunit;

namespace EvteTix.Tests
{
    /// <summary>EXT_meshopt_compression: GlbExporter writes it (MeshEncoder over libmeshoptimizer), GlbImporter reads it back.</summary>
    public class MeshoptTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the fresh Guid gives each test its own
        /// directory and tests never see each other's files.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "evtetix-" + Guid.NewGuid().ToString("N"));

        public MeshoptTests() => Directory.CreateDirectory(m_dir);

        /// <summary>
        /// Deletes recursively, taking every exported file with the directory.
        /// </summary>
        public void Dispose() => Directory.Delete(m_dir, true);

        /// <summary>Textured tube with radial normals and UVs, so the oct (normals) and exp (positions, UVs) filters run.</summary>
        private static GeoMesh Tube()
        {
            GeoMesh l_tube = Meshes.Tube(0.5f, 2f, 12, 3);
            // The positions are copied out so they can be shifted and rebuilt into a new mesh with
            // normals and UVs.
            float[] l_pos = l_tube.Positions!.AsSpan().ToArray();
            int l_n = l_pos.Length / 3;
            var l_normals = new float[l_n * 3];
            var l_uv = new float[l_n * 2];
            for (int i = 0; i < l_n; i++)
            {
                // The angle is taken before the x shift below, so the normals stay radial about
                // the tube's own axis; their z component stays 0.
                double a = Math.Atan2(l_pos[i * 3 + 1], l_pos[i * 3]);
                l_normals[i * 3] = (float)Math.Cos(a);
                l_normals[i * 3 + 1] = (float)Math.Sin(a);
                // Maps the angle from [-π, π] to [0, 1]: for a = 0, u = 0.5, and for a = π/2, u =
                // 0.75.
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

        /// <summary>
        /// Fails on a length mismatch or on any element further than the tolerance away; with a
        /// tolerance of 0 the values must match exactly.
        /// </summary>
        private static void Near(float[] expected, float[] actual, double tolerance)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++) Assert.True(Math.Abs(expected[i] - actual[i]) <= tolerance, $"[{i}] {expected[i]} vs {actual[i]}");
        }

        /// <summary>
        /// Groups the indices in threes and rotates each triple so its smallest index comes first,
        /// keeping the cyclic order. (5,2,7) becomes (2,7,5), which equals a rotated (7,5,2), while
        /// the reversed (5,7,2) becomes (2,5,7) and does not match; the order of the triangles must
        /// still be the same.
        /// </summary>
        private static int[][] Triangles(int[] indices) =>
            Enumerable.Range(0, indices.Length / 3).Select(t =>
            {
                int[] c = { indices[t * 3], indices[t * 3 + 1], indices[t * 3 + 2] };
                int r = Array.IndexOf(c, c.Min());
                return new[] { c[r], c[(r + 1) % 3], c[(r + 2) % 3] };
            }).ToArray();

        /// <summary>
        /// A tolerance of 0 in the unquantised glTF case means the compression alone must return
        /// every value unchanged.
        /// </summary>
        [Theory]
        [InlineData(ExportFormat.Glb, true)]
        [InlineData(ExportFormat.Gltf, false)]
        public void Meshopt_export_imports_back_within_quantisation(ExportFormat format, bool quantize)
        {
            GeoMesh l_mesh = Tube();
            string l_path = Path.Combine(m_dir, format == ExportFormat.Glb ? "tube.glb" : "tube.gltf");
            GlbExporter.Export(new GeoNode { Name = "tube", Mesh = l_mesh }, l_path,
                new GlbExportOptions { Format = format, Quantize = quantize, MeshoptCompression = true });
            // Reading the file as text works for both formats because the extension name sits in
            // the JSON, which a GLB also stores as plain text.
            Assert.Contains("EXT_meshopt_compression", File.ReadAllText(l_path));

            GeoNode l_node = Assert.Single(GlbImporter.Import(l_path));

            GeoMesh l_back = l_node.Mesh!;
            Assert.Equal("tube", l_node.Name);
            // The index codec may rotate a triangle's corners; it keeps the triangles and their winding.
            Assert.Equal(Triangles(l_mesh.Indices!), Triangles(l_back.Indices!));
            double l_tol = quantize ? 1e-3 : 0;
            Near(l_mesh.Positions!.AsSpan().ToArray(), l_back.Positions!.AsSpan().ToArray(), l_tol);
            Near(l_mesh.TexCoords0!.AsSpan().ToArray(), l_back.TexCoords0!.AsSpan().ToArray(), l_tol);
            // Normals get a wider tolerance (0.02) than positions and UVs (1e-3) when quantised.
            Near(l_mesh.Normals!.AsSpan().ToArray(), l_back.Normals!.AsSpan().ToArray(), quantize ? 0.02 : 0);
        }

        [Fact]
        public void Meshopt_import_refuses_a_corrupt_compressed_stream()
        {
            string l_path = Path.Combine(m_dir, "bad.glb");
            GlbExporter.Export(new GeoNode { Name = "tube", Mesh = Tube() }, l_path, new GlbExportOptions { MeshoptCompression = true });
            byte[] l_file = File.ReadAllBytes(l_path);
            // A GLB has a 12-byte header and an 8-byte JSON chunk header, with the JSON length at
            // byte 12; the BIN chunk's 8-byte header follows the JSON, so its data starts at 28 +
            // JSON length.
            int l_bin = 28 + BitConverter.ToInt32(l_file, 12);
            Assert.Equal(0xA0, l_file[l_bin]);   // vertex codec header of the first compressed view
            // XOR with 0xFF turns 0xA0 into 0x5F, which the importer must reject with
            // InvalidOperationException instead of returning a mesh.
            l_file[l_bin] ^= 0xFF;
            File.WriteAllBytes(l_path, l_file);

            Assert.Throws<InvalidOperationException>(() => GlbImporter.Import(l_path));
        }

        [Fact]
        public void Meshopt_export_keeps_rgb_and_rgba_vertex_colours_of_two_meshes()
        {
            var l_root = new GeoNode { Name = "root" };
            foreach (int l_arity in new[] { 3, 4 })
            {
                GeoMesh l_mesh = Meshes.Cube();
                // Colour values are (i % 7) / 7, so they lie between 0 and 6/7, and the arity
                // gives three or four components per vertex.
                l_mesh.Colors0 = new GeoAttribute<float>(Enumerable.Range(0, l_mesh.VertexCount * l_arity).Select(i => (i % 7) / 7f).ToArray(), l_arity);
                l_root.Children.Add(new GeoNode { Name = "c" + l_arity, Mesh = l_mesh });
            }
            string l_path = Path.Combine(m_dir, "colours.glb");
            GlbExporter.Export(l_root, l_path, new GlbExportOptions { MeshoptCompression = true });

            GeoNode l_back = Assert.Single(GlbImporter.Import(l_path));
            // Colours are compared exactly, child by child, so the importer must keep the children
            // in their exported order.
            for (int i = 0; i < 2; i++)
                Assert.Equal(l_root.Children[i].Mesh!.Colors0!.AsSpan().ToArray(), l_back.Children[i].Mesh!.Colors0!.AsSpan().ToArray());
        }

        /// <summary>
        /// Native entry point of libmeshoptimizer; the result is the number of encoded bytes
        /// written into the buffer.
        /// </summary>
        [DllImport("meshoptimizer")] private static extern nuint meshopt_encodeVertexBuffer(byte[] buffer, nuint bufferSize, float[] vertices, nuint vertexCount, nuint vertexSize);

        [Fact]
        public void Meshopt_import_reads_position_and_normal_interleaved_in_one_compressed_view()
        {
            // Three vertices, each position then normal: one view of stride 24, NORMAL at byte offset 12.
            float[] l_pos = { 5, 0, 0, 6, 0, 0, 5, 1, 0 }, l_normals = { 0, 0, 1, 0, 1, 0, 1, 0, 0 };
            // Element k belongs to vertex k / 6, and k % 6 < 3 selects a position component,
            // otherwise a normal component. For example, k = 6 reads l_pos[3] = 6.
            float[] l_vertices = Enumerable.Range(0, 18).Select(k => (k % 6 < 3 ? l_pos : l_normals)[k / 6 * 3 + k % 3]).ToArray();
            var l_buffer = new byte[1024];
            // Three vertices of 24 bytes each (six floats); l_n is the compressed length used for
            // the data URI and the view's byteLength.
            int l_n = (int)meshopt_encodeVertexBuffer(l_buffer, (nuint)l_buffer.Length, l_vertices, 3, 24);
            string l_path = Path.Combine(m_dir, "interleaved.gltf");
            // Single quotes are swapped for double quotes afterwards. Buffer 1 is the 72-byte (3 ×
            // 24) fallback and has no uri, so its content can come only from decompressing buffer
            // 0; both accessors share the one view, and NORMAL starts at byte 12.
            File.WriteAllText(l_path, ("{'asset':{'version':'2.0'},'extensionsUsed':['EXT_meshopt_compression'],'extensionsRequired':['EXT_meshopt_compression']," +
                $"'buffers':[{{'byteLength':{l_n},'uri':'data:application/octet-stream;base64,{Convert.ToBase64String(l_buffer, 0, l_n)}'}}," +
                "{'byteLength':72,'extensions':{'EXT_meshopt_compression':{'fallback':true}}}]," +
                $"'bufferViews':[{{'buffer':1,'byteLength':72,'byteStride':24,'extensions':{{'EXT_meshopt_compression':{{'buffer':0,'byteLength':{l_n},'byteStride':24,'count':3,'mode':'ATTRIBUTES'}}}}}}]," +
                "'accessors':[{'bufferView':0,'componentType':5126,'count':3,'type':'VEC3'},{'bufferView':0,'byteOffset':12,'componentType':5126,'count':3,'type':'VEC3'}]," +
                "'meshes':[{'primitives':[{'attributes':{'POSITION':0,'NORMAL':1}}]}],'nodes':[{'name':'tri','mesh':0}],'scenes':[{'nodes':[0]}],'scene':0}").Replace('\'', '"'));

            GeoMesh l_back = Assert.Single(GlbImporter.Import(l_path)).Mesh!;

            // Exact equality: the vertex codec is lossless, so the interleaved floats must come
            // back unchanged.
            Assert.Equal(l_pos, l_back.Positions!.AsSpan().ToArray());
            Assert.Equal(l_normals, l_back.Normals!.AsSpan().ToArray());
        }
    }
}
