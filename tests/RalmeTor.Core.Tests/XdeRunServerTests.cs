using System.Reflection;
using RalmeTor.Core;
using UnityEngine;
using UnityStandIn;
using XdeNetwork;
using Xunit;

namespace RalmeTor.Core.Tests
{
    [Collection("Unity host")]
    public class XdeRunServerTests
    {
        private static (XdeRunServer, ClientConfig) NewServer()
        {
            Host.Reset();
            var config = new ClientConfig();
            var server = new GameObject("Server").AddComponent<XdeRunServer>();
            typeof(XdeRunServer).GetField("clientSettings", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(server, config);
            return (server, config);
        }

        private static string CommandLine(XdeRunServer server) =>
            (string)typeof(XdeRunServer).GetMethod("GetServerSettings", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(server, null);

        private static object Process(XdeRunServer server) =>
            typeof(XdeRunServer).GetField("xdeProcess", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(server);

        [Fact]
        public void BuildsTheServerCommandLineWithoutStartingIt()
        {
            var (server, config) = NewServer();
            server.runAtStart = false;
            server.verbose = true;
            config.desc.connection.serverAddress = "127.0.0.1";
            config.desc.connection.serverPort = 5000;
            config.desc.connection.serverRealm = "realm";
            Host.Step();

            Assert.Null(Process(server));
            string persistence = " -P \"" + Application.dataPath + "/../.xde-persistence/\"";
            Assert.Equal(" -v --server_ip \"127.0.0.1\" -p 5000 --realm \"realm\"" + persistence, CommandLine(server));

            server.verbose = false;
            server.useWan = true;
            config.desc.connection.location = "lab";
            config.desc.connection.useWss = true;
            config.desc.connection.trustAllCertificates = true;
            Assert.Equal(" -s \"wss://127.0.0.1:5000lab\" -l \"lab\" --trust-certificates" + persistence, CommandLine(server));
        }

        [Fact]
        public void OnlyThePrimaryClientRunsTheServer()
        {
            var (server, config) = NewServer();
            server.runAtStart = false;
            config.desc.isPrimary = false;

            server.RunServer();
            Assert.Null(Process(server));
        }
    }
}
