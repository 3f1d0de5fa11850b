using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using UnityStandIn;
using Xunit;
using XRTwin.Data;
using XRTwin.Example;

namespace XRTwin.Tests
{
    /// <summary>
    /// Issue 30: the "import" command of the main scene's ResourceController, from the file the
    /// dialog returns: a loader of its extension copies it into the project's assets and its
    /// manager makes the entity, any other file goes through CadImporter and ModelImporter; the
    /// entity is saved with "savescene" and comes back when the project opens again.
    /// </summary>
    [Collection("Unity host")]
    public class ImportTests : IDisposable
    {
        private readonly SynchronizationContext m_frames;
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "xrtwin-import-" + Guid.NewGuid().ToString("N"));

        public ImportTests()
        {
            Host.Reset();
            Directory.CreateDirectory(m_root);
            Host.SetPaths(Path.Combine(m_root, "Data"));
            // The main thread's context: the loaders' workers and the importers hand their ends back to the frames.
            Host.Start();
            m_frames = SynchronizationContext.Current;
        }

        public void Dispose()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            Host.Reset();
        }

        /// <summary>
        /// The main scene with a new project opened in DESIGN, as the launcher's create and open
        /// do. The avatar is not built (a player entity without its scene object); new entities'
        /// objects go under the scene objects, as SceneObjectController.Start sets.
        /// </summary>
        private MainScene StartInDesign()
        {
            SynchronizationContext.SetSynchronizationContext(m_frames);
            MainScene l_scene = MainScene.Build(Path.Combine(m_root, "Projects"));
            l_scene.Application.DataModel.Managers.Players.ScenePartCreator = null;
            l_scene.Application.DataModel.SetEntitySource(l_scene.SceneObjects.transform);
            Host.Step();
            Assert.False(l_scene.Application.ValidateCommand("import"));
            int l_saved = 0;
            l_scene.Serialization.SceneSaved += () => l_saved++;
            l_scene.Projects.CreateProject();
            RunUntil(() => l_saved == 1);
            bool l_loaded = false;
            l_scene.Serialization.SceneLoaded += () => l_loaded = true;
            l_scene.Serialization.OpenCurrentProject(XRApplicationMode.DESIGN);
            RunUntil(() => l_loaded && l_scene.Application.CurrentMode == XRApplicationMode.DESIGN && l_saved == 2);
            Assert.True(l_scene.Application.ValidateCommand("import"));
            return l_scene;
        }

        /// <summary>Steps frames (the program's continuations run between them) until p_done holds.</summary>
        private static void RunUntil(Func<bool> p_done)
        {
            DateTime l_deadline = DateTime.UtcNow.AddSeconds(20);
            while (!p_done())
            {
                Assert.True(DateTime.UtcNow < l_deadline, "the program did not finish");
                Host.Step();
                Thread.Sleep(1);
            }
        }

        /// <summary>What "import" does once the file dialog returns p_file; the entities it made.</summary>
        private static List<SceneEntity> Import(MainScene p_scene, string p_file, Action p_settings = null)
        {
            DataModel l_model = p_scene.Application.DataModel;
            int l_count = l_model.Entities.Count();
            p_scene.Application.CommandHandlers.OfType<ResourceController>().Single().Import(p_file);
            p_settings?.Invoke();
            RunUntil(() => l_model.Entities.Count() > l_count && !UnityEngine.Object.FindObjectsOfType<ProgressDialog>().Any());
            return l_model.Entities.Skip(l_count).ToList();
        }

        /// <summary>"savescene", back to the launcher, and the project opened again in DESIGN.</summary>
        private static void SaveAndReopen(MainScene p_scene)
        {
            int l_saves = 0;
            p_scene.Serialization.SceneSaved += () => l_saves++;
            p_scene.Application.OnExecuteCommand("savescene");
            RunUntil(() => l_saves == 1);
            p_scene.Application.SwitchMode(XRApplicationMode.LAUNCHER);
            RunUntil(() => p_scene.Application.CurrentMode == XRApplicationMode.LAUNCHER);
            bool l_loaded = false;
            p_scene.Serialization.SceneLoaded += () => l_loaded = true;
            p_scene.Serialization.OpenCurrentProject(XRApplicationMode.DESIGN);
            RunUntil(() => l_loaded && p_scene.Application.CurrentMode == XRApplicationMode.DESIGN);
        }

        private string AssetOf(MainScene p_scene, string p_file) =>
            Path.Combine(p_scene.Projects.CurrentProject.AssetsPath, Path.GetFileName(p_file));

        [Fact]
        public void ImportedWavBecomesASoundCopiedIntoTheAssetsAndOpensAgain()
        {
            MainScene l_scene = StartInDesign();
            string l_wav = Path.Combine(m_root, "beep.wav");
            using (var l_writer = new BinaryWriter(File.Create(l_wav)))
            {
                l_writer.Write(Encoding.ASCII.GetBytes("RIFF")); l_writer.Write(36 + 200); l_writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                l_writer.Write(16); l_writer.Write((short)1); l_writer.Write((short)1); l_writer.Write(8000); l_writer.Write(16000); l_writer.Write((short)2); l_writer.Write((short)16);
                l_writer.Write(Encoding.ASCII.GetBytes("data")); l_writer.Write(200); l_writer.Write(new byte[200]);
            }

            AudioEntity l_sound = Assert.IsType<AudioEntity>(Import(l_scene, l_wav).Single());
            RunUntil(() => l_sound.MediaPlayer.AudioPlayer.clip != null);
            SaveAndReopen(l_scene);

            Assert.Equal("Audio beep", l_sound.Name);
            Assert.Equal(File.ReadAllBytes(l_wav), File.ReadAllBytes(AssetOf(l_scene, l_wav)));
            AudioEntity l_reopened = l_scene.Application.DataModel.Entities.OfType<AudioEntity>().Single();
            Assert.Equal(l_sound.Id, l_reopened.Id);
            Assert.Equal(AssetOf(l_scene, l_wav), l_reopened.Path);
        }

        [Fact]
        public void AMissingFileEndsInTheLoadersWarningAndAnUnknownExtensionInTheImportersError()
        {
            MainScene l_scene = StartInDesign();
            int l_count = l_scene.Application.DataModel.Entities.Count();
            var l_errors = new List<string>();
            UnityEngine.Application.LogCallback l_log = (p_text, p_stack, p_type) => { if (p_type == LogType.Error) l_errors.Add(p_text); };
            UnityEngine.Application.logMessageReceived += l_log;
            ResourceController l_resources = l_scene.Application.CommandHandlers.OfType<ResourceController>().Single();

            string l_missing = Path.Combine(m_root, "gone.png");
            l_resources.Import(l_missing);
            RunUntil(() => UnityEngine.Object.FindObjectsOfType<WarningDialog>().Any());
            WarningDialog l_warning = UnityEngine.Object.FindObjectsOfType<WarningDialog>().Single();
            Assert.Equal("Loading Image file", l_warning.GetComponentInParent<Dialog>().HeaderText);
            Assert.Contains(l_missing, l_warning.Text);
            l_warning.GetComponentInParent<Dialog>().Ok();

            l_resources.Import(Path.Combine(m_root, "notes.abc"));
            UnityEngine.Application.logMessageReceived -= l_log;
            Host.Step();

            Assert.Contains(l_errors, p_error => p_error.Contains("Could not find adequate importer") && p_error.Contains("notes.abc"));
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<ProgressDialog>());
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<WarningDialog>());
            Assert.Equal(l_count, l_scene.Application.DataModel.Entities.Count());
        }
    }
}
