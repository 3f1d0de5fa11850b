using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeTor.Studio.SerializerV8;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace RalmeTor.Studio.Tests
{
    /// <summary>A plugin as a library caller writes one: its serializers are found through Serializers.</summary>
    public class MetadataPlugin : PluginSerializer
    {
        public override Dictionary<Type, IComponentSerializer> Serializers =>
            new Dictionary<Type, IComponentSerializer> { { typeof(Metadata), new MetadataSerializer() } };
        public override Dictionary<Type, IComponentSerializer> GlobalRecorders => new Dictionary<Type, IComponentSerializer>();
        public override Dictionary<Type, IComponentSerializer> FrameRecorders => new Dictionary<Type, IComponentSerializer>();
    }

    [Collection("Unity host")]
    public class SceneFileTests : IDisposable
    {
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "studio-tests-" + Guid.NewGuid().ToString("N"));
        readonly List<bool> m_Saved = new List<bool>();
        readonly List<bool> m_Loaded = new List<bool>();
        int m_PostLoaded;

        public SceneFileTests()
        {
            Host.Reset();
            Directory.CreateDirectory(m_Dir);
            Host.SetPaths(m_Dir);
        }

        public void Dispose()
        {
            Host.Reset();
            Directory.Delete(m_Dir, true);
        }

        SceneLoader Loader(GameObject sceneObjects, string file, Type plugin = null)
        {
            var plugins = new GameObject("Plugins");
            var loader = new GameObject("SceneLoader").AddComponent<SceneLoader>();
            loader.pluginSerializers = new List<PluginSerializer>
            {
                plugins.AddComponent<UnitySerializer>(),
                plugins.AddComponent<SampleCustomSerializer>(),
                (PluginSerializer)plugins.AddComponent(plugin ?? typeof(MetadataPlugin)),
            };
            loader.postLoadingCollidersMode = SceneSerializer.PostLoadingCollidersCreationMode.NO_CREATION;
            loader.sceneObjects = sceneObjects;
            loader.scenePath = Path.Combine(m_Dir, file);
            loader.SavingEnded += ok => m_Saved.Add(ok);
            loader.LoadingEnded += ok => m_Loaded.Add(ok);
            loader.PostLoadingEnded += () => m_PostLoaded++;
            Host.Step();
            return loader;
        }

        static GameObject Child(GameObject parent, string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform);
            go.transform.localPosition = position;
            return go;
        }

        [Fact]
        public void SavedSceneLoadsBackIntoAnEmptyRoot()
        {
            // The Studio scene holds a MetadataManager: metadata keywords are typed through it.
            new GameObject("MetadataManager").AddComponent<MetadataManager>();
            var scene = new GameObject("Scene");
            var body = Child(scene, "Body", new Vector3(1, 2, 3));
            body.transform.localRotation = Quaternion.Euler(0, 90, 0);
            body.transform.localScale = new Vector3(2, 2, 2);
            var mesh = new Mesh { name = "Tri", vertices = new[] { Vector3.zero, Vector3.right, Vector3.up }, triangles = new[] { 0, 1, 2 } };
            body.AddComponent<MeshFilter>().sharedMesh = mesh;
            body.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = Color.green };
            var meta = body.AddComponent<Metadata>();
            meta.data.AddMetadata(new Metadata.MetadataValue { keyword = "Supplier", value = "ACME", type = Metadata.KeywordType.String });
            var wheel = Child(body, "Wheel", new Vector3(0, -1, 0));
            var custom = wheel.AddComponent<CustomComponent>();
            custom.intParam = 42; custom.floatParam = 2.5f; custom.stringParam = "wheel"; custom.boolParam = false; custom.colorParam = Color.blue;
            // A singleton is saved from wherever it is in the program and loaded back into it.
            var single = new GameObject("App").AddComponent<CustomSingleton>();
            single.sceneName = "Workshop";

            var saver = Loader(scene, "workshop.xbf");
            Assert.True(FramePump.Run(() => saver.SaveSceneObjectsAsync(), () => m_Saved.Count > 0));
            Assert.Equal(new[] { true }, m_Saved);

            single.sceneName = "changed";
            UnityEngine.Object.Destroy(scene);
            Host.Step();
            var empty = new GameObject("Empty");
            var loader = Loader(empty, "workshop.xbf");
            Assert.True(FramePump.Run(() => loader.LoadSceneObjectsAsync(), () => m_PostLoaded > 0));
            Assert.Equal(new[] { true }, m_Loaded);

            Transform lbody = empty.transform.Find("Body");
            Assert.NotNull(lbody);
            Assert.True(Vector3.Distance(new Vector3(1, 2, 3), lbody.localPosition) < 1e-4f);
            Assert.True(Quaternion.Angle(Quaternion.Euler(0, 90, 0), lbody.localRotation) < 0.01f);
            Assert.True(Vector3.Distance(new Vector3(2, 2, 2), lbody.localScale) < 1e-4f);
            Mesh lmesh = lbody.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(mesh.vertices, lmesh.vertices);
            Assert.Equal(mesh.triangles, lmesh.triangles);
            Assert.Equal(Color.green, lbody.GetComponent<MeshRenderer>().sharedMaterial.color);
            Assert.Equal("ACME", lbody.GetComponent<Metadata>().data.GetMetadata("Supplier"));
            var lcustom = lbody.Find("Wheel").GetComponent<CustomComponent>();
            Assert.Equal((42, 2.5f, "wheel", false, Color.blue), (lcustom.intParam, lcustom.floatParam, lcustom.stringParam, lcustom.boolParam, lcustom.colorParam));
            Assert.True(Vector3.Distance(new Vector3(0, -1, 0), lbody.Find("Wheel").localPosition) < 1e-4f);
            Assert.Equal("Workshop", single.sceneName);
        }

        // PclLoaderPopup imports a database (PclLoader.ImportPointCloud); the scene is saved and loaded
        // through OctopclSerializer, then ApplicationEvents has PclLoader load the databases again.
        [Fact]
        public void SceneHoldingAPointCloudIsSavedAndLoadedWithItsDatabase()
        {
            string db = Path.Combine(m_Dir, "cloud.db");
            File.WriteAllLines(db, new[] { "0 0 0 255 0 0", "1 0 0 0 255 0", "0 2 0 0 0 255" });
            var scene = new GameObject("Scene");
            var pcl = new GameObject("PclLoader").AddComponent<PclLoader>();
            pcl.sceneObjects = scene;
            pcl.ImportPointCloud(db);
            var cloud = scene.GetComponentInChildren<cysario.unity.OctopclTreeServer>();
            Assert.Equal(3, cloud.points.Count);
            cloud.GetComponent<cysario.unity.OctopclAppearance>().splatSize = 2.5f;

            var saver = Loader(scene, "cloud.xbf", typeof(OctopclSerializer));
            Assert.True(FramePump.Run(() => saver.SaveSceneObjectsAsync(), () => m_Saved.Count > 0));
            var empty = new GameObject("Empty");
            var loader = Loader(empty, "cloud.xbf", typeof(OctopclSerializer));
            Assert.True(FramePump.Run(() => loader.LoadSceneObjectsAsync(), () => m_PostLoaded > 0));
            pcl.LoadPointcloudDatabases(loader.LoadedScenePart, loader.scenePath);

            var loaded = Assert.Single(empty.GetComponentsInChildren<cysario.unity.OctopclTreeServer>());
            Assert.Equal("cloud", loaded.name);
            Assert.Equal(db, loaded.filePath);
            Assert.Equal(cloud.points, loaded.points);
            var appearance = Assert.Single(loaded.GetComponents<cysario.unity.OctopclAppearance>());
            Assert.Equal((cysario.unity.Appearance.DEFAULT_WHITE, 2.5f), (appearance.appearance, appearance.splatSize));
            Assert.Equal(Enumerable.Repeat(Color.white, 3), appearance.pointColors);
            Assert.NotNull(loaded.GetComponent<cysario.unity.OctopclTreeCollider>());
            Assert.Single(loaded.pc_pool.pooledObjects);
        }

        [Fact]
        public void AFileThatIsNotASceneIsRefused()
        {
            File.WriteAllText(Path.Combine(m_Dir, "notes.xbf"), "just some text, not a scene");
            var root = new GameObject("Root");
            var loader = Loader(root, "notes.xbf");
            FramePump.Run(() => loader.LoadSceneObjectsAsync(), () => m_PostLoaded > 0);
            Assert.Equal(new[] { false }, m_Loaded);
            Assert.Equal(1, m_PostLoaded);
            Assert.Equal(0, root.transform.childCount);
        }
    }
}
