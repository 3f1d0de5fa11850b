using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GARTATRO.RuntimeEditor;
using LicenseManager;
using RalmeTor.Core;
using RalmeTor.Studio;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;
using XRTwin.AppLogic;
using XRTwin.Data;
using XRTwin.Example;

namespace XRTwin.Tests
{
    /// <summary>
    /// Jobs through the main scene XRTwinScenes builds: every command a first-commit
    /// controller registers reaches its handler, the dialogs opened by name, physics kept by a
    /// project reopened and reaching the engine in SIMULATION, a recording of the simulation
    /// loaded in REPORTING from the launcher. Its helpers start, open and save as the other
    /// main-scene tests do.
    /// </summary>
    public class SceneJobTests : IDisposable
    {
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "xrtwin-scene-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => SynchronizationContext.SetSynchronizationContext(null);

        /// <summary>The errors and exceptions logged since the host was reset (the scene built).</summary>
        internal static string Errors => string.Join("\n---\n", Debug.Logs.Where(p_log => p_log.Type == LogType.Exception || p_log.Type == LogType.Error));

        /// <summary>
        /// XRTwin started as examples/Studio starts it: a player folder (p_player) with the refusing
        /// licence libraries, the splash, the start scene loading the main scene, the licence checked.
        /// </summary>
        public static MainScene StartAsTheExample(string p_projectsRoot, string p_player)
        {
            Host.Reset();
            string l_plugins = Path.Combine(p_player, "Data", "Plugins", "x86_64");
            Directory.CreateDirectory(l_plugins);
            foreach (string l_lib in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "libLSLicense*.so"))
                File.Copy(l_lib, Path.Combine(l_plugins, Path.GetFileName(l_lib)), true);
            Host.SetPaths(Path.Combine(p_player, "Data"), Path.Combine(p_player, "Persistent"));
            XRTwinScenes.Register();
            Host.Start(XRTwinScenes.Splash);
            Host.RunUntil(() => SceneManager.GetSceneByName(ApplicationManager.StartScene).isLoaded, 10);
            MainScene l_scene = XRTwinScenes.Started(p_projectsRoot);
            Host.RunUntil(() => l_scene.Application.License.Status.state != LicenseState.UNKNOWN, 100);
            return l_scene;
        }

        /// <summary>The scene built as the tests build it (no licence) under p_root, its async work run by the frames.</summary>
        internal static MainScene Build(string p_root)
        {
            Host.Reset();
            Host.SetPaths(Path.Combine(p_root, "Data"), Path.Combine(p_root, "Persistent"));
            Host.Start();
            return MainScene.Build(Path.Combine(p_root, "Projects"));
        }

        internal static void RunUntil(Func<bool> p_done, int p_seconds = 20)
        {
            DateTime l_end = DateTime.UtcNow.AddSeconds(p_seconds);
            while (!p_done())
            {
                Assert.True(DateTime.UtcNow < l_end, "the program did not finish");
                Host.Step();
                Thread.Sleep(1);
            }
        }

        /// <summary>The launcher's new project: made current and saved, the application still in the launcher.</summary>
        internal static XRTwinProject CreateProject(MainScene p_scene)
        {
            int l_saves = 0;
            p_scene.Serialization.SceneSaved += () => l_saves++;
            XRTwinProject l_project = p_scene.Projects.CreateProject();
            RunUntil(() => l_saves == 1);
            return l_project;
        }

        /// <summary>A new project, opened in DESIGN as the launcher opens it (and saved once opened).</summary>
        internal static XRTwinProject OpenNewProject(MainScene p_scene)
        {
            XRTwinProject l_project = CreateProject(p_scene);
            int l_saves = 0;
            p_scene.Serialization.SceneSaved += () => l_saves++;
            bool l_loaded = false;
            p_scene.Serialization.SceneLoaded += () => l_loaded = true;
            p_scene.Serialization.OpenCurrentProject(XRApplicationMode.DESIGN);
            RunUntil(() => l_loaded && p_scene.Application.CurrentMode == XRApplicationMode.DESIGN && l_saves == 1);
            return l_project;
        }

        /// <summary>"savescene", until the project is saved.</summary>
        internal static void Save(MainScene p_scene)
        {
            int l_saves = 0;
            p_scene.Serialization.SceneSaved += () => l_saves++;
            p_scene.Application.OnExecuteCommand("savescene");
            RunUntil(() => l_saves == 1);
        }

        /// <summary>Back to the launcher, and the project opened again in DESIGN.</summary>
        internal static void Reopen(MainScene p_scene)
        {
            p_scene.Application.SwitchMode(XRApplicationMode.LAUNCHER);
            RunUntil(() => p_scene.Application.CurrentMode == XRApplicationMode.LAUNCHER && p_scene.SceneObjects.transform.childCount == 0);
            bool l_loaded = false;
            p_scene.Serialization.SceneLoaded += () => l_loaded = true;
            p_scene.Serialization.OpenCurrentProject(XRApplicationMode.DESIGN);
            RunUntil(() => l_loaded && p_scene.Application.CurrentMode == XRApplicationMode.DESIGN);
        }

        internal static void SaveAndReopen(MainScene p_scene)
        {
            Save(p_scene);
            Reopen(p_scene);
        }

        /// <summary>The scene switched to SIMULATION by "gotosimulation", its physics server the one the scene starts (ApplicationStartServers).</summary>
        internal static void GoToSimulation(MainScene p_scene)
        {
            p_scene.Application.OnExecuteCommand("gotosimulation");
            RunUntil(() => p_scene.Application.CurrentMode == XRApplicationMode.SIMULATION && !p_scene.Application.ApplicationModeMachine.Processing);
        }

        /// <summary>The primitives dialog's part (its default, or the item titled p_item), 6 m in front of the displayed camera, moved by p_offset.</summary>
        internal static Transform Primitive(MainScene p_scene, Vector3 p_offset, string p_item = null)
        {
            p_scene.Application.OnExecuteCommand("primitivescreation");
            Host.Step(2);
            Dialog l_dialog = p_scene.Application.WindowManager.ActiveWindowGameObject.GetComponent<Dialog>();
            if (p_item != null)
                Click(l_dialog.GetComponentsInChildren<LibraryItem>().Single(p_entry => p_entry.Title.text == p_item).gameObject);
            SessionViewer.ClickButton(l_dialog, "m_okButton");
            Host.Step(2);
            Transform l_part = p_scene.SceneObjects.transform.GetChild(p_scene.SceneObjects.transform.childCount - 1);
            InFrontOfTheCamera(p_scene, l_part, p_offset);
            return l_part;
        }

        /// <summary>p_part 6 m in front of the displayed camera, moved by p_offset, its entity following.</summary>
        internal static void InFrontOfTheCamera(MainScene p_scene, Transform p_part, Vector3 p_offset)
        {
            Transform l_camera = p_scene.Application.SceneCameraManager.CameraSelector.DisplayedCamera.Camera.transform;
            p_part.position = l_camera.position + 6f * l_camera.forward + p_offset;
            p_scene.Application.DataModel.GetEntityFromObject(p_part.gameObject).RefreshTransformHandler();
        }

        /// <summary>The hierarchy's tree.</summary>
        internal static GARTATRO.RuntimeEditor.TreeView Tree => UnityEngine.Object.FindObjectOfType<GARTATRO.RuntimeEditor.TreeView>();

        /// <summary>p_part's row in the hierarchy.</summary>
        internal static AbstractTreeViewItem Row(MainScene p_scene, GameObject p_part) =>
            Tree.Rows.Single(p_row => p_row.Item == p_scene.Application.DataModel.GetEntityFromObject(p_part));

        /// <summary>"gotolauncher", its leave warning accepted, until the application is in the launcher.</summary>
        internal static void LeaveForTheLauncher(MainScene p_scene)
        {
            p_scene.Application.OnExecuteCommand("gotolauncher");
            Host.Step(2);
            SessionViewer.ClickButton(UnityEngine.Object.FindObjectOfType<WarningDialog>().GetComponentInParent<Dialog>(), "m_okButton");
            RunUntil(() => p_scene.Application.CurrentMode == XRApplicationMode.LAUNCHER && !p_scene.Application.ApplicationModeMachine.Processing);
        }

        /// <summary>The pointer entered in the Scene window's corner, off the parts.</summary>
        internal static void EnterSceneWindow()
        {
            Host.MousePosition(new Vector3(2, 2, 0));
            ExecuteEvents.Execute<IPointerEnterHandler>(UnityEngine.Object.FindObjectOfType<XRTwin.UI.Scene.XRSceneView>().gameObject, new PointerEventData(EventSystem.current),
                (p_handler, p_data) => p_handler.OnPointerEnter((PointerEventData)p_data));
        }

        /// <summary>A user's click on p_target (with the left button, or p_button): the pointer pressed, released, then the click (Unity's order).</summary>
        internal static void Click(GameObject p_target, PointerEventData.InputButton p_button = PointerEventData.InputButton.Left)
        {
            var l_data = new PointerEventData(EventSystem.current) { clickCount = 1, button = p_button };
            ExecuteEvents.Execute<IPointerDownHandler>(p_target, l_data, (p_handler, p_event) => p_handler.OnPointerDown((PointerEventData)p_event));
            ExecuteEvents.Execute<IPointerUpHandler>(p_target, l_data, (p_handler, p_event) => p_handler.OnPointerUp((PointerEventData)p_event));
            ExecuteEvents.Execute<IPointerClickHandler>(p_target, l_data, (p_handler, p_event) => p_handler.OnPointerClick((PointerEventData)p_event));
            Host.Step();
        }

        /// <summary>A user's pick of p_dropdown's option p_option: a click on the dropdown, then on the option's item in the list it shows.</summary>
        internal static void Pick(TMPro.TMP_Dropdown p_dropdown, int p_option)
        {
            Click(p_dropdown.gameObject);
            Click(p_dropdown.transform.Find("Dropdown List").GetChild(p_option).gameObject);
        }

        internal static GameObject MeshObject(string p_name, Transform p_parent)
        {
            var l_object = new GameObject(p_name);
            l_object.transform.SetParent(p_parent);
            l_object.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.up, Vector3.forward }, triangles = new[] { 0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3 } };
            l_object.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return l_object;
        }

        /// <summary>Each command a first-commit controller registers, with its handler (the README's list).</summary>
        private static readonly Dictionary<string, string> s_commands = new Dictionary<string, string>
        {
            ["gotolauncher"] = "ApplicationController", ["gotosimulation"] = "ApplicationController", ["stopsimulation"] = "ApplicationController",
            ["about"] = "ApplicationController", ["gotodocumentation"] = "ApplicationController", ["gotoreleasenote"] = "ApplicationController",
            ["openlogfolder"] = "ApplicationController", ["translate"] = "MainWindowController", ["rotate"] = "MainWindowController",
            ["scale"] = "MainWindowController", ["loadscene"] = "SceneSerializationController", ["savescene"] = "SceneSerializationController",
            ["loadlibrary"] = "LibrarySerializationController", ["savelibrary"] = "LibrarySerializationController", ["settings"] = "SettingsController",
            ["player"] = "PlayerController", ["scenario"] = "ScenarioController", ["loadreplay"] = "ReplayController",
            ["environment"] = "EnvironmentController", ["primitivescreation"] = "PrimitivesController", ["createnode"] = "NodeController",
            ["focus"] = "DesktopNavigation", ["screenshot"] = "ScreenshotController", ["startrecording"] = "RecordController",
            ["stoprecording"] = "RecordController", ["toggle_puppet_instantiation"] = "PuppetController", ["optimize"] = "CombinedMeshController",
            ["combineselection"] = "CombinedMeshController", ["physics"] = "PhysicsController", ["dephysicalize"] = "PhysicsController",
            ["actuator"] = "PhysicsController", ["device"] = "DeviceController", ["addvirtuose"] = "DeviceController",
            ["addvivetracker"] = "DeviceController", ["addspacemouse"] = "DeviceController", ["startcollab"] = "NetworkLobbyController",
            ["sendlobbymessage"] = "NetworkLobbyController", ["createsession"] = "NetworkLobbyController", ["joinsession"] = "NetworkLobbyController",
            ["desktopmanipulator"] = "ToolsController", ["measure"] = "ToolsController", ["pickaxis"] = "ToolsController",
            ["selection"] = "ToolsController", ["objectsnapping"] = "ToolsController", ["movepivot"] = "ToolsController",
            ["inverttool"] = "ToolsController", ["colorpicker"] = "ToolsController", ["cuttingplane"] = "ToolsController",
            ["objectpicker"] = "ToolsController", ["ws_controller"] = "WebserviceController", ["ws_gripper"] = "WebserviceController",
            ["ws_sensor"] = "WebserviceController", ["ws_setcolor"] = "WebserviceController", ["ws_trigger"] = "WebserviceController",
            ["ws_conveyor"] = "WebserviceController", ["ws_assembly"] = "WebserviceController", ["ws_setposition"] = "WebserviceController",
            ["ws_collider"] = "WebserviceController", ["import"] = "ResourceController",
        };

        /// <summary>The program's start: the application in the launcher, the licence server refusing, no gated feature available.</summary>
        [Fact]
        public void StartedAsTheExampleTheLauncherOpensBehindTheRefusedLicence()
        {
            MainScene l_scene = StartAsTheExample(Path.Combine(m_root, "Projects"), Path.Combine(m_root, "player"));

            Assert.Equal(XRApplicationMode.LAUNCHER, l_scene.Application.CurrentMode);
            Assert.Equal(LicenseState.ERROR, l_scene.Application.License.Status.state);
            Assert.DoesNotContain(Enum.GetValues(typeof(FeatureRegistry.Feature)).Cast<FeatureRegistry.Feature>(), l_scene.Application.FeatureRegistry.IsFeatureAvailable);
        }

        [Fact]
        public void EveryCommandReachesItsHandlerAndTheLicensedOnesStayRefused()
        {
            // No licence granted (Build runs no licence check; StartAsTheExample runs the refusing one).
            MainScene l_scene = Build(m_root);
            OpenNewProject(l_scene);
            XRApplication l_application = l_scene.Application;

            // The handler a command reaches is the last one registered for it.
            string HandlerOf(string p_command) => l_application.CommandHandlers.LastOrDefault(p_handler => p_handler.Commands.Contains(p_command))?.GetType().Name;
            Assert.Equal(s_commands.OrderBy(p_entry => p_entry.Key), s_commands.Keys.OrderBy(p_command => p_command).Select(p_command => new KeyValuePair<string, string>(p_command, HandlerOf(p_command))));
            foreach (string l_command in new[] { "device", "addvirtuose", "addvivetracker", "addspacemouse", "actuator", "createsession", "startrecording", "stoprecording" })
                Assert.False(l_application.ValidateCommand(l_command), l_command);
            foreach (string l_command in new[] { "translate", "createnode", "primitivescreation", "screenshot", "focus", "joinsession" })
                Assert.True(l_application.ValidateCommand(l_command), l_command);
        }

        [Fact]
        public void SettingsAboutPlayerAndScenarioOpenTheirDialogs()
        {
            MainScene l_scene = Build(m_root);
            OpenNewProject(l_scene);
            var l_window = (MainWindow)l_scene.Application.WindowManager;

            foreach ((string Command, Type Content) l_dialog in new[] { ("settings", typeof(Settings.ProjectSettingsDialog)), ("about", typeof(AboutDialog)),
                ("player", typeof(XRTwin.UI.PlayerDialog)), ("scenario", typeof(XRTwin.UI.ScenarioDialog)) })
            {
                l_scene.Application.OnExecuteCommand(l_dialog.Command);
                Host.Step(2);
                Dialog l_open = l_window.ActiveWindowGameObject.GetComponent<Dialog>();
                Assert.NotNull(l_open.Content.GetComponent(l_dialog.Content));
                SessionViewer.ClickButton(l_open, "m_closeButton");
            }
            Assert.Equal("", Errors);
        }

        /// <summary>What physicalising does behind the licence check (the physics command is refused): p_part a rigid body of p_type.</summary>
        internal static RigidBodyEntity Physicalise(MainScene p_scene, GameObject p_part, KinematicsManager.PartType p_type)
        {
            p_scene.SceneObjects.transform.parent.GetComponentInChildren<KinematicsManager>().PhysicalizeTarget(p_part.transform, p_type, false);
            return (RigidBodyEntity)p_scene.Application.DataModel.Managers.RigidBodies.ChangeEntityType(new[] { p_scene.Application.DataModel.GetEntityFromObject(p_part) })[0];
        }

        /// <summary>A fixed base and an arm on it made a hinge around up by the joint inspector (and, named p_mobile, a mobile part on it).</summary>
        internal static (GameObject Base, GameObject Arm) HingedParts(MainScene p_scene, string p_mobile = null)
        {
            GameObject l_base = MeshObject("Base", p_scene.SceneObjects.transform);
            GameObject l_arm = MeshObject("Arm", l_base.transform);
            GameObject l_mobile = p_mobile == null ? null : MeshObject(p_mobile, l_base.transform);
            p_scene.Application.DataModel.ParseObject(l_base);
            Physicalise(p_scene, l_base, KinematicsManager.PartType.FIXED);
            RigidBodyHandler l_hinge = Physicalise(p_scene, l_arm, KinematicsManager.PartType.MOBILE).RigidBodyHandler;
            l_hinge.PartType = KinematicsManager.PartType.HINGE;
            KinematicsManager.SetTargetParent(l_arm.transform, l_base.transform);
            l_hinge.Axis = Vector3.up;
            if (l_mobile != null)
            {
                Physicalise(p_scene, l_mobile, KinematicsManager.PartType.MOBILE);
                KinematicsManager.SetTargetParent(l_mobile.transform, l_base.transform);
            }
            return (l_base, l_arm);
        }

        [Fact]
        public void APhysicalisedPartAndItsHingeComeBackWhenTheProjectIsReopened()
        {
            MainScene l_scene = Build(m_root);
            OpenNewProject(l_scene);
            HingedParts(l_scene);
            SaveAndReopen(l_scene);

            Transform l_reopenedBase = l_scene.SceneObjects.transform.Find("Base");
            Assert.NotNull(l_reopenedBase.GetComponent<XdeRigidBody>());
            XdeHingeJoint l_joint = l_reopenedBase.Find("Arm").GetComponent<XdeHingeJoint>();
            Assert.NotNull(l_joint);
            Assert.Same(l_reopenedBase, KinematicsManager.GetPartParent(l_joint.transform));
            var l_arm = (RigidBodyEntity)l_scene.Application.DataModel.GetEntityFromObject(l_joint.gameObject);
            Assert.Equal(Vector3.up, l_arm.RigidBodyHandler.Axis);
            // The entity's physics data followed the joint inspector's changes.
            Assert.True(l_arm.TryGetBehaviour(Feature.PHYSICS, out RigidbodyBehaviour l_data));
            Assert.Equal((KinematicsManager.PartType.HINGE, Vector3.up), (l_data.m_partType, l_data.m_axis));
        }

        /// <summary>Parts physicalised in DESIGN join the engine when SIMULATION starts: the hinge's client joins the bodies' clients.</summary>
        [Fact]
        public void PartsPhysicalisedInDesignHaveTheirEngineClientsInSimulation()
        {
            MainScene l_scene = Build(m_root);
            OpenNewProject(l_scene);
            var (l_base, l_arm) = HingedParts(l_scene);
            GoToSimulation(l_scene);
            RunUntil(() => l_arm.GetComponent<XdeHingeJoint>().Component?.ClientComponent != null);

            xde.client.core.Joint l_hinge = l_arm.GetComponent<XdeHingeJoint>().Component.ClientComponent;
            Assert.NotNull(l_hinge.p_parent);
            Assert.Same(l_base.GetComponent<XdeRigidBody>().Component.ClientComponent, l_hinge.p_parent);
            Assert.Same(l_arm.GetComponent<XdeRigidBody>().Component.ClientComponent, l_hinge.p_child);
        }

        [Fact]
        public void ARecordingOfTheSimulationReplaysInReportingFromTheLauncher()
        {
            MainScene l_scene = Build(m_root);
            XRTwinProject l_project = OpenNewProject(l_scene);
            DataModel l_model = l_scene.Application.DataModel;
            GameObject l_cube = MeshObject("Cube", l_scene.SceneObjects.transform);
            l_model.ParseObject(l_cube);
            Physicalise(l_scene, l_cube, KinematicsManager.PartType.MOBILE);
            Save(l_scene);
            GoToSimulation(l_scene);
            // Behind the licence check (startrecording is refused): what the record command does, the part moving meanwhile.
            bool l_recorded = false;
            l_scene.Recorder.ReplayLoaded += () => l_recorded = true;
            l_scene.Recorder.recordPath = Path.Combine(l_project.ReplaysPath, "take.xrreplay");
            l_scene.Recorder.RecordScene();
            RunUntil(() => l_scene.Recorder.IsRecording);
            for (int l_frame = 1; l_frame <= 30; l_frame++)
            {
                l_cube.transform.position = new Vector3(l_frame * 0.1f, 0, 0);
                Host.Step();
            }
            l_scene.Recorder.StopCurrentOperation();
            RunUntil(() => l_recorded);
            // The web service reader's request runs on its own thread: its answer (below) read before SIMULATION is left.
            RunUntil(() => Errors != "");
            l_scene.Application.SwitchMode(XRApplicationMode.LAUNCHER);
            RunUntil(() => l_scene.Application.CurrentMode == XRApplicationMode.LAUNCHER);

            // The launcher's replay item: the replay chosen, then "loadreplay".
            l_scene.Projects.SelectedReplay = Path.Combine(l_project.ReplaysPath, "take.xrreplay");
            l_scene.Application.OnExecuteCommand("loadreplay");
            RunUntil(() => l_scene.Application.CurrentMode == XRApplicationMode.REPORTING);

            Assert.NotNull(l_model.Managers.Players.CurrentPlayer);
            Transform l_replayed = l_scene.SceneObjects.transform.Find("Cube");
            Assert.True(l_scene.Recorder.FrameCount > 1);
            l_scene.Recorder.GoToFrame(l_scene.Recorder.FrameCount - 1);
            Host.Step(2);
            Assert.True(l_replayed.position.x > 1f, l_replayed.position.ToString());
            l_scene.Recorder.GoToFrame(0);
            Host.Step(2);
            Assert.True(l_replayed.position.x < 0.5f, l_replayed.position.ToString());
            LeaveForTheLauncher(l_scene);
            // The scene's web service has no address (the user's setting): its reader logs that once, in SIMULATION.
            Assert.Equal("Error: Invalid URI: The URI is empty.", Errors);
        }
    }
}
