using System;
using System.IO;
using System.Linq;
using System.Threading;
using Battlehub.RTCommon;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityStandIn;
using Xunit;
using XRTwin.Data;
using XRTwin.Example;

namespace XRTwin.Tests
{
    /// <summary>
    /// Issue 50's jobs in the hierarchy window, through the main scene and the pointer: a row's
    /// expander, rows dragged to reparent (a merged part's refused), the search field and the entity filters, and the window
    /// made the active one by a press over it.
    /// </summary>
    public class HierarchyTests : IDisposable
    {
        private readonly MainScene m_scene;

        public HierarchyTests()
        {
            m_scene = SceneJobTests.Build(Path.Combine(Path.GetTempPath(), "xrtwin-hierarchy-" + Guid.NewGuid().ToString("N")));
            SceneJobTests.OpenNewProject(m_scene);
        }

        public void Dispose() => SynchronizationContext.SetSynchronizationContext(null);

        private DataModel Model => m_scene.Application.DataModel;
        private static GameObject Expander(AbstractTreeViewItem p_row) => p_row.transform.Find("m_expander").gameObject;
        private string[] RowNames() => SceneJobTests.Tree.Rows.Select(p_row => ((Entity)p_row.Item).Name).ToArray();

        private static void Pointer<T>(GameObject p_target, ExecuteEvents.EventFunction<T> p_event) where T : IEventSystemHandler =>
            ExecuteEvents.Execute(p_target, new PointerEventData(EventSystem.current), p_event);

        /// <summary>p_row pressed, dragged out of it onto p_target's row (null: the tree's empty space) and released.</summary>
        private static void Drag(AbstractTreeViewItem p_row, AbstractTreeViewItem p_target)
        {
            Pointer<IPointerEnterHandler>(SceneJobTests.Tree.gameObject, (p_handler, p_data) => p_handler.OnPointerEnter((PointerEventData)p_data));
            Pointer<IPointerDownHandler>(p_row.gameObject, (p_handler, p_data) => p_handler.OnPointerDown((PointerEventData)p_data));
            Pointer<IDragHandler>(p_row.gameObject, (p_handler, p_data) => p_handler.OnDrag((PointerEventData)p_data));
            Pointer<IPointerExitHandler>(p_row.gameObject, (p_handler, p_data) => p_handler.OnPointerExit((PointerEventData)p_data));
            if (p_target != null)
                Pointer<IPointerEnterHandler>(p_target.gameObject, (p_handler, p_data) => p_handler.OnPointerEnter((PointerEventData)p_data));
            Pointer<IPointerUpHandler>(p_row.gameObject, (p_handler, p_data) => p_handler.OnPointerUp((PointerEventData)p_data));
            Host.Step();
        }

        [Fact]
        public void ARowsExpanderShowsItsChildRowsIndentedAndSelectableAndHidesThemAgain()
        {
            var l_frame = new GameObject("Frame");
            l_frame.transform.SetParent(m_scene.SceneObjects.transform);
            GameObject l_cube = SceneJobTests.MeshObject("ArmCube", l_frame.transform);
            SceneJobTests.MeshObject("ArmTetra", l_frame.transform);
            Model.ParseObject(l_frame);
            SceneJobTests.InFrontOfTheCamera(m_scene, l_cube.transform, Vector3.zero);
            SceneJobTests.EnterSceneWindow();
            NavigationSettingsTests.Pointer(m_scene, l_cube.GetComponent<Collider>().bounds.center, true);
            AbstractTreeViewItem l_frameRow = SceneJobTests.Row(m_scene, l_frame);
            Assert.Equal(new[] { l_frameRow }, SceneJobTests.Tree.Rows.Where(p_row => Expander(p_row).activeSelf));

            SceneJobTests.Click(Expander(l_frameRow));
            // The children's rows under their parent's, indented, the one selected in the Scene highlighted.
            Assert.Equal(new[] { "Frame", "ArmCube", "ArmTetra" }, RowNames().Skip(RowNames().Length - 3));
            Assert.Equal(new[] { (15f, true), (15f, false) }, SceneJobTests.Tree.Rows.Skip(SceneJobTests.Tree.Rows.Count - 2)
                .Select(p_row => (((RectTransform)p_row.transform.Find("m_indented")).offsetMin.x, ((TreeViewItemDelegate)p_row.ItemDelegate).IsSelected)));
            SceneJobTests.Click(SceneJobTests.Tree.Rows.Last().gameObject);
            Assert.Equal(new[] { "ArmTetra" }, Model.Selection.Entities.Select(p_entity => p_entity.Name));
            SceneJobTests.Click(Expander(SceneJobTests.Row(m_scene, l_frame)));
            Assert.Equal("Frame", RowNames().Last());
        }

        [Fact]
        public void ARowDraggedOntoAnotherMakesItsPartThatPartsChildKeptAfterReopenAndOntoEmptySpaceMovesItToTheRoot()
        {
            Transform l_base = SceneJobTests.Primitive(m_scene, Vector3.left);
            Transform l_arm = SceneJobTests.Primitive(m_scene, Vector3.right);
            Vector3 l_world = l_arm.position;

            Drag(SceneJobTests.Row(m_scene, l_arm.gameObject), SceneJobTests.Row(m_scene, l_base.gameObject));
            Assert.Same(l_base, l_arm.parent);
            Assert.Same(Model.GetEntityFromObject(l_base.gameObject), Model.GetEntityFromObject(l_arm.gameObject).Parent);
            SceneJobTests.SaveAndReopen(m_scene);

            l_arm = Assert.Single(m_scene.SceneObjects.transform.Cast<Transform>()).GetChild(0);
            Assert.True(Vector3.Distance(l_world, l_arm.position) < 1e-4f, l_arm.position.ToString());
            SceneJobTests.Click(Expander(SceneJobTests.Row(m_scene, l_arm.parent.gameObject)));
            Drag(SceneJobTests.Row(m_scene, l_arm.gameObject), null);
            Assert.Same(m_scene.SceneObjects.transform, l_arm.parent);
            Assert.True(Vector3.Distance(l_world, l_arm.position) < 1e-4f, l_arm.position.ToString());
            Assert.True(Model.GetEntityFromObject(l_arm.gameObject).IsRoot);
            Assert.Equal(0, SceneJobTests.Row(m_scene, l_arm.gameObject).Depth);

            // A merged part (its hierarchy configuration forbids dragging) stays in its merged group.
            GameObject l_plate = SceneJobTests.MeshObject("Plate", m_scene.SceneObjects.transform);
            SceneJobTests.MeshObject("Bolt", l_plate.transform);
            SceneEntity l_merged = (SceneEntity)Model.ParseObject(l_plate);
            Model.Selection.UpdateSelectionIfNecessary(new[] { l_merged });
            m_scene.Application.OnExecuteCommand("combineselection");
            SceneJobTests.RunUntil(() => l_merged.Parent is GroupEntity);
            SceneJobTests.Click(Expander(SceneJobTests.Tree.GetTreeViewItem(l_merged.Parent)));
            Drag(SceneJobTests.Tree.GetTreeViewItem(l_merged), null);
            Assert.IsType<GroupEntity>(l_merged.Parent);
        }

        [Fact]
        public void TheSearchFieldShowsTheMatchingRowsAndTheFilterPanelsEntityFilterOnlyThatKind()
        {
            SceneJobTests.Primitive(m_scene, Vector3.zero);
            Transform l_window = SceneJobTests.Tree.transform.parent;
            string[] l_all = RowNames();
            TMPro.TMP_InputField l_search = l_window.Find("Search").GetComponent<TMPro.TMP_InputField>();

            SessionViewer.Type(l_search, "caps");
            Assert.Equal(new[] { "Capsule" }, RowNames());
            SessionViewer.Type(l_search, "");
            Assert.Equal(l_all, RowNames());
            GameObject l_panel = l_window.Find("m_filterPanel").gameObject;
            SceneJobTests.Click(l_window.Find("m_filterToggle").gameObject);
            Assert.True(l_panel.activeSelf);
            SceneJobTests.Click(l_panel.transform.Find("m_optionPanel/USER").gameObject);
            Assert.Equal(EntityType.PLAYER, ((SceneEntity)Assert.Single(SceneJobTests.Tree.Rows).Item).EntityType);
            SceneJobTests.Click(l_panel.transform.Find("Reset").gameObject);
            Assert.Equal(l_all, RowNames());
            Assert.False(l_panel.transform.Find("m_optionPanel/USER").GetComponent<UnityEngine.UI.Toggle>().isOn);
            SceneJobTests.Click(l_window.Find("m_filterToggle").gameObject);
            Assert.False(l_panel.activeSelf);
        }

        [Fact]
        public void APressOverTheHierarchyMakesItTheActiveWindowWhereCtrlSDoesNotSaveUntilAPressInTheSceneWindow()
        {
            GameObject l_hierarchy = SceneJobTests.Tree.transform.parent.gameObject;
            int l_saving = 0, l_saved = 0;
            m_scene.Serialization.SceneSaving += () => l_saving++;
            m_scene.Serialization.SceneSaved += () => l_saved++;
            // Ctrl+S held until p_done (the shortcut, refused, waits its cooldown before it is tried again).
            void PressThenCtrlS(Func<bool> p_done)
            {
                Host.KeyDown(KeyCode.Mouse0);
                Host.Step();
                Host.KeyUp(KeyCode.Mouse0);
                Host.KeyDown(KeyCode.LeftControl);
                Host.KeyDown(KeyCode.S);
                SceneJobTests.RunUntil(p_done);
                Host.KeyUp(KeyCode.S);
                Host.KeyUp(KeyCode.LeftControl);
            }

            Pointer<IPointerEnterHandler>(l_hierarchy, (p_handler, p_data) => p_handler.OnPointerEnter((PointerEventData)p_data));
            float l_end = Time.time + 2f;
            PressThenCtrlS(() => Time.time > l_end);
            Assert.Same(l_hierarchy.GetComponent<RuntimeWindow>(), IOC.Resolve<IRTE>().ActiveWindow);
            Assert.Equal(0, l_saving);
            Pointer<IPointerExitHandler>(l_hierarchy, (p_handler, p_data) => p_handler.OnPointerExit((PointerEventData)p_data));
            SceneJobTests.EnterSceneWindow();
            PressThenCtrlS(() => l_saved == 1);
        }
    }
}
