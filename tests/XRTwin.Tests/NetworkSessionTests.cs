using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GARTATRO.RuntimeEditor;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using XRTwin.Example;
using XRTwin.Network;
using XRTwin.Network.UI;
using static XRTwin.Tests.SceneJobTests;

namespace XRTwin.Tests
{
    /// <summary>
    /// Group sessions as the main scene runs them: its network mode machine, the lobby's licence
    /// gate, and a second XRTwin process (SessionViewer) joining through the join dialog.
    /// </summary>
    public class NetworkSessionTests : IDisposable
    {
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "xrtwin-session-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            SynchronizationContext.SetSynchronizationContext(null);
        }

        /// <summary>The main scene with a new project (its projects in m_root/Projects), async work run by the frames.</summary>
        private MainScene Scene()
        {
            MainScene l_scene = Build(m_root);
            CreateProject(l_scene);
            return l_scene;
        }

        /// <summary>
        /// Behind the licence check (createsession is refused): the session the create-session
        /// dialog sets (the current project, hosted on 127.0.0.1:p_port).
        /// </summary>
        private static void HostSession(MainScene p_scene, ushort p_port)
        {
            NetworkDataModel l_model = p_scene.Application.NetworkDataModel;
            Session l_session = l_model.Session;
            l_session.identification.name = "Host";
            l_session.identification.device = 1;
            l_session.connection = new Connection { address = "127.0.0.1", port = p_port };
            l_session.validation.project = p_scene.Projects.CurrentProjectID;
            l_model.Session = l_session;
        }

        /// <summary>
        /// Behind the licence check: the create-session dialog as "createsession" opens it, used as a
        /// user does ("Host" typed as the user name, p_password, if any, as the password, the online
        /// toggle left on: relay, Create clicked); once hosting, the session id it shows.
        /// </summary>
        private static string HostRelaySession(MainScene p_host, string p_password)
        {
            NetworkLobbyController l_lobby = p_host.Network.transform.root.GetComponentInChildren<NetworkLobbyController>();
            CreateSessionDialog l_create = SessionViewer.Field<NetworkDialogService>(l_lobby, "m_networkDialogService")
                .CreateNewSessionDialog(p_host.Projects, p_host.Network.GetComponent<NetworkConnectionController>().ClientEvent).GetDialogContent<CreateSessionDialog>().First();
            UnityStandIn.Host.Step(2);
            SessionViewer.Type(SessionViewer.Field<StringEditor>(l_create, "m_usernameEditor").Input, "Host");
            if (p_password != null)
                SessionViewer.Type(SessionViewer.Field<StringEditor>(l_create, "m_passwordEditor").Input, p_password);
            Click(SessionViewer.Field<Button>(l_create, "m_createSessionButton").gameObject);
            RunUntil(() => p_host.Application.CurrentNetworkMode == NetworkMode.HOST && !p_host.Application.NetworkModeMachine.Processing);
            return SessionViewer.Field<TextMeshProUGUI>(l_create, "m_sessionID").text;
        }

        private static async Task Switch(XRApplication p_application, NetworkMode p_mode)
        {
            Task l_switch = p_application.SwitchNetworkMode(p_mode);
            RunUntil(() => l_switch.IsCompleted);
            await l_switch;
        }

        /// <summary>A second XRTwin process (this assembly as a program) joining 127.0.0.1:p_session (a port, or a relay session's id) as "Viewer" with its projects under p_projects, its physics server on another port (-xdePort), typing p_password if any; its output and log lines (errors and exceptions, on stderr) go to p_lines.</summary>
        private static Process Viewer(string p_projects, string p_session, string p_message, int p_expected, ConcurrentQueue<string> p_lines, string p_mode = "", string p_password = null)
        {
            var l_info = new ProcessStartInfo("mono", $"\"{typeof(SessionViewer).Assembly.Location}\" \"{p_projects}\" {p_session} Viewer {p_message} {p_expected} {p_mode} -xdePort {NetworkTests.FreePort()}"
                + (p_password == null ? "" : " -password " + p_password))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };
            Process l_process = Process.Start(l_info);
            l_process.OutputDataReceived += (p_sender, p_line) => { if (p_line.Data != null) p_lines.Enqueue(p_line.Data); };
            l_process.ErrorDataReceived += (p_sender, p_line) => { if (p_line.Data != null) p_lines.Enqueue(p_line.Data); };
            l_process.BeginOutputReadLine();
            l_process.BeginErrorReadLine();
            return l_process;
        }

        /// <summary>The threads the host's lobby learnt of its clients' connections on (ServerEvent.ClientConnected), once hosting.</summary>
        private readonly ConcurrentQueue<int> m_connectThreads = new ConcurrentQueue<int>();

        /// <summary>
        /// A session hosted on 127.0.0.1 by p_host (HOST reached; with p_relay, a relay session made by
        /// the create-session dialog with p_password, if any, joined by its id with p_typed, if any), its chat history followed in
        /// p_messages, joined by a Viewer with a copy of the host's projects. The test builds p_host
        /// itself: a scene built in an async helper would post its awaited work to the test
        /// runner's threads (the helper's caller gets its own synchronization context back).
        /// </summary>
        private async Task<Process> HostJoinedByViewer(MainScene p_host, int p_expected, List<Message> p_messages, ConcurrentQueue<string> p_lines, string p_mode = "", bool p_relay = false, string p_password = null, string p_typed = null)
        {
            p_host.Application.NetworkDataModel.ReadOnlyMessageHistory.MessageAdded += p_messages.Add;
            string l_session = p_relay ? HostRelaySession(p_host, p_password) : NetworkTests.FreePort().ToString();
            if (!p_relay)
            {
                HostSession(p_host, ushort.Parse(l_session));
                await Switch(p_host.Application, NetworkMode.HOST);
                await Switch(p_host.Application, NetworkMode.HOST);
            }
            p_host.Network.GetComponent<NetworkConnectionController>().ServerEvent.ClientConnected += (p_id, p_isHost) => m_connectThreads.Enqueue(Thread.CurrentThread.ManagedThreadId);
            return Viewer(Copy(Path.Combine(m_root, "Projects"), Path.Combine(m_root, "ViewerProjects")), l_session, "Bonjour", p_expected, p_lines, p_mode, p_typed);
        }

        /// <summary>p_from's files copied under p_to, as a second machine has its own copy of the projects (two processes saving one project clash).</summary>
        private static string Copy(string p_from, string p_to)
        {
            foreach (string l_file in Directory.GetFiles(p_from, "*", SearchOption.AllDirectories))
            {
                string l_copy = p_to + l_file.Substring(p_from.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(l_copy));
                File.Copy(l_file, l_copy);
            }
            return p_to;
        }

        /// <summary>The viewer killed if it still runs, the host's network stopped, the viewer's end waited for.</summary>
        private static void Stop(MainScene p_host, Process p_viewer)
        {
            if (!p_viewer.HasExited)
                p_viewer.Kill();
            p_host.Network.Shutdown();
            p_viewer.WaitForExit();
        }

        private static List<NetworkMode> FollowModes(XRApplication p_application)
        {
            var l_entered = new List<NetworkMode>();
            foreach (NetworkMode l_mode in new[] { NetworkMode.SOLO, NetworkMode.CONNECTING, NetworkMode.HOST, NetworkMode.CLIENT, NetworkMode.DISCONNECTING })
                p_application.NetworkModeMachine[l_mode].Entered += () => l_entered.Add(l_mode);
            return l_entered;
        }

        [Fact]
        public async Task HostingGoesThroughConnectingAndLeavingThroughDisconnectingWhileAFailedJoinFallsBackToSolo()
        {
            MainScene l_scene = Scene();
            XRApplication l_application = l_scene.Application;
            HostSession(l_scene, NetworkTests.FreePort());
            List<NetworkMode> l_modes = FollowModes(l_application);
            Assert.Equal(NetworkMode.SOLO, l_application.CurrentNetworkMode);

            // The connection's result is only recorded in CONNECTING; the next evaluation moves on.
            await Switch(l_application, NetworkMode.HOST);
            Assert.Equal(NetworkMode.CONNECTING, l_application.CurrentNetworkMode);
            Assert.True(l_scene.Network.IsHost);
            await Switch(l_application, NetworkMode.HOST);
            Assert.Equal(NetworkMode.HOST, l_application.CurrentNetworkMode);
            Assert.Equal("Host", l_application.NetworkDataModel.CurrentClient.name);

            await Switch(l_application, NetworkMode.SOLO);
            Assert.Equal(new[] { NetworkMode.CONNECTING, NetworkMode.HOST, NetworkMode.DISCONNECTING, NetworkMode.SOLO }, l_modes.ToArray());
            Assert.False(l_scene.Network.IsListening);

            // Nobody listens any more: the join is refused (no session answered) and the machine goes back to SOLO.
            l_modes.Clear();
            var l_refusals = new List<Error.Code>();
            l_scene.Network.GetComponent<NetworkConnectionController>().ClientEvent.ConnectionRefused += l_refusals.Add;
            await Switch(l_application, NetworkMode.CLIENT);
            Assert.Equal(NetworkMode.CONNECTING, l_application.CurrentNetworkMode);
            await Switch(l_application, NetworkMode.CLIENT);
            Assert.Equal(NetworkMode.CONNECTING, l_application.CurrentNetworkMode);
            await Switch(l_application, NetworkMode.SOLO);
            Assert.Equal(new[] { NetworkMode.CONNECTING, NetworkMode.SOLO }, l_modes.ToArray());
            Assert.Equal(new[] { Error.Code.CONNECTION_FAILED }, l_refusals.ToArray());
        }

        /// <summary>
        /// Behind the licence check: the host's lobby starts the session ("startcollab", its start
        /// button's command): the project opens in SIMULATION, the host's user the avatar its
        /// session spawned for it.
        /// </summary>
        [Fact]
        public async Task AHostStartingItsSessionTakesTheAvatarItsSessionSpawnedWithoutAnException()
        {
            MainScene l_scene = Scene();
            HostSession(l_scene, NetworkTests.FreePort());
            await Switch(l_scene.Application, NetworkMode.HOST);
            await Switch(l_scene.Application, NetworkMode.HOST);
            // The new project's first opening saves it once loaded.
            bool l_loaded = false, l_saved = false;
            l_scene.Serialization.SceneLoaded += () => l_loaded = true;
            l_scene.Serialization.SceneSaved += () => l_saved = true;
            try
            {
                l_scene.Application.OnExecuteCommand("startcollab");
                RunUntil(() => l_loaded && l_saved && l_scene.Application.CurrentMode == XRApplicationMode.SIMULATION && !l_scene.Application.ApplicationModeMachine.Processing);
                // The web service reader's threaded request (no address set) has answered.
                RunUntil(() => Errors != "");
                Assert.True(l_scene.Application.DataModel.Managers.Players.CurrentPlayer.ScenePart.GetComponent<Unity.Netcode.NetworkObject>().IsPlayerObject);
                Assert.Equal("Error: Invalid URI: The URI is empty.", Errors);
            }
            finally
            {
                l_scene.Network.Shutdown();
            }
        }

        [Fact]
        public void CreatingAGroupSessionIsRefusedWhileTheLicenceFeatureIsOff()
        {
            MainScene l_scene = Scene();

            Assert.False(l_scene.Application.ValidateCommand(NetworkLobbyController.CREATESESSION_CMD));
            Assert.True(l_scene.Application.ValidateCommand("joinsession"));
            l_scene.Network.transform.root.GetComponentInChildren<NetworkLobbyController>().Execute(NetworkLobbyController.CREATESESSION_CMD);
            Assert.Null(l_scene.Application.WindowManager.ActiveWindowGameObject);
        }

        [Fact]
        public async Task ASecondProcessJoinsThroughTheJoinDialogAndTheLobbyChatReachesBothHistories()
        {
            var l_hostMessages = new List<Message>();
            var l_lines = new ConcurrentQueue<string>();
            MainScene l_host = Scene();
            Process l_viewer = await HostJoinedByViewer(l_host, 2, l_hostMessages, l_lines);
            try
            {
                // The viewer has the host's project: both are in the session, then the viewer speaks.
                RunUntil(() => l_hostMessages.Count == 1, 60);
                Assert.Equal(new[] { "Host/red", "Viewer/blue" }, l_host.Application.NetworkDataModel.ReadOnlyClientRegistry.Select(p_client => p_client.Value.name + "/" + p_client.Value.color));
                // As the lobby chat sends: the draft is staged, then the command sends it.
                l_host.Application.NetworkDataModel.ReadOnlyMessageHistory.LocalMessage = new Message("Salut");
                l_host.Application.OnExecuteCommand(NetworkLobbyController.SEND_LOBBY_MESSAGE_CMD);
                // The viewer leaves once it has both messages.
                RunUntil(() => l_viewer.HasExited && l_host.Application.NetworkDataModel.ReadOnlyClientRegistry.Count == 1, 60);
            }
            finally
            {
                Stop(l_host, l_viewer);
            }

            Assert.Contains("EXIT 0", l_lines);
            // The viewer's connection reached the host's lobby on the thread that runs its frames; the viewer spoke as soon as its lobby opened.
            Assert.Equal(new[] { Thread.CurrentThread.ManagedThreadId }, m_connectThreads);
            Assert.Equal(new[] { "Viewer: Bonjour", "Host: Salut" }, l_hostMessages.Select(p_message => p_message.ownerName + ": " + p_message.content));
            Assert.Equal(new[] { "MODE CLIENT", "MSG Viewer: Bonjour", "MSG Host: Salut", "MODE SOLO" }, l_lines.Where(p_line => p_line.StartsWith("MODE ") || p_line.StartsWith("MSG ")));
        }

        /// <summary>
        /// A relay session (the create-session dialog's default): the viewer types the id the host's
        /// dialog shows in its join dialog, relay left on (no address or port), and joins; the host
        /// opens its lobby, which shares that id, and answers in its chat. Before it, a first session's
        /// dialog (no frame OK or Cancel shown) closed by its X once hosting ends that session (SOLO, not listening).
        /// </summary>
        [Fact]
        public async Task ASecondProcessJoinsARelaySessionByTheIdItsHostsDialogShows()
        {
            var l_hostMessages = new List<Message>();
            var l_lines = new ConcurrentQueue<string>();
            MainScene l_host = Scene();
            HostRelaySession(l_host, null);
            Dialog l_first = UnityEngine.Object.FindObjectOfType<CreateSessionDialog>().GetComponentInParent<Dialog>();
            Assert.Equal(new[] { false, false }, SessionViewer.FrameButtons(l_first));
            Click(SessionViewer.Field<Button>(l_first, "m_closeButton").gameObject);
            RunUntil(() => l_host.Application.CurrentNetworkMode == NetworkMode.SOLO && !l_host.Application.NetworkModeMachine.Processing);
            Assert.False(l_host.Network.IsListening);
            Process l_viewer = await HostJoinedByViewer(l_host, 2, l_hostMessages, l_lines, p_relay: true);
            CreateSessionDialog l_create = UnityEngine.Object.FindObjectOfType<CreateSessionDialog>();
            string l_id = SessionViewer.Field<TextMeshProUGUI>(l_create, "m_sessionID").text;
            try
            {
                Click(SessionViewer.Field<Button>(l_create, "m_joinLobbyButton").gameObject);
                RunUntil(() => UnityEngine.Object.FindObjectOfType<LobbyChatDialogContent>() != null);
                Click(SessionViewer.Field<Button>(UnityEngine.Object.FindObjectOfType<LobbySessionDialogContent>(), "m_copyButton").gameObject);
                RunUntil(() => l_hostMessages.Count == 1, 60);
                SessionViewer.Type(SessionViewer.Field<TMP_InputField>(UnityEngine.Object.FindObjectOfType<LobbyChatDialogContent>(), "m_messageInputText"), "Salut");
                RunUntil(() => l_viewer.HasExited, 60);
            }
            finally
            {
                Stop(l_host, l_viewer);
            }

            Assert.Equal(6, l_id.Length);
            Assert.Equal($"Session ID : {l_id}\nPassword : -", GUIUtility.systemCopyBuffer);
            Assert.Contains("EXIT 0", l_lines);
            Assert.Equal(new[] { "Viewer: Bonjour", "Host: Salut" }, l_hostMessages.Select(p_message => p_message.ownerName + ": " + p_message.content));
            Assert.Equal(new[] { "MODE CLIENT", "MSG Viewer: Bonjour", "MSG Host: Salut", "MODE SOLO" }, l_lines.Where(p_line => p_line.StartsWith("MODE ") || p_line.StartsWith("MSG ")));
        }

        /// <summary>
        /// The host ends the session its viewer is in the lobby of: the viewer, back in SOLO, has its lobby
        /// closed, and its next join reaches the host's next session (on another port).
        /// </summary>
        [Fact]
        public async Task WhenTheHostEndsTheSessionTheViewerLosesItsConnectionAndGoesBackToSolo()
        {
            var l_hostMessages = new List<Message>();
            var l_lines = new ConcurrentQueue<string>();
            MainScene l_host = Scene();
            Process l_viewer = await HostJoinedByViewer(l_host, 1, l_hostMessages, l_lines, "stay");
            try
            {
                // The viewer is in the lobby once it has spoken; then the host ends the session.
                RunUntil(() => l_hostMessages.Count == 1, 60);
                await Switch(l_host.Application, NetworkMode.SOLO);
                // Back in SOLO, the viewer tells whether its lobby is open, then joins the host's next session (its port written to it).
                RunUntil(() => l_lines.Any(p_line => p_line.StartsWith("LOBBY ")) || l_viewer.HasExited, 30);
                ushort l_port = NetworkTests.FreePort();
                HostSession(l_host, l_port);
                await Switch(l_host.Application, NetworkMode.HOST);
                await Switch(l_host.Application, NetworkMode.HOST);
                if (!l_viewer.HasExited)
                    l_viewer.StandardInput.WriteLine(l_port);
                RunUntil(() => l_viewer.HasExited, 60);
            }
            finally
            {
                Stop(l_host, l_viewer);
            }

            Assert.Contains("EXIT 0", l_lines);
            // The machine's own ConnectionLost handler (subscribed when the scene starts) brings it to SOLO before the viewer prints LOST.
            Assert.Equal(new[] { "MODE CLIENT", "MODE SOLO", "LOST", "LOBBY closed", "MODE CLIENT", "MODE SOLO" }, l_lines.Where(p_line => p_line.StartsWith("MODE ") || p_line == "LOST" || p_line.StartsWith("LOBBY ")));
            // The session ended with its lobby open logs no exception in the viewer.
            Assert.DoesNotContain(l_lines, p_line => p_line.StartsWith("[Exception]"));
        }

        /// <summary>
        /// Behind the licence check: the host starts the session its viewer joined ("startcollab",
        /// the lobby's start button's command). In SIMULATION each has its own avatar as its player
        /// and sees the other's as a dummy with its name and colour; the viewer's leaves with it.
        /// </summary>
        [Fact]
        public async Task InTheStartedSessionEachPeerHasItsAvatarAndSeesTheOthersUntilItLeaves()
        {
            var l_hostMessages = new List<Message>();
            var l_lines = new ConcurrentQueue<string>();
            MainScene l_host = Scene();
            Process l_viewer = await HostJoinedByViewer(l_host, 1, l_hostMessages, l_lines, "play");
            Transform l_users = SessionViewer.Field<GameObject>(l_host.Application.transform.root.GetComponentInChildren<PlayerController>(true), "m_userRoot").transform;
            ColorProvider l_colours = l_host.Application.NetworkDataModel.ColorProvider;
            string[] l_seen, l_left;
            try
            {
                RunUntil(() => l_hostMessages.Count == 1, 60);
                l_host.Application.OnExecuteCommand("startcollab");
                RunUntil(() => l_lines.Any(p_line => p_line.StartsWith("DUMMY")) || l_viewer.HasExited, 90);
                l_seen = l_users.GetComponentsInChildren<NetworkObject>().Select(Avatar).ToArray();
                l_viewer.StandardInput.WriteLine(); // the viewer leaves once the host has read them
                Assert.Same(l_host.Application.DataModel.Managers.Players.CurrentPlayer.ScenePart, l_users.GetComponentInChildren<NetworkObject>().gameObject);
                RunUntil(() => l_viewer.HasExited && l_users.GetComponentsInChildren<NetworkObject>().Length == 1, 60);
                l_left = l_users.GetComponentsInChildren<NetworkObject>().Select(Avatar).ToArray();
            }
            finally
            {
                Stop(l_host, l_viewer);
            }

            Assert.Contains("EXIT 0", l_lines);
            Assert.Equal(new[] { "PLAYER 1 True", $"DUMMY 0 Host {l_colours.GetColorInfo("red").Value}" }, l_lines.Where(p_line => p_line.StartsWith("PLAYER") || p_line.StartsWith("DUMMY")));
            Assert.Equal(new[] { $"0 True Host {l_colours.GetColorInfo("red").Value}", $"1 False Viewer {l_colours.GetColorInfo("blue").Value}" }, l_seen);
            Assert.Equal(new[] { l_seen[0] }, l_left);
            Assert.DoesNotContain(l_lines, p_line => p_line.StartsWith("[Exception]") || p_line.Contains("[Netcode]"));
            Assert.Equal("Error: Invalid URI: The URI is empty.", Errors);
        }

        private static string Avatar(NetworkObject p_avatar) => $"{p_avatar.OwnerClientId} {p_avatar.IsOwner} {p_avatar.GetComponent<Interact.PlayerInfo>().PlayerLabel.Text} {p_avatar.GetComponent<Interact.PlayerInfo>().PlayerColor}";

        [Fact]
        public async Task AViewerWithoutTheHostsProjectIsSentBackToSoloAndNeverEntersTheLobby()
        {
            MainScene l_host = Scene();
            ushort l_port = NetworkTests.FreePort();
            HostSession(l_host, l_port);
            await Switch(l_host.Application, NetworkMode.HOST);
            await Switch(l_host.Application, NetworkMode.HOST);
            var l_lines = new ConcurrentQueue<string>();
            Process l_viewer = Viewer(Path.Combine(m_root, "OtherProjects"), l_port.ToString(), "Bonjour", 2, l_lines);
            string[] l_peers;
            try
            {
                RunUntil(() => l_viewer.HasExited, 60);
                l_peers = l_host.Application.NetworkDataModel.ReadOnlyClientRegistry.Select(p_client => p_client.Value.name).ToArray();
            }
            finally
            {
                Stop(l_host, l_viewer);
            }

            Assert.Contains("EXIT 0", l_lines);
            Assert.Equal(new[] { "REFUSED " + Error.Code.CLIENT_SCENE_MISMATCH, "MODE SOLO" }, l_lines.Where(p_line => p_line.StartsWith("MODE ") || p_line.StartsWith("REFUSED ")));
            Assert.Equal(new[] { "Host" }, l_peers);
        }

        /// <summary>
        /// A relay session with a password ("Sesame" typed in the create-session dialog): a viewer
        /// typing another in its join dialog is refused with the dialog's error and goes back to
        /// SOLO; the host's registry never lists it, nor does its lobby, which shows no frame OK or Cancel.
        /// The lobby's X then ends the session: SOLO, not listening, no lobby open.
        /// </summary>
        [Fact]
        public async Task AViewerTypingAWrongPasswordIsRefusedAndTheHostsLobbyListsNoViewer()
        {
            var l_lines = new ConcurrentQueue<string>();
            MainScene l_host = Scene();
            Process l_viewer = await HostJoinedByViewer(l_host, 1, new List<Message>(), l_lines, p_relay: true, p_password: "Sesame", p_typed: "Sesam");
            var l_peers = new List<string>();
            l_host.Application.NetworkDataModel.ReadOnlyClientRegistry.ClientRegistryUpdated += p_registry => l_peers.AddRange(p_registry.Select(p_client => p_client.Value.name));
            int l_listed;
            try
            {
                Click(SessionViewer.Field<Button>(UnityEngine.Object.FindObjectOfType<CreateSessionDialog>(), "m_joinLobbyButton").gameObject);
                RunUntil(() => l_viewer.HasExited, 60);
                l_listed = SessionViewer.Field<Transform>(UnityEngine.Object.FindObjectOfType<LobbyPlayersDialogContent>(), "m_viewersParent").childCount;
                Dialog l_lobby = UnityEngine.Object.FindObjectOfType<LobbyPlayersDialogContent>().GetComponentInParent<Dialog>();
                Assert.Equal(new[] { false, false }, SessionViewer.FrameButtons(l_lobby));
                Click(SessionViewer.Field<Button>(l_lobby, "m_closeButton").gameObject);
                RunUntil(() => l_host.Application.CurrentNetworkMode == NetworkMode.SOLO && !l_host.Application.NetworkModeMachine.Processing, 10);
                Assert.False(l_host.Network.IsListening);
                Assert.Null(UnityEngine.Object.FindObjectOfType<LobbyPlayersDialogContent>());
            }
            finally
            {
                Stop(l_host, l_viewer);
            }

            Assert.Contains("EXIT 0", l_lines);
            Assert.Equal(new[] { "REFUSED " + Error.Code.WRONG_PASSWORD, "MODE SOLO", "ERROR " + Error.GetErrorMessage(Error.Code.WRONG_PASSWORD) },
                l_lines.Where(p_line => p_line.StartsWith("MODE ") || p_line.StartsWith("REFUSED ") || p_line.StartsWith("ERROR ")));
            Assert.DoesNotContain("Viewer", l_peers);
            Assert.Equal(0, l_listed);
        }
    }
}
