using System;
using System.IO;
using System.Linq;
using System.Threading;
using RalmeTor.Core;
using UnityEngine;
using UnityStandIn;
using Xunit;
using XRTwin.Example;
using XRTwin.Data;

namespace XRTwin.Tests
{
    /// <summary>
    /// Issue 29 through the main scene: a point cloud and a web-service feature come back with a
    /// reopened project; an entity moved to the top of the tree takes its object back under the
    /// scene objects (what uncombining a top-level group rests on).
    /// </summary>
    public class ReopenAndServicesTests : IDisposable
    {
        private readonly SynchronizationContext m_frames;
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "xrtwin-reopen-" + Guid.NewGuid().ToString("N"));

        public ReopenAndServicesTests()
        {
            Host.Reset();
            Host.SetPaths(Path.Combine(m_root, "Data"));
            Host.Start();
            m_frames = SynchronizationContext.Current;
        }

        public void Dispose()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            Host.Reset();
        }

        /// <summary>The main scene; the default player is made without its avatar, new objects go under the scene objects (SceneObjectController.Start).</summary>
        private MainScene Start()
        {
            SynchronizationContext.SetSynchronizationContext(m_frames);
            MainScene l_scene = MainScene.Build(Path.Combine(m_root, "Projects"));
            l_scene.Application.DataModel.Managers.Players.ScenePartCreator = null;
            l_scene.Application.DataModel.SetEntitySource(l_scene.SceneObjects.transform);
            Host.Step();
            return l_scene;
        }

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

        /// <summary>A new project opened in DESIGN, as the launcher's create and open do.</summary>
        private static XRTwinProject NewProjectInDesign(MainScene p_scene)
        {
            int l_saved = 0;
            p_scene.Serialization.SceneSaved += () => l_saved++;
            XRTwinProject l_project = p_scene.Projects.CreateProject();
            RunUntil(() => l_saved == 1);
            p_scene.Serialization.OpenCurrentProject(XRApplicationMode.DESIGN);
            RunUntil(() => p_scene.Application.CurrentMode == XRApplicationMode.DESIGN && l_saved == 2);
            return l_project;
        }

        /// <summary>"savescene", back to the launcher, and the project opened again in DESIGN.</summary>
        private static void SaveAndReopen(MainScene p_scene)
        {
            int l_saved = 0;
            p_scene.Serialization.SceneSaved += () => l_saved++;
            p_scene.Application.OnExecuteCommand("savescene");
            RunUntil(() => l_saved == 1);
            p_scene.Application.SwitchMode(XRApplicationMode.LAUNCHER);
            RunUntil(() => p_scene.Application.CurrentMode == XRApplicationMode.LAUNCHER);
            bool l_loaded = false;
            p_scene.Serialization.SceneLoaded += () => l_loaded = true;
            p_scene.Serialization.OpenCurrentProject(XRApplicationMode.DESIGN);
            RunUntil(() => l_loaded && p_scene.Application.CurrentMode == XRApplicationMode.DESIGN);
        }

        private static GameObject MeshObject(string p_name, Transform p_parent)
        {
            var l_object = new GameObject(p_name);
            l_object.transform.SetParent(p_parent);
            l_object.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.up }, triangles = new[] { 0, 1, 2 } };
            l_object.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return l_object;
        }

        [Fact]
        public void PointCloudProjectOpensAgainWithItsPoints()
        {
            MainScene l_scene = Start();
            XRTwinProject l_project = NewProjectInDesign(l_scene);
            // What the point-cloud loader leaves in the project's assets, then hands to the manager.
            string l_file = Path.Combine(l_project.AssetsPath, "cloud.xyz");
            File.WriteAllLines(l_file, new[] { "0 0 0 255 0 0", "1 0 0 0 255 0", "0 2 0 0 0 255" });
            l_scene.Application.DataModel.Managers.PointClouds.CreateEntityFromPath("cloud", l_file);

            SaveAndReopen(l_scene);

            PointCloudEntity l_cloud = l_scene.Application.DataModel.Managers.PointClouds.Entities.Single();
            Assert.Same(l_scene.SceneObjects.transform, l_cloud.ScenePart.transform.parent);
            Assert.Equal(l_file, l_cloud.PointCloudHandler.OctopclTreeServer.filePath);
            Assert.Equal(3, l_cloud.PointCloudHandler.OctopclTreeServer.points.Count);
            Assert.Equal(4000000f, l_cloud.PointCloudHandler.PointBudget);
            Assert.NotNull(l_cloud.PointCloudHandler.OctopclTreeCollider);
        }

        [Fact]
        public void EntityMovedToTheTopOfTheTreeTakesItsObjectUnderTheSceneObjects()
        {
            MainScene l_scene = Start();
            DataModel l_model = l_scene.Application.DataModel;
            GameObject l_plate = MeshObject("Plate", l_scene.SceneObjects.transform);
            MeshObject("Bolt", l_plate.transform).transform.position = new Vector3(1, 2, 3);
            SceneEntity l_bolt = (SceneEntity)l_model.ParseObject(l_plate).Children.Single();

            // What the hierarchy does when the bolt is dropped at the top of the tree.
            l_model.InsertChildWithoutNotify(l_bolt, null, 0);

            Assert.Same(l_scene.SceneObjects.transform, l_bolt.ScenePart.transform.parent);
            Assert.Equal(new Vector3(1, 2, 3), l_bolt.ScenePart.transform.position);
            Assert.Same(l_bolt, l_model.RootEntities.First());
        }

        [Fact]
        public void WsFeatureAddedInDesignPutsItsReaderOnTheObjectKeptOnReopenAndRemoved()
        {
            MainScene l_scene = Start();
            NewProjectInDesign(l_scene);
            DataModel l_model = l_scene.Application.DataModel;
            SceneEntity l_lamp = (SceneEntity)l_model.ParseObject(MeshObject("Lamp", l_scene.SceneObjects.transform));
            l_model.Selection.UpdateSelectionIfNecessary(new[] { l_lamp });
            l_scene.Application.OnExecuteCommand("ws_setcolor");
            // What the set-colour inspector does with the topic typed.
            l_lamp.NetworkSubscriberHandler.ColorPointer = "/door";
            Assert.Equal("/door", l_lamp.ScenePart.GetComponent<XdeWSToSetColor>().intPointer);

            SaveAndReopen(l_scene);

            SceneEntity l_reopened = l_model.Entities.Single(p_entity => p_entity.Name == "Lamp");
            XdeWSToSetColor l_reader = l_reopened.ScenePart.GetComponent<XdeWSToSetColor>();
            Assert.Equal("/door", l_reader.intPointer);
            Assert.Equal(new[] { Color.red, Color.green }, l_reader.partColors);
            ((WebserviceController)l_scene.Application.CommandHandlers.Single(p_handler => p_handler is WebserviceController)).RemoveWSSetColor(new[] { l_reopened });
            Assert.False(l_reopened.HasFeature(Feature.WS_SETCOLOR));
            Assert.Null(l_reopened.ScenePart.GetComponent<XdeWSToSetColor>());
            Assert.Null(l_reopened.ScenePart.GetComponent<XdeWSCuller>());
        }
    }
}
