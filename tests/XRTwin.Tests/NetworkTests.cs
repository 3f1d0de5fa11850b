using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;
using XRTwin.Network;

namespace XRTwin.Tests
{
    /// <summary>Group sessions on 127.0.0.1, the session payloads and the voice states.</summary>
    public class NetworkTests
    {
        /// <summary>A port free on 127.0.0.1.</summary>
        internal static ushort FreePort()
        {
            var l_listener = new TcpListener(IPAddress.Loopback, 0);
            l_listener.Start();
            ushort l_port = (ushort)((IPEndPoint)l_listener.LocalEndpoint).Port;
            l_listener.Stop();
            return l_port;
        }

        /// <summary>A peer: the scene's NetworkManager (made current) and a connection controller on a session at 127.0.0.1.</summary>
        private static NetworkConnectionController Peer(string p_name, ushort p_port)
        {
            var l_object = new GameObject(p_name);
            NetworkManager l_manager = l_object.AddComponent<NetworkManager>();
            l_manager.NetworkConfig.NetworkTransport = l_object.AddComponent<UnityTransport>();
            Assert.Same(l_manager, NetworkManager.Singleton);
            NetworkConnectionController l_controller = l_object.AddComponent<NetworkConnectionController>();
            l_controller.NetworkDataModel = new NetworkDataModel(new GARTATRO.RuntimeEditor.ColorInfo[0]);
            l_controller.NetworkDataModel.Session = new Session
            {
                identification = new Identification { name = p_name },
                connection = new Connection { address = "127.0.0.1", port = p_port },
            };
            return l_controller;
        }

        /// <summary>The next event within 5 s, frames running meanwhile (a closed connection is reported in a frame).</summary>
        private static T Next<T>(BlockingCollection<T> p_events)
        {
            DateTime l_end = DateTime.UtcNow.AddSeconds(5);
            T l_event;
            while (!p_events.TryTake(out l_event, 10))
            {
                Assert.True(DateTime.UtcNow < l_end, "no event within 5 s");
                UnityStandIn.Host.Step();
            }
            return l_event;
        }

        [Fact]
        public void HostAndJoinASessionOnLoopbackThenLeave()
        {
            ushort l_port = FreePort();
            NetworkConnectionController l_host = Peer("Host", l_port);
            var l_hostEvents = new BlockingCollection<string>();
            l_host.ClientEvent.ConnectionSucceedeed += () => l_hostEvents.Add("host connected");
            l_host.ServerEvent.ClientConnected += (p_id, p_isHost) => l_hostEvents.Add($"client {p_id} joined, host: {p_isHost}");
            l_host.ServerEvent.ClientDisconnected += p_id => l_hostEvents.Add($"client {p_id} left");

            l_host.StartHost().Wait();
            Assert.Equal("client 0 joined, host: True", Next(l_hostEvents));
            Assert.Equal("host connected", Next(l_hostEvents));

            NetworkConnectionController l_client = Peer("Viewer", l_port);
            var l_clientEvents = new BlockingCollection<string>();
            l_client.ClientEvent.ConnectionSucceedeed += () => l_clientEvents.Add("connected");
            l_client.ClientEvent.ConnectionRefused += p_code => l_clientEvents.Add($"refused {p_code}");
            l_client.ClientEvent.ConnectionLost += () => l_clientEvents.Add("lost");

            l_client.StartClient().Wait();
            Assert.Equal("client 1 joined, host: False", Next(l_hostEvents));
            Assert.Equal(1ul, l_client.NetworkDataModel.CurrentClientId);
            // The client is in the session once the host has checked it has its project (the lobby's check hands it the session data).
            Assert.Equal(0, l_clientEvents.Count);
            l_client.StashSessionData(new Session { identification = new Identification { id = 1 }, validation = new Validation { project = "p1" } });
            Assert.Equal("connected", Next(l_clientEvents));

            // The host ends the session: the client loses its connection.
            l_host.Disconnect(false, Error.Code.UNKNOWN);
            Assert.Equal("lost", Next(l_clientEvents));
            Assert.False(NetworkManager.Singleton.IsListening);
        }

        [Fact]
        public void JoiningWhereNoSessionListensIsRefused()
        {
            NetworkConnectionController l_client = Peer("Viewer", FreePort());
            var l_codes = new List<Error.Code>();
            l_client.ClientEvent.ConnectionRefused += l_codes.Add;
            bool l_succeeded = false;
            l_client.ClientEvent.ConnectionSucceedeed += () => l_succeeded = true;

            l_client.StartClient().Wait();

            Assert.Equal(new[] { Error.Code.CONNECTION_FAILED }, l_codes.ToArray());
            Assert.False(l_succeeded);
            Assert.False(NetworkManager.Singleton.IsListening);
        }

        private static byte[] Write<T>(T p_payload) where T : INetworkSerializable
        {
            var l_writer = new FastBufferWriter();
            l_writer.WriteNetworkSerializable(p_payload);
            return l_writer.ToArray();
        }

        private static T Read<T>(byte[] p_bytes) where T : INetworkSerializable, new()
        {
            new FastBufferReader(p_bytes).ReadNetworkSerializable(out T l_payload);
            return l_payload;
        }

        [Fact]
        public void ClientDataMessageAndRegistryPayloadsReadBackEqual()
        {
            var l_client = new ClientData { name = "Léa", displayDevice = 1, manipulationDevice = 2, bodyTracker = 3, color = "blue", hasSceneLoaded = true };
            Assert.Equal(l_client, Read<ClientDataPayload>(Write(new ClientDataPayload(l_client))).Data);

            var l_message = new Message("Bonjour") { ownerId = 2, ownerName = "Léa", time = new DateTime(2026, 12, 13, 15, 0, 0) };
            Message l_received = Read<MessagePayload>(Write(new MessagePayload(l_message))).Data;
            Assert.Equal(l_message, l_received);

            // The host's registry replaces the receiver's, id by id.
            var l_registry = new ClientRegistry();
            l_registry.AddClient(0, new ClientData { name = "Host", color = "red" });
            l_registry.AddClient(2, l_client);
            ClientRegistry l_copy = Read<ClientRegistryPayload>(Write(new ClientRegistryPayload(l_registry))).Registry;
            Assert.Equal(l_registry, l_copy);
        }

        [Fact]
        public void VoiceStatesFollowTheServiceFromLoginToTalkAndBackToLogout()
        {
            var l_voice = new global::Network.VivoxService();
            var l_states = new BlockingCollection<VivoxStateName>();
            l_voice.VivoxStateChanged += l_states.Add;
            l_voice.Init();

            l_voice.StartVoiceSession(new CommsData { username = "Léa", channel = "session-1" });
            // The machine waits 10 s after login before joining.
            var l_reached = new List<VivoxStateName>();
            while (l_voice.VivoxState != VivoxStateName.READY_TO_TALK)
            {
                Assert.True(l_states.TryTake(out VivoxStateName l_state, 15000), "stopped at " + l_voice.VivoxState);
                l_reached.Add(l_state);
            }
            Assert.Equal(new[] { VivoxStateName.INITIALIZING, VivoxStateName.LOGGING_IN, VivoxStateName.WAIT_AFTER_LOGIN,
                                 VivoxStateName.JOINING_CHANNEL, VivoxStateName.READY_TO_TALK }, l_reached.ToArray());

            l_voice.StopVoiceSession();
            Assert.Equal(VivoxStateName.LEAVING_CHANNEL, Next(l_states));
            Assert.Equal(VivoxStateName.LOGGING_OUT, Next(l_states));
            Assert.Equal(VivoxStateName.WAIT_AFTER_LOGOUT, Next(l_states));
            l_voice.Reset();
        }
    }
}
