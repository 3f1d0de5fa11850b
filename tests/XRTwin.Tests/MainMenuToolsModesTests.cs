using System;
using System.IO;
using System.Linq;
using System.Threading;
using Battlehub.RTCommon;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.UI;
using UnityEngine;
using UnityStandIn;
using Xunit;
using XRTwin.AppLogic.Scene.Cameras;
using XRTwin.Example;
using static XRTwin.Tests.SceneJobTests;

namespace XRTwin.Tests
{
    /// <summary>
    /// Through the main scene: the main menu's entries chosen, the tool bar's toggles clicked in
    /// the modes, a click in the Scene window in SIMULATION, REPORTING opened from a replay card and
    /// its point-of-view widget, and a lobby message sent in SOLO.
    /// </summary>
    public class MainMenuToolsModesTests : IDisposable
    {
        private readonly MainScene m_scene;
        private readonly XRTwinProject m_project;

        public MainMenuToolsModesTests()
        {
            m_scene = Build(Path.Combine(Path.GetTempPath(), "xrtwin-menutools-" + Guid.NewGuid().ToString("N")));
            m_project = OpenNewProject(m_scene);
        }

        public void Dispose() => SynchronizationContext.SetSynchronizationContext(null);

        private static ToolsController Tools => UnityEngine.Object.FindObjectOfType<ToolsController>();
        /// <summary>The main menu's entry p_path as its menu shows it: its top-level button clicked, the entry of the context menu it opens.</summary>
        internal static UnityEngine.UI.Button Entry(string p_path)
        {
            string[] l_path = p_path.Split('/');
            Click(UnityEngine.Object.FindObjectOfType<MenuCreator>().transform.Find(l_path[0]).gameObject);
            return UnityEngine.Object.FindObjectOfType<ContextMenuPanel>().GetComponentsInChildren<UnityEngine.UI.Button>().Single(p_entry => p_entry.GetComponentInChildren<TMPro.TMP_Text>().text == l_path[1]);
        }
        private static void Choose(string p_path) => Click(Entry(p_path).gameObject);
        /// <summary>The tool bar's toggle p_name (the top bar's sibling in the default layout).</summary>
        private XRToggle Toggle(string p_name) => m_scene.TopBar.transform.parent.Find("ToolBar/" + p_name).GetComponent<XRToggle>();
        private XRToggle Measure => Toggle("m_measureToggle");
        private XRToggle CuttingPlane => Toggle("m_cuttingPlaneToogle");
        private XRToggle Manipulator => Toggle("m_toggle");
        private Dialog ActiveDialog => m_scene.Application.WindowManager.ActiveWindowGameObject.GetComponent<Dialog>();

        private void WaitForTheMode(XRApplicationMode p_mode) => RunUntil(() => m_scene.Application.CurrentMode == p_mode && !m_scene.Application.ApplicationModeMachine.Processing);

        /// <summary>
        /// Each entry of the main menu runs a command its handler registers, shown by its top-level
        /// button, enabled while the handler validates it and run by its click: Create's primitive opens
        /// the primitives dialog (in DESIGN only), Tools' measure switches the tool on and off,
        /// Simulation starts and stops SIMULATION; the device entry stays off behind the licence.
        /// </summary>
        [Fact]
        public void EachMainMenuEntryRunsItsCommandWhileItsHandlerValidatesIt()
        {
            Assert.All(UnityEngine.Object.FindObjectOfType<MenuCreator>().Menu, p_item => Assert.Contains(m_scene.Application.CommandHandlers, p_handler => p_handler.Commands.Contains(p_item.Info.m_command)));
            Choose("Create/Primitive");
            Host.Step(2);
            Assert.Single(ActiveDialog.GetDialogContent<XRTwin.UI.PrimitivesDialog>());
            SessionViewer.ClickButton(ActiveDialog, "m_closeButton");
            Choose("Tools/Measure");
            Assert.Equal(InteractiveTool.MEASURE, Tools.CurrentTool);
            Choose("Tools/Measure");
            Assert.Equal(InteractiveTool.SELECTION, Tools.CurrentTool);
            Assert.False(Entry("Create/Device").interactable);

            Choose("Simulation/Start");
            WaitForTheMode(XRApplicationMode.SIMULATION);
            Assert.False(Entry("Create/Primitive").interactable);
            Choose("Simulation/Stop");
            WaitForTheMode(XRApplicationMode.DESIGN);
            Assert.True(Entry("Create/Primitive").interactable);
        }

        /// <summary>
        /// The tool bar's toggles clicked: the cutting plane's, measure's and object snapping's switch
        /// their tools on and off, the optimize toggle opens the optimize dialog (its cancel turns it
        /// off); each shows in the modes its entry names: object snapping and optimize in DESIGN, the
        /// desktop manipulator in SIMULATION, where it starts on and its toggle switches it.
        /// </summary>
        [Fact]
        public void EachToolBarToggleRunsItsToolAndShowsInTheModesItsEntryNames()
        {
            XRToggle l_snapping = Toggle("m_objectSnappingToogle");
            foreach ((XRToggle Toggle, InteractiveTool Tool) l_tool in new[] { (CuttingPlane, InteractiveTool.CUTTINGPLANE), (Measure, InteractiveTool.MEASURE), (l_snapping, InteractiveTool.OBJECTSNAPPING) })
            {
                Click(l_tool.Toggle.gameObject);
                Assert.Equal((l_tool.Tool, true), (Tools.CurrentTool, l_tool.Toggle.isOn));
                Click(l_tool.Toggle.gameObject);
                Assert.Equal((InteractiveTool.SELECTION, false), (Tools.CurrentTool, l_tool.Toggle.isOn));
            }
            Click(m_scene.TopBar.Optimize.gameObject);
            Assert.Single(ActiveDialog.GetDialogContent<OptimizeDialog>());
            SessionViewer.ClickButton(ActiveDialog, "m_cancelButton");
            Assert.False(m_scene.TopBar.Optimize.isOn);
            Assert.False(Manipulator.gameObject.activeInHierarchy);

            GoToSimulation(m_scene);
            Assert.Equal(new[] { false, false, true }, new[] { l_snapping, m_scene.TopBar.Optimize, Manipulator }.Select(p_toggle => p_toggle.gameObject.activeInHierarchy));
            Assert.Equal((InteractiveTool.MANIPULATION, true), (Tools.CurrentTool, Manipulator.isOn));
            Click(Manipulator.gameObject);
            Assert.Equal(InteractiveTool.SELECTION, Tools.CurrentTool);
            Click(Manipulator.gameObject);
            Assert.Equal(InteractiveTool.MANIPULATION, Tools.CurrentTool);
        }

        /// <summary>
        /// In SIMULATION, the desktop manipulator switched off by its toggle, a click in the Scene
        /// window on a part in front of the displayed camera (the player's) selects it.
        /// </summary>
        [Fact]
        public void InSimulationAClickSelectsThePartUnderThePointerAsTheDisplayedCameraShowsIt()
        {
            Transform l_part = Primitive(m_scene, Vector3.zero);
            Save(m_scene);
            GoToSimulation(m_scene);
            Click(Manipulator.gameObject);
            InFrontOfTheCamera(m_scene, l_part, Vector3.zero);
            EnterSceneWindow();
            NavigationSettingsTests.Pointer(m_scene, l_part.position, true);

            Assert.Equal(new[] { l_part.gameObject }, IOC.Resolve<IRTE>().Selection.gameObjects);
        }

        /// <summary>
        /// A recording watched from the launcher's replay card opens REPORTING with a displayed camera;
        /// the point-of-view widget's items switch between the desktop viewer, where measure and the
        /// cutting plane are on (the measure toggle runs its tool), and the VR viewer, where they are off.
        /// </summary>
        [Fact]
        public void AReplayOpensReportingWithADisplayedCameraAndThePointOfViewItemsSwitchTheViewersAndTheirTools()
        {
            Transform l_part = Primitive(m_scene, Vector3.zero);
            Save(m_scene);
            GoToSimulation(m_scene);
            LauncherStateTests.Record(m_scene, Path.Combine(m_project.ReplaysPath, "take.xrreplay"), l_part);
            Click(m_scene.TopBar.PlayButton.gameObject);
            WaitForTheMode(XRApplicationMode.DESIGN);
            LeaveForTheLauncher(m_scene);
            LauncherAndUnsavedTests.Pick(m_project);
            Click(LauncherAndUnsavedTests.Panel.transform.Find("Replays").gameObject);
            Host.Step();
            Click(UnityEngine.Object.FindObjectOfType<ReplayItem>().transform.Find("m_watchButton").gameObject);
            WaitForTheMode(XRApplicationMode.REPORTING);
            CameraSelector l_cameras = m_scene.Application.SceneCameraManager.CameraSelector;
            Assert.True(l_cameras.DisplayedCamera.IsValid());

            WidgetToggle l_pointOfView = UnityEngine.Object.FindObjectOfType<XRTwin.UI.Scene.XRSceneView>().POVWidget;
            Click(l_pointOfView.GetToggleItem(0).gameObject);
            Assert.Equal((ViewType.DESKTOP, true, true), (l_cameras.DisplayedCamera.ViewType, Measure.gameObject.activeInHierarchy, CuttingPlane.gameObject.activeInHierarchy));
            Click(Measure.gameObject);
            Assert.Equal(InteractiveTool.MEASURE, Tools.CurrentTool);
            Click(l_pointOfView.GetToggleItem(1).gameObject);
            Assert.Equal((ViewType.VR, false, false), (l_cameras.DisplayedCamera.ViewType, Measure.gameObject.activeInHierarchy, CuttingPlane.gameObject.activeInHierarchy));
            Assert.Equal(InteractiveTool.SELECTION, Tools.CurrentTool);
        }

        /// <summary>A lobby message sent in SOLO: its RPC does nothing while no network runs, and the application goes on.</summary>
        [Fact]
        public void ALobbyMessageSentInSoloDoesNothingAndTheApplicationGoesOn()
        {
            m_scene.Application.OnExecuteCommand("sendlobbymessage");
            Host.Step();

            Assert.Equal((XRApplicationMode.DESIGN, false), (m_scene.Application.CurrentMode, m_scene.Network.IsListening));
        }
    }
}
