/*
 * Checks that TestImporter imports a binary STL in the background into one merged mesh, and that
 * ModelExporter writes a binary STL whose points are scaled and converted to Z-up with the
 * triangle winding reversed.
 */
using System.IO;
using System.Linq;
using GARTATRO.CadEx.ApplicationFramework;
using GARTATRO.CadEx.Tests;
using GARTATRO.CadExchanger.Reader;
using UnityEngine;
using Xunit;

namespace GARTATRO.CadExchanger.Tests
{
    public class TestImporterTests
    {
        [Fact]
        public void TestImporter_ImportsAnStlIntoOneMergedModel()
        {
            string l_path = Files.BinaryStl();
            var l_importer = new TestImporter<RuntimeCreator>();
            using (var l_pump = Pump.Install())
            {
                l_importer.Import(l_path);
                // Import returns while the import is still running, so the pump has to run until
                // IsImporting turns false.
                Assert.True(l_importer.IsImporting);
                l_pump.RunUntil(() => !l_importer.IsImporting);
            }

            // The model is looked up in the scene by the file name, which is the name the importer
            // gives it.
            var l_model = GameObject.Find(Path.GetFileName(l_path));
            var l_mesh = l_model.GetComponentsInChildren<MeshFilter>().Single().sharedMesh;
            // 12 indices divided by 3 gives the tetrahedron's 4 triangles.
            Assert.Equal(4, l_mesh.triangles.Length / 3);
            Assert.Equal(new Vector3(2, 4, 3), l_mesh.bounds.size);
        }

        [Fact]
        public void ExportToStl_WritesTheMeshTriangles()
        {
            var l_object = new GameObject("cube");
            var l_mesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.up }, triangles = new[] { 0, 1, 2 } };
            l_object.AddComponent<MeshFilter>().sharedMesh = l_mesh;
            l_object.transform.position = new Vector3(0, 0, 5);
            var l_exporter = new ModelExporter { ScaleFactor = 2f };
            bool l_written = false;
            l_exporter.ExportSucceed += m => l_written = true;
            string l_path = Files.Temp("out.stl");

            l_exporter.Export(l_object, l_path);

            Assert.True(l_written);
            var l_bytes = File.ReadAllBytes(l_path);
            // An 84-byte header and count, plus one 50-byte triangle.
            Assert.Equal(84 + 50, l_bytes.Length);
            // Second point (1,0,5) in Unity is (2,10,0) once scaled and turned to Z-up; the winding flips.
            float[] l_third = Enumerable.Range(0, 3).Select(i => System.BitConverter.ToSingle(l_bytes, 84 + 36 + 4 * i)).ToArray();
            Assert.Equal(new[] { 2f, 10f, 0f }, l_third);
        }
    }
}
