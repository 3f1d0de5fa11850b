/*
 * Runs FbxModelImporter on FBX files written on the fly and checks the resulting GameObject tree,
 * scaling, mesh data, materials, vertex colours and UVs, Z-up handling and failure messages. The
 * importer reports through ImportSucceed and ImportFailed events whose work is posted to the
 * synchronization context. Import therefore installs a Pump and runs posted work on the test
 * thread until one event has fired. Each test then inspects whichever of the result and the
 * failure came back.
 */
using System.Linq;
using GARTATRO.CadEx.ApplicationFramework;
using GARTATRO.CadEx.Data;
using GARTATRO.CadEx.Exception;
using UnityEngine;
using Xunit;

namespace GARTATRO.CadExchanger.Tests
{
    public class FbxImportTests
    {
        /// <summary>
        /// Returns the result (null on failure) and the failure (null on success). Waiting ends as
        /// soon as either is set, or the Pump's deadline assertion fails.
        /// </summary>
        private static (ImportResult? result, ExceptionResponse failure) Import(FbxModelImporter p_importer, string p_path)
        {
            ImportResult? l_result = null;
            ExceptionResponse l_failure = null;
            // Handlers are attached before Import is called, because a missing file is refused at
            // once and would otherwise be missed.
            p_importer.ImportSucceed += r => l_result = r;
            p_importer.ImportFailed += f => l_failure = f;
            // Disposing the Pump puts the previous synchronization context back even when the
            // wait's assertion throws.
            using (var l_pump = Pump.Install())
            {
                p_importer.Import(p_path, ImportData.MESH);
                l_pump.RunUntil(() => l_result != null || l_failure != null);
            }
            return (l_result, l_failure);
        }

        [Fact]
        public void FbxImport_GivesNodeTreeMeshAndMaterial()
        {
            // A scale factor of 2 doubles the file's translations and points. That gives Parent at
            // 2, Tetra at 10, and box size (2,3,4) × 2 = (4,6,8).
            var l_importer = new FbxModelImporter { IsZup = false, MergeVertices = true, ScaleFactor = 2f };
            var (l_result, l_failure) = Import(l_importer, Files.AsciiFbx());

            Assert.Null(l_failure?.Message);
            var l_model = l_result.Value.model;
            // Parent sits two levels below the returned model root, and Tetra is its first child.
            var l_parent = l_model.transform.GetChild(0).GetChild(0);
            Assert.Equal("Parent", l_parent.name);
            var l_tetra = l_parent.GetChild(0);
            Assert.Equal("Tetra", l_tetra.name);
            // Translations and points are scaled by 2 (right-handed file mirrored on z for Unity).
            Assert.Equal(new Vector3(2, 0, 0), l_parent.localPosition);
            Assert.Equal(new Vector3(0, 10, 0), l_tetra.localPosition);

            var l_mesh = l_tetra.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(4, l_mesh.vertexCount);
            // 12 indices: the tetrahedron's 4 triangles of 3 corners each.
            Assert.Equal(12, l_mesh.GetIndices(0).Length);
            Assert.Equal(new Vector3(4, 6, 8), l_mesh.bounds.size);
            var l_material = l_tetra.GetComponent<MeshRenderer>().sharedMaterials.Single();
            Assert.Equal("Red", l_material.name);
            Assert.Equal(Color.red, l_material.color);
        }

        [Fact]
        public void FbxMeshWithColorsAndUvs_KeepsBoth()
        {
            // Unity wants the layout's attributes in enum order: colour before the UV channels.
            var (l_result, l_failure) = Import(new FbxModelImporter(), Files.AsciiFbxWithColorsAndUvs());

            Assert.Null(l_failure?.Message);
            var l_mesh = l_result.Value.model.transform.GetChild(0).GetChild(0).GetChild(0).GetComponent<MeshFilter>().sharedMesh;
            // Every vertex colour must be green, and the UV channel must hold exactly the four
            // corners of the unit square.
            Assert.Equal(l_mesh.vertexCount, l_mesh.colors.Count(c => c == Color.green));
            Assert.Equal(new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 0), new Vector2(1, 1) },
                l_mesh.uv.Distinct().OrderBy(u => u.x).ThenBy(u => u.y));
        }

        [Fact]
        public void FbxZupImport_PutsTheFileUpOnUnityUp()
        {
            var (l_result, _) = Import(new FbxModelImporter { IsZup = true }, Files.AsciiFbx());
            var l_tetra = l_result.Value.model.transform.GetChild(0).GetChild(0).GetChild(0);
            // The tetrahedron's apex is 4 up the file's z above its base at the mesh origin.
            float l_top = l_tetra.GetComponent<MeshFilter>().sharedMesh.vertices.Max(v => l_tetra.TransformPoint(v).y);
            // Compares the highest mesh point in world space with the object's own height, to 4
            // decimal places.
            Assert.Equal(4f, l_top - l_tetra.position.y, 4);
        }

        [Fact]
        public void FbxLoadFailures_EndInAFailureResponse()
        {
            // The native load refuses a missing file at once (Sdk.Load throws with its error).
            string l_missing = Files.Temp("missing.fbx");
            // A missing file must fail with exactly this message. An unreadable file only has to
            // start with the reader's prefix.
            Assert.Equal($"Cannot open file {l_missing}", Import(new FbxModelImporter(), l_missing).failure.Message);

            // A file the native reader cannot parse ends through the ended callback.
            string l_broken = Files.Temp("broken.fbx");
            System.IO.File.WriteAllText(l_broken, "not an fbx");
            Assert.StartsWith("FBX importer can't read file", Import(new FbxModelImporter(), l_broken).failure.Message);
        }
    }
}
