/*
 * Drives the launcher and the unsaved-state marker end to end through a main scene built in a temp
 * root that belongs to one test, using the helpers of SceneJobTests, SessionViewer and the other
 * test classes to click, type and step the host. The launcher test writes the metadata through the
 * panel and reads it back from the file with ProjectMetadataSerializer. It then builds the scene
 * again on the same root to check that the values survive. The two dirty-state tests watch the top
 * bar's project-name text and save before each change, so each change is judged from a clean
 * state. Dispose clears the thread's synchronization context so that a context left by one test
 * does not carry into the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using GARTATRO.RuntimeEditor;
using TMPro;
using UnityEngine;
using UnityStandIn;
using Xunit;
using XRTwin.Example;
using XRTwin.UI.Inspector;

namespace XRTwin.Tests
{
    /// <summary>
    /// The launcher and unsaved-state jobs: the launcher panel's edits kept in the project's
    /// metadata (and an empty folder not listed), a part added, renamed or deleted marking the
    /// project unsaved in the top bar, a save marking it saved; the list showing an edited
    /// name at once, and each other change the data model reports marking the project unsaved.
    /// </summary>
    public class LauncherAndUnsavedTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own projects root under the temp folder, named with a GUID
        /// in "N" form (32 hex digits, no dashes), so runs never share projects.
        /// </summary>
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "xrtwin-launcher-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => SynchronizationContext.SetSynchronizationContext(null);

        /// <summary>
        /// The panel is looked up including inactive objects (the true argument), because it can be
        /// hidden until an item is picked; Single fails the test unless there is exactly one.
        /// </summary>
        internal static XRTwin.UI.XRTwinLauncherItemInfo Panel => UnityEngine.Object.FindObjectsOfType<XRTwin.UI.XRTwinLauncherItemInfo>(true).Single();

        /// <summary>
        /// Finds the launcher list entry whose item carries the project's Guid; Single fails when
        /// the project is missing or listed twice.
        /// </summary>
        private static GameObject Item(XRTwinProject p_project) =>
            UnityEngine.Object.FindObjectOfType<XRLauncherController>().Items.Single(p_item => p_item.Item.Guid == p_project.Guid).gameObject;

        internal static void Pick(XRTwinProject p_project) => SceneJobTests.Click(Item(p_project));

        [Fact]
        public void TheLauncherPanelsEditsAreKeptInTheProjectsMetadataAndAnEmptyFolderIsNotListed()
        {
            // The project is created on a scene built at m_root, so its metadata file lives under
            // m_root and the later Build on the same root lists it again.
            XRTwinProject l_project = SceneJobTests.CreateProject(SceneJobTests.Build(m_root));
            // The typed values are matched by index to l_fields below (Name, Author, Description,
            // Tags) and compared in that order on read-back.
            string[] l_typed = { "Conveyor v2", "D. Petit", "Line 3 conveyor", "conveyor" };
            Pick(l_project);
            // The edit toggle is clicked twice: the first click opens the fields for typing, and
            // the second ends the edit, which, as the read that follows shows, writes the metadata
            // file.
            GameObject l_edit = Panel.transform.Find("m_editToggle").gameObject;

            SceneJobTests.Click(l_edit);
            TMP_InputField[] l_fields = { Panel.Name, Panel.Author, Panel.Description, Panel.Tags };
            for (int l_i = 0; l_i < l_fields.Length; l_i++)
                SessionViewer.Type(l_fields[l_i], l_typed[l_i]);
            SceneJobTests.Click(l_edit);
            // The check reads the file itself rather than the in-memory project, so the assertion
            // proves the edit reached the disk.
            XRTwinProjectMetadata l_saved = ProjectMetadataSerializer.Read(l_project.MetadataPath);
            Assert.Equal(l_typed, new[] { l_saved.Name, l_saved.Author, l_saved.Description, l_saved.Tags });
            // The list shows the new name at once.
            Assert.Equal(l_typed[0], Item(l_project).transform.Find("m_name").GetComponent<TMP_Text>().text);

            // A restart (the scene built anew) on the same projects folder, which now holds an empty folder too.
            Directory.CreateDirectory(Path.Combine(m_root, "Projects", Guid.NewGuid().ToString()));
            // The new scene scans the same root. Assert.Single on the items then shows that the
            // empty GUID-named folder produced no entry and that only the real project is listed.
            SceneJobTests.Build(m_root);
            Assert.Equal(l_project.Guid, Assert.Single(UnityEngine.Object.FindObjectOfType<XRLauncherController>().Items).Item.Guid);
            Pick(l_project);
            // After the project is picked in the rebuilt scene, the panel's fields hold the values
            // loaded from disk, in the typed order.
            Assert.Equal(l_typed, new[] { Panel.Name, Panel.Author, Panel.Description, Panel.Tags }.Select(p_field => p_field.text));
        }

        [Fact]
        public void AddingRenamingOrDeletingAPartMarksTheProjectUnsavedAndSavingMarksItSaved()
        {
            MainScene l_scene = SceneJobTests.Build(m_root);
            SceneJobTests.OpenNewProject(l_scene);
            // A new project's title reads "Unknown" and gains a trailing "*" while it has unsaved
            // changes, so the asterisk is what every assertion here tracks.
            TMP_Text l_title = l_scene.TopBar.transform.Find("m_projectName").GetComponent<TMP_Text>();
            InspectorHeader l_header = UnityEngine.Object.FindObjectsOfType<InspectorHeader>(true).Single();
            // The local Save clicks the top bar's save button, then steps the host until the
            // asterisk is gone, because the title is not cleared in the same step as the click.
            void Save()
            {
                SceneJobTests.Click(l_scene.TopBar.SaveButton.gameObject);
                SceneJobTests.RunUntil(() => l_title.text == "Unknown");
            }
            // Five host steps let the freshly opened project settle, so the clean "Unknown" is
            // checked before any change is made.
            Host.Step(5);
            Assert.Equal("Unknown", l_title.text);

            Transform l_part = SceneJobTests.Primitive(l_scene, Vector3.zero);
            Assert.Equal("Unknown*", l_title.text);
            Save();
            SceneJobTests.EnterSceneWindow();
            // Clicking on the part selects it, so the inspector header's string editor holds its
            // name; typing "Pump" there renames the part, and the rename alone makes the project
            // dirty again after the previous save.
            NavigationSettingsTests.Pointer(l_scene, l_part.position, true);
            SessionViewer.Type(l_header.transform.Find("m_stringEditor").GetComponent<StringEditor>().Input, "Pump");
            Assert.Equal(("Pump", "Unknown*"), (l_part.name, l_title.text));
            Save();
            // The header's Delete button removes the selected part; the save just before it means
            // the asterisk can come only from the deletion.
            SceneJobTests.Click(l_header.transform.Find("Delete").gameObject);
            Assert.Equal("Unknown*", l_title.text);
        }

        [Fact]
        public void EachChangeTheDataModelReportsMarksTheProjectUnsavedAndTheCloseGuardThenAsks()
        {
            MainScene l_scene = SceneJobTests.Build(m_root);
            SceneJobTests.OpenNewProject(l_scene);
            TMP_Text l_title = l_scene.TopBar.transform.Find("m_projectName").GetComponent<TMP_Text>();
            // The parts are placed 1.5 m to either side along the displayed camera's right axis,
            // so both are on screen and apart enough to be clicked separately.
            Camera l_camera = l_scene.Application.SceneCameraManager.CameraSelector.DisplayedCamera.Camera;
            Transform l_base = SceneJobTests.Primitive(l_scene, -1.5f * l_camera.transform.right, "CUBE");
            Transform l_arm = SceneJobTests.Primitive(l_scene, 1.5f * l_camera.transform.right, "CUBE");
            Vector3 l_moved = l_arm.position + new Vector3(0.5f, 0, 0);
            // The base is made FIXED and the arm MOBILE, so the single PhysicsComponent panel can
            // later change the arm's joint type.
            SceneJobTests.Physicalise(l_scene, l_base.gameObject, RalmeTor.Studio.KinematicsManager.PartType.FIXED);
            SceneJobTests.Physicalise(l_scene, l_arm.gameObject, RalmeTor.Studio.KinematicsManager.PartType.MOBILE);
            Transform l_physics = UnityEngine.Object.FindObjectsOfType<PhysicsComponent>(true).Single().transform;
            InspectorHeader l_header = UnityEngine.Object.FindObjectsOfType<InspectorHeader>(true).Single();
            SceneJobTests.EnterSceneWindow();
            // The arm is selected first, so the header and physics panels used by the changes
            // below act on it.
            PickerMeasureDragTests.ClickPart(l_scene, l_arm);
            // Each entry pairs a label with an action on the arm; the label goes into the
            // assertion's tuple so that a failing case names itself.
            var l_changes = new (string Name, Action Change)[]
            {
                // The arm selected by a click that holds the host's button (the Scene window made the editor's active one),
                // then the move handle's x axis, 0.5 m from the arm, dragged 0.5 m further along it.
                ("a handle move", () =>
                {
                    NavigationSettingsTests.Pointer(l_scene, l_arm.position, false);
                    SelectionInspectorTests.PressedClick();
                    // The drag starts on the handle 0.5 m along x from the arm and ends 0.5 m
                    // along x from l_moved, so it is 0.5 m long, matching l_moved's offset from
                    // the arm's start.
                    SelectionInspectorTests.DragInTheSceneWindow(l_camera.WorldToScreenPoint(l_arm.position + new Vector3(0.5f, 0, 0)), l_camera.WorldToScreenPoint(l_moved + new Vector3(0.5f, 0, 0)));
                }),
                ("a parent picked", () => { SceneJobTests.Click(PickerMeasureDragTests.ParentField.Find("m_pickerToggle").gameObject); PickerMeasureDragTests.ClickPart(l_scene, l_base); }),
                ("a physics type change", () => SessionViewer.Type(l_physics.Find("m_jointType").GetComponent<StringEditor>().Input, "HINGE")),
                ("a hide", () => SceneJobTests.Click(l_header.transform.Find("m_isActiveEditor").gameObject)),
                ("a reparent", () => HierarchyTests.Drag(SceneJobTests.Row(l_scene, l_arm.gameObject), SceneJobTests.Row(l_scene, l_base.gameObject))),
            };

            // For every change: save, confirm the title is clean, apply the change, then require
            // both the asterisk and Projects.IsDirty.
            foreach ((string Name, Action Change) l_change in l_changes)
            {
                SceneJobTests.Save(l_scene);
                Assert.Equal("Unknown", l_title.text);
                l_change.Change();
                Assert.Equal((l_change.Name, "Unknown*", true), (l_change.Name, l_title.text, l_scene.Projects.IsDirty));
            }
            // After all the changes, one tuple checks that each took effect: the HINGE joint type,
            // the arm hidden, its parent now the base, and its position within 1e-4 of l_moved.
            Assert.Equal((RalmeTor.Studio.KinematicsManager.PartType.HINGE, false, l_base, true), (RalmeTor.Studio.KinematicsManager.GetPartType(l_arm), l_arm.gameObject.activeSelf, l_arm.parent, Vector3.Distance(l_moved, l_arm.position) < 1e-4f));
            // The last change left the project dirty, so the quit is held back: no quit is
            // requested, and an "Unsaved changes" dialog becomes the active window.
            Application.Quit();
            Assert.False(Application.QuitRequested);
            Assert.Equal("Unsaved changes", l_scene.Application.WindowManager.ActiveWindowGameObject.GetComponent<Dialog>().HeaderText);
        }
    }
}
