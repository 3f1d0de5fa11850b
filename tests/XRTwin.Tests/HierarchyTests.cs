/*
 * Drives the hierarchy window of a freshly built main scene the way a user would, then checks
 * rows, selection, parents and saved state. Each test instance gets its own project in a unique
 * temp folder. Pointer input is sent straight to Unity event handlers through ExecuteEvents, and
 * keys go through Host, with Host.Step or SceneJobTests.RunUntil letting the scene catch up before
 * each assertion. Drag is the shared gesture and is internal so other test classes can reuse it.
 * MergedPart builds a merged group for the tests that check that merged parts refuse to be
 * dragged.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Battlehub.RTCommon;
using GARTATRO.RuntimeEditor;
using RalmeTor.Core;
using RalmeTor.Studio;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityStandIn;
using Xunit;
using XRTwin.Data;
using XRTwin.Example;

namespace XRTwin.Tests
{
    /// <summary>
    /// Jobs in the hierarchy window, through the main scene and the pointer: a row's
    /// expander, rows dragged to reparent (a merged part's refused), the search field and the entity filters, and the window
    /// made the active one by a press over it; a mobile part's joint following its row's drag, Ctrl and Shift
    /// clicks, a filter tag's close button and the tree's controls off while the filter panel is open.
    /// </summary>
    public class HierarchyTests : IDisposable
    {
        /// <summary>
        /// One scene per test, because xUnit creates a new instance of the class for every test
        /// method.
        /// </summary>
        private readonly MainScene m_scene;

        public HierarchyTests()
        {
            // A Guid in "N" form makes the folder unique, so tests never open or overwrite each
            // other's projects.
            m_scene = SceneJobTests.Build(Path.Combine(Path.GetTempPath(), "xrtwin-hierarchy-" + Guid.NewGuid().ToString("N")));
            // The project must be open before any test touches Model or SceneJobTests.Tree.
            SceneJobTests.OpenNewProject(m_scene);
        }

        /// <summary>
        /// Clears whatever synchronization context the scene installed on the test thread, so the
        /// next test starts without one.
        /// </summary>
        public void Dispose() => SynchronizationContext.SetSynchronizationContext(null);

        private DataModel Model => m_scene.Application.DataModel;
        /// <summary>
        /// Finds the child named "m_expander". If a row has no such child, Find returns null and
        /// reading .gameObject throws. The tests read activeSelf to tell which rows have children.
        /// </summary>
        private static GameObject Expander(AbstractTreeViewItem p_row) => p_row.transform.Find("m_expander").gameObject;
        /// <summary>
        /// Names of the tree's rows in display order. Every row's Item is cast to Entity, so a row
        /// holding anything else throws InvalidCastException.
        /// </summary>
        private string[] RowNames() => SceneJobTests.Tree.Rows.Select(p_row => ((Entity)p_row.Item).Name).ToArray();

        /// <summary>
        /// Builds fresh PointerEventData for each call, and ExecuteEvents.Execute runs only the
        /// handlers on p_target itself, not those on its parents.
        /// </summary>
        private static void Pointer<T>(GameObject p_target, ExecuteEvents.EventFunction<T> p_event) where T : IEventSystemHandler =>
            ExecuteEvents.Execute(p_target, new PointerEventData(EventSystem.current), p_event);

        /// <summary>p_row pressed, dragged out of it onto p_target's row (null: the tree's empty space) and released, or released over p_dropOn outside the tree.</summary>
        internal static void Drag(AbstractTreeViewItem p_row, AbstractTreeViewItem p_target, GameObject p_dropOn = null)
        {
            // Order matters: the pointer enters the tree, presses and drags on the row, then
            // leaves it. It then enters the target row if there is one, or leaves the tree when
            // the drop goes elsewhere. The release still goes to the dragged row. Sending no enter
            // at all is what a drop on the tree's empty space looks like.
            Pointer<IPointerEnterHandler>(SceneJobTests.Tree.gameObject, (p_handler, p_data) => p_handler.OnPointerEnter((PointerEventData)p_data));
            Pointer<IPointerDownHandler>(p_row.gameObject, (p_handler, p_data) => p_handler.OnPointerDown((PointerEventData)p_data));
            Pointer<IDragHandler>(p_row.gameObject, (p_handler, p_data) => p_handler.OnDrag((PointerEventData)p_data));
            Pointer<IPointerExitHandler>(p_row.gameObject, (p_handler, p_data) => p_handler.OnPointerExit((PointerEventData)p_data));
            if (p_target != null)
                Pointer<IPointerEnterHandler>(p_target.gameObject, (p_handler, p_data) => p_handler.OnPointerEnter((PointerEventData)p_data));
            if (p_dropOn != null)
                Pointer<IPointerExitHandler>(SceneJobTests.Tree.gameObject, (p_handler, p_data) => p_handler.OnPointerExit((PointerEventData)p_data));
            Pointer<IPointerUpHandler>(p_row.gameObject, (p_handler, p_data) => p_handler.OnPointerUp((PointerEventData)p_data));
            // OnDrop carries the dragged row as pointerDrag so the receiver knows what is being
            // dropped. A single Host.Step then runs before the caller asserts.
            ExecuteEvents.Execute<IDropHandler>(p_dropOn, new PointerEventData(EventSystem.current) { pointerDrag = p_row.gameObject }, (p_handler, p_data) => p_handler.OnDrop((PointerEventData)p_data));
            Host.Step();
        }

        /// <summary>A plate with a bolt merged ("combineselection"): the plate, a merged part in its group.</summary>
        private SceneEntity MergedPart()
        {
            // Bolt is a child of Plate, so merging Plate produces a group. Only the plate is
            // parsed; the bolt comes with it.
            GameObject l_plate = SceneJobTests.MeshObject("Plate", m_scene.SceneObjects.transform);
            SceneJobTests.MeshObject("Bolt", l_plate.transform);
            SceneEntity l_merged = (SceneEntity)Model.ParseObject(l_plate);
            // "combineselection" works on the current selection, so the plate must be selected
            // first.
            Model.Selection.UpdateSelectionIfNecessary(new[] { l_merged });
            m_scene.Application.OnExecuteCommand("combineselection");
            // The command does not finish at once, so the test waits until the plate's entity has
            // been moved under a GroupEntity.
            SceneJobTests.RunUntil(() => l_merged.Parent is GroupEntity);
            return l_merged;
        }

        [Fact]
        public void ARowsExpanderShowsItsChildRowsIndentedAndSelectableAndHidesThemAgain()
        {
            // Frame has two mesh children, so its row is the only one in the tree with children.
            var l_frame = new GameObject("Frame");
            l_frame.transform.SetParent(m_scene.SceneObjects.transform);
            GameObject l_cube = SceneJobTests.MeshObject("ArmCube", l_frame.transform);
            SceneJobTests.MeshObject("ArmTetra", l_frame.transform);
            Model.ParseObject(l_frame);
            // The cube is put in front of the camera so the press below, at its collider's centre,
            // hits it in the Scene window and selects ArmCube before the frame is expanded.
            SceneJobTests.InFrontOfTheCamera(m_scene, l_cube.transform, Vector3.zero);
            SceneJobTests.EnterSceneWindow();
            NavigationSettingsTests.Pointer(m_scene, l_cube.GetComponent<Collider>().bounds.center, true);
            AbstractTreeViewItem l_frameRow = SceneJobTests.Row(m_scene, l_frame);
            // The frame's row is the only row whose expander is active.
            Assert.Equal(new[] { l_frameRow }, SceneJobTests.Tree.Rows.Where(p_row => Expander(p_row).activeSelf));

            SceneJobTests.Click(Expander(l_frameRow));
            // The children's rows under their parent's, indented, the one selected in the Scene highlighted.
            Assert.Equal(new[] { "Frame", "ArmCube", "ArmTetra" }, RowNames().Skip(RowNames().Length - 3));
            // Both child rows are indented by 15 on m_indented's left offset. ArmCube is
            // highlighted because of the Scene click; ArmTetra is not.
            Assert.Equal(new[] { (15f, true), (15f, false) }, SceneJobTests.Tree.Rows.Skip(SceneJobTests.Tree.Rows.Count - 2)
                .Select(p_row => (((RectTransform)p_row.transform.Find("m_indented")).offsetMin.x, ((TreeViewItemDelegate)p_row.ItemDelegate).IsSelected)));
            // A plain click on the last row, ArmTetra, replaces the selection rather than adding
            // to it.
            SceneJobTests.Click(SceneJobTests.Tree.Rows.Last().gameObject);
            Assert.Equal(new[] { "ArmTetra" }, Model.Selection.Entities.Select(p_entity => p_entity.Name));
            // The frame's row is looked up again rather than reusing l_frameRow.
            SceneJobTests.Click(Expander(SceneJobTests.Row(m_scene, l_frame)));
            // Once collapsed, the frame's children drop out of the rows, so Frame is last again.
            Assert.Equal("Frame", RowNames().Last());
        }

        [Fact]
        public void ARowDraggedOntoAnotherMakesItsPartThatPartsChildKeptAfterReopenAndOntoEmptySpaceMovesItToTheRoot()
        {
            Transform l_base = SceneJobTests.Primitive(m_scene, Vector3.left);
            Transform l_arm = SceneJobTests.Primitive(m_scene, Vector3.right);
            // The world position is recorded so the test can check that reparenting and reopening
            // keep the arm in place.
            Vector3 l_world = l_arm.position;

            Drag(SceneJobTests.Row(m_scene, l_arm.gameObject), SceneJobTests.Row(m_scene, l_base.gameObject));
            // The drop changes both the transform parent and the entity parent.
            Assert.Same(l_base, l_arm.parent);
            Assert.Same(Model.GetEntityFromObject(l_base.gameObject), Model.GetEntityFromObject(l_arm.gameObject).Parent);
            SceneJobTests.SaveAndReopen(m_scene);

            // After reopening, the old transforms are gone, so the arm is found again as the first
            // child of the scene's only root object. Single also proves the arm is no longer a
            // root.
            l_arm = Assert.Single(m_scene.SceneObjects.transform.Cast<Transform>()).GetChild(0);
            Assert.True(Vector3.Distance(l_world, l_arm.position) < 1e-4f, l_arm.position.ToString());
            // The base must be expanded, otherwise the arm has no row to drag.
            SceneJobTests.Click(Expander(SceneJobTests.Row(m_scene, l_arm.parent.gameObject)));
            // A null target means the arm is dropped on the tree's empty space, which moves it to
            // the root with depth 0 and the same world position.
            Drag(SceneJobTests.Row(m_scene, l_arm.gameObject), null);
            Assert.Same(m_scene.SceneObjects.transform, l_arm.parent);
            Assert.True(Vector3.Distance(l_world, l_arm.position) < 1e-4f, l_arm.position.ToString());
            Assert.True(Model.GetEntityFromObject(l_arm.gameObject).IsRoot);
            Assert.Equal(0, SceneJobTests.Row(m_scene, l_arm.gameObject).Depth);

            // A merged part (its hierarchy configuration forbids dragging) stays in its merged group.
            SceneEntity l_merged = MergedPart();
            // Expanding the group gives the merged part a row, so the refused drag is a real drag.
            SceneJobTests.Click(Expander(SceneJobTests.Tree.GetTreeViewItem(l_merged.Parent)));
            Drag(SceneJobTests.Tree.GetTreeViewItem(l_merged), null);
            Assert.IsType<GroupEntity>(l_merged.Parent);
        }

        [Fact]
        public void AMobilePartsRowDraggedOntoAnotherFixedPartShowsItAsParentAndItsEngineJointHangsFromItAfterReopen()
        {
            GameObject l_base = SceneJobTests.MeshObject("Base", m_scene.SceneObjects.transform);
            SceneJobTests.MeshObject("Arm", l_base.transform);
            GameObject l_stand = SceneJobTests.MeshObject("Stand", m_scene.SceneObjects.transform);
            // Both root objects are parsed together, and Arm comes along as Base's child.
            Model.ParseObjects(new[] { l_base, l_stand });
            // Each path is found under SceneObjects, so "Base/Arm" reaches the child. Arm is the
            // only MOBILE part.
            foreach ((string Path, KinematicsManager.PartType Type) l_part in new[] { ("Base", KinematicsManager.PartType.FIXED), ("Base/Arm", KinematicsManager.PartType.MOBILE), ("Stand", KinematicsManager.PartType.FIXED) })
                SceneJobTests.Physicalise(m_scene, m_scene.SceneObjects.transform.Find(l_part.Path).gameObject, l_part.Type);
            // The save and reopen happens before the drag, so the drag acts on a reopened
            // kinematic scene.
            SceneJobTests.SaveAndReopen(m_scene);
            Transform l_arm = m_scene.SceneObjects.transform.Find("Base/Arm");
            TMPro.TMP_Text l_parent = PickerMeasureDragTests.ParentField.Find("m_label").GetComponent<TMPro.TMP_Text>();

            SceneJobTests.Click(Expander(SceneJobTests.Row(m_scene, l_arm.parent.gameObject)));
            // Selecting the arm's row fills the parent field, whose label shows the parent part's
            // name.
            SceneJobTests.Click(SceneJobTests.Row(m_scene, l_arm.gameObject).gameObject);
            Assert.Equal("Base", l_parent.text);
            Drag(SceneJobTests.Row(m_scene, l_arm.gameObject), SceneJobTests.Row(m_scene, m_scene.SceneObjects.transform.Find("Stand").gameObject));
            // After the drag the label already shows the new parent, before any save.
            Assert.Equal("Stand", l_parent.text);
            SceneJobTests.SaveAndReopen(m_scene);
            SceneJobTests.GoToSimulation(m_scene);
            l_arm = m_scene.SceneObjects.transform.Find("Stand/Arm");
            // The joint's client component only exists after simulation starts, so the test waits
            // for it. The null-conditional keeps the wait from throwing while Component is still
            // null.
            SceneJobTests.RunUntil(() => l_arm.GetComponent<XdeWeldableJoint>().Component?.ClientComponent != null);
            // In the engine, the joint hangs from Stand's rigid body, not from Base's.
            Assert.Same(l_arm.parent.GetComponent<XdeRigidBody>().Component.ClientComponent, l_arm.GetComponent<XdeWeldableJoint>().Component.ClientComponent.p_parent);
        }

        [Fact]
        public void CtrlClickAddsOrRemovesARowShiftClickSelectsFromTheLastClickedOneAndADragMovesOnlyTheSelectedRowsThatMayBeDragged()
        {
            // Three primitives placed one unit apart along x, at 0, 1 and 2.
            Transform[] l_parts = Enumerable.Range(0, 3).Select(p_index => SceneJobTests.Primitive(m_scene, p_index * Vector3.right)).ToArray();
            SceneEntity l_merged = MergedPart();
            GameObject l_target = SceneJobTests.MeshObject("Target", m_scene.SceneObjects.transform);
            Model.ParseObject(l_target);
            SceneEntity[] l_entities = l_parts.Select(p_part => Model.GetEntityFromObject(p_part.gameObject)).ToArray();
            // Holds p_key only around the click, so the modifier never leaks into later clicks.
            void ClickWith(KeyCode p_key, Transform p_part)
            {
                Host.KeyDown(p_key);
                SceneJobTests.Click(SceneJobTests.Row(m_scene, p_part.gameObject).gameObject);
                Host.KeyUp(p_key);
            }

            // Selection steps: plain click on 0 gives {0}; Ctrl-click on 2 gives {0,2}; Ctrl-click
            // on 0 removes it, leaving {2}. The last row clicked is still 0, so Shift-click on 2
            // selects the whole range 0..2.
            SceneJobTests.Click(SceneJobTests.Row(m_scene, l_parts[0].gameObject).gameObject);
            ClickWith(KeyCode.LeftControl, l_parts[2]);
            Assert.Equal(new[] { l_entities[0], l_entities[2] }, Model.Selection.Entities);
            ClickWith(KeyCode.LeftControl, l_parts[0]);
            Assert.Equal(new[] { l_entities[2] }, Model.Selection.Entities);
            ClickWith(KeyCode.LeftShift, l_parts[2]);
            // The range is compared by Id because the test does not check the order of the
            // selection.
            Assert.Equal(l_entities, Model.Selection.Entities.OrderBy(p_entity => p_entity.Id));
            // The merged part added to the selection, its group's row then collapsed: a drag of the parts leaves it.
            AbstractTreeViewItem l_group = SceneJobTests.Tree.GetTreeViewItem(l_merged.Parent);
            SceneJobTests.Click(Expander(l_group));
            Host.KeyDown(KeyCode.LeftControl);
            SceneJobTests.Click(SceneJobTests.Tree.GetTreeViewItem(l_merged).gameObject);
            Host.KeyUp(KeyCode.LeftControl);
            SceneJobTests.Click(Expander(SceneJobTests.Tree.GetTreeViewItem(l_merged.Parent)));
            // Four entities: the three parts plus the merged part, still selected after its
            // group's row was collapsed.
            Assert.Equal(4, Model.Selection.Entities.Count);
            // Dragging only part 1 moves all three selected parts onto Target, and the merged part
            // stays in its group.
            Drag(SceneJobTests.Row(m_scene, l_parts[1].gameObject), SceneJobTests.Row(m_scene, l_target));
            Assert.All(l_parts, p_part => Assert.Same(l_target.transform, p_part.parent));
            Assert.IsType<GroupEntity>(l_merged.Parent);
            // Leaving DESIGN with the merged part (no scene part) selected logs nothing.
            SceneJobTests.LeaveForTheLauncher(m_scene);
            // SceneJobTests.Errors must be empty after leaving, even though an entity without a
            // scene part was selected.
            Assert.Equal("", SceneJobTests.Errors);
        }

        [Fact]
        public void TheSearchFieldShowsTheMatchingRowsAndTheFilterPanelsEntityFilterOnlyThatKind()
        {
            // Adds a primitive, which the search for "caps" below finds under the name "Capsule".
            SceneJobTests.Primitive(m_scene, Vector3.zero);
            Transform l_window = SceneJobTests.Tree.transform.parent;
            string[] l_all = RowNames();
            TMPro.TMP_InputField l_search = l_window.Find("Search").GetComponent<TMPro.TMP_InputField>();

            // A lower-case fragment of "Capsule" matches it, so the search ignores case and
            // matches part of a name.
            SessionViewer.Type(l_search, "caps");
            Assert.Equal(new[] { "Capsule" }, RowNames());
            // Clearing the search brings back every row in its earlier order.
            SessionViewer.Type(l_search, "");
            Assert.Equal(l_all, RowNames());
            GameObject l_panel = l_window.Find("m_filterPanel").gameObject;
            SceneJobTests.Click(l_window.Find("m_filterToggle").gameObject);
            Assert.True(l_panel.activeSelf);
            SceneJobTests.Click(l_panel.transform.Find("m_optionPanel/USER").gameObject);
            // With the USER option on, the single remaining row is a PLAYER entity.
            Assert.Equal(EntityType.PLAYER, ((SceneEntity)Assert.Single(SceneJobTests.Tree.Rows).Item).EntityType);
            SceneJobTests.Click(l_panel.transform.Find("Reset").gameObject);
            Assert.Equal(l_all, RowNames());
            // Reset both restores the rows and unchecks the option.
            Assert.False(l_panel.transform.Find("m_optionPanel/USER").GetComponent<UnityEngine.UI.Toggle>().isOn);
            SceneJobTests.Click(l_window.Find("m_filterToggle").gameObject);
            Assert.False(l_panel.activeSelf);
        }

        [Fact]
        public void AFilterTagsCloseButtonTurnsItsFilterOffAndTheOpenFilterPanelMakesTheTreesControlsNonInteractable()
        {
            GameObject l_frame = SceneJobTests.MeshObject("Frame", m_scene.SceneObjects.transform);
            SceneJobTests.MeshObject("Arm", l_frame.transform);
            Model.ParseObject(l_frame);
            Transform l_window = SceneJobTests.Tree.transform.parent;
            Transform l_options = l_window.Find("m_filterPanel/m_optionPanel"), l_cloud = l_window.Find("m_cloudPanel");
            string[] l_all = RowNames();

            // The panel is opened first, so the expander click below happens while it is open and
            // has no effect: the rows are unchanged.
            SceneJobTests.Click(l_window.Find("m_filterToggle").gameObject);
            SceneJobTests.Click(Expander(SceneJobTests.Row(m_scene, l_frame)));
            Assert.Equal(l_all, RowNames());
            SceneJobTests.Click(l_options.Find("USER").gameObject);
            SceneJobTests.Click(l_options.Find("MODEL").gameObject);
            // Each active filter adds one tag to m_cloudPanel.
            Assert.Equal(2, l_cloud.childCount);
            // The first tag belongs to USER, the first option turned on, so closing it turns USER
            // off.
            SceneJobTests.Click(l_cloud.GetChild(0).Find("Close").gameObject);
            Assert.False(l_options.Find("USER").GetComponent<UnityEngine.UI.Toggle>().isOn);
            // With only MODEL left, both mesh objects are listed, Arm included even though Frame
            // was never expanded.
            Assert.Equal(new[] { "Frame", "Arm" }, RowNames());
            SceneJobTests.Click(l_window.Find("m_filterToggle").gameObject);
            // Tags can still be closed after the panel is shut, and closing the last one brings
            // back every row.
            SceneJobTests.Click(Assert.Single(l_cloud.Cast<Transform>()).Find("Close").gameObject);
            Assert.Equal(l_all, RowNames());
            // With the panel closed, the expander works again and shows Arm under Frame.
            SceneJobTests.Click(Expander(SceneJobTests.Row(m_scene, l_frame)));
            Assert.Equal("Arm", RowNames().Last());
        }

        [Fact]
        public void APressOverTheHierarchyMakesItTheActiveWindowWhereCtrlSDoesNotSaveUntilAPressInTheSceneWindow()
        {
            GameObject l_hierarchy = SceneJobTests.Tree.transform.parent.gameObject;
            int l_saving = 0, l_saved = 0;
            // Counting both events tells whether a save even started, not just whether one
            // finished.
            m_scene.Serialization.SceneSaving += () => l_saving++;
            m_scene.Serialization.SceneSaved += () => l_saved++;
            // Ctrl+S held until p_done (the shortcut, refused, waits its cooldown before it is tried again).
            void PressThenCtrlS(Func<bool> p_done)
            {
                // A Mouse0 press and release, stepped once, is the press that picks the window
                // under the pointer.
                Host.KeyDown(KeyCode.Mouse0);
                Host.Step();
                Host.KeyUp(KeyCode.Mouse0);
                Host.KeyDown(KeyCode.LeftControl);
                Host.KeyDown(KeyCode.S);
                SceneJobTests.RunUntil(p_done);
                Host.KeyUp(KeyCode.S);
                Host.KeyUp(KeyCode.LeftControl);
            }

            // The pointer is made to enter the hierarchy, so the press lands over it.
            Pointer<IPointerEnterHandler>(l_hierarchy, (p_handler, p_data) => p_handler.OnPointerEnter((PointerEventData)p_data));
            float l_end = Time.time + 2f;
            // Ctrl+S is held for two seconds of game time; no SceneSaving may fire during that
            // time.
            PressThenCtrlS(() => Time.time > l_end);
            Assert.Same(l_hierarchy.GetComponent<RuntimeWindow>(), IOC.Resolve<IRTE>().ActiveWindow);
            Assert.Equal(0, l_saving);
            Pointer<IPointerExitHandler>(l_hierarchy, (p_handler, p_data) => p_handler.OnPointerExit((PointerEventData)p_data));
            // After leaving the hierarchy and entering the Scene window, a press there makes the
            // same shortcut save once. The wait only ends once SceneSaved has fired.
            SceneJobTests.EnterSceneWindow();
            PressThenCtrlS(() => l_saved == 1);
        }
    }
}
