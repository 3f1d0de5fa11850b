/*
 * Chooses at startup between an embedded XDE server and an external server executable, and picks
 * the server port from the command line. Awake parses the arguments, installs a time-based
 * signature in a static on XsmZMQServer, and marks both the injected client config and the
 * XdeServer client description as embedded or not. Start then reads that flag to either connect to
 * the embedded server or launch the process. Awake has to run before Start because Start relies on
 * the flag that Awake sets.
 */
using System.Text;
using UnityEngine;
using xsm;
using Interact.Server;
using Zenject;
using XdeNetwork;
using System;

namespace XRTwin
{
    public class ApplicationStartServers : MonoBehaviour
    {

        #region inspector fields

        [SerializeField] private XRApplication m_application = null!;
        [SerializeField] private XdeServer m_xdeServer = null!;

        #endregion

        #region injected components

        // Xde Network Client Configuration
        [Inject] private XdeNetwork.ClientConfig m_clientConfig = null!;

        #endregion

        /// <summary>
        /// Result of ParseCommandArgs: the server port and whether to launch the external
        /// executable.
        /// </summary>
        private struct XdeArgs
        {
            public int port;
            public bool useExe;

            private XdeArgs(int p_port, bool p_useExe)
            {
                this.port = p_port;
                this.useExe = p_useExe;
            }

            public static XdeArgs Default()
            {
                // Defaults are port 5555 and the embedded server, which are used when the command
                // line gives nothing.
                return new XdeArgs(
                    5555, false
                );
            }

            public override string ToString()
            {
                return string.Format("XdeArgs[port: {0}; useExe: {1}]", port, useExe);
            }
        }

        /// <summary>
        /// Stored as ASCII bytes and turned back into text in Awake, where it seeds the time-based
        /// signature.
        /// </summary>
        readonly private byte[] m_key = Encoding.ASCII.GetBytes("<server-signature-key-placeholder>");


        private void Awake()
        {
            var xdeArgs = ParseCommandArgs();

            // The signature goes into a static field, so it is shared by all XsmZMQServer users,
            // not only this component.
            XsmZMQServer.s_totp = xsm.wamp.ClientSession.TimeBasedSignature(
                Encoding.ASCII.GetString(m_key)
            );

            Debug.Log($"[XRTWIN] ApplicationStartServers::Awake : Command args parsed : {xdeArgs}");

            if(!xdeArgs.useExe)
            {
                Debug.Log($"[XRTWIN] ApplicationStartServers::Awake : Start configuration clientConfig and clientDescription for embedded mode");

                // In embedded mode the embedded server writes its log under
                // Application.persistentDataPath.
                XsmZMQServer.s_embeddedServerLog = System.IO.Path.Combine(
                    Application.persistentDataPath,
                    "embedded_server.log"
                );
                m_clientConfig.desc.useEmbeddedServer = true; // Tell the client to use the embedded server
                m_xdeServer.ClientDescription.useEmbeddedServer = true;
            }
            else
            {
                Debug.Log($"[XRTWIN] ApplicationStartServers::Awake : Start configuration clientConfig and clientDescription for exe mode");

                m_clientConfig.desc.useEmbeddedServer = false; // Tell the client NOT to use the embedded server
                m_xdeServer.ClientDescription.useEmbeddedServer = false;
            }

            // Set the server port with the value found in the command args
            m_xdeServer.ClientDescription.connection.serverPort = xdeArgs.port;
        }

        /// <summary>
        /// Unity does not await this async Start; the method returns at its first await and the
        /// rest completes later.
        /// </summary>
        private async void Start()
        {
            // When the physics console is shown, "-v" is also passed to the server for verbose
            // output.
            bool console = m_application.SettingsController.ApplicationSettings.ShowPhysicsConsole;
            m_xdeServer.ShowConsole = console; // Enable console
            if (console)
            {
                m_xdeServer.AdditionalArguments = "-v"; // Enable server debug
            }

            bool success = false;
            // The embedded path returns no status, so any completed ConnectToServer counts as
            // success; only StartProcess reports failure.
            if (m_clientConfig.desc.useEmbeddedServer)
            {
                Debug.Log("[XRTWIN] ApplicationStartServers::Start : Connect to embedded server");
                await m_xdeServer.ConnectToServer();
                success = true;
            }
            else
            {
                Debug.Log("[XRTWIN] ApplicationStartServers::Start : Start exe server");
                success = await m_xdeServer.StartProcess();
            }
            if (!success) { Debug.LogError("ApplicationStartServers::Start: Start XDE Server operation failed."); }
        }

        /// <summary>
        /// Parse the command args to get the Xde configuration (executable mode and server port)
        /// </summary>
        /// <returns>The parsed arguments; default values are kept for anything not found or invalid.</returns>
        private XdeArgs ParseCommandArgs()
        {
            // Example: "-xdeExe -xdePort 6000" gives useExe true and port 6000; "-xdePort abc"
            // logs a warning and keeps 5555.
            XdeArgs xdeArgs = XdeArgs.Default();

            string[] args = System.Environment.GetCommandLineArgs();
            bool printPortNext = false;
            foreach (var a in args)
            {
                // -xdeExe is recognized anywhere; if it directly follows -xdePort it is also taken
                // as the port value, fails to parse, and 5555 is kept.
                if (a.Equals("-xdeExe")) xdeArgs.useExe = true;
                
                if (a.Equals("-xdePort"))
                {
                    printPortNext = true;
                    continue;
                }

                // Only the argument right after -xdePort is read as the port, whether it is
                // valid or not, keeping 5555 if invalid.
                if (!printPortNext) continue;

                int res;
                if (Int32.TryParse(a, out res))
                {
                    xdeArgs.port = res;
                    printPortNext = false;
                    continue;
                }
                Debug.LogWarning("ApplicationStartServers::ParseCommandArgs: Found -xdePort command args but "
                                 + a + " is not a valid port.");
                printPortNext = false;
            }

            return xdeArgs;
        }
    }
}
