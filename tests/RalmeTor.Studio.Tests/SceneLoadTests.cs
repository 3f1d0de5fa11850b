using System.IO;
using System.Linq;
using RalmeTor.Core;
using RalmeTor.Studio.UI;
using RuntimeInspectorNamespace;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityStandIn;
using Xunit;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    /// <summary>Scenes saved and loaded again through the main menu's SceneLoaderPopup, then used in the 3D view.</summary>
    [Collection("Unity host")]
    public class SceneLoadTests : StudioStart
    {
        static ObjectManager Objects => Find<ObjectManager>();

        // Two cubes saved, deleted and loaded again: the loader's post-load pass gives them their colliders, so a click
        // in the 3D view on a loaded cube selects it
        [Fact]
        public void ALoadedPartHasItsColliderAndAClickInTheViewSelectsIt()
        {
            Start(Mode.PREPARATION);
            foreach (float x in new[] { -1f, 1f })
            {
                StudioScenes.Click("GUI/PreparationMenu/PrimitiveButtons/CubeButton");
                Objects.CurrentTarget.position = new Vector3(x, 0, 0);
                StudioScenes.Click("GUI/PreparationMenu/SelectionButtons/UnselectButton");
            }
            var popup = Save(Path.Combine(Dir, "cubes.xbf"));
            StudioScenes.Click("GUI/MainMenu/DeleteAllButton");
            Load(popup, Path.Combine(Dir, "cubes.xbf"));

            var right = Objects.sceneObjects.transform.GetChild(1);
            ClickInView(right.position - new Vector3(0, 0, 0.05f));
            Assert.Same(right, Objects.CurrentTarget);
        }

        // A fixed floor and a mobile box watched by a collision monitor (box in its first group, floor in its second), saved
        // and loaded twice: each body keeps its type's group (the scene's own) and its monitor group, no more, and the
        // monitor lists both; the loaded box set fixed holds the fixed group in place of the mobile one
        [Fact]
        public void ALoadedSceneKeepsEachBodysGroupsAndItsCollisionMonitorsGroups()
        {
            Start(Mode.PREPARATION);
            foreach (var (x, type) in new[] { (-1f, KinematicsManager.PartType.FIXED), (1f, KinematicsManager.PartType.MOBILE) })
            {
                StudioScenes.Click("GUI/PreparationMenu/SelectionButtons/UnselectButton");
                Primitive(PrimitiveType.Cube).position = new Vector3(x, 0, 0);
                Physicalize(type);
            }
            var monitors = Open<CollisionMonitorPopup>("PreparationMenu");
            Click(monitors, "None/CreateButton");
            ClickInView(new Vector3(1, 0, -0.05f));
            Click(monitors, "Valid/Target/Valid/AddTargets1Button");
            ClickInView(new Vector3(-1, 0, -0.05f));
            Click(monitors, "Valid/Target/Valid/AddTargets2Button");
            Click(monitors, "CloseButton");
            XdeRigidBody[] Bodies() => Objects.sceneObjects.GetComponentsInChildren<XdeRigidBody>();
            string Groups() => string.Join(" | ", Bodies().Select(b => string.Join(", ", b.collisionGroups.Select(g => g.name).OrderBy(n => n))));
            string groups = Groups();
            Assert.Equal("Collision Monitor group2, FIXED | Collision Monitor group1, MOBILE", groups);

            for (int i = 0; i < 2; i++)
            {
                var popup = Save(Path.Combine(Dir, "cell.xbf"));
                StudioScenes.Click("GUI/MainMenu/DeleteAllButton");
                Load(popup, Path.Combine(Dir, "cell.xbf"));
                Assert.Equal(groups, Groups());
                Click(popup, "CloseButton");
            }
            var kinematics = Find<KinematicsManager>();
            Assert.Equal(new[] { kinematics.collisionGroups[(int)KinematicsManager.PartType.FIXED], kinematics.collisionGroups[(int)KinematicsManager.PartType.MOBILE] },
                Bodies().Select(b => b.collisionGroups.Single(g => !g.name.StartsWith("Collision"))));
            monitors = Open<CollisionMonitorPopup>("PreparationMenu");
            Assert.Equal((Bodies()[1].name + "\n", Bodies()[0].name + "\n"), (Text(monitors, "Valid/Targets1Text").text, Text(monitors, "Valid/Targets2Text").text));
            Click(monitors, "CloseButton");

            ClickInView(new Vector3(1, 0, -0.05f));
            Physicalize(KinematicsManager.PartType.FIXED);
            Assert.Equal("Collision Monitor group1, FIXED", Groups().Split('|')[1].Trim());
        }

        // A UI panel in the scene holding a label anchored and pivoted at its lower left corner, saved, deleted and loaded
        // back: the label is where it was, on the panel's corner, with its anchors
        [Fact]
        public void ALoadedAnchoredLabelIsWhereItWasSaved()
        {
            Start(Mode.PREPARATION);
            var panel = new GameObject("Panel", typeof(RectTransform)).transform;
            panel.SetParent(Objects.sceneObjects.transform);
            var label = (RectTransform)new GameObject("Label", typeof(RectTransform)).transform;
            label.SetParent(panel);
            label.anchorMin = label.anchorMax = label.pivot = Vector2.zero;
            label.anchoredPosition = new Vector2(10, 20);
            Vector3 position = label.position;

            var popup = Save(Path.Combine(Dir, "label.xbf"));
            StudioScenes.Click("GUI/MainMenu/DeleteAllButton");
            Load(popup, Path.Combine(Dir, "label.xbf"));

            var loaded = (RectTransform)Objects.sceneObjects.transform.Find("Panel/Label");
            Assert.Equal((position, Vector2.zero), (loaded.position, loaded.anchorMin));
        }

        // PhysicsEnginePopup: a minimum of Gauss-Seidel iterations typed above the maximum; the scene saved and loaded back
        // -> the loaded solver settings are checked as the older formats' readers check them (the minimum set back to 10)
        [Fact]
        public void ALoadedSceneHasItsSolverSettingsChecked()
        {
            Start(Mode.PREPARATION);
            var physics = Open<PhysicsEnginePopup>("PreparationMenu");
            Type(physics, "Gauss Seidel/MinValue", "20000");
            Click(physics, "CloseButton");
            var scene = Find<XdeScene>();
            Assert.Equal(20000, scene.gaussSeidelMinIter);

            Load(Save(Path.Combine(Dir, "solver.xbf")), Path.Combine(Dir, "solver.xbf"));

            Assert.Equal((10, 10000), (scene.gaussSeidelMinIter, scene.gaussSeidelMaxIter));
        }

        // A point cloud imported (PclLoaderPopup) and made fixed: its colliders' object, which is not saved, picked in the
        // hierarchy window and saved as a library part (LibraryLoaderPopup) writes a hierarchy of no object; loaded back onto
        // the cloud, the load reads the components' record that follows and completes
        [Fact]
        public void ALibraryPartOfAnUnsavedObjectLoadsBack()
        {
            string db = Path.Combine(Dir, "cloud.db");
            File.WriteAllLines(db, new[] { "0 0 0 255 0 0", "1 0 0 0 255 0" });
            Start(Mode.PREPARATION);
            var pcl = Open<PclLoaderPopup>("MainMenu");
            Field(pcl, "LoaderIdle/FileName").text = db; // the dialog's answer
            Click(pcl, "LoaderIdle/ImportButton");
            Host.Step();
            Click(pcl, "CloseButton");
            ClickRow("Hierarchy"); // the folded tree unfolded
            ClickRow("cloud");
            Physicalize(KinematicsManager.PartType.FIXED);
            ClickRow("pcl-colliders");
            var loader = Find<LibraryLoader>();
            var popup = Open<LibraryLoaderPopup>("MainMenu");
            loader.scenePath = Path.Combine(Dir, "colliders.xbf"); // the save dialog's answer
            bool? saved = null;
            loader.SavingEnded += ok => saved = ok;
            Click(popup, "LoaderIdle/SaveButton");
            Assert.True(Until(() => saved.HasValue) && saved.Value);
            Click(popup, "CloseButton");

            ClickRow("cloud");
            var loaded = new System.Collections.Generic.List<bool>();
            loader.LoadingEnded += ok => loaded.Add(ok);
            Click(Open<LibraryLoaderPopup>("MainMenu"), "LoaderIdle/LoadButton");
            Assert.True(Until(() => loaded.Count > 0));

            Assert.Equal(new[] { true }, loaded);
        }

        /// <summary>A click on the hierarchy window's row of the name.</summary>
        static void ClickRow(string name) => ClickRow(Find<StudioRuntimeHierarchy>().GetComponentsInChildren<HierarchyRow>().First(r => r.name == name));
    }
}
