/*
 * Reads each session payload back from its own bytes through Netcode's FastBufferWriter and
 * FastBufferReader, and checks that the result equals the original by value. It also follows the
 * voice service from the start of a session to its stop. Write serialises a payload to a byte
 * array and Read builds a new instance from it, so every round trip goes through bytes. Next waits
 * up to 5 s for each queued voice state, so a stalled machine fails instead of hanging.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Unity.Netcode;
using UnityStandIn;
using Xunit;
using XRTwin.Network;

namespace XRTwin.Tests
{
    /// <summary>The session payloads and the voice states (sessions on 127.0.0.1: NetworkSessionTests).</summary>
    public class NetworkTests
    {
        /// <summary>A port free on 127.0.0.1.</summary>
        internal static ushort FreePort()
        {
            // Port 0 lets the system choose an unused loopback port; the listener is stopped at
            // once, so that port is free to bind when it is returned.
            var l_listener = new TcpListener(IPAddress.Loopback, 0);
            l_listener.Start();
            ushort l_port = (ushort)((IPEndPoint)l_listener.LocalEndpoint).Port;
            l_listener.Stop();
            return l_port;
        }

        private static T Next<T>(BlockingCollection<T> p_events)
        {
            // TryTake with a 5000 ms timeout returns false when nothing arrives, which fails the
            // assertion with the message.
            Assert.True(p_events.TryTake(out T l_event, 5000), "no event within 5 s");
            return l_event;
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
            // The ClientData is taken back out of the payload and compared with the original field
            // by field through its equality.
            Assert.Equal(l_client, Read<ClientDataPayload>(Write(new ClientDataPayload(l_client))).Data);

            var l_message = new Message("Bonjour") { ownerId = 2, ownerName = "Léa", time = new DateTime(2026, 12, 13, 15, 0, 0) };
            Message l_received = Read<MessagePayload>(Write(new MessagePayload(l_message))).Data;
            Assert.Equal(l_message, l_received);

            // The host's registry replaces the receiver's, id by id.
            var l_registry = new ClientRegistry();
            l_registry.AddClient(0, new ClientData { name = "Host", color = "red" });
            l_registry.AddClient(2, l_client);
            ClientRegistry l_copy = Read<ClientRegistryPayload>(Write(new ClientRegistryPayload(l_registry))).Registry;
            // The copy must equal the registry with both entries, ids 0 and 2.
            Assert.Equal(l_registry, l_copy);
        }

        [Fact]
        public void VoiceStatesFollowTheServiceFromLoginToTalkAndBackToLogout()
        {
            Host.Reset(); // a new program start: the earlier scenes' voice machines end with their scene
            var l_voice = new global::Network.VivoxService();
            var l_states = new BlockingCollection<VivoxStateName>();
            l_voice.VivoxStateChanged += l_states.Add;
            // States arrive through the event into a BlockingCollection, so the test can wait for
            // each one with a timeout.
            l_voice.Init();

            l_voice.StartVoiceSession(new CommsData { username = "Léa", channel = "session-1" });
            // The machine waits 10 s after login before joining.
            var l_reached = new List<VivoxStateName>();
            // Each state is waited for up to 15 s, longer than the 10 s wait after login. Every
            // state reached is recorded, so the whole order is checked once READY_TO_TALK is
            // reached.
            while (l_voice.VivoxState != VivoxStateName.READY_TO_TALK)
            {
                Assert.True(l_states.TryTake(out VivoxStateName l_state, 15000), "stopped at " + l_voice.VivoxState);
                l_reached.Add(l_state);
            }
            Assert.Equal(new[] { VivoxStateName.INITIALIZING, VivoxStateName.LOGGING_IN, VivoxStateName.WAIT_AFTER_LOGIN,
                                 VivoxStateName.JOINING_CHANNEL, VivoxStateName.READY_TO_TALK }, l_reached.ToArray());

            // Stopping must pass through leaving the channel, logging out and the wait after
            // logout, in that order, each within 5 s; Reset then ends the service.
            l_voice.StopVoiceSession();
            Assert.Equal(VivoxStateName.LEAVING_CHANNEL, Next(l_states));
            Assert.Equal(VivoxStateName.LOGGING_OUT, Next(l_states));
            Assert.Equal(VivoxStateName.WAIT_AFTER_LOGOUT, Next(l_states));
            l_voice.Reset();
        }
    }
}
