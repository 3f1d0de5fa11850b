/*
 * Checks how XdeRunServer turns the bound ClientConfig into its command line, and when it starts
 * its process. Load builds a scene whose context binds the given config through
 * TestConfigInstaller, and the private GetServerSettings method and xdeProcess field are read by
 * reflection. Because that same config instance stays bound, changing it after load changes the
 * next command line.
 */
using System.Reflection;
using RalmeTor.Core;
using UnityEngine;
using UnityStandIn;
using XdeNetwork;
using Xunit;
using Zenject;

namespace RalmeTor.Core.Tests
{
    /// <summary>Binds the client configuration the server is started with.</summary>
    public class TestConfigInstaller : MonoInstaller
    {
        /// <summary>
        /// Set before the scene loads; BindInstance hands this exact object to everything injected
        /// with a ClientConfig.
        /// </summary>
        public ClientConfig config;
        public override void InstallBindings() => Container.BindInstance(config);
    }

    [Collection("Unity host")]
    public class XdeRunServerTests
    {
        /// <summary>Loads a scene with the server component (told not to run at start) and steps one frame.</summary>
        private static XdeRunServer Load(ClientConfig config)
        {
            Host.Reset();
            XdeRunServer server = null;
            Host.RegisterScene("Server", _ =>
            {
                var context = new GameObject("SceneContext").AddComponent<SceneContext>();
                var installer = context.gameObject.AddComponent<TestConfigInstaller>();
                installer.config = config;
                context.Installers = new MonoInstaller[] { installer };
                server = new GameObject("Server").AddComponent<XdeRunServer>();
                // runAtStart is off so the server launches no process during load, and only the
                // explicit calls below can start one.
                server.runAtStart = false;
            });
            Host.LoadScene("Server");
            Host.Step();
            return server;
        }

        private static string CommandLine(XdeRunServer server) =>
            (string)typeof(XdeRunServer).GetMethod("GetServerSettings", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(server, null);

        private static object Process(XdeRunServer server) =>
            typeof(XdeRunServer).GetField("xdeProcess", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(server);

        [Fact]
        public void BuildsTheServerCommandLineWithoutStartingIt()
        {
            var config = new ClientConfig();
            config.desc.connection.serverAddress = "127.0.0.1";
            config.desc.connection.serverPort = 5000;
            config.desc.connection.serverRealm = "realm";
            var server = Load(config);
            server.verbose = true;

            Assert.Null(Process(server));
            // The persistence flag always comes last and points to a folder beside the data path.
            string persistence = " -P \"" + Application.dataPath + "/../.xde-persistence/\"";
            Assert.Equal(" -v --server_ip \"127.0.0.1\" -p 5000 --realm \"realm\"" + persistence, CommandLine(server));

            server.verbose = false;
            // WAN mode replaces the ip, port and realm flags with one URL built from scheme,
            // address, port and location, then adds -l and --trust-certificates.
            server.useWan = true;
            config.desc.connection.location = "lab";
            config.desc.connection.useWss = true;
            config.desc.connection.trustAllCertificates = true;
            Assert.Equal(" -s \"wss://127.0.0.1:5000lab\" -l \"lab\" --trust-certificates" + persistence, CommandLine(server));
        }

        [Fact]
        public void OnlyThePrimaryClientRunsTheServer()
        {
            var config = new ClientConfig();
            config.desc.isPrimary = false;
            var server = Load(config);

            // A client that is not primary must not start the process, even when asked directly.
            server.RunServer();
            Assert.Null(Process(server));
        }
    }
}
