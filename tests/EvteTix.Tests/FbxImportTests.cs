using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using EvteTix.GeoCore;
using EvteTix.IO;
using Xunit;

namespace EvteTix.Tests
{
    /// <summary>FBX import (FbxImporter over UfbxWrapper/UfbxNative, libufbx over libassimp) of an ASCII FBX 7.4 file the test writes.</summary>
    public class FbxImportTests : IDisposable
    {
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "evtetix-" + Guid.NewGuid().ToString("N"));

        public FbxImportTests() => Directory.CreateDirectory(m_dir);

        public void Dispose() => Directory.Delete(m_dir, true);

        private static string Join(params double[] values) => string.Join(",", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));

        /// <summary>Node "parent" at (1,2,3) holding "box": a unit cube of six quads with per-corner normals,
        /// UVs and a red lambert material "red", at (0,0,5) scaled by 2.</summary>
        private static string CubeFbx()
        {
            // Quads as corner lists of the 8 cube vertices (bit 0 = x, bit 1 = y, bit 2 = z), outward winding.
            int[][] l_quads = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            double[][] l_normals = { new double[] { 0, 0, -1 }, new double[] { 0, 0, 1 }, new double[] { 0, -1, 0 }, new double[] { 0, 1, 0 }, new double[] { -1, 0, 0 }, new double[] { 1, 0, 0 } };
            var l_vertices = Enumerable.Range(0, 8).SelectMany(i => new double[] { i & 1, (i >> 1) & 1, (i >> 2) & 1 }).ToArray();
            var l_polygon = l_quads.SelectMany(q => new[] { q[0], q[1], q[2], -q[3] - 1 }).ToArray();
            var l_normal = l_normals.SelectMany(n => Enumerable.Repeat(n, 4).SelectMany(x => x)).ToArray();
            var l_sb = new StringBuilder();
            l_sb.Append("; FBX 7.4.0 project file\nFBXHeaderExtension:  {\n\tFBXHeaderVersion: 1003\n\tFBXVersion: 7400\n}\n");
            l_sb.Append("GlobalSettings:  {\n\tVersion: 1000\n\tProperties70:  {\n\t\tP: \"UnitScaleFactor\", \"double\", \"Number\", \"\",1\n\t}\n}\n");
            l_sb.Append("Objects:  {\n");
            l_sb.Append("\tGeometry: 100, \"Geometry::box\", \"Mesh\" {\n");
            l_sb.Append($"\t\tVertices: *{l_vertices.Length} {{\n\t\t\ta: {Join(l_vertices)}\n\t\t}}\n");
            l_sb.Append($"\t\tPolygonVertexIndex: *{l_polygon.Length} {{\n\t\t\ta: {string.Join(",", l_polygon)}\n\t\t}}\n");
            l_sb.Append("\t\tGeometryVersion: 124\n");
            l_sb.Append("\t\tLayerElementNormal: 0 {\n\t\t\tVersion: 101\n\t\t\tName: \"\"\n\t\t\tMappingInformationType: \"ByPolygonVertex\"\n\t\t\tReferenceInformationType: \"Direct\"\n");
            l_sb.Append($"\t\t\tNormals: *{l_normal.Length} {{\n\t\t\t\ta: {Join(l_normal)}\n\t\t\t}}\n\t\t}}\n");
            l_sb.Append("\t\tLayerElementUV: 0 {\n\t\t\tVersion: 101\n\t\t\tName: \"map1\"\n\t\t\tMappingInformationType: \"ByPolygonVertex\"\n\t\t\tReferenceInformationType: \"IndexToDirect\"\n");
            l_sb.Append($"\t\t\tUV: *8 {{\n\t\t\t\ta: 0,0,1,0,1,1,0,1\n\t\t\t}}\n\t\t\tUVIndex: *24 {{\n\t\t\t\ta: {string.Join(",", Enumerable.Range(0, 24).Select(i => i % 4))}\n\t\t\t}}\n\t\t}}\n");
            l_sb.Append("\t\tLayerElementMaterial: 0 {\n\t\t\tVersion: 101\n\t\t\tName: \"\"\n\t\t\tMappingInformationType: \"AllSame\"\n\t\t\tReferenceInformationType: \"IndexToDirect\"\n\t\t\tMaterials: *1 {\n\t\t\t\ta: 0\n\t\t\t}\n\t\t}\n");
            l_sb.Append("\t\tLayer: 0 {\n\t\t\tVersion: 100\n");
            foreach (string l_type in new[] { "LayerElementNormal", "LayerElementUV", "LayerElementMaterial" })
                l_sb.Append($"\t\t\tLayerElement:  {{\n\t\t\t\tType: \"{l_type}\"\n\t\t\t\tTypedIndex: 0\n\t\t\t}}\n");
            l_sb.Append("\t\t}\n\t}\n");
            l_sb.Append("\tModel: 200, \"Model::parent\", \"Null\" {\n\t\tVersion: 232\n\t\tProperties70:  {\n\t\t\tP: \"Lcl Translation\", \"Lcl Translation\", \"\", \"A\",1,2,3\n\t\t}\n\t}\n");
            l_sb.Append("\tModel: 201, \"Model::box\", \"Mesh\" {\n\t\tVersion: 232\n\t\tProperties70:  {\n\t\t\tP: \"Lcl Translation\", \"Lcl Translation\", \"\", \"A\",0,0,5\n");
            l_sb.Append("\t\t\tP: \"Lcl Scaling\", \"Lcl Scaling\", \"\", \"A\",2,2,2\n\t\t}\n\t}\n");
            l_sb.Append("\tMaterial: 300, \"Material::red\", \"\" {\n\t\tVersion: 102\n\t\tShadingModel: \"lambert\"\n\t\tProperties70:  {\n\t\t\tP: \"DiffuseColor\", \"Color\", \"\", \"A\",1,0,0\n\t\t}\n\t}\n");
            l_sb.Append("}\nConnections:  {\n\tC: \"OO\",200,0\n\tC: \"OO\",201,200\n\tC: \"OO\",100,201\n\tC: \"OO\",300,201\n}\n");
            return l_sb.ToString();
        }

        [Fact]
        public void Fbx_import_gives_node_tree_mesh_with_normals_uvs_and_material()
        {
            string l_path = Path.Combine(m_dir, "cube.fbx");
            File.WriteAllText(l_path, CubeFbx());

            GeoNode l_parent = Assert.Single(FbxImporter.Import(l_path));

            Assert.Equal("parent", l_parent.Name);
            Assert.Equal(new Vector3(1, 2, 3), l_parent.Translation);
            GeoNode l_box = Assert.Single(l_parent.Children);
            Assert.Equal("box", l_box.Name);
            Assert.Equal(new Vector3(0, 0, 5), l_box.Translation);
            Assert.Equal(new Vector3(2, 2, 2), l_box.Scale);
            GeoMesh l_mesh = l_box.Mesh!;
            Assert.Equal(36, l_mesh.Indices!.Length);           // 6 quads -> 12 triangles
            Assert.Equal(24, l_mesh.VertexCount);               // corners differ by normal per face
            float[] l_pos = l_mesh.Positions!.AsSpan().ToArray(), l_nrm = l_mesh.Normals!.AsSpan().ToArray();
            for (int t = 0; t < 12; t++)
            {
                // Each triangle's winding agrees with its corners' normal (outward faces).
                int a = l_mesh.Indices[t * 3], b = l_mesh.Indices[t * 3 + 1], c = l_mesh.Indices[t * 3 + 2];
                Vector3 pa = new Vector3(l_pos[a * 3], l_pos[a * 3 + 1], l_pos[a * 3 + 2]);
                Vector3 pb = new Vector3(l_pos[b * 3], l_pos[b * 3 + 1], l_pos[b * 3 + 2]);
                Vector3 pc = new Vector3(l_pos[c * 3], l_pos[c * 3 + 1], l_pos[c * 3 + 2]);
                Vector3 n = new Vector3(l_nrm[a * 3], l_nrm[a * 3 + 1], l_nrm[a * 3 + 2]);
                Assert.True(Vector3.Dot(Vector3.Cross(pb - pa, pc - pa), n) > 0);
            }
            Assert.Equal(24 * 2, l_mesh.TexCoords0!.AsSpan().Length);
            Assert.All(l_mesh.TexCoords0.AsSpan().ToArray(), v => Assert.True(v == 0 || v == 1));
            Assert.Equal("red", l_mesh.Material!.Name);
            Assert.Equal(new Vector4(1, 0, 0, 1), l_mesh.Material.BaseColorFactor);
        }

        [Fact]
        public void Fbx_import_of_a_non_fbx_file_throws()
        {
            string l_path = Path.Combine(m_dir, "bad.fbx");
            File.WriteAllText(l_path, "not an fbx");
            Assert.Throws<InvalidOperationException>(() => FbxImporter.Import(l_path));
        }
    }
}
