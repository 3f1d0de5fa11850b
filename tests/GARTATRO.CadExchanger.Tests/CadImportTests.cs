/*
 * Drives CadexModelImporter the way an application would: Import subscribes to the success and
 * failure events, installs a Pump as the synchronization context, starts the import and pumps
 * posted work until one of the events has fired. The tests check STL geometry after the Z-up
 * conversion, the failure messages for formats that can't be read, cancelling during the read and
 * during object creation, and an ASSEMBLY request on a file that has no drawing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GARTATRO.CadEx.ApplicationFramework;
using GARTATRO.CadEx.Data;
using GARTATRO.CadEx.Exception;
using GARTATRO.CadExchanger.Importer;
using GARTATRO.CadExchanger.Reader;
using UnityEngine;
using Xunit;

namespace GARTATRO.CadExchanger.Tests
{
    public class CadImportTests
    {
        /// <summary>
        /// Holds whichever event fired. Ended turns true as soon as either the result or the
        /// failure is set.
        /// </summary>
        private class Outcome
        {
            public ImportResult? Result;
            public ExceptionResponse Failure;
            public bool Ended => Result != null || Failure != null;
        }

        /// <summary>Imports as XRTwin's CadImporterCadEx does and waits for the end.</summary>
        private static Outcome Import(IModelImporter p_importer, string p_path, ImportData p_data = ImportData.MESH)
        {
            var l_outcome = new Outcome();
            // The handlers are attached before Import is called, so an event raised during the
            // call itself is still caught.
            p_importer.ImportSucceed += r => l_outcome.Result = r;
            p_importer.ImportFailed += f => l_outcome.Failure = f;
            // The pump is installed before Import so the importer's posted completions go into its
            // queue. The using block restores the previous context even when RunUntil's timeout
            // assert throws.
            using (var l_pump = Pump.Install())
            {
                p_importer.Import(p_path, p_data);
                l_pump.RunUntil(() => l_outcome.Ended);
            }
            return l_outcome;
        }

        private static MeshFilter[] Meshes(GameObject p_model) => p_model.GetComponentsInChildren<MeshFilter>();

        [Fact]
        public void StlImport_AsciiAndBinary_GivesTheFileTrianglesAndBounds()
        {
            // Both files hold the same tetrahedron from Files, once as ASCII and once as binary.
            foreach (string l_path in new[] { Files.AsciiStl(), Files.BinaryStl() })
            {
                var l_importer = new CadexModelImporter<RuntimeCreator, RuntimeInitializer> { IsZup = true };
                var l_outcome = Import(l_importer, l_path);

                // Asserting on the message, not the object, shows the failure text when the test
                // fails.
                Assert.Null(l_outcome.Failure?.Message);
                var l_model = l_outcome.Result.Value.model;
                Assert.Equal(Path.GetFileName(l_path), l_model.name);
                var l_mesh = Meshes(l_model).Single().sharedMesh;
                // The file's 12 corner references come down to its 4 distinct points, and the 12
                // indices are its 4 triangles.
                Assert.Equal(4, l_mesh.vertexCount);
                Assert.Equal(12, l_mesh.triangles.Length);
                // Z-up file adapted to Unity's Y-up: the box (2,3,4) becomes (2,4,3).
                Assert.Equal(new Vector3(2, 4, 3), l_mesh.bounds.size);
                // The box starts at the origin, so its centre is half of (2,4,3).
                Assert.Equal(new Vector3(1, 2, 1.5f), l_mesh.bounds.center);
            }
        }

        [Fact]
        public void UnsupportedFormats_EndInAFailureResponse()
        {
            string l_step = Files.Temp("part.step");
            // Only a STEP header is written, which the reader fails to read.
            File.WriteAllText(l_step, "ISO-10303-21;");
            var l_outcome = Import(new CadexModelImporter<RuntimeCreator, RuntimeInitializer>(), l_step);
            Assert.Equal($"Reader (cadex.STEP_Reader) can't read file {l_step}", l_outcome.Failure.Message);

            // No reader at all for the extension: once a NullReferenceException in FileReader.
            string l_unknown = Files.Temp("part.xyz");
            File.WriteAllText(l_unknown, "?");
            l_outcome = Import(new CadexModelImporter<RuntimeCreator, RuntimeInitializer>(), l_unknown);
            Assert.Equal($"No reader for file {l_unknown}", l_outcome.Failure.Message);
        }

        [Fact]
        public void CancelDuringRead_EndsInACanceledFailure()
        {
            var l_importer = new CadexModelImporter<RuntimeCreator, RuntimeInitializer>();
            var l_progress = new List<float>();
            // The callback records the progress value and also cancels, so only the first report,
            // 20, is ever seen.
            l_importer.TrackProgress(p => { l_progress.Add(p); l_importer.CancelImport(); });

            var l_outcome = Import(l_importer, Files.AsciiStl());

            Assert.Equal("Import canceled", l_outcome.Failure.Message);
            Assert.Equal(new[] { 20f }, l_progress);
        }

        [Fact]
        public void CancelDuringCreation_EndsInACanceledFailure()
        {
            // The file is read; the cancel reaches the creator before its objects are built. The
            // creator once ended silently (CreationCanceled never raised) and the import hung.
            var l_importer = new CadexModelImporter<RuntimeCreator, RuntimeInitializer>();
            ExceptionResponse l_failure = null;
            bool l_succeeded = false;
            l_importer.ImportFailed += f => l_failure = f;
            l_importer.ImportSucceed += r => l_succeeded = true;
            using (var l_pump = Pump.Install())
            {
                l_importer.Import(Files.AsciiStl(), ImportData.MESH);
                // The cancel comes right after Import, before the pump has run any posted work.
                // RunUntil also stops on success, so a missed cancel fails the assert below
                // instead of waiting for the timeout.
                l_importer.CancelImport();
                l_pump.RunUntil(() => l_failure != null || l_succeeded);
            }
            Assert.Equal("Import canceled", l_failure?.Message);
        }

        [Fact]
        public void DrawingOfAModelWithoutDrawing_FailsInsteadOfHanging()
        {
            // DWG files are imported as ASSEMBLY: the model, then the drawing. An STL has no drawing.
            var l_outcome = Import(new CadexModelImporter<RuntimeCreator, RuntimeInitializer>(), Files.AsciiStl(), ImportData.ASSEMBLY);
            Assert.Equal("No drawing found in model", l_outcome.Failure.Message);
        }
    }
}
