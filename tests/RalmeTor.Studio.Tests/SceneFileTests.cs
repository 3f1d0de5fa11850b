using System.IO;
using System.Linq;
using RalmeTor.Core;
using RalmeTor.Studio.UI;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    /// <summary>Scenes saved and loaded with the main menu's SceneLoaderPopup (the scene's SceneLoader and its plugin serializers).</summary>
    [Collection("Unity host")]
    public class SceneFileTests : StudioStart
    {
        /// <summary>The scene objects as the tests compare them: names, places, meshes, rigid bodies and joints.</summary>
        static string Shape(Transform t, string indent = "")
        {
            var rb = t.GetComponent<XdeRigidBody>();
            string s = indent + t.name + " " + t.localPosition + " " + t.GetComponent<MeshFilter>()?.sharedMesh?.vertexCount
                + (rb != null ? " mass " + rb.mass + " " + KinematicsManager.GetPartType(t) : "") + "\n";
            foreach (Transform c in t) s += Shape(c, indent + " ");
            return s;
        }

        // A Cube, a Sphere under it (a mesh of 128+ vertices) and a physical Cylinder with its mass
        // set are saved (the popup's save button), deleted (MainMenu's delete all) and loaded back equal.
        [Fact]
        public void SceneWithAPhysicalPartSavesAndLoadsBackEqual()
        {
            Start(Mode.PREPARATION);
            var objects = Find<ObjectManager>();
            Primitive(PrimitiveType.Cube);
            Primitive(PrimitiveType.Sphere);
            objects.UnselectTarget();
            Primitive(PrimitiveType.Cylinder).localPosition = new Vector3(1, 0, 0);
            Physicalize(KinematicsManager.PartType.MOBILE);
            var kinematics = Open<KinematicsPopup>("PreparationMenu");
            Type(kinematics, "Mass/MassValue", "2.5");
            Click(kinematics, "CloseButton");
            string saved = Shape(objects.sceneObjects.transform);
            Assert.Contains("Cylinder (1.00, 0.00, 0.00) 100 mass 2.5 MOBILE", saved);

            var popup = Save(Path.Combine(Dir, "cell.xbf"));
            Assert.Null(objects.CurrentTarget); // ApplicationEvents drops the selection while the scene saves
            StudioScenes.Click("GUI/MainMenu/DeleteAllButton");
            Assert.Null(objects.sceneObjects.transform.Find("Cube"));
            Load(popup, Path.Combine(Dir, "cell.xbf"));

            Assert.Equal(saved, Shape(objects.sceneObjects.transform));
            Assert.StartsWith("Loading complete", Text(popup, "LoaderFinished/LoadingMessage").text);
        }

        // A Cube (its box collider, resized) that also holds a mesh collider, saved and loaded back: the cube has its
        // box collider of that size again beside its mesh collider
        [Fact]
        public void APartWithABoxAndAMeshColliderLoadsBackWithBoth()
        {
            Start(Mode.PREPARATION);
            var objects = Find<ObjectManager>();
            var cube = Primitive(PrimitiveType.Cube);
            cube.GetComponent<BoxCollider>().size = new Vector3(2, 1, 1);
            cube.gameObject.AddComponent<MeshCollider>(); // as a part of an imported model holds it

            var popup = Save(Path.Combine(Dir, "colliders.xbf"));
            StudioScenes.Click("GUI/MainMenu/DeleteAllButton");
            Load(popup, Path.Combine(Dir, "colliders.xbf"));

            var loaded = objects.sceneObjects.transform.Find("Cube");
            Assert.Equal(new Vector3(2, 1, 1), loaded.GetComponent<BoxCollider>()?.size);
            Assert.NotNull(loaded.GetComponent<MeshCollider>());
        }

        // A disabled button in the scene (Unity's default colours), saved and loaded back: it keeps the default disabled
        // colour (half transparent grey, not fully transparent), selected colour and fade, which the file does not hold
        [Fact]
        public void ALoadedDisabledButtonKeepsTheDefaultDisabledColour()
        {
            Start(Mode.PREPARATION);
            var objects = Find<ObjectManager>();
            var button = new GameObject("StopButton").AddComponent<UnityEngine.UI.Button>();
            button.transform.SetParent(objects.sceneObjects.transform);
            button.interactable = false;

            var popup = Save(Path.Combine(Dir, "button.xbf"));
            StudioScenes.Click("GUI/MainMenu/DeleteAllButton");
            Load(popup, Path.Combine(Dir, "button.xbf"));

            var loaded = objects.sceneObjects.transform.Find("StopButton").GetComponent<UnityEngine.UI.Button>();
            var colours = UnityEngine.UI.ColorBlock.defaultColorBlock;
            Assert.Equal((false, colours.disabledColor, colours.selectedColor, colours.fadeDuration),
                (loaded.interactable, loaded.colors.disabledColor, loaded.colors.selectedColor, loaded.colors.fadeDuration));
        }

        // PclLoaderPopup imports a database (PclLoader); the scene is saved and loaded through
        // OctopclSerializer, then ApplicationEvents has PclLoader load the databases again.
        [Fact]
        public void SceneHoldingAPointCloudIsSavedAndLoadedWithItsDatabase()
        {
            string db = Path.Combine(Dir, "cloud.db");
            File.WriteAllLines(db, new[] { "0 0 0 255 0 0", "1 0 0 0 255 0", "0 2 0 0 0 255" });
            Start(Mode.PREPARATION);
            var objects = Find<ObjectManager>();
            var pcl = Open<PclLoaderPopup>("MainMenu");
            Field(pcl, "LoaderIdle/FileName").text = db; // the dialog's answer
            Click(pcl, "LoaderIdle/ImportButton");
            Host.Step();
            var cloud = objects.sceneObjects.GetComponentInChildren<cysario.unity.OctopclTreeServer>();
            cloud.GetComponent<cysario.unity.OctopclAppearance>().splatSize = 2.5f;

            var popup = Save(Path.Combine(Dir, "cloud.xbf"));
            StudioScenes.Click("GUI/MainMenu/DeleteAllButton");
            Load(popup, Path.Combine(Dir, "cloud.xbf"));

            var loaded = Assert.Single(objects.sceneObjects.GetComponentsInChildren<cysario.unity.OctopclTreeServer>());
            Assert.Equal(("cloud", db), (loaded.name, loaded.filePath));
            Assert.Equal(cloud.points, loaded.points);
            var appearance = Assert.Single(loaded.GetComponents<cysario.unity.OctopclAppearance>());
            Assert.Equal((cysario.unity.Appearance.DEFAULT_WHITE, 2.5f), (appearance.appearance, appearance.splatSize));
            Assert.NotNull(loaded.GetComponent<cysario.unity.OctopclTreeCollider>());
        }

        // Two databases imported (PclLoaderPopup); PclPopup's scroll up to the second cloud, the popup closed and reopened
        // -> the second cloud stays selected
        [Fact]
        public void PclPopupKeepsTheLastCloudSelectedWhenReopened()
        {
            Start(Mode.PREPARATION);
            foreach (string name in new[] { "first", "second" })
            {
                string db = Path.Combine(Dir, name + ".db");
                File.WriteAllLines(db, new[] { "0 0 0 255 0 0", "1 0 0 0 255 0" });
                var loader = Open<PclLoaderPopup>("MainMenu");
                Field(loader, "LoaderIdle/FileName").text = db; // the dialog's answer
                Click(loader, "LoaderIdle/ImportButton");
                Host.Step();
                Click(loader, "CloseButton");
            }
            var popup = Open<PclPopup>("PreparationMenu");
            Click(popup, "Container/Title/ScrollUpButton");
            Assert.StartsWith("Point Cloud n\u00b02/2", Text(popup, "Container/Title/Target").text);
            Click(popup, "CloseButton");
            popup = Open<PclPopup>("PreparationMenu");
            Assert.StartsWith("Point Cloud n\u00b02/2", Text(popup, "Container/Title/Target").text);
        }

        // A scene file of the older 7.1 format, as kept from an earlier version: one object, then a configuration
        // record (3 bytes of content) for an object the file does not hold; it loads, its object in the scene
        [Fact]
        public void AnOldSceneWithASettingForAMissingObjectLoads()
        {
            var b = new byte[128];
            int o = xde_types.xde_float.serialize(b, 7.1f, 0);
            o += xde_types.xde_int.serialize(b, 0, o); // object: version, id, tag, name, static, active
            o += xde_types.xde_int.serialize(b, 1, o);
            o += xde_types.xde_string.serialize(b, "Untagged", o);
            o += xde_types.xde_string.serialize(b, "OldPart", o);
            o += xde_types.xde_bool.serialize(b, false, o);
            o += xde_types.xde_bool.serialize(b, true, o);
            o += xde_types.xde_int.serialize(b, 0, o); // its transform
            o += xde_types.xde_vector3f.serialize(b, Vector3.zero, o);
            o += xde_types.xde_quaternionf.serialize(b, Quaternion.identity, o);
            o += xde_types.xde_vector3f.serialize(b, Vector3.one, o);
            foreach (int i in new[] { 0, 0, 0, 999, 5, 3 }) // no component, no child; setting: version, object, component, size
                o += xde_types.xde_int.serialize(b, i, o);
            File.WriteAllBytes(Path.Combine(Dir, "old.xbf"), b.Take(o + 3).ToArray());
            Start(Mode.PREPARATION);
            var objects = Find<ObjectManager>();

            Load(Open<SceneLoaderPopup>("MainMenu"), Path.Combine(Dir, "old.xbf"));

            Assert.Contains(objects.sceneObjects.GetComponentsInChildren<Transform>(), t => t.name == "OldPart");
        }

        // A 7.1 scene file of one part with a mesh collider, then two settings records for it as the 7.1 mesh collider
        // serializer writes them (dilation 0.25, then 0.5): it loads, the part with the second one's dilation
        [Fact]
        public void AnOldSceneWithTwoMeshColliderSettingsLoadsTheSecond()
        {
            Start(Mode.PREPARATION);
            var serializer = new SerializerV7.XdeMeshColliderSerializer();
            var source = new GameObject("Source").AddComponent<XdeMeshCollider>();
            var b = new byte[256];
            int o = xde_types.xde_float.serialize(b, 7.1f, 0);
            o += Old71Object(b, o, 1, "OldPart", 20, 0); // the mesh collider, no child
            foreach (double dilation in new[] { 0.25, 0.5 })
            {
                source.dilation = dilation;
                foreach (int i in new[] { 0, 1, 20, serializer.Size(source) }) // setting: version, object, component, size
                    o += xde_types.xde_int.serialize(b, i, o);
                o += serializer.Serialize(b, source, o);
            }
            File.WriteAllBytes(Path.Combine(Dir, "old.xbf"), b.Take(o).ToArray());
            UnityEngine.Object.Destroy(source.gameObject);
            var objects = Find<ObjectManager>();

            Load(Open<SceneLoaderPopup>("MainMenu"), Path.Combine(Dir, "old.xbf"));

            var part = objects.sceneObjects.GetComponentsInChildren<Transform>().Single(t => t.name == "OldPart");
            Assert.Equal(0.5, part.GetComponent<XdeMeshCollider>().dilation);
        }

        // A 7.1 scene file of a UI panel holding a label anchored and pivoted at its lower left corner, the label's settings
        // record as the 7.1 rect serializer writes it: the label loads where it was, on the panel's corner
        [Fact]
        public void AnOldSceneWithAnAnchoredLabelLoadsItInPlace()
        {
            Start(Mode.PREPARATION);
            var panel = new GameObject("Panel", typeof(RectTransform)).transform;
            var label = (RectTransform)new GameObject("Label", typeof(RectTransform)).transform;
            label.SetParent(panel);
            label.anchorMin = label.anchorMax = label.pivot = Vector2.zero;
            label.sizeDelta = new Vector2(30, 10);
            label.anchoredPosition = new Vector2(10, 20);
            var b = new byte[512];
            int o = xde_types.xde_float.serialize(b, 7.1f, 0);
            o += Old71Object(b, o, 1, "OldPanel", 24, 1); // the rect, one child
            o += Old71Object(b, o, 2, "OldLabel", 24, 0);
            var serializer = new SerializerV7.RectTransformSerializer();
            foreach (int i in new[] { 0, 2, 24, serializer.Size(label) }) // setting: version, object, component, size
                o += xde_types.xde_int.serialize(b, i, o);
            o += serializer.Serialize(b, label, o);
            File.WriteAllBytes(Path.Combine(Dir, "old.xbf"), b.Take(o).ToArray());
            Vector3 position = label.position;
            Assert.Equal(new Vector3(-40, -30, 0), position);
            UnityEngine.Object.Destroy(panel.gameObject);
            var objects = Find<ObjectManager>();

            Load(Open<SceneLoaderPopup>("MainMenu"), Path.Combine(Dir, "old.xbf"));

            var loaded = (RectTransform)objects.sceneObjects.GetComponentsInChildren<Transform>().Single(t => t.name == "OldLabel");
            Assert.Equal((position, Vector2.zero, new Vector2(30, 10)), (loaded.position, loaded.anchorMin, loaded.sizeDelta));
        }

        // A 4.0 scene file of a mobile part in a collision monitor's first group (CollisionMonitorPopup), with the records of
        // the monitor's rules and of the part's body as the 4.0 serializers write them: the loaded part is in that group
        [Fact]
        public void AnOldSceneKeepsAPartInItsCollisionMonitorsGroup()
        {
            Start(Mode.PREPARATION);
            var objects = Find<ObjectManager>();
            Primitive(PrimitiveType.Cube);
            Physicalize(KinematicsManager.PartType.MOBILE);
            var monitors = Open<CollisionMonitorPopup>("PreparationMenu");
            Click(monitors, "None/CreateButton");
            ClickInView(new Vector3(0, 0, -0.05f));
            Click(monitors, "Valid/Target/Valid/AddTargets1Button");
            Click(monitors, "CloseButton");
            var body = objects.sceneObjects.GetComponentInChildren<XdeRigidBody>();
            var rules = Find<RalmeTor.Core.Collision.XdeAdditionalRules>();
            Assert.Contains(rules.rules[0].groups[0], body.collisionGroups);
            var b = new byte[1024];
            int o = xde_types.xde_float.serialize(b, 4.0f, 0);
            o += OldObject(b, o, body.gameObject, 5, 1);
            o += OldObject(b, o, rules.gameObject, 11, 0);
            o += OldSetting(b, o, rules, 11, new SerializerV4.XdeAdditionalRulesSerializer());
            o += OldSetting(b, o, body, 5, new SerializerV4.XdeRigidBodySerializer());
            File.WriteAllBytes(Path.Combine(Dir, "old.xbf"), b.Take(o).ToArray());
            StudioScenes.Click("GUI/MainMenu/DeleteAllButton");

            Load(Open<SceneLoaderPopup>("MainMenu"), Path.Combine(Dir, "old.xbf"));

            var loadedRules = objects.sceneObjects.GetComponentsInChildren<RalmeTor.Core.Collision.XdeAdditionalRules>().Single(r => r != rules);
            var loadedBody = objects.sceneObjects.GetComponentsInChildren<XdeRigidBody>().Single(r => r != body);
            Assert.Contains(loadedRules.rules[0].groups[0], loadedBody.collisionGroups);
        }

        // A 4.0 scene file of an assembly scenario of two placings, the second depending on the first, with the scenario's
        // record as the 4.0 scenario serializer writes it: it loads with both steps, the second still depending on the first
        [Fact]
        public void AnOldSceneKeepsItsScenariosStepsAndTheirOrder()
        {
            Start(Mode.PREPARATION);
            var scenario = new GameObject("Scenario").AddComponent<RalmeTor.Assembly.XdeAsbScenario>();
            scenario.setStepsFromHierarchy = false;
            var first = new GameObject("First").AddComponent<RalmeTor.Assembly.XdeAsbPlacing>();
            var second = new GameObject("Second").AddComponent<RalmeTor.Assembly.XdeAsbPlacing>();
            second.dependencies.Add(first);
            scenario.steps.AddRange(new RalmeTor.Assembly.XdeAsbStep[] { first, second });
            var b = new byte[1024];
            int o = xde_types.xde_float.serialize(b, 4.0f, 0);
            o += OldObject(b, o, scenario.gameObject, 15, 2);
            o += OldObject(b, o, first.gameObject, 14, 0);
            o += OldObject(b, o, second.gameObject, 14, 0);
            o += OldSetting(b, o, scenario, 15, new SerializerV4.XdeAsbScenarioSerializer());
            File.WriteAllBytes(Path.Combine(Dir, "old.xbf"), b.Take(o).ToArray());
            var objects = Find<ObjectManager>();

            Load(Open<SceneLoaderPopup>("MainMenu"), Path.Combine(Dir, "old.xbf"));

            var loaded = objects.sceneObjects.GetComponentInChildren<RalmeTor.Assembly.XdeAsbScenario>();
            Assert.Equal(new[] { "First", "Second" }, loaded.steps.Select(s => s.name));
            Assert.Same(loaded.steps[0], loaded.steps[1].dependencies.Single());
        }

        /// <summary>An object of a 7.1 scene file: version, id, tag, name, static, active, transform at the origin, one component of no content and its children's count.</summary>
        static int Old71Object(byte[] b, int o, int id, string name, int component, int children)
        {
            int start = o;
            foreach (int i in new[] { 0, id })
                o += xde_types.xde_int.serialize(b, i, o);
            o += xde_types.xde_string.serialize(b, "Untagged", o);
            o += xde_types.xde_string.serialize(b, name, o);
            o += xde_types.xde_bool.serialize(b, false, o);
            o += xde_types.xde_bool.serialize(b, true, o);
            o += xde_types.xde_int.serialize(b, 0, o);
            o += xde_types.xde_vector3f.serialize(b, Vector3.zero, o);
            o += xde_types.xde_quaternionf.serialize(b, Quaternion.identity, o);
            o += xde_types.xde_vector3f.serialize(b, Vector3.one, o);
            foreach (int i in new[] { 1, component, 0, children })
                o += xde_types.xde_int.serialize(b, i, o);
            return o - start;
        }

        /// <summary>An object of a 4.0 scene file: its id (the instance id), tag, name, static, active, transform, one component and its children's count.</summary>
        static int OldObject(byte[] b, int o, GameObject go, int component, int children)
        {
            int start = o;
            o += xde_types.xde_int.serialize(b, go.GetInstanceID(), o);
            o += xde_types.xde_string.serialize(b, "Untagged", o);
            o += xde_types.xde_string.serialize(b, go.name, o);
            o += xde_types.xde_bool.serialize(b, false, o);
            o += xde_types.xde_bool.serialize(b, true, o);
            o += SerializerV4.TransformSerializer.Serialize(b, go.transform, o);
            foreach (int i in new[] { 1, component, children })
                o += xde_types.xde_int.serialize(b, i, o);
            return o - start;
        }

        /// <summary>A settings record of a 4.0 scene file: the object's id, the component, then what the serializer writes.</summary>
        static int OldSetting<T>(byte[] b, int o, T comp, int component, SerializerV8.ComponentSerializer<T> serializer) where T : Component
        {
            int start = o;
            o += xde_types.xde_int.serialize(b, comp.gameObject.GetInstanceID(), o);
            o += xde_types.xde_int.serialize(b, component, o);
            return o + serializer.Serialize(b, comp, o) - start;
        }

        [Fact]
        public void AFileThatIsNotASceneIsRefused()
        {
            File.WriteAllText(Path.Combine(Dir, "notes.xbf"), "just some text, not a scene");
            Start(Mode.PREPARATION);
            var objects = Find<ObjectManager>();
            Primitive(PrimitiveType.Cube);
            var loaded = new System.Collections.Generic.List<bool>();
            Find<SceneLoader>().LoadingEnded += ok => loaded.Add(ok);

            Load(Open<SceneLoaderPopup>("MainMenu"), Path.Combine(Dir, "notes.xbf"));

            Assert.Equal(new[] { false }, loaded);
            Assert.NotNull(objects.sceneObjects.transform.Find("Cube"));
        }

        // A scene of a version older than those the Studio reads (3): its load is refused and ends, so the scene saves after
        [Fact]
        public void ASceneOfAnUnreadOldVersionIsRefusedAndTheSceneSavesAfter()
        {
            File.WriteAllBytes(Path.Combine(Dir, "old.xbf"), new byte[] { 3, 0, 0, 0, 0, 0, 0, 0 }); // version 3
            Start(Mode.PREPARATION);
            Primitive(PrimitiveType.Cube);
            var loaded = new System.Collections.Generic.List<bool>();
            Find<SceneLoader>().LoadingEnded += ok => loaded.Add(ok);
            var popup = Open<SceneLoaderPopup>("MainMenu");

            Load(popup, Path.Combine(Dir, "old.xbf"));

            Assert.Equal(new[] { false }, loaded);
            Click(popup, "CloseButton");
            Save(Path.Combine(Dir, "scene.xbf"));
        }
    }
}
