/*
 * Exercises the data-model file and the project metadata on their own, without a main scene.
 * Models are built in memory and saved into an xrdata file by the save task, which runs on a
 * Worker. Each file is then read into a fresh model by the load task, followed by FinalizeLoad.
 * Checks cover behaviour round trips, the current environment, matching entities to their objects,
 * refusal of damaged files and metadata. One test exports a mesh to STL through a synchronisation
 * context that runs the exporter's completion on the test thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LS.Tasks;
using UnityEngine;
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
        /// <summary>
        /// Each test gets its own folder under the temp path, created up front so save tasks can
        /// write into it directly.
        /// </summary>
        private static string NewFolder()
        {
            string l_folder = Path.Combine(Path.GetTempPath(), "xrtwin-project-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(l_folder);
            return l_folder;
        }

        private static DataModel EmptyModel()
        {
            // Sets a creator on every manager, so each entity built on load gets a new GameObject
            // named after the entity.
            var l_model = new DataModel(null);
            foreach (IEntityManager l_manager in l_model.Managers.All)
                l_manager.ScenePartCreator = p_entity => new GameObject(p_entity.Name);
            return l_model;
        }

        /// <summary>Runs a task on a Worker as SceneSaverService and SceneLoaderService do; returns how it ended.</summary>
        private static TaskCompletedEventArgs Run(ITask p_task)
        {
            TaskCompletedEventArgs l_end = null;
            var l_ended = new ManualResetEventSlim();
            var l_worker = new Worker(p_task);
            // The handler stores how the task ended before setting the event, so the value
            // returned after Wait is the one from this completion.
            l_worker.TaskCompleted += (p_sender, p_args) => { l_end = p_args; l_ended.Set(); };
            l_worker.Execute(TaskCancellation.Empty);
            // Waits at most 10000 milliseconds, so a task that never completes fails the test
            // instead of hanging it.
            Assert.True(l_ended.Wait(10000));
            return l_end;
        }

        /// <summary>A model with a child node, saved into an xrdata file.</summary>
        private static string SavedProject(string p_folder)
        {
            DataModel l_model = EmptyModel();
            var l_part = new GameObject("Part");
            l_part.AddComponent<MeshFilter>();
            l_part.AddComponent<MeshRenderer>();
            // The empty child gives the model a node below the part, so the saved file holds a
            // hierarchy and not a single entity.
            new GameObject("Empty").transform.SetParent(l_part.transform);
            l_model.ParseObject(l_part);
            string l_path = Path.Combine(p_folder, "project.xrdata");
            Assert.Equal(TaskState.Success, Run(l_model.CreateSaveSceneTask(l_path)).State);
            return l_path;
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
            // Red at 0 and blue at 1, with a single alpha key. Evaluating the read-back gradient
            // at 1 gives blue only if the colour keys survived the file.
            l_appearance.gradient.SetKeys(new[] { new GradientColorKey(Color.red, 0f), new GradientColorKey(Color.blue, 1f) }, new[] { new GradientAlphaKey(1f, 0f) });
            l_model.Managers.PointClouds.CreateEntity(new List<XRTwin.Data.Behaviour> { l_cloud, l_appearance });
            string l_path = Path.Combine(l_folder, "project.xrdata");
            Assert.Equal(TaskState.Success, Run(l_model.CreateSaveSceneTask(l_path)).State);

            var l_opened = new DataModel(null);
            var l_task = l_opened.CreateLoadSceneTask(l_path);
            Assert.Equal(TaskState.Success, Run(l_task).State);
            // Loading is two steps: the task reads the file on the worker, then FinalizeLoad
            // builds the entities from the task's result.
            l_opened.FinalizeLoad(l_task);

            Assert.True(Assert.Single(l_opened.Entities).TryGetBehaviour(Feature.APPEARANCE, out PCAppearanceBehaviour l_read));
            Assert.Equal(Color.blue, l_read.gradient.Evaluate(1f));
        }

        [Fact]
        public void OpenedEnvironmentIsTheCurrentOne()
        {
            string l_folder = NewFolder();
            DataModel l_model = EmptyModel();
            // The environment is created with identifier 7, which the reopened current environment
            // must carry.
            l_model.Managers.Environments.CreateEnvironment(7);
            string l_path = Path.Combine(l_folder, "project.xrdata");
            Assert.Equal(TaskState.Success, Run(l_model.CreateSaveSceneTask(l_path)).State);

            DataModel l_opened = EmptyModel();
            var l_task = l_opened.CreateLoadSceneTask(l_path);
            Assert.Equal(TaskState.Success, Run(l_task).State);
            l_opened.FinalizeLoad(l_task);

            // The only entity loaded must also be the one the environments manager reports as
            // current.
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
            // Two children share the name "Triangle set", so matching objects by name alone could
            // give either object to either entity.
            new GameObject("Triangle set").transform.SetParent(l_part.transform);
            l_model.ParseObject(l_part);
            // Swapping the siblings after parsing means that matching by child position would also
            // pick the wrong object.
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

            // The id and scene-part pairs, sorted by id, must match object for object; a swapped
            // assignment changes at least one pair.
            Assert.Equal(l_model.Entities.Select(p_entity => (p_entity.Id, p_entity.ScenePart)).OrderBy(p_item => p_item.Id),
                l_opened.Entities.Select(p_entity => (p_entity.Id, p_entity.ScenePart)).OrderBy(p_item => p_item.Id));
        }

        [Fact]
        public void CutOrForeignDataFileIsRefusedAndBuildsNothing()
        {
            string l_folder = NewFolder();
            string l_path = SavedProject(l_folder);
            byte[] l_bytes = File.ReadAllBytes(l_path);
            string l_cut = Path.Combine(l_folder, "cut.xrdata");
            // Dropping the last 5 bytes cuts the file short; the 3-byte file below has no valid
            // header at all.
            File.WriteAllBytes(l_cut, l_bytes.Take(l_bytes.Length - 5).ToArray());
            string l_foreign = Path.Combine(l_folder, "foreign.xrdata");
            File.WriteAllBytes(l_foreign, new byte[] { 1, 2, 3 });
            // Header intact, but the first chunk claims more bytes than the file holds.
            string l_broken = Path.Combine(l_folder, "broken.xrdata");
            byte[] l_changed = (byte[])l_bytes.Clone();
            // The size field sits at SIZE_OFFSET inside the first chunk header, which starts right
            // after the HEADER_SIZE file header. Half of uint.MaxValue there far exceeds the file
            // length.
            BitConverter.GetBytes(uint.MaxValue / 2).CopyTo(l_changed, BinaryExplorer.HEADER_SIZE + ChunkHeader.SIZE_OFFSET);
            File.WriteAllBytes(l_broken, l_changed);

            Assert.False(BinaryDeserializer.HasDatamodel(l_cut));
            Assert.False(BinaryDeserializer.HasDatamodel(l_foreign));
            // HasDatamodel accepts the broken file, so its refusal has to come from the load task
            // itself.
            Assert.True(BinaryDeserializer.HasDatamodel(l_broken));
            DataModel l_model = EmptyModel();
            var l_task = l_model.CreateLoadSceneTask(l_broken);
            TaskCompletedEventArgs l_end = Run(l_task);
            // FinalizeLoad runs even after a failed task, and the model must still stay empty.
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
            // A null description must come back as null, not as an empty string.
            l_metadata.Description = null;
            l_metadata.OpeningDate = new DateTime(2026, 12, 13, 14, 30, 0, DateTimeKind.Utc);
            l_metadata.BackgroundColor = new Color(0.1f, 0.2f, 0.3f, 1f);
            l_metadata.DefaultLocomotionMode = Interact.LocomotionMode.HYBRID;
            l_metadata.AutoCaptureThumbnail = true;

            l_project.SaveMetadata();
            // A second project object for the same root and Guid reads the metadata saved on disk,
            // not the first instance's values.
            XRTwinProjectMetadata l_read = new XRTwinProject(l_root, l_project.Guid).Metadata;

            Assert.Equal("Line 3", l_read.Name);
            Assert.Null(l_read.Description);
            Assert.Equal(l_metadata.OpeningDate, l_read.OpeningDate);
            Assert.Equal(l_metadata.BackgroundColor, l_read.BackgroundColor);
            Assert.Equal(Interact.LocomotionMode.HYBRID, l_read.DefaultLocomotionMode);
            Assert.True(l_read.AutoCaptureThumbnail);
            // The test never sets the teleportation range, yet 15 must come back for it.
            Assert.Equal(15f, l_read.TeleportationRange);
        }

        /// <summary>Runs the work the exporter posts back (its completion) on the test thread.</summary>
        private sealed class Pump : SynchronizationContext, IDisposable
        {
            /// <summary>
            /// Posted callbacks wait here until RunUntil takes them on the thread that calls it.
            /// </summary>
            private readonly BlockingCollection<Action> m_queue = new BlockingCollection<Action>();
            private SynchronizationContext m_previous;

            /// <summary>
            /// Post only queues the callback with its state; nothing runs until RunUntil drains the
            /// queue.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => m_queue.Add(() => d(state));

            public static Pump Install()
            {
                // Keeps whatever context was current, so Dispose can put it back.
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
                    Assert.True(DateTime.UtcNow < l_deadline, "export did not end");
                    // Waits up to 50 ms for one queued callback per pass, so the done check and
                    // the 20-second deadline are re-tested between callbacks.
                    if (m_queue.TryTake(out Action l_work, 50)) l_work();
                }
            }
        }

        private static MeshFilter TetraObject()
        {
            var l_object = new GameObject("tetra");
            var l_filter = l_object.AddComponent<MeshFilter>();
            // Four vertices and twelve indices, read three at a time, give four triangles that
            // close a tetrahedron.
            l_filter.sharedMesh = new Mesh { vertices = new[] { Vector3.zero, new Vector3(2, 0, 0), new Vector3(0, 3, 0), new Vector3(0, 0, 4) }, triangles = new[] { 0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3 } };
            l_object.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return l_filter;
        }

        [Fact]
        public void EntityIsExportedToStl()
        {
            MeshFilter l_tetra = TetraObject();
            var l_model = new DataModel(null);
            SceneEntity l_entity = (SceneEntity)l_model.ParseObject(l_tetra.gameObject);
            string l_path = Path.Combine(NewFolder(), "tetra.stl");
            bool? l_success = null;

            // The pump is current while Export runs, and the using block restores the previous
            // context even if the wait fails.
            using (Pump l_pump = Pump.Install())
            {
                var l_exporter = new CadExporterCadEx();
                l_exporter.ExportCadEnded += (p_success, p_error) => l_success = p_success;
                l_exporter.Export(l_entity.ScenePart, l_path);
                l_pump.RunUntil(() => l_success != null);
            }

            Assert.True(l_success);
            // Binary STL is an 80-byte header and a 4-byte triangle count, then 50 bytes per
            // triangle: twelve floats plus a 2-byte attribute. The tetrahedron's 4 triangles give
            // 84 + 200 = 284 bytes.
            Assert.Equal(84 + 4 * 50, new FileInfo(l_path).Length);
        }
    }
}
