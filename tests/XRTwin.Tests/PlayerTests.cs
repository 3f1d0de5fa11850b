/*
 * Drives player and device behaviour end to end through the SceneJobTests helpers and the Host
 * stepper. Each test builds a main scene in its own temporary folder, then acts through commands,
 * dialogs and the device controller as a user would. The first test follows a player dialog choice
 * through save, reopen and a simulation round trip. The second writes an arm configuration to a
 * file and reads it back through the same controller. The third installs a licence validator that
 * grants nothing and checks that every gated device command is refused and has no effect.
 */
using System;
using System.IO;
using System.Linq;
using GARTATRO.RuntimeEditor;
using LicenseManager;
using LicenseManager.View;
using UnityEngine;
using UnityStandIn;
using Xunit;
using XRTwin.AppLogic;
using XRTwin.Example;
using XRTwin.Data;
using XRTwin.License;
using XRTwin.PlayerDevice;

namespace XRTwin.Tests
{
    /// <summary>The player and device jobs, through PlayerEntityManager, PlayerEntity and DeviceController.</summary>
    public class PlayerTests
    {
        /// <summary>
        /// Fails the test at once, rather than with a later cast error, when the players manager
        /// returns anything but a PlayerEntity for the object.
        /// </summary>
        private static PlayerEntity CreatePlayer(DataModel p_model, GameObject p_object)
        {
            return Assert.IsType<PlayerEntity>(p_model.Managers.Players.CreateEntity(p_object));
        }

        /// <summary>The player dialog's VR with controllers: the avatar replaced by the library's VR template, kept by the project reopened.</summary>
        [Fact]
        public void TheVrWithControllersChoiceReplacesTheAvatarAndTheReopenedProjectKeepsIt()
        {
            // A fresh Guid in the folder name keeps the project files of repeated runs apart.
            MainScene l_scene = SceneJobTests.Build(Path.Combine(Path.GetTempPath(), "xrtwin-player-" + Guid.NewGuid().ToString("N")));
            SceneJobTests.OpenNewProject(l_scene);
            l_scene.Application.OnExecuteCommand("player");
            // Two host steps let the command's dialog open and become the active window before its
            // toggles are looked up.
            Host.Step(2);
            Dialog l_dialog = l_scene.Application.WindowManager.ActiveWindowGameObject.GetComponent<Dialog>();
            foreach (string l_toggle in new[] { "m_vrToggle", "m_controllersToggle" })
                SceneJobTests.Click(l_dialog.Content.transform.Find(l_toggle).gameObject);
            SessionViewer.ClickButton(l_dialog, "m_okButton");
            PlayerEntity l_player = l_scene.Application.DataModel.Managers.Players.CurrentPlayer;
            // The avatar swap does not finish within the command, so the test waits until the
            // scene part holds the template's armature; only then can both child objects be
            // checked.
            SceneJobTests.RunUntil(() => l_player.ScenePart != null && l_player.ScenePart.transform.Find("Avatar/Armature") != null, 5);
            // In DESIGN the VR avatar shows its T-pose dummy, not its animated armature.
            Assert.False(l_player.ScenePart.transform.Find("Avatar/Armature").gameObject.activeSelf);
            Assert.True(l_player.ScenePart.transform.Find("Avatar/Armature_DUMMY").gameObject.activeSelf);

            SceneJobTests.SaveAndReopen(l_scene);

            PlayerEntity l_reopened = l_scene.Application.DataModel.Managers.Players.CurrentPlayer;
            // Comparing one tuple checks both device kinds together and reports both values when
            // either one was lost on reopen.
            Assert.Equal((DisplayDevice.VR, ManipulationDevice.CONTROLLERS), (l_reopened.PlayerInfo.playerRule.DisplayDevice, l_reopened.PlayerInfo.playerRule.ManipulationDevice));
            Assert.NotNull(l_reopened.ScenePart.transform.Find("Avatar/Armature_DUMMY"));

            // A solo VR user's puppet is cleared when the simulation ends.
            var l_errors = new System.Collections.Generic.List<string>();
            // Only errors and exceptions are kept, so warnings and plain logs raised while the
            // simulation starts and stops do not fail the test.
            Application.LogCallback l_log = (p_message, p_stack, p_type) => { if (p_type == LogType.Error || p_type == LogType.Exception) l_errors.Add(p_message); };
            Application.logMessageReceived += l_log;
            SceneJobTests.GoToSimulation(l_scene);
            l_scene.Application.OnExecuteCommand("stopsimulation");
            // Waiting for the mode machine to stop processing, and not just for DESIGN mode, lets
            // the puppet teardown run to its end, so its errors arrive before the handler is
            // removed.
            SceneJobTests.RunUntil(() => l_scene.Application.CurrentMode == XRApplicationMode.DESIGN && !l_scene.Application.ApplicationModeMachine.Processing);
            Application.logMessageReceived -= l_log;
            Assert.Empty(l_errors);
        }

        [Fact]
        public void AVirtuoseConfigurationSavedToAFileIsImportedOntoTheArm()
        {
            MainScene l_scene = SceneJobTests.Build(Path.Combine(Path.GetTempPath(), "xrtwin-player-" + Guid.NewGuid().ToString("N")));
            PlayerEntity l_player = CreatePlayer(l_scene.Application.DataModel, new GameObject("User"));
            DeviceController l_devices = UnityEngine.Object.FindObjectOfType<DeviceController>();
            // The arm the device controller makes (behind the licence check) from the scene's template.
            var l_arm = UnityEngine.Object.Instantiate((GameObject)typeof(DeviceController).GetField("m_virtuoseTemplate", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(l_devices));
            // The cloned template is attached as a VIRTUOSE controller, so the configuration calls
            // below have an arm to act on without going through the licence-gated add command.
            l_player.AddController(l_devices, new ManipulatorComplement(DeviceController.ManipulatorType.VIRTUOSE, null, l_devices), l_arm);
            var l_config = new VirtuoseController.VirtuoseConfig { address = "127.0.0.1#53210", kt = 800, bt = 8, kr = 12, br = 0.2, virtuoseForceFactor = 0.5, attachButton = 2, detachButton = 3, baseFrame = new Vector3(90, 45, 0) };
            string l_file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "virtuose-" + Guid.NewGuid().ToString("N") + ".xml");

            l_devices.SaveVirtuoseConfigurationFile(0, l_config, l_file);
            Assert.True(l_devices.ImportVirtuoseConfigurations(0, l_file));

            Assert.True(l_devices.HasVirtuoseSettingsLoaded(0));
            Assert.Equal("127.0.0.1#53210", l_devices.GetVirtuoseAddress(0));
            l_devices.GetVirtuoseGains(0, out double l_kt, out double l_bt, out double l_kr, out double l_br);
            // The literal 0.2 makes both arrays double arrays, so all four gains must come back
            // exactly: 800, 8, 12 and 0.2.
            Assert.Equal(new[] { 800, 8, 12, 0.2 }, new[] { l_kt, l_bt, l_kr, l_br });
            Assert.Equal(0.5, l_devices.GetVirtuoseForceFactor(0));
            l_devices.GetVirtuoseButtons(0, out int l_attach, out int l_detach, out int l_lock);
            // The configuration sets no lock button, so the third value read back is -1, while
            // attach and detach keep 2 and 3.
            Assert.Equal(new[] { 2, 3, -1 }, new[] { l_attach, l_detach, l_lock });
            Assert.Equal(new Vector3(90, 45, 0), l_devices.GetVirtuoseBaseFrame(0));
            Assert.False(l_devices.ImportVirtuoseConfigurations(0, l_file + ".missing"));
        }

        /// <summary>
        /// The licence is never granted (the scene is built without the check; StartAsTheExample
        /// runs the refusing one), so no device kind is available.
        /// </summary>
        [Fact]
        public void WithNoLicenceGrantedTheGatedDeviceKindsAreUnavailableAndAddNoDevice()
        {
            Host.Reset();
            var l_tokens = ScriptableObject.CreateInstance<TokenLibrary>();
            // The token library gets one entry per FeatureRegistry feature name, so every feature
            // name is known to the validator.
            Host.Set(l_tokens, "m_data", Enum.GetNames(typeof(FeatureRegistry.Feature)).Select(p_name => new TokenDisplay { Name = p_name }).ToList());
            XRTwinLicenseValidator l_license = Host.Set(ScriptableObject.CreateInstance<XRTwinLicenseValidator>(), "m_tokens", l_tokens);
            string l_root = Path.Combine(Path.GetTempPath(), "xrtwin-player-" + Guid.NewGuid().ToString("N"));
            Host.SetPaths(Path.Combine(l_root, "Data"), Path.Combine(l_root, "Persistent"));
            // The build callback puts this validator into the application's licence field before
            // the scene is used, so every later Validate call goes through it.
            MainScene l_scene = MainScene.Build(Path.Combine(l_root, "Projects"), (p_root, p_scene) => Host.Set(p_scene.Application, "m_license", l_license));
            PlayerEntity l_player = CreatePlayer(l_scene.Application.DataModel, new GameObject("User"));
            DeviceController l_devices = UnityEngine.Object.FindObjectOfType<DeviceController>();

            // Each command is validated and then executed anyway, so a command run without
            // validation must still add no device.
            foreach (string l_command in new[] { "device", DeviceController.ADDSPACEMOUSE_CMD, DeviceController.ADDVIVETRACKER_CMD, DeviceController.ADDVIRTUOSE_CMD })
            {
                Assert.False(l_devices.Validate(new MenuItemValidationArgs(l_command)));
                l_devices.Execute(l_command);
            }

            Assert.False(l_player.HasDeviceHandler());
            Assert.False(l_player.HasFeature(Feature.DEVICE));
        }
    }
}
