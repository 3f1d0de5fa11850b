using System.IO;
using System.Linq;
using RalmeTor.Studio.UI;
using RuntimeInspectorNamespace;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    /// <summary>The menus' own buttons, the measure in the 3D view, the hierarchy window and the menus closing and freezing each other, from the program's start.</summary>
    [Collection("Unity host")]
    public class MenusAndHierarchyTests : StudioStart
    {
        static void Button(string path) => StudioScenes.Click("GUI/" + path);

        static ObjectManager Objects => Find<ObjectManager>();

        /// <summary>A primitive made with the preparation menu's button of its type (under the selected part), selected.</summary>
        static Transform Primitive(string type, Vector3 position)
        {
            Button("PreparationMenu/PrimitiveButtons/" + type + "Button");
            var part = Objects.CurrentTarget;
            part.position = position;
            return part;
        }

        /// <summary>In Preparation, two cubes 2 m apart in front of the camera (left, right), nothing selected.</summary>
        static (Transform, Transform) TwoCubes()
        {
            Start(Mode.PREPARATION);
            var left = Primitive("Cube", new Vector3(-1, 0, 0));
            Button("PreparationMenu/SelectionButtons/UnselectButton");
            var right = Primitive("Cube", new Vector3(1, 0, 0));
            Button("PreparationMenu/SelectionButtons/UnselectButton");
            return (left, right);
        }

        static bool Active(string path) => GameObject.Find("GUI/" + path) != null;

        // PreparationMenu's buttons: a primitive by type, duplicate, hide/show and disable/enable (each button swapped for
        // its other one), delete, the manipulation mode (again: none), unselect, delete all
        [Fact]
        public void PreparationMenuButtonsCreateDuplicateHideDisableAndDeleteParts()
        {
            Start(Mode.PREPARATION);
            var part = Primitive("Cylinder", Vector3.zero);
            Assert.Equal(("Cylinder", Objects.sceneObjects.transform), (part.name, part.parent));

            Button("PreparationMenu/EditButtons/DuplicateButton");
            var copy = Objects.CurrentTarget;
            Assert.NotSame(part, copy);
            Assert.Equal((part.parent, part.GetComponent<MeshFilter>().sharedMesh.name), (copy.parent, copy.GetComponent<MeshFilter>().sharedMesh.name));
            Button("PreparationMenu/ManipulationButtons/HideButton");
            Assert.Equal((false, false, true), (ObjectManager.IsObjectVisible(copy), Active("PreparationMenu/ManipulationButtons/HideButton"), Active("PreparationMenu/ManipulationButtons/ShowButton")));
            Button("PreparationMenu/ManipulationButtons/ShowButton");
            Assert.True(ObjectManager.IsObjectVisible(copy));
            Button("PreparationMenu/ManipulationButtons/DisableButton");
            Assert.Equal((false, true), (copy.gameObject.activeSelf, Active("PreparationMenu/ManipulationButtons/EnableButton")));
            Button("PreparationMenu/ManipulationButtons/EnableButton");
            Assert.True(copy.gameObject.activeSelf);
            Button("PreparationMenu/EditButtons/DeleteButton");
            Assert.True(copy == null && part != null && Objects.CurrentTarget == null);

            Button("PreparationMenu/ManipulationButtons/RotationButton");
            Assert.Equal(ObjectManager.ManipulationMode.ROTATION, Objects.ManipMode);
            Button("PreparationMenu/ManipulationButtons/RotationButton");
            Assert.Equal(ObjectManager.ManipulationMode.NONE, Objects.ManipMode);
            Primitive("Sphere", Vector3.right);
            Button("PreparationMenu/SelectionButtons/UnselectButton");
            Assert.Null(Objects.CurrentTarget);
            Button("PreparationMenu/EditButtons/DeleteAllButton");
            Assert.Empty(Objects.sceneObjects.GetComponentsInChildren<MeshFilter>());
        }

        // PreparationMenu's hierarchy moves (up to the part holding the selected one, down, right and left to its
        // siblings), the camera recentred on the part and a group recentred on its parts (its undo button: HandlesTests)
        [Fact]
        public void PreparationMenuButtonsWalkTheHierarchyAndRecenter()
        {
            Start(Mode.PREPARATION);
            var first = Primitive("Cube", new Vector3(-1, 0, 0));
            var child = Primitive("Sphere", new Vector3(-1, 0.5f, 0));
            Assert.Same(first, child.parent);
            Button("PreparationMenu/EditButtons/MoveUpButton");
            Assert.Same(first, Objects.CurrentTarget);
            Button("PreparationMenu/EditButtons/MoveDownButton");
            Assert.Same(child, Objects.CurrentTarget);
            Button("PreparationMenu/SelectionButtons/UnselectButton");
            var second = Primitive("Cube", new Vector3(1, 0, 0));
            Button("PreparationMenu/EditButtons/MoveLeftButton");
            Assert.Same(first, Objects.CurrentTarget);
            Button("PreparationMenu/EditButtons/MoveRightButton");
            Assert.Same(second, Objects.CurrentTarget);

            // a part of parts, as a loaded file gives one: a part clicked in the 3D view, then the part holding it
            var group = new GameObject("Group").transform;
            group.SetParent(Objects.sceneObjects.transform);
            var parts = new[] { -0.5f, 0.5f }.Select(x => { var p = GameObject.CreatePrimitive(PrimitiveType.Cube).transform; p.localScale = Vector3.one * 0.1f; p.SetParent(group); p.position = new Vector3(x, -0.5f, 0); return p; }).ToArray();
            ClickInView(parts[0].position - new Vector3(0, 0, 0.05f));
            Button("PreparationMenu/EditButtons/MoveUpButton");
            Assert.Same(group, Objects.CurrentTarget);
            Button("PreparationMenu/EditButtons/RecenterTargetButton");
            Assert.Equal((new Vector3(0, -0.5f, 0), new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0)), (group.position, parts[0].position, parts[1].position));

            ClickInView(second.position - new Vector3(0, 0, 0.05f));
            Button("PreparationMenu/EditButtons/RecenterCameraButton");
            var camera = Camera.main.transform;
            Assert.True(Vector3.Cross(camera.forward, (second.position - camera.position).normalized).magnitude < 1e-4f, "camera at " + camera.position + " looking " + camera.forward);
        }

        // MainMenu's delete all; in Reporting, ReportMenu's screenshot: a report item whose image is written, shown in the menu's panel
        [Fact]
        public void MainMenuDeletesAllAndReportMenuTakesAScreenshot()
        {
            Start(Mode.PREPARATION);
            Primitive("Cube", Vector3.zero);
            Button("MainMenu/DeleteAllButton");
            Assert.Empty(Objects.sceneObjects.GetComponentsInChildren<MeshFilter>());

            Button("ApplicationMenu/ReportingButton");
            Host.Step(2);
            var reports = Find<ReportManager>();
            reports.screenshotPath = Dir; // the folder the report's folder dialog returns
            Button("ScreenshotButton");
            var item = Assert.Single(reports.items);
            Assert.True(Until(() => File.Exists(item.screenshotPath)));
            Assert.True(Until(() => Active("ReportMenu/ScreenshotPanel")));
            Assert.Equal(Dir, GameObject.Find("GUI/ReportMenu/ScreenshotPanel/ScreenshotPath").GetComponent<Text>().text);
        }

        // MEASURE (the preparation menu's measure button): two clicks in the 3D view on two parts 2 m apart give a measure of 2000 mm
        [Fact]
        public void TwoClicksInMeasureModeShowTheDistanceBetweenTwoParts()
        {
            var (left, right) = TwoCubes();
            Button("PreparationMenu/ManipulationButtons/MeasureButton");
            Assert.Equal(ObjectManager.ManipulationMode.MEASURE, Objects.ManipMode);

            // the centres of the faces the camera sees
            ClickInView(left.position - new Vector3(0, 0, 0.05f));
            ClickInView(right.position - new Vector3(0, 0, 0.05f));

            var measure = Assert.Single(Object.FindObjectsOfType<TextMesh>());
            Assert.Equal(("Measure Text", "2000 mm"), (measure.name, measure.text));
            Assert.False(Objects.IsMeasuring);
        }

        // The hierarchy window: unfolded, a row per part; a part clicked in the 3D view is its selection, a row clicked
        // selects its part (TransformPopup shows it), a double-click recentres the camera on it
        [Fact]
        public void TheHierarchyListsThePartsSelectsAClickedRowAndRecentresOnADoubleClickedOne()
        {
            var (left, right) = TwoCubes();
            var hierarchy = Find<StudioRuntimeHierarchy>();
            HierarchyRow Row(Transform part) => hierarchy.GetComponentsInChildren<HierarchyRow>().Single(r => r.name == part.name);

            ClickRow(hierarchy.GetComponentsInChildren<HierarchyRow>().Single()); // the folded tree's one row unfolds it
            Host.Step();
            Assert.Equal(new[] { left.name, right.name }, Objects.sceneObjects.GetComponentsInChildren<MeshFilter>().Select(f => Row(f.transform).name));
            ClickInView(left.position);
            Assert.Equal((left, left), (Objects.CurrentTarget, hierarchy.CurrentSelection));

            var transform = Open<TransformPopup>("PreparationMenu");
            ClickRow(Row(right));
            Assert.Equal((right, "1"), (Objects.CurrentTarget, Field(transform, "Container/Position/ValueX").text));
            ClickRow(Row(left));
            ClickRow(Row(left), 2);
            var camera = Camera.main.transform;
            Assert.Same(left, Objects.CurrentTarget);
            Assert.True(Vector3.Cross(camera.forward, (left.position - camera.position).normalized).magnitude < 1e-4f, "camera at " + camera.position + " looking " + camera.forward);
        }

        // Opening the home popup closes the main menu's scene loader and the preparation menu's PrimitivesPopup, and opening
        // the loader again closes the home popup; while a scene loads, the main menu freezes its own, the application and
        // preparation menus' buttons, given back once loaded; while KinematicsPopup picks a part's parent, the preparation
        // menu freezes them (its selection buttons kept) and closes the other menus' popups
        [Fact]
        public void OpeningAPopupClosesTheOtherMenusAndALoadingSceneFreezesThem()
        {
            Start(Mode.PREPARATION);
            var loaderPopup = Open<SceneLoaderPopup>("MainMenu");
            Button("ApplicationMenu/HomeButton");
            var home = Find<HomePopup>();
            Assert.Equal((true, false), (home.IsOpen, loaderPopup.IsOpen));
            Open<SceneLoaderPopup>("MainMenu");
            Assert.False(home.IsOpen);
            Button("MainMenu/PopupButtons/SceneButton"); // closed again
            var primitives = Open<PrimitivesPopup>("PreparationMenu");
            Button("ApplicationMenu/HomeButton");
            Assert.Equal((true, false), (home.IsOpen, primitives.IsOpen));
            Button("ApplicationMenu/HomeButton"); // closed again

            Primitive("Cube", Vector3.zero);
            string file = Path.Combine(Dir, "scene.xbf");
            var popup = Save(file);
            Button[] others = new[] { "ApplicationMenu/HomeButton", "MainMenu/DeleteAllButton", "PreparationMenu/EditButtons/DeleteButton" }.Select(b => GameObject.Find("GUI/" + b).GetComponent<Button>()).ToArray();
            bool[] whileLoading = null;
            Find<SceneLoader>().LoadingStarted += () => whileLoading = others.Select(b => b.enabled).ToArray();
            Load(popup, file);
            Assert.Equal(new[] { false, false, false }, whileLoading);
            Assert.All(others, b => Assert.True(b.enabled));

            Primitive("Cube", Vector3.zero);
            Physicalize(KinematicsManager.PartType.HINGE); // its parent panel shown
            var kinematics = Open<KinematicsPopup>("PreparationMenu");
            Assert.True(popup.IsOpen); // the main menu's loader, open beside it
            Click(kinematics, "Parent/ParentIdle/ChooseButton"); // the parent is picked
            var unselect = GameObject.Find("GUI/PreparationMenu/SelectionButtons/UnselectButton").GetComponent<Button>();
            Assert.Equal((false, false, false, true, false), (others[0].enabled, others[1].enabled, others[2].enabled, unselect.enabled, popup.IsOpen));
            Click(kinematics, "Parent/ParentChoose/CancelButton");
            Assert.All(others, b => Assert.True(b.enabled));
        }
    }
}
