using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GARTATRO.RuntimeEditor;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;
using XRTwin.Example;
using XRTwin.Settings;
using XRTwin.UI;
using static XRTwin.Tests.LauncherAndUnsavedTests;
using static XRTwin.Tests.SceneJobTests;

namespace XRTwin.Tests
{
    /// <summary>
    /// Launcher and state jobs through the main scene: a project's replays chosen from the launcher, the
    /// application settings page applied and kept across a restart, the screenshot's notification.
    /// </summary>
    public class LauncherStateTests : IDisposable
    {
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "xrtwin-state-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => SynchronizationContext.SetSynchronizationContext(null);

        /// <summary>Behind the licence check (startrecording is refused): what the record command does, p_part moving meanwhile.</summary>
        internal static void Record(MainScene p_scene, string p_path, Transform p_part)
        {
            bool l_recorded = false;
            RalmeTor.Studio.SceneRecorder.ReplayLoadedHandler l_loaded = () => l_recorded = true;
            p_scene.Recorder.ReplayLoaded += l_loaded;
            p_scene.Recorder.recordPath = p_path;
            p_scene.Recorder.RecordScene();
            RunUntil(() => p_scene.Recorder.IsRecording);
            for (int l_frame = 1; l_frame <= 20; l_frame++)
            {
                p_part.position += Vector3.right * 0.1f;
                Host.Step();
            }
            p_scene.Recorder.StopCurrentOperation();
            RunUntil(() => l_recorded);
            p_scene.Recorder.ReplayLoaded -= l_loaded;
        }

        /// <summary>Two replays of p_project (opened in DESIGN) recorded in SIMULATION, a part moving; then back in the launcher.</summary>
        internal static string[] RecordTwoReplays(MainScene p_scene, XRTwinProject p_project)
        {
            Transform l_part = Primitive(p_scene, Vector3.zero);
            Save(p_scene);
            GoToSimulation(p_scene);
            string[] l_takes = { Path.Combine(p_project.ReplaysPath, "take-1.xrreplay"), Path.Combine(p_project.ReplaysPath, "take-2.xrreplay") };
            foreach (string l_take in l_takes)
                Record(p_scene, l_take, l_part);
            // The web service reader's threaded request (no address set) answered before SIMULATION is left.
            RunUntil(() => Errors != "");
            p_scene.Application.SwitchMode(XRApplicationMode.LAUNCHER);
            RunUntil(() => p_scene.Application.CurrentMode == XRApplicationMode.LAUNCHER && !p_scene.Application.ApplicationModeMachine.Processing);
            return l_takes;
        }

        [Fact]
        public void APickedProjectsReplayButtonListsItsReplaysAndACardsWatchButtonPlaysThatOne()
        {
            MainScene l_scene = Build(m_root);
            XRTwinProject l_recorded = OpenNewProject(l_scene);
            string[] l_takes = RecordTwoReplays(l_scene, l_recorded);
            XRTwinProject l_none = CreateProject(l_scene);
            GameObject l_count = Panel.transform.Find("m_nbReplayText").gameObject, l_button = Panel.transform.Find("Replays").gameObject;

            Pick(l_none);
            Assert.False(l_count.activeSelf || l_button.activeSelf);
            Pick(l_recorded);
            Assert.True(l_count.activeSelf && l_button.activeSelf);
            Assert.Equal("2", l_count.GetComponent<TMP_Text>().text);
            Click(l_button);
            Host.Step();
            ReplayItem[] l_cards = UnityEngine.Object.FindObjectsOfType<ReplayItem>();
            Assert.Equal(l_takes, l_cards.Select(p_card => p_card.Item.path).OrderBy(p_path => p_path));
            Click(l_cards.Single(p_card => p_card.Item.path == l_takes[1]).transform.Find("m_watchButton").gameObject);
            RunUntil(() => l_scene.Application.CurrentMode == XRApplicationMode.REPORTING && !l_scene.Application.ApplicationModeMachine.Processing);

            Assert.Equal(l_takes[1], l_scene.Recorder.recordPath);
            Assert.True(l_scene.Recorder.FrameCount > 1);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<ReplayDialog>());
            LeaveForTheLauncher(l_scene);
            Assert.Equal("Error: Invalid URI: The URI is empty.", Errors);
        }

        /// <summary>The navigation style the desktop navigation moves the view with.</summary>
        private static object Navigation(MainScene p_scene)
        {
            object l_controller = typeof(DesktopNavigation).GetField("m_navigationController", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(p_scene.Application.NavigationController);
            return l_controller.GetType().GetProperty("Navigation").GetValue(l_controller);
        }

        /// <summary>
        /// The launcher's settings tab opens the page beside the licence tab; the style chosen there
        /// moves the view of the project opened next, and after a restart (the scene started again,
        /// given another projects folder) the style and the projects folder kept in the
        /// preferences still hold.
        /// </summary>
        [Fact]
        public void TheApplicationSettingsPageBesideTheLicenceTabAppliesItsChoiceAndKeepsItAcrossARestart()
        {
            MainScene l_scene = Build(m_root);
            ApplicationSettingsPage l_page = UnityEngine.Object.FindObjectsOfType<ApplicationSettingsPage>(true).Single();
            Click(l_page.TabButton.gameObject);
            Assert.True(l_page.isActiveAndEnabled);
            Assert.Equal(Path.Combine(m_root, "Projects"), l_page.transform.Find("m_rootProjectPath").GetComponent<TMP_Text>().text);
            TMP_Dropdown l_styles = l_page.GetComponentInChildren<NavigationSettings>().GetComponentInChildren<TMP_Dropdown>();
            Pick(l_styles, l_styles.options.FindIndex(p_option => p_option.text == "SOLIDWORKS"));
            OpenNewProject(l_scene);
            Assert.IsType<Interact.Immersion.DesktopNavigation.SolidworksNavigation>(Navigation(l_scene));

            Host.Reset();
            Host.SetPaths(Path.Combine(m_root, "Data"), Path.Combine(m_root, "Persistent"));
            Host.Start();
            l_scene = MainScene.Build(Path.Combine(m_root, "OtherProjects"));
            XRTwinProject l_project = OpenNewProject(l_scene);

            Assert.IsType<Interact.Immersion.DesktopNavigation.SolidworksNavigation>(Navigation(l_scene));
            Assert.Equal(Path.Combine(m_root, "Projects"), Path.GetDirectoryName(l_project.Path));
        }

        /// <summary>
        /// At the start the launcher shows no main menu and no tool bar toggle; its join button opens
        /// the join dialog, whose desktop toggle is on as its device (DESKTOP) is and whose online toggle switches its rows.
        /// Joined to a host on 127.0.0.1 that gives the client its id and answers no more, the dialog connects: its
        /// fields, toggles, Cancel and Join buttons take no click (Cancel leaves it open, connecting), its frame shows no OK or Cancel; the host gone, the
        /// join is refused and they take clicks again (Cancel closes it).
        /// </summary>
        [Fact]
        public void AtTheStartTheLauncherShowsNoMenuOrToolBarAndItsJoinButtonOpensTheJoinDialog()
        {
            MainScene l_scene = Build(m_root);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<MenuCreator>());
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Toggle>(), p_toggle => new[] { "m_cuttingPlaneToogle", "m_measureToggle", "m_objectSnappingToogle", "m_statisticsToggle" }.Contains(p_toggle.name));

            Click(UnityEngine.Object.FindObjectOfType<GARTATRO.XRSuite.UI.LauncherController>().transform.Find("JoinSession").gameObject);
            XRTwin.Network.UI.JoinSessionDialog l_join = UnityEngine.Object.FindObjectsOfType<XRTwin.Network.UI.JoinSessionDialog>().Single();
            Assert.True(l_join.transform.Find("m_desktopToggle").GetComponent<Toggle>().isOn);
            // Its online toggle (on: relay) shows the session id's row, not the address and port rows; clicked off, the reverse.
            GameObject[] l_rows = new[] { "m_sessionIdEditor", "m_ipEditor", "m_portEditor" }.Select(p_row => l_join.transform.Find(p_row).gameObject).ToArray();
            Assert.Equal(new[] { true, false, false }, l_rows.Select(p_row => p_row.activeInHierarchy));
            Click(l_join.transform.Find("m_toggleOnline").gameObject);
            Assert.Equal(new[] { false, true, true }, l_rows.Select(p_row => p_row.activeInHierarchy));

            // A host on 127.0.0.1 that gives the joining client its id and answers no more: the join stays in flight.
            var l_host = new TcpListener(IPAddress.Loopback, 0);
            l_host.Start();
            Task<TcpClient> l_client = Task.Run(() =>
            {
                TcpClient l_accepted = l_host.AcceptTcpClient();
                l_accepted.GetStream().Write(BitConverter.GetBytes(1UL), 0, 8);
                return l_accepted;
            });
            SessionViewer.Type(l_rows[1].GetComponent<StringEditor>().Input, "127.0.0.1");
            SessionViewer.Type(l_rows[2].GetComponent<StringEditor>().Input, ((IPEndPoint)l_host.LocalEndpoint).Port.ToString());
            Selectable[] l_controls = new[] { "m_sessionIdEditor", "m_ipEditor", "m_portEditor", "m_passwordEditor", "m_usernameEditor" }
                .Select(p_field => (Selectable)l_join.transform.Find(p_field).GetComponent<StringEditor>().Input)
                .Concat(new[] { "m_toggleOnline", "m_desktopToggle", "m_cancelButton", "m_joinButton" }.Select(p_control => l_join.transform.Find(p_control).GetComponent<Selectable>())).ToArray();
            Click(l_controls.Last().gameObject);
            Assert.Equal(NetworkMode.CONNECTING, l_scene.Application.CurrentNetworkMode);
            // Connecting: none takes a click (the online toggle clicked leaves the rows as they are, Cancel the dialog open).
            Assert.DoesNotContain(l_controls, p_control => p_control.IsInteractable());
            Click(l_controls[5].gameObject);
            Assert.Equal(new[] { false, true, true }, l_rows.Select(p_row => p_row.activeInHierarchy));
            Dialog l_dialog = l_join.GetComponentInParent<Dialog>();
            Assert.Equal(new[] { false, false }, SessionViewer.FrameButtons(l_dialog));
            Click(l_controls[7].gameObject);
            Assert.False(l_dialog.IsClosed);
            Assert.Equal(NetworkMode.CONNECTING, l_scene.Application.CurrentNetworkMode);
            // The host gone: the join is refused, and each takes a click again (the online toggle switches the rows back, Cancel closes the dialog).
            l_client.Result.Close();
            RunUntil(() => l_scene.Application.CurrentNetworkMode == NetworkMode.SOLO);
            l_host.Stop();
            Assert.True(l_join.transform.Find("m_error").gameObject.activeSelf);
            Assert.All(l_controls, p_control => Assert.True(p_control.IsInteractable()));
            Click(l_controls[5].gameObject);
            Assert.Equal(new[] { true, false, false }, l_rows.Select(p_row => p_row.activeInHierarchy));
            Click(l_controls[7].gameObject);
            Assert.True(l_dialog.IsClosed);
        }

        [Fact]
        public void AScreenshotFlashesTheViewThenShowsTheSavedFilesName()
        {
            MainScene l_scene = Build(m_root);
            Host.ScreenSize(64, 48);
            XRTwinProject l_project = OpenNewProject(l_scene);
            ScreenShotNotification l_notification = UnityEngine.Object.FindObjectOfType<ScreenShotNotification>();
            Image l_flash = l_notification.transform.Find("m_flashImage").GetComponent<Image>();
            var l_panel = (RectTransform)l_notification.GetComponentInChildren<ScreenShotAnimation>().transform.Find("m_panel");

            l_scene.Application.OnExecuteCommand("screenshot");
            Host.Step(2);

            Assert.True(l_flash.enabled);
            string l_file = Directory.GetFiles(l_project.ScreenshotsPath).Single(p_file => !p_file.EndsWith("ProjectThumbnail.png"));
            Assert.Equal(Path.GetFileName(l_file), l_notification.transform.Find("m_label").GetComponent<TMP_Text>().text);
            RunUntil(() => !l_flash.enabled);
            Assert.Equal(new Vector2(10, 10), l_panel.anchoredPosition);
        }
    }
}
