using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GARTATRO.RuntimeEditor;
using LicenseManager;
using RalmeTor.Core;
using RalmeTor.Studio;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;
using XRTwin.Data;
using XRTwin.Example;

namespace XRTwin.Tests
{
    /// <summary>
    /// Issue 29's jobs through the main scene XRTwinScenes builds: every command a first-commit
    /// controller registers reaches its handler, the dialogs opened by name, physics kept by a
    /// project reopened, media entities on the scene's readers, the scene recorder.
    /// </summary>
    public class SceneJobTests : IDisposable
    {
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "xrtwin-scene-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> m_errors = new List<string>();

        public SceneJobTests()
        {
            Application.logMessageReceived += OnLog;
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            SynchronizationContext.SetSynchronizationContext(null);
        }

        private void OnLog(string p_message, string p_stack, LogType p_type)
        {
            if (p_type == LogType.Exception || p_type == LogType.Error)
                m_errors.Add(p_message);
        }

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

        /// <summary>The scene built as the tests build it (no licence), its async work run by the frames.</summary>
        private MainScene Build()
        {
            Host.Reset();
            Host.SetPaths(Path.Combine(m_root, "Data"), Path.Combine(m_root, "Persistent"));
            Host.Start();
            return MainScene.Build(Path.Combine(m_root, "Projects"));
        }

        internal static void RunUntil(Func<bool> p_done)
        {
            DateTime l_end = DateTime.UtcNow.AddSeconds(20);
            while (!p_done())
            {
                Assert.True(DateTime.UtcNow < l_end, "the program did not finish");
                Host.Step();
                Thread.Sleep(1);
            }
        }

        /// <summary>A new project, opened in DESIGN as the launcher opens it (and saved once opened).</summary>
        internal static XRTwinProject OpenNewProject(MainScene p_scene)
        {
            int l_saves = 0;
            p_scene.Serialization.SceneSaved += () => l_saves++;
            XRTwinProject l_project = p_scene.Projects.CreateProject();
            RunUntil(() => l_saves == 1);
            bool l_loaded = false;
            p_scene.Serialization.SceneLoaded += () => l_loaded = true;
            p_scene.Serialization.OpenCurrentProject(XRApplicationMode.DESIGN);
            RunUntil(() => l_loaded && p_scene.Application.CurrentMode == XRApplicationMode.DESIGN && l_saves == 2);
            return l_project;
        }

        private static GameObject MeshObject(string p_name, Transform p_parent)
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
            ["ws_collider"] = "WebserviceController",
        };

        [Fact]
        public void EveryCommandReachesItsHandlerAndTheLicensedOnesStayRefused()
        {
            // No licence granted (the process checks its licence once: StartAndHubTests runs the refusing check).
            MainScene l_scene = Build();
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
            MainScene l_scene = Build();
            OpenNewProject(l_scene);
            var l_window = (MainWindow)l_scene.Application.WindowManager;

            foreach ((string Command, Type Content) l_dialog in new[] { ("settings", typeof(Settings.ProjectSettingsDialog)), ("about", typeof(AboutDialog)),
                ("player", typeof(XRTwin.UI.PlayerDialog)), ("scenario", typeof(XRTwin.UI.ScenarioDialog)) })
            {
                l_scene.Application.OnExecuteCommand(l_dialog.Command);
                Host.Step(2);
                Dialog l_open = l_window.ActiveWindowGameObject.GetComponent<Dialog>();
                Assert.NotNull(l_open.Content.GetComponent(l_dialog.Content));
                l_open.Close();
            }
            Assert.True(m_errors.Count == 0, string.Join("\n---\n", m_errors));
        }

        [Fact]
        public void APhysicalisedPartAndItsHingeComeBackWhenTheProjectIsReopened()
        {
            MainScene l_scene = Build();
            OpenNewProject(l_scene);
            DataModel l_model = l_scene.Application.DataModel;
            GameObject l_base = MeshObject("Base", l_scene.SceneObjects.transform);
            GameObject l_arm = MeshObject("Arm", l_base.transform);
            l_model.ParseObject(l_base);
            // Behind the licence check (the physics command is refused): what physicalising and the joint inspector do.
            KinematicsManager l_kinematics = l_scene.SceneObjects.transform.parent.GetComponentInChildren<KinematicsManager>();
            l_kinematics.PhysicalizeTarget(l_base.transform, KinematicsManager.PartType.FIXED, false);
            l_kinematics.PhysicalizeTarget(l_arm.transform, KinematicsManager.PartType.MOBILE, false);
            l_model.Managers.RigidBodies.ChangeEntityType(new[] { (SceneEntity)l_model.GetEntityFromObject(l_base), (SceneEntity)l_model.GetEntityFromObject(l_arm) });
            RigidBodyHandler l_hinge = ((RigidBodyEntity)l_model.GetEntityFromObject(l_arm)).RigidBodyHandler;
            l_hinge.PartType = KinematicsManager.PartType.HINGE;
            KinematicsManager.SetTargetParent(l_arm.transform, l_base.transform);
            l_hinge.Axis = Vector3.up;
            int l_saves = 0;
            l_scene.Serialization.SceneSaved += () => l_saves++;
            l_scene.Application.OnExecuteCommand("savescene");
            RunUntil(() => l_saves == 1);
            l_scene.Application.SwitchMode(XRApplicationMode.LAUNCHER);
            RunUntil(() => l_scene.Application.CurrentMode == XRApplicationMode.LAUNCHER && l_scene.SceneObjects.transform.childCount == 0);

            bool l_loaded = false;
            l_scene.Serialization.SceneLoaded += () => l_loaded = true;
            l_scene.Serialization.OpenCurrentProject(XRApplicationMode.DESIGN);
            RunUntil(() => l_loaded && l_scene.Application.CurrentMode == XRApplicationMode.DESIGN);

            Transform l_reopenedBase = l_scene.SceneObjects.transform.Find("Base");
            Assert.NotNull(l_reopenedBase.GetComponent<XdeRigidBody>());
            XdeHingeJoint l_joint = l_reopenedBase.Find("Arm").GetComponent<XdeHingeJoint>();
            Assert.NotNull(l_joint);
            Assert.Same(l_reopenedBase, KinematicsManager.GetPartParent(l_joint.transform));
            Assert.Equal(Vector3.up, ((RigidBodyEntity)l_model.GetEntityFromObject(l_joint.gameObject)).RigidBodyHandler.Axis);
        }

        [Fact]
        public void ImageAndVideoFilesBecomeEntitiesOnTheScenesMediaReaders()
        {
            MainScene l_scene = Build();
            XRTwinProject l_project = OpenNewProject(l_scene);
            DataModelManagers l_managers = l_scene.Application.DataModel.Managers;
            string l_image = Path.Combine(m_root, "photo.png");
            File.WriteAllBytes(l_image, new Texture2D(4, 2).EncodeToPNG());
            string l_video = Path.Combine(m_root, "clip.mp4");
            File.WriteAllBytes(l_video, new byte[16]);

            // What the import does once the file is chosen: the manager's loader brings it into the project's assets.
            var l_images = new ImageLoader();
            l_managers.Images.RegisterLoader(l_images);
            l_images.Load(l_image, l_project.AssetsPath);
            var l_videos = new VideoLoader();
            l_managers.Videos.RegisterLoader(l_videos);
            l_videos.Load(l_video, l_project.AssetsPath);
            RunUntil(() => l_managers.Images.Entities.Any() && l_managers.Videos.Entities.Any());

            MediaPlayer l_picture = l_managers.Images.Entities.Single().ScenePart.GetComponent<MediaPlayer>();
            Assert.Equal(MediaPlayer.Media.IMAGE, l_picture.MediaType);
            Assert.Equal(2f, l_picture.Screen.transform.localScale.x);
            Assert.NotNull(l_managers.Videos.Entities.Single().ScenePart.GetComponent<UnityEngine.Video.VideoPlayer>());
            Assert.True(File.Exists(Path.Combine(l_project.AssetsPath, "clip.mp4")));
        }

        [Fact]
        public void TheSceneRecorderRecordsASimulationIntoTheProjectsReplays()
        {
            MainScene l_scene = Build();
            XRTwinProject l_project = OpenNewProject(l_scene);
            var l_physics = new TcpListener(IPAddress.Loopback, 0);
            l_physics.Start();
            try
            {
                l_scene.XdeServer.ClientDescription.connection.serverAddress = "127.0.0.1";
                l_scene.XdeServer.ClientDescription.connection.serverPort = ((IPEndPoint)l_physics.LocalEndpoint).Port;
                l_scene.Application.OnExecuteCommand("gotosimulation");
                RunUntil(() => l_scene.Application.CurrentMode == XRApplicationMode.SIMULATION);
                bool l_ended = false;
                l_scene.Recorder.RecordEnded += () => l_ended = true;

                // Behind the licence check (startrecording is refused): what the record command does.
                l_scene.Recorder.recordPath = Path.Combine(l_project.ReplaysPath, "replay.xrreplay");
                l_scene.Recorder.RecordScene();
                RunUntil(() => l_scene.Recorder.IsRecording);
                Host.Step(10);
                l_scene.Recorder.StopCurrentOperation();
                RunUntil(() => l_ended);
            }
            finally
            {
                l_physics.Stop();
            }

            Assert.True(new FileInfo(Path.Combine(l_project.ReplaysPath, "replay.xrreplay")).Length > 0);
            Assert.True(m_errors.Count == 0, string.Join("\n---\n", m_errors));
        }
    }
}
