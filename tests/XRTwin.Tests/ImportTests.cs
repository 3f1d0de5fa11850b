/*
 * Imports one small file of each supported kind into a new project and checks the entity that
 * results, before and after saving and reopening. Each test writes its source file into its own
 * temp root, which also holds the project. It calls ResourceController.Import directly with that
 * path, then waits until new entities appear and no ProgressDialog is left. Media files come back
 * with the same Id and a Path inside the project's assets, pointing at a byte-for-byte copy. Tests
 * in the "Unity host" xUnit collection never run in parallel with each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using EvteTix.Unity;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using UnityStandIn;
using Xunit;
using XRTwin.Data;
using XRTwin.Example;
using static XRTwin.Tests.SceneJobTests;

namespace XRTwin.Tests
{
    /// <summary>
    /// Importing files: the "import" command of the main scene's ResourceController, from the file the
    /// dialog returns: a loader of its extension copies it into the project's assets and its
    /// manager makes the entity, any other file goes through CadImporter and ModelImporter; the
    /// entity is saved with "savescene" and comes back when the project opens again.
    /// </summary>
    [Collection("Unity host")]
    public class ImportTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test instance, created by the constructor and passed to Build.
        /// </summary>
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "xrtwin-import-" + Guid.NewGuid().ToString("N"));

        public ImportTests() => Directory.CreateDirectory(m_root);

        public void Dispose() => SynchronizationContext.SetSynchronizationContext(null);

        /// <summary>The main scene with a new project opened in DESIGN, where "import" is valid.</summary>
        private MainScene StartInDesign()
        {
            MainScene l_scene = Build(m_root);
            // "import" is invalid until a project is open and valid once it is.
            Assert.False(l_scene.Application.ValidateCommand("import"));
            OpenNewProject(l_scene);
            Assert.True(l_scene.Application.ValidateCommand("import"));
            return l_scene;
        }

        /// <summary>What "import" does once the file dialog returns p_file; the entities it made.</summary>
        private static List<SceneEntity> Import(MainScene p_scene, string p_file, Action p_settings = null)
        {
            DataModel l_model = p_scene.Application.DataModel;
            // The count taken before importing marks where the new entities start in Entities.
            int l_count = l_model.Entities.Count();
            // Calling Import with the path skips the file dialog.
            p_scene.Application.CommandHandlers.OfType<ResourceController>().Single().Import(p_file);
            // p_settings runs straight after Import so it can answer a dialog that Import opened.
            p_settings?.Invoke();
            // Waits until entities have been added and the importer's progress dialog has closed.
            RunUntil(() => l_model.Entities.Count() > l_count && !UnityEngine.Object.FindObjectsOfType<ProgressDialog>().Any());
            // Returns the entities after the first l_count ones, so it expects new entities to be
            // appended at the end of Entities.
            return l_model.Entities.Skip(l_count).ToList();
        }

        /// <summary>
        /// Only the file name is kept: the asset is the source file's name inside the current
        /// project's AssetsPath.
        /// </summary>
        private string AssetOf(MainScene p_scene, string p_file) =>
            Path.Combine(p_scene.Projects.CurrentProject.AssetsPath, Path.GetFileName(p_file));

        [Fact]
        public void ImportedWavBecomesASoundCopiedIntoTheAssetsAndOpensAgain()
        {
            MainScene l_scene = StartInDesign();
            string l_wav = Path.Combine(m_root, "beep.wav");
            // A minimal RIFF/WAVE file: a 16-byte fmt chunk with format 1 (PCM), one channel, 8000
            // Hz, 16000 bytes per second, block align 2 and 16 bits, then 200 zero bytes of data.
            // The RIFF size of 36 + 200 is the header after that field plus the data.
            using (var l_writer = new BinaryWriter(File.Create(l_wav)))
            {
                l_writer.Write(Encoding.ASCII.GetBytes("RIFF")); l_writer.Write(36 + 200); l_writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                l_writer.Write(16); l_writer.Write((short)1); l_writer.Write((short)1); l_writer.Write(8000); l_writer.Write(16000); l_writer.Write((short)2); l_writer.Write((short)16);
                l_writer.Write(Encoding.ASCII.GetBytes("data")); l_writer.Write(200); l_writer.Write(new byte[200]);
            }

            // Exactly one entity comes out of the import, and it is an AudioEntity.
            AudioEntity l_sound = Assert.IsType<AudioEntity>(Import(l_scene, l_wav).Single());
            // Waits until the clip has loaded, so the save stores a sound whose clip has loaded.
            RunUntil(() => l_sound.MediaPlayer.AudioPlayer.clip != null);
            SaveAndReopen(l_scene);

            // The name is "Audio " followed by the file name without its extension.
            Assert.Equal("Audio beep", l_sound.Name);
            Assert.Equal(File.ReadAllBytes(l_wav), File.ReadAllBytes(AssetOf(l_scene, l_wav)));
            AudioEntity l_reopened = l_scene.Application.DataModel.Entities.OfType<AudioEntity>().Single();
            Assert.Equal(l_sound.Id, l_reopened.Id);
            // After reopening, Path points at the copy in the assets, not at the source file.
            Assert.Equal(AssetOf(l_scene, l_wav), l_reopened.Path);
            RunUntil(() => l_reopened.MediaPlayer.AudioPlayer.clip != null);
        }

        [Fact]
        public void ImportedPngBecomesAnImageOfItsSizeAndOpensAgain()
        {
            MainScene l_scene = StartInDesign();
            string l_png = Path.Combine(m_root, "photo.png");
            // A 6 x 3 texture encoded to PNG, which gives the expected image size.
            File.WriteAllBytes(l_png, new Texture2D(6, 3).EncodeToPNG());

            ImageEntity l_image = Assert.IsType<ImageEntity>(Import(l_scene, l_png).Single());
            Assert.Equal("Image photo", l_image.Name);
            // The imported image becomes the whole selection.
            Assert.Equal(new[] { l_image }, l_scene.Application.DataModel.Selection.Entities);
            var l_texture = (Texture2D)l_image.MediaPlayer.ScreenMeshRenderer.material.GetTexture("_EmissionMap");
            Assert.Equal((6, 3), (l_texture.width, l_texture.height));
            // The screen's x scale of 2 equals the image's width divided by its height, 6 / 3.
            Assert.Equal(2f, l_image.MediaPlayer.Screen.transform.localScale.x);
            SaveAndReopen(l_scene);

            ImageEntity l_reopened = l_scene.Application.DataModel.Entities.OfType<ImageEntity>().Single();
            Assert.Equal(l_image.Id, l_reopened.Id);
            Assert.Equal(AssetOf(l_scene, l_png), l_reopened.Path);
            Assert.Equal(File.ReadAllBytes(l_png), File.ReadAllBytes(l_reopened.Path));
            l_texture = (Texture2D)l_reopened.MediaPlayer.ScreenMeshRenderer.material.GetTexture("_EmissionMap");
            Assert.Equal((6, 3), (l_texture.width, l_texture.height));
            // After reopening there is only one MeshRenderer under SceneObjects.
            Assert.Single(l_scene.SceneObjects.GetComponentsInChildren<MeshRenderer>());
        }

        [Fact]
        public void ImportedMp4BecomesAVideoPlayingTheAssetAndOpensAgain()
        {
            MainScene l_scene = StartInDesign();
            string l_mp4 = Path.Combine(m_root, "clip.mp4");
            // Only eight bytes: the test checks the player's url and the copied asset, not
            // playback.
            File.WriteAllBytes(l_mp4, new byte[] { 0, 0, 0, 0x18, 0x66, 0x74, 0x79, 0x70 });

            VideoEntity l_video = Assert.IsType<VideoEntity>(Import(l_scene, l_mp4).Single());
            // The video player plays the copy in the assets, not the source file.
            Assert.Equal(AssetOf(l_scene, l_mp4), l_video.MediaPlayer.VideoPlayer.url);
            SaveAndReopen(l_scene);

            VideoEntity l_reopened = l_scene.Application.DataModel.Entities.OfType<VideoEntity>().Single();
            Assert.Equal(l_video.Id, l_reopened.Id);
            Assert.Equal(AssetOf(l_scene, l_mp4), l_reopened.Path);
            Assert.True(File.Exists(l_reopened.Path));
            Assert.Equal(AssetOf(l_scene, l_mp4), l_reopened.MediaPlayer.VideoPlayer.url);
        }

        [Fact]
        public void ImportedXyzBecomesAPointCloudOfItsPointsAndOpensAgainWithThem()
        {
            MainScene l_scene = StartInDesign();
            string l_xyz = Path.Combine(m_root, "cloud.xyz");
            // Twenty-five points on a 5 x 5 grid: x is index % 5, y is index / 5 and z is 0.5,
            // each point with colour columns 255 0 0.
            File.WriteAllLines(l_xyz, Enumerable.Range(0, 25).Select(p_index => $"{p_index % 5} {p_index / 5} 0.5 255 0 0"));

            PointCloudEntity l_cloud = Assert.IsType<PointCloudEntity>(Import(l_scene, l_xyz).Single());
            // The name is the file name without its extension, with no prefix.
            Assert.Equal("cloud", l_cloud.Name);
            Assert.Equal(25, l_cloud.PointCloudHandler.OctopclTreeServer.points.Count);
            SaveAndReopen(l_scene);
            // One extra step after reopening, before the cloud is checked.
            Host.Step();

            PointCloudEntity l_reopened = l_scene.Application.DataModel.Entities.OfType<PointCloudEntity>().Single();
            Assert.Equal(l_cloud.Id, l_reopened.Id);
            Assert.Same(l_scene.SceneObjects.transform, l_reopened.ScenePart.transform.parent);
            Assert.Equal(AssetOf(l_scene, l_xyz), l_reopened.PointCloudHandler.OctopclTreeServer.filePath);
            Assert.Equal(25, l_reopened.PointCloudHandler.OctopclTreeServer.points.Count);
            // The last point comes from index 24: 24 % 5 = 4 and 24 / 5 = 4, giving (4, 4, 0.5).
            Assert.Equal(new Vector3(4, 4, 0.5f), l_reopened.PointCloudHandler.OctopclTreeServer.points.Last());
            Assert.Equal(4000000f, l_reopened.PointCloudHandler.PointBudget);
            Assert.NotNull(l_reopened.PointCloudHandler.OctopclTreeCollider);
        }

        [Fact]
        public void ImportedPtsPointsTakeTheirColoursFromItsRgbColumns()
        {
            MainScene l_scene = StartInDesign();
            string l_pts = Path.Combine(m_root, "scan.pts");
            // The first line holds the point count, 3. Each point line reads x y z, then 200, then
            // the colour 10 20 30.
            File.WriteAllLines(l_pts, new[] { "3" }.Concat(Enumerable.Range(0, 3).Select(p_index => $"{p_index} 1 2 200 10 20 30")));

            PointCloudEntity l_cloud = Assert.IsType<PointCloudEntity>(Import(l_scene, l_pts).Single());

            Assert.Equal(3, l_cloud.PointCloudHandler.OctopclTreeServer.points.Count);
            // Every colour is the last three columns divided by 255, so 200 plays no part in the
            // colour.
            Assert.All(l_cloud.PointCloudHandler.OctopclTreeServer.colors, p_colour => Assert.Equal(new Color(10 / 255f, 20 / 255f, 30 / 255f), p_colour));
        }

        [Fact]
        public void ImportedStlBecomesAModelWithItsTrianglesAfterItsSettingsAndOpensAgain()
        {
            MainScene l_scene = StartInDesign();
            string l_stl = Path.Combine(m_root, "tetra.stl");
            var l_corners = new[] { "0 0 0", "2 0 0", "0 3 0", "0 0 4" };
            // An ASCII STL tetrahedron: four facets built from the four corners by index. Its
            // corners span 2, 3 and 4 along x, y and z.
            File.WriteAllText(l_stl, "solid tetra\n" + string.Concat(new[] { new[] { 0, 2, 1 }, new[] { 0, 1, 3 }, new[] { 0, 3, 2 }, new[] { 1, 2, 3 } }.Select(p_facet =>
                " facet normal 0 0 0\n  outer loop\n" + string.Concat(p_facet.Select(p_corner => "   vertex " + l_corners[p_corner] + "\n")) + "  endloop\n endfacet\n")) + "endsolid tetra\n");

            // CadImporterCadEx's settings dialog, accepted as it opens.
            List<SceneEntity> l_imported = Import(l_scene, l_stl, () => SessionViewer.ClickButton(l_scene.Application.WindowManager.ActiveWindowGameObject.GetComponent<Dialog>(), "m_okButton"));
            // The import may return more than one entity, so the single ModelEntity among them is
            // picked out.
            ModelEntity l_model = l_imported.OfType<ModelEntity>().Single();
            Assert.Equal(4, l_model.ScenePart.GetComponent<MeshFilter>().sharedMesh.triangles.Length / 3);
            SaveAndReopen(l_scene);

            ModelEntity l_reopened = l_scene.Application.DataModel.Entities.OfType<ModelEntity>().Single();
            Assert.Equal(l_model.Id, l_reopened.Id);
            Mesh l_mesh = l_reopened.ScenePart.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(4, l_mesh.triangles.Length / 3);
            // The reopened bounds are 2 x 4 x 3, so the y and z extents of the corners come back
            // swapped for an STL.
            Assert.Equal(new Vector3(2, 4, 3), l_mesh.bounds.size);
        }

        [Fact]
        public void ImportedGlbBecomesAModelWithItsTrianglesAndOpensAgain()
        {
            MainScene l_scene = StartInDesign();
            string l_glb = Path.Combine(m_root, "tetra.glb");
            var l_tetra = new GameObject("Tetra");
            // The same tetrahedron built in memory and exported with GlbExportUtils. The temporary
            // object is destroyed once the file is written.
            l_tetra.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { Vector3.zero, new Vector3(2, 0, 0), new Vector3(0, 3, 0), new Vector3(0, 0, 4) }, triangles = new[] { 0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3 } };
            l_tetra.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            GlbExportUtils.ExportToGlb(l_tetra, l_glb);
            UnityEngine.Object.Destroy(l_tetra);

            ModelEntity l_model = Assert.IsType<ModelEntity>(Import(l_scene, l_glb).Single());
            // The model is placed directly under SceneObjects, both on import and after reopening.
            Assert.Same(l_scene.SceneObjects.transform, l_model.ScenePart.transform.parent);
            Assert.Equal(4, l_model.ScenePart.GetComponent<MeshFilter>().sharedMesh.triangles.Length / 3);
            SaveAndReopen(l_scene);

            ModelEntity l_reopened = l_scene.Application.DataModel.Entities.OfType<ModelEntity>().Single();
            Assert.Equal(l_model.Id, l_reopened.Id);
            Assert.Same(l_scene.SceneObjects.transform, l_reopened.ScenePart.transform.parent);
            Mesh l_mesh = l_reopened.ScenePart.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(4, l_mesh.triangles.Length / 3);
            // Unlike the STL, the GLB keeps the corners' 2 x 3 x 4 extents on x, y and z.
            Assert.Equal(new Vector3(2, 3, 4), l_mesh.bounds.size);
        }

        [Fact]
        public void AMissingFileEndsInTheLoadersWarningAndAnUnknownExtensionInTheImportersError()
        {
            MainScene l_scene = StartInDesign();
            int l_count = l_scene.Application.DataModel.Entities.Count();
            var l_errors = new List<string>();
            // Collects only the messages logged as errors.
            UnityEngine.Application.LogCallback l_log = (p_text, p_stack, p_type) => { if (p_type == LogType.Error) l_errors.Add(p_text); };
            UnityEngine.Application.logMessageReceived += l_log;
            ResourceController l_resources = l_scene.Application.CommandHandlers.OfType<ResourceController>().Single();

            string l_missing = Path.Combine(m_root, "gone.png");
            // A path that does not exist ends in the Image loader's WarningDialog, whose text
            // contains the path. It is dismissed with OK so no dialog is left over.
            l_resources.Import(l_missing);
            RunUntil(() => UnityEngine.Object.FindObjectsOfType<WarningDialog>().Any());
            WarningDialog l_warning = UnityEngine.Object.FindObjectsOfType<WarningDialog>().Single();
            Assert.Equal("Loading Image file", l_warning.GetComponentInParent<Dialog>().HeaderText);
            Assert.Contains(l_missing, l_warning.Text);
            SessionViewer.ClickButton(l_warning.GetComponentInParent<Dialog>(), "m_okButton");

            l_resources.Import(Path.Combine(m_root, "notes.abc"));
            // The log callback is removed before Host.Step, so the unknown-extension error must be
            // logged during the Import call itself.
            UnityEngine.Application.logMessageReceived -= l_log;
            Host.Step();

            Assert.Contains(l_errors, p_error => p_error.Contains("Could not find adequate importer") && p_error.Contains("notes.abc"));
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<ProgressDialog>());
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<WarningDialog>());
            // Neither failed import leaves a ProgressDialog or a WarningDialog open, or adds an
            // entity.
            Assert.Equal(l_count, l_scene.Application.DataModel.Entities.Count());
        }
    }
}
