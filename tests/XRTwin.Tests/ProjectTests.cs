using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LS.Tasks;
using UnityEngine;
using GARTATRO.CadEx.Data;
using Xunit;
using XRTwin.Cad;
using XRTwin.Data;
using XRTwin.Data.Binary;

namespace XRTwin.Tests
{
    /// <summary>Project jobs: the data-model file and the project metadata as the save and open paths use them.</summary>
    [Collection("Unity host")] // shares SceneSerializer.oldUidToNewGO with the scene loads of ProjectSaveOpenTests
    public class ProjectTests
    {
        private static string NewFolder()
        {
            string l_folder = Path.Combine(Path.GetTempPath(), "xrtwin-project-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(l_folder);
            return l_folder;
        }

        private static DataModel EmptyModel(string p_assets)
        {
            var l_model = new DataModel(null);
            foreach (IEntityManager l_manager in l_model.Managers.All)
                l_manager.ScenePartCreator = p_entity => new GameObject(p_entity.Name);
            l_model.Managers.Images.AssetPath = p_assets;
            return l_model;
        }

        /// <summary>Runs a task on a Worker as SceneSaverService and SceneLoaderService do; returns how it ended.</summary>
        private static TaskCompletedEventArgs Run(ITask p_task)
        {
            TaskCompletedEventArgs l_end = null;
            var l_ended = new ManualResetEventSlim();
            var l_worker = new Worker(p_task);
            l_worker.TaskCompleted += (p_sender, p_args) => { l_end = p_args; l_ended.Set(); };
            l_worker.Execute(TaskCancellation.Empty);
            Assert.True(l_ended.Wait(10000));
            return l_end;
        }

        /// <summary>A model with a child node and an image, saved into an xrdata file.</summary>
        private static (DataModel, string) SavedProject(string p_folder)
        {
            DataModel l_model = EmptyModel(p_folder);
            var l_part = new GameObject("Part");
            l_part.AddComponent<MeshFilter>();
            l_part.AddComponent<MeshRenderer>();
            new GameObject("Empty").transform.SetParent(l_part.transform);
            SceneEntity l_partEntity = (SceneEntity)l_model.ParseObject(l_part);
            Assert.True(l_partEntity.TryGetBehaviour(Feature.TRANSFORM, out TransformBehaviour l_transform));
            l_transform.position = new Vector3(1f, 2f, 3f);
            Assert.True(l_partEntity.TryGetBehaviour(Feature.APPEARANCE, out MeshAppearanceBehaviour l_appearance));
            l_appearance.Colors = new[] { Color.red, new Color(0f, 0.5f, 1f, 0.25f) };
            var l_image = (ImageEntity)l_model.Managers.Images.CreateDefaultEntity(new List<Feature>(), new GameObject("Image photo"));
            l_image.Path = "/elsewhere/photo.png";
            string l_path = Path.Combine(p_folder, "project.xrdata");
            Assert.Equal(TaskState.Success, Run(l_model.CreateSaveSceneTask(l_path)).State);
            return (l_model, l_path);
        }

        [Fact]
        public void SavedProjectOpensIntoAnEmptyModelWithTheSameEntities()
        {
            string l_folder = NewFolder();
            (DataModel l_saved, string l_path) = SavedProject(l_folder);
            DataModel l_model = EmptyModel(l_folder);

            Assert.True(BinaryDeserializer.HasDatamodel(l_path));
            var l_task = l_model.CreateLoadSceneTask(l_path);
            Assert.Equal(TaskState.Success, Run(l_task).State);
            l_model.FinalizeLoad(l_task);

            Assert.Equal(l_saved.Entities.Select(p_entity => (p_entity.Id, p_entity.EntityType, p_entity.Name, p_entity.Path)).OrderBy(p_item => p_item.Id),
                l_model.Entities.Select(p_entity => (p_entity.Id, p_entity.EntityType, p_entity.Name, p_entity.Path)).OrderBy(p_item => p_item.Id));
            var l_part = Assert.IsType<ModelEntity>(l_model.RootEntities.First(p_entity => p_entity.Name == "Part"));
            l_part.TryGetBehaviour(Feature.TRANSFORM, out TransformBehaviour l_transform);
            Assert.Equal(new Vector3(1f, 2f, 3f), l_transform.position);
            l_part.TryGetBehaviour(Feature.APPEARANCE, out MeshAppearanceBehaviour l_appearance);
            Assert.Equal(new[] { Color.red, new Color(0f, 0.5f, 1f, 0.25f) }, l_appearance.Colors);
            Assert.Same(l_part, l_model.GetEntityFromObject(l_part.ScenePart));
            var l_image = Assert.Single(l_task.DeserializedEntities.OfType<ImageEntity>());
            Assert.Equal(Path.Combine(l_folder, "Assets", "photo.png"), l_image.Path);
        }

        [Fact]
        public void PointCloudColouringIsSavedAndReadBack()
        {
            string l_folder = NewFolder();
            var l_model = new DataModel(null);
            l_model.Managers.PointClouds.AssetPath = l_folder;
            var l_cloud = (PointCloudBehaviour)XRTwin.Data.Behaviour.CreateBehaviour(Feature.POINTCLOUD, EntityType.POINTCLOUD);
            l_cloud.path = "cloud.pts";
            var l_appearance = (PCAppearanceBehaviour)XRTwin.Data.Behaviour.CreateBehaviour(Feature.APPEARANCE, EntityType.POINTCLOUD);
            l_appearance.gradient.SetKeys(new[] { new GradientColorKey(Color.red, 0f), new GradientColorKey(Color.blue, 1f) }, new[] { new GradientAlphaKey(1f, 0f) });
            l_model.Managers.PointClouds.CreateEntity(new List<XRTwin.Data.Behaviour> { l_cloud, l_appearance });
            string l_path = Path.Combine(l_folder, "project.xrdata");
            Assert.Equal(TaskState.Success, Run(l_model.CreateSaveSceneTask(l_path)).State);

            var l_opened = new DataModel(null);
            var l_task = l_opened.CreateLoadSceneTask(l_path);
            Assert.Equal(TaskState.Success, Run(l_task).State);
            l_opened.FinalizeLoad(l_task);

            Assert.True(Assert.Single(l_opened.Entities).TryGetBehaviour(Feature.APPEARANCE, out PCAppearanceBehaviour l_read));
            Assert.Equal(Color.blue, l_read.gradient.Evaluate(1f));
        }

        [Fact]
        public void OpenedEnvironmentIsTheCurrentOne()
        {
            string l_folder = NewFolder();
            DataModel l_model = EmptyModel(l_folder);
            l_model.Managers.Environments.CreateEnvironment(7);
            string l_path = Path.Combine(l_folder, "project.xrdata");
            Assert.Equal(TaskState.Success, Run(l_model.CreateSaveSceneTask(l_path)).State);

            DataModel l_opened = EmptyModel(l_folder);
            var l_task = l_opened.CreateLoadSceneTask(l_path);
            Assert.Equal(TaskState.Success, Run(l_task).State);
            l_opened.FinalizeLoad(l_task);

            Assert.Same(Assert.Single(l_opened.Entities), l_opened.Managers.Environments.Current);
            Assert.True(l_opened.Managers.Environments.Current.TryGetBehaviour(Feature.ENVIRONMENT, out EnvironmentBehaviour l_environment));
            Assert.Equal(7, l_environment.identifier);
        }

        [Fact]
        public void OpenedEntitiesTakeTheObjectsTheySavedEvenWhenNamesRepeat()
        {
            string l_folder = NewFolder();
            Transform l_scene = new GameObject("Scene objects").transform;
            var l_model = new DataModel(null);
            l_model.SetEntitySource(l_scene);
            var l_part = new GameObject("Part");
            l_part.transform.SetParent(l_scene);
            new GameObject("Triangle set").transform.SetParent(l_part.transform);
            new GameObject("Triangle set").transform.SetParent(l_part.transform);
            l_model.ParseObject(l_part);
            l_part.transform.GetChild(1).SetSiblingIndex(0);
            string l_path = Path.Combine(l_folder, "project.xrdata");
            Assert.Equal(TaskState.Success, Run(l_model.CreateSaveSceneTask(l_path)).State);
            // What the scene file's load leaves: each object it made under the uid it was saved with.
            foreach (Transform l_object in l_part.GetComponentsInChildren<Transform>())
                RalmeTor.Studio.SceneSerializer.oldUidToNewGO[l_object.gameObject.GetInstanceID()] = l_object.gameObject;

            var l_opened = new DataModel(null);
            l_opened.SetEntitySource(l_scene);
            var l_task = l_opened.CreateLoadSceneTask(l_path);
            Assert.Equal(TaskState.Success, Run(l_task).State);
            l_opened.FinalizeLoad(l_task);

            Assert.Equal(l_model.Entities.Select(p_entity => (p_entity.Id, p_entity.ScenePart)).OrderBy(p_item => p_item.Id),
                l_opened.Entities.Select(p_entity => (p_entity.Id, p_entity.ScenePart)).OrderBy(p_item => p_item.Id));
        }

        [Fact]
        public void CutOrForeignDataFileIsRefusedAndBuildsNothing()
        {
            string l_folder = NewFolder();
            (_, string l_path) = SavedProject(l_folder);
            byte[] l_bytes = File.ReadAllBytes(l_path);
            string l_cut = Path.Combine(l_folder, "cut.xrdata");
            File.WriteAllBytes(l_cut, l_bytes.Take(l_bytes.Length - 5).ToArray());
            string l_foreign = Path.Combine(l_folder, "foreign.xrdata");
            File.WriteAllBytes(l_foreign, new byte[] { 1, 2, 3 });
            // Header intact, but the first chunk claims more bytes than the file holds.
            string l_broken = Path.Combine(l_folder, "broken.xrdata");
            byte[] l_changed = (byte[])l_bytes.Clone();
            BitConverter.GetBytes(uint.MaxValue / 2).CopyTo(l_changed, BinaryExplorer.HEADER_SIZE + ChunkHeader.SIZE_OFFSET);
            File.WriteAllBytes(l_broken, l_changed);

            Assert.False(BinaryDeserializer.HasDatamodel(l_cut));
            Assert.False(BinaryDeserializer.HasDatamodel(l_foreign));
            Assert.True(BinaryDeserializer.HasDatamodel(l_broken));
            DataModel l_model = EmptyModel(l_folder);
            var l_task = l_model.CreateLoadSceneTask(l_broken);
            TaskCompletedEventArgs l_end = Run(l_task);
            l_model.FinalizeLoad(l_task);

            Assert.Equal(TaskState.Failure, l_end.State);
            Assert.IsType<InvalidDataException>(l_end.Error);
            Assert.Empty(l_model.Entities);
        }

        [Fact]
        public void ProjectMetadataIsSavedAndReadBackWithTheProject()
        {
            string l_root = NewFolder();
            var l_project = new XRTwinProject(l_root, Guid.NewGuid().ToString());
            Directory.CreateDirectory(l_project.Path);
            XRTwinProjectMetadata l_metadata = l_project.Metadata;
            l_metadata.Name = "Line 3";
            l_metadata.Description = null;
            l_metadata.OpeningDate = new DateTime(2026, 12, 13, 14, 30, 0, DateTimeKind.Utc);
            l_metadata.BackgroundColor = new Color(0.1f, 0.2f, 0.3f, 1f);
            l_metadata.DefaultLocomotionMode = Interact.LocomotionMode.HYBRID;
            l_metadata.AutoCaptureThumbnail = true;

            l_project.SaveMetadata();
            XRTwinProjectMetadata l_read = new XRTwinProject(l_root, l_project.Guid).Metadata;

            Assert.Equal("Line 3", l_read.Name);
            Assert.Null(l_read.Description);
            Assert.Equal(l_metadata.OpeningDate, l_read.OpeningDate);
            Assert.Equal(l_metadata.BackgroundColor, l_read.BackgroundColor);
            Assert.Equal(Interact.LocomotionMode.HYBRID, l_read.DefaultLocomotionMode);
            Assert.True(l_read.AutoCaptureThumbnail);
            Assert.Equal(15f, l_read.TeleportationRange);
        }

        /// <summary>Runs the work the importers post back (their completions) on the test thread.</summary>
        private sealed class Pump : SynchronizationContext, IDisposable
        {
            private readonly BlockingCollection<Action> m_queue = new BlockingCollection<Action>();
            private SynchronizationContext m_previous;

            public override void Post(SendOrPostCallback d, object state) => m_queue.Add(() => d(state));

            public static Pump Install()
            {
                var l_pump = new Pump { m_previous = Current };
                SetSynchronizationContext(l_pump);
                return l_pump;
            }

            public void Dispose() => SetSynchronizationContext(m_previous);

            public void RunUntil(Func<bool> p_done)
            {
                DateTime l_deadline = DateTime.UtcNow.AddSeconds(20);
                while (!p_done())
                {
                    Assert.True(DateTime.UtcNow < l_deadline, "import did not end");
                    if (m_queue.TryTake(out Action l_work, 50)) l_work();
                }
            }
        }

        /// <summary>Imports a file as the program does (CadImporter picks EvteTix or CadEx by extension) and returns the entity made of it.</summary>
        private static SceneEntity ImportIntoProject(XRApplication p_application, string p_path)
        {
            SceneEntity l_entity = null;
            string l_failure = null;
            using (Pump l_pump = Pump.Install())
            {
                var l_importer = new ModelImporter(p_application, new CadImporter(null, Shader.Find("Standard"), Shader.Find("Standard"), p_application, "cadimport"));
                l_importer.ModelImported += p_entity => l_entity = p_entity;
                l_importer.ImportFailed += (p_message, p_details) => l_failure = p_message + " " + p_details;
                l_importer.CadImporter.FileFullName = p_path;
                l_importer.CadImporter.ImportModel();
                l_pump.RunUntil(() => l_entity != null || l_failure != null);
            }
            Assert.Null(l_failure);
            return l_entity;
        }

        private static MeshFilter TetraObject()
        {
            var l_object = new GameObject("tetra");
            var l_filter = l_object.AddComponent<MeshFilter>();
            l_filter.sharedMesh = new Mesh { vertices = new[] { Vector3.zero, new Vector3(2, 0, 0), new Vector3(0, 3, 0), new Vector3(0, 0, 4) }, triangles = new[] { 0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3 } };
            l_object.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return l_filter;
        }

        [Fact]
        public void StlImportBecomesAModelEntity()
        {
            string l_path = Path.Combine(NewFolder(), "tetra.stl");
            var l_text = new System.Text.StringBuilder("solid tetra\n");
            float[][] l_points = { new[] { 0f, 0, 0 }, new[] { 2f, 0, 0 }, new[] { 0f, 3, 0 }, new[] { 0f, 0, 4 } };
            foreach (int[] l_face in new[] { new[] { 0, 2, 1 }, new[] { 0, 1, 3 }, new[] { 0, 3, 2 }, new[] { 1, 2, 3 } })
            {
                l_text.Append(" facet normal 0 0 0\n  outer loop\n");
                foreach (int i in l_face)
                    l_text.Append(string.Format(CultureInfo.InvariantCulture, "   vertex {0} {1} {2}\n", l_points[i][0], l_points[i][1], l_points[i][2]));
                l_text.Append("  endloop\n endfacet\n");
            }
            File.WriteAllText(l_path, l_text.Append("endsolid tetra\n").ToString());
            var l_application = new GameObject("application").AddComponent<XRApplication>();

            SceneEntity l_entity = ImportIntoProject(l_application, l_path);

            Assert.Contains(l_entity, l_application.DataModel.RootEntities);
            Mesh l_mesh = l_entity.ScenePart.GetComponentsInChildren<MeshFilter>().Single().sharedMesh;
            Assert.Equal(12, l_mesh.triangles.Length);
            Assert.Equal(new Vector3(2, 4, 3), l_mesh.bounds.size);
            Assert.All(l_application.DataModel.Entities, p_entity => Assert.Same(p_entity, l_application.DataModel.GetEntityFromObject(p_entity.ScenePart)));
        }

        [Fact]
        public void EntityIsExportedToStl()
        {
            MeshFilter l_tetra = TetraObject();
            var l_model = new DataModel(null);
            SceneEntity l_entity = (SceneEntity)l_model.ParseObject(l_tetra.gameObject);
            string l_path = Path.Combine(NewFolder(), "tetra.stl");
            bool? l_success = null;

            using (Pump l_pump = Pump.Install())
            {
                var l_exporter = new CadExporterCadEx();
                l_exporter.ExportCadEnded += (p_success, p_error) => l_success = p_success;
                l_exporter.Export(l_entity.ScenePart, l_path);
                l_pump.RunUntil(() => l_success != null);
            }

            Assert.True(l_success);
            Assert.Equal(84 + 4 * 50, new FileInfo(l_path).Length);
        }
    }
}
