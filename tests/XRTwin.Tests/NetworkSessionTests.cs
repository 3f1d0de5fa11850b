using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GARTATRO.RuntimeEditor;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityStandIn;
using Xunit;
using XRTwin.AppLogic.Scene;
using XRTwin.Network;

namespace XRTwin.Tests
{
    /// <summary>Group sessions as the application runs them: its network mode machine, the lobby's licence gate and the lobby chat between two peers.</summary>
    public class NetworkSessionTests
    {
        private static readonly string s_root = Path.Combine(Path.GetTempPath(), "xrtwin-session-" + Guid.NewGuid().ToString("N"));

        /// <summary>One peer of a session, as a scene holds it: application, NetworkManager, connection and lobby controllers, projects.</summary>
        private sealed class Peer
        {
            public XRApplication Application;
            public NetworkManager Manager;
            public NetworkLobbyController Lobby;
            public MainWindow Window;
        }

        private static ushort FreePort()
        {
            var l_listener = new TcpListener(IPAddress.Loopback, 0);
            l_listener.Start();
            ushort l_port = (ushort)((IPEndPoint)l_listener.LocalEndpoint).Port;
            l_listener.Stop();
            return l_port;
        }

        private static ColorInfo ColorOf(string p_ref, Color p_value)
        {
            var l_color = new ColorInfo();
            Host.Set(l_color, "m_ref", p_ref);
            return Host.Set(l_color, "m_value", p_value);
        }

        private static GameObject Child(GameObject p_root, string p_name)
        {
            var l_child = new GameObject(p_name);
            l_child.transform.SetParent(p_root.transform);
            return l_child;
        }

        /// <summary>A peer named p_name whose projects folder holds p_projects, joining sessions at 127.0.0.1:p_port.</summary>
        private static Peer CreatePeer(string p_name, ushort p_port, string p_project, params string[] p_projects)
        {
            var l_root = new GameObject(p_name);
            l_root.SetActive(false);
            var l_peer = new Peer();

            l_peer.Window = Child(l_root, "MainWindow").AddComponent<MainWindow>();
            Host.Set(l_peer.Window, "m_dialogPrefab", Host.Prefab("Dialog", p_object => p_object.AddComponent<Dialog>()).GetComponent<Dialog>());
            foreach (string l_dialog in new[] { "createsession", "joinsession", "lobby" })
                l_peer.Window.RegisterWindow(new WindowDescriptor { TypeName = l_dialog, ContentPrefab = Host.Prefab(l_dialog) });

            l_peer.Application = Child(l_root, "Application").AddComponent<XRApplication>();
            Host.Set(l_peer.Application, "m_mainWindow", l_peer.Window);
            Host.Set(l_peer.Application, "m_pallet", new List<ColorInfo> { ColorOf("red", UnityEngine.Color.red), ColorOf("blue", UnityEngine.Color.blue) });

            GameObject l_network = Child(l_root, "Network");
            l_peer.Manager = l_network.AddComponent<NetworkManager>();
            l_peer.Manager.NetworkConfig.NetworkTransport = l_network.AddComponent<UnityTransport>();
            NetworkConnectionController l_connection = l_network.AddComponent<NetworkConnectionController>();

            XRTwinProjectManager l_projects = Child(l_root, "Projects").AddComponent<XRTwinProjectManager>();
            l_projects.RootDirectory = Path.Combine(s_root, Guid.NewGuid().ToString("N"));
            foreach (string l_guid in p_projects)
                Directory.CreateDirectory(Path.Combine(l_projects.RootDirectory, l_guid));
            l_projects.UpdateProjectFolder();
            l_projects.CurrentProjectID = p_project;

            // The scene controller only raises its load events here; it stays inactive.
            GameObject l_sceneObject = new GameObject(p_name + " scene");
            l_sceneObject.SetActive(false);
            SceneSerializationController l_scene = l_sceneObject.AddComponent<SceneSerializationController>();

            GameObject l_lobbyObject = Child(l_root, "Lobby");
            l_lobbyObject.AddComponent<NetworkObject>();
            l_peer.Lobby = l_lobbyObject.AddComponent<NetworkLobbyController>();
            Host.Set(l_peer.Lobby, "m_application", l_peer.Application);
            Host.Set(l_peer.Lobby, "m_projectManager", l_projects);
            Host.Set(l_peer.Lobby, "m_mainWindow", l_peer.Window);
            Host.Set(l_peer.Lobby, "m_connectionController", l_connection);
            Host.Set(l_peer.Lobby, "m_sceneSerializationController", l_scene);

            l_peer.Application.Init(new ControllerCache { networkEntitySynchronizer = Child(l_root, "Synchronizer").AddComponent<NetworkEntitiesSynchronizer>() },
                new NetworkControllerCache { connectionController = l_connection, lobbyController = l_peer.Lobby }, () => true);
            l_root.SetActive(true);
            Host.Step();

            Session l_session = l_peer.Application.NetworkDataModel.Session;
            l_session.identification.name = p_name;
            l_session.identification.device = 1;
            l_session.connection = new Connection { address = "127.0.0.1", port = p_port };
            l_session.validation.project = p_project;
            l_peer.Application.NetworkDataModel.Session = l_session;
            return l_peer;
        }

        /// <summary>Runs frames until p_condition holds (the peers' messages cross the loopback meanwhile).</summary>
        private static void StepUntil(Func<bool> p_condition)
        {
            DateTime l_end = DateTime.UtcNow.AddSeconds(5);
            while (!p_condition())
            {
                Assert.True(DateTime.UtcNow < l_end, "condition not reached within 5 s");
                Host.Step();
                Thread.Sleep(2);
            }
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
            Host.Reset();
            ushort l_port = FreePort();
            Peer l_host = CreatePeer("Host", l_port, "p1", "p1");
            List<NetworkMode> l_modes = FollowModes(l_host.Application);
            Assert.Equal(NetworkMode.SOLO, l_host.Application.CurrentNetworkMode);

            // The connection's result is only recorded in CONNECTING; the next evaluation moves on.
            await l_host.Application.SwitchNetworkMode(NetworkMode.HOST);
            Assert.Equal(NetworkMode.CONNECTING, l_host.Application.CurrentNetworkMode);
            Assert.True(l_host.Manager.IsHost);
            await l_host.Application.SwitchNetworkMode(NetworkMode.HOST);
            Assert.Equal(NetworkMode.HOST, l_host.Application.CurrentNetworkMode);
            Assert.Equal("Host", l_host.Application.NetworkDataModel.CurrentClient.name);

            await l_host.Application.SwitchNetworkMode(NetworkMode.SOLO);
            Assert.Equal(new[] { NetworkMode.CONNECTING, NetworkMode.HOST, NetworkMode.DISCONNECTING, NetworkMode.SOLO }, l_modes.ToArray());
            Assert.False(l_host.Manager.IsListening);

            // Nobody listens any more: the join is refused and the machine goes back to SOLO.
            l_modes.Clear();
            await l_host.Application.SwitchNetworkMode(NetworkMode.CLIENT);
            Assert.Equal(NetworkMode.CONNECTING, l_host.Application.CurrentNetworkMode);
            await l_host.Application.SwitchNetworkMode(NetworkMode.CLIENT);
            Assert.Equal(NetworkMode.CONNECTING, l_host.Application.CurrentNetworkMode);
            await l_host.Application.SwitchNetworkMode(NetworkMode.SOLO);
            Assert.Equal(new[] { NetworkMode.CONNECTING, NetworkMode.SOLO }, l_modes.ToArray());
        }

        [Fact]
        public void CreatingAGroupSessionIsRefusedWhileTheLicenceFeatureIsOff()
        {
            Host.Reset();
            Peer l_peer = CreatePeer("Host", FreePort(), "p1", "p1");

            Assert.False(l_peer.Application.ValidateCommand(NetworkLobbyController.CREATESESSION_CMD));
            Assert.True(l_peer.Application.ValidateCommand("joinsession"));
            l_peer.Lobby.Execute(NetworkLobbyController.CREATESESSION_CMD);
            Assert.Null(l_peer.Window.ActiveWindowGameObject);
        }

        [Fact]
        public async Task ALobbyMessageSentByOnePeerLandsInTheOtherPeersHistory()
        {
            Host.Reset();
            ushort l_port = FreePort();
            Peer l_host = CreatePeer("Host", l_port, "p1", "p1");
            Peer l_viewer = null;
            try
            {
                await l_host.Application.SwitchNetworkMode(NetworkMode.HOST);
                await l_host.Application.SwitchNetworkMode(NetworkMode.HOST);
                l_viewer = CreatePeer("Viewer", l_port, null, "p0", "p1");
                await l_viewer.Application.SwitchNetworkMode(NetworkMode.CLIENT);
                await l_viewer.Application.SwitchNetworkMode(NetworkMode.CLIENT);
                Assert.Equal(NetworkMode.CLIENT, l_viewer.Application.CurrentNetworkMode);

                // The host checks the viewer has its project, then both registries list both peers.
                NetworkDataModel l_hostModel = l_host.Application.NetworkDataModel, l_viewerModel = l_viewer.Application.NetworkDataModel;
                var l_hostMessages = new List<Message>();
                var l_viewerMessages = new List<Message>();
                l_hostModel.ReadOnlyMessageHistory.MessageAdded += l_hostMessages.Add;
                l_viewerModel.ReadOnlyMessageHistory.MessageAdded += l_viewerMessages.Add;
                StepUntil(() => l_viewerModel.ReadOnlyClientRegistry.Count == 2);
                Assert.Equal("p1", l_viewerModel.Project);
                Assert.Equal(new[] { "Host", "Viewer" }, l_hostModel.ReadOnlyClientRegistry.Select(p_client => p_client.Value.name));
                Assert.Equal(new[] { "red", "blue" }, l_viewerModel.ReadOnlyClientRegistry.Select(p_client => p_client.Value.color));

                // As the lobby chat sends: the draft is staged, then the command sends it.
                l_viewerModel.ReadOnlyMessageHistory.LocalMessage = new Message("Bonjour");
                l_viewer.Application.OnExecuteCommand(NetworkLobbyController.SEND_LOBBY_MESSAGE_CMD);
                StepUntil(() => l_viewerMessages.Count == 1);
                l_hostModel.ReadOnlyMessageHistory.LocalMessage = new Message("Salut");
                l_host.Application.OnExecuteCommand(NetworkLobbyController.SEND_LOBBY_MESSAGE_CMD);
                StepUntil(() => l_viewerMessages.Count == 2 && l_hostMessages.Count == 2);

                foreach (List<Message> l_messages in new[] { l_hostMessages, l_viewerMessages })
                {
                    Assert.Equal(new[] { "Viewer: Bonjour", "Host: Salut" }, l_messages.Select(p_message => p_message.ownerName + ": " + p_message.content));
                    Assert.Equal(new ulong[] { 1, 0 }, l_messages.Select(p_message => p_message.ownerId));
                }
                Assert.Equal(l_hostMessages[0].time, l_viewerMessages[0].time);
            }
            finally
            {
                l_viewer?.Manager.Shutdown();
                l_host.Manager.Shutdown();
            }
        }

        [Fact]
        public async Task AViewerWithoutTheHostsProjectIsSentBackToSoloAndNeverEntersTheLobby()
        {
            Host.Reset();
            ushort l_port = FreePort();
            Peer l_host = CreatePeer("Host", l_port, "p1", "p1");
            try
            {
                await l_host.Application.SwitchNetworkMode(NetworkMode.HOST);
                await l_host.Application.SwitchNetworkMode(NetworkMode.HOST);
                Peer l_viewer = CreatePeer("Viewer", l_port, null, "p0");
                var l_refusals = new List<Error.Code>();
                l_viewer.Manager.GetComponent<NetworkConnectionController>().ClientEvent.ConnectionRefused += l_refusals.Add;
                await l_viewer.Application.SwitchNetworkMode(NetworkMode.CLIENT);
                await l_viewer.Application.SwitchNetworkMode(NetworkMode.CLIENT);
                Assert.Equal(NetworkMode.CLIENT, l_viewer.Application.CurrentNetworkMode);

                StepUntil(() => l_viewer.Application.CurrentNetworkMode == NetworkMode.SOLO);
                Assert.Equal(new[] { Error.Code.CLIENT_SCENE_MISMATCH }, l_refusals.ToArray());
                Assert.False(l_viewer.Manager.IsListening);
                Assert.True(l_host.Manager.IsListening);
                Assert.Equal(new[] { "Host" }, l_host.Application.NetworkDataModel.ReadOnlyClientRegistry.Select(p_client => p_client.Value.name));
            }
            finally
            {
                l_host.Manager.Shutdown();
            }
        }
    }
}
