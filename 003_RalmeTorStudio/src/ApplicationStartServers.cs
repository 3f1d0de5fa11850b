/*
 * Launches and stops the external server executables: the main server and optional Leap Motion,
 * OpenVR, Moticon, Xsens and Kinect servers. StartServers does nothing for viewers. Otherwise it
 * first kills running processes that have the same names, builds each executable's path under
 * Application.dataPath, and starts each enabled server whose file exists, with a command line
 * built from ApplicationSettings.settings. Every sensor command line points at the endpoint from
 * GetEndpoint, which chooses router or server values by useWan. The process handles kept in fields
 * let KillCurrentProcesses stop them on quit, while the main server is asked to quit through the
 * injected scene manager's client.
 */
using System;
using UnityEngine;
using System.Diagnostics;
using System.IO;
using RalmeTor.Core;
using RalmeTor.Hand;
using XdeNetwork;
using Zenject;

namespace RalmeTor.Studio
{
    public class ApplicationStartServers : MonoBehaviour
    {
        /// <summary>
        /// Injected by Zenject. desc.isPrimary decides whether this instance starts, kills and
        /// quits the main server.
        /// </summary>
        [Inject]
        private ClientConfig clientSettings = null;

        /// <summary>
        /// Its Client is used to ask the main server to quit instead of killing its process.
        /// </summary>
        [Inject]
        private XsmSceneManager xdeManager = null;

        /// <summary>
        /// Full path of the Kinect executable. It is set by StartServers and stays empty until
        /// then; it can be passed to StartKinectServer.
        /// </summary>
        public string KinectServerPath { get { return kinectServerPath; } }
        private string kinectServerPath = "";


        /// <summary>
        /// Handles of processes started by this instance. A handle stays null when its server was
        /// not launched, and KillCurrentProcesses checks for that.
        /// </summary>
        private Process xdeProcess = null;
        private Process leapProcess = null;
        private Process openvrProcess = null;
        private Process moticonProcess = null;
        private Process xsensProcess = null;
        private Process kinectProcess = null;

        /// <summary>
        /// When set, Start launches the servers; otherwise StartServers has to be called by other
        /// code.
        /// </summary>
        public bool launchServersAtStart;

        // Start is called before the first frame update
        void Start()
        {
            if (launchServersAtStart)
            {
                StartServers();
            }
        }

        public void StartServers()
        {
            if (ApplicationSettings.settings.isViewer)
            {
                return;
            }

            // Kills running processes with the executable names about to be started, including
            // processes this instance did not start.
            KillPersistentProcesses();

            string xdeServerFileName = "";
            string leapServerFileName = "";
            string openVrServerFileName = "";
            string motionServerFileName = "";
            string xsensServerFileName = "";
            kinectServerPath = "";

            string serverPath = "";

            // Windows players look in Plugins/x86_64/ under the data folder. In the editor, the
            // plugin path is cut after the Assets folder so it becomes relative to
            // Application.dataPath; for example, .../Assets/Plugins/x86_64/ becomes
            // Plugins/x86_64/. On other platforms serverPath stays empty and the executables are
            // looked up directly in the data folder.
            if (Application.platform == RuntimePlatform.WindowsPlayer)
            {
                serverPath = "Plugins/x86_64/";
            } else if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.LinuxEditor)
            {
                serverPath = Core.Utils.Plugins.Path;
                serverPath = serverPath.Split("Assets" + Path.DirectorySeparatorChar)[1];
            }

            // The .exe suffix is appended on every platform, including the Linux editor.
            string r = ".exe";
            xdeServerFileName = Path.Combine(Application.dataPath, serverPath + "run_server" + r);
            leapServerFileName = Path.Combine(Application.dataPath, serverPath + "run_leapmotion_server" + r);
            openVrServerFileName = Path.Combine(Application.dataPath, serverPath + "run_openvr_server" + r);
            motionServerFileName = Path.Combine(Application.dataPath, serverPath + "run_moticon_server" + r);
            xsensServerFileName = Path.Combine(Application.dataPath, serverPath + "run_xsens_server" + r);
            kinectServerPath = Path.Combine(Application.dataPath, serverPath + "run_kinect_azure_server" + r);

            // Only the primary client starts the main server. Unlike the sensor servers, this
            // start does not check that the file exists first.
            if (clientSettings.desc.isPrimary)
            {
                xdeProcess = new Process();
                // serverShow chooses a visible or hidden window; each server below uses its own
                // Show setting in the same way.
                xdeProcess.StartInfo.WindowStyle = ApplicationSettings.settings.serverShow ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden;
                xdeProcess.StartInfo.FileName = xdeServerFileName;
                xdeProcess.StartInfo.Arguments = GetServerSettings();
                xdeProcess.Start();
            }

            // Each sensor server starts only when its Enable flag is set and its executable
            // exists; otherwise its handle stays null.
            if (ApplicationSettings.settings.leapEnable && File.Exists(leapServerFileName))
            {
                leapProcess = new Process();
                leapProcess.StartInfo.WindowStyle = ApplicationSettings.settings.leapShow ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden;
                leapProcess.StartInfo.FileName = leapServerFileName;
                leapProcess.StartInfo.Arguments = GetLeapSettings();
                leapProcess.Start();
            }

            if (ApplicationSettings.settings.openvrEnable && File.Exists(openVrServerFileName))
            {
                openvrProcess = new Process();
                openvrProcess.StartInfo.WindowStyle = ApplicationSettings.settings.openvrShow ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden;
                openvrProcess.StartInfo.FileName = openVrServerFileName;
                openvrProcess.StartInfo.Arguments = GetOpenVRSettings();
                openvrProcess.Start();
            }

            if (ApplicationSettings.settings.moticonEnable && File.Exists(motionServerFileName))
            {
                moticonProcess = new Process();
                moticonProcess.StartInfo.WindowStyle = ApplicationSettings.settings.moticonShow ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden;
                moticonProcess.StartInfo.FileName = motionServerFileName;
                moticonProcess.StartInfo.Arguments = GetMoticonSettings();
                moticonProcess.Start();
            }

            if (ApplicationSettings.settings.xsensEnable && File.Exists(xsensServerFileName))
            {
                xsensProcess = new Process();
                xsensProcess.StartInfo.WindowStyle = ApplicationSettings.settings.xsensShow ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden;
                xsensProcess.StartInfo.FileName = xsensServerFileName;
                xsensProcess.StartInfo.Arguments = GetXsensSettings();
                xsensProcess.Start();
            }

            // Kinect is started through StartKinectServer, which also kills running Kinect
            // processes before launching.
            if (ApplicationSettings.settings.kinectEnable && File.Exists(kinectServerPath))
            {
                StartKinectServer(kinectServerPath);
            }
        }

        /// <summary>
        /// Returns false, doing nothing, for an empty or missing path. Otherwise it kills every
        /// Kinect server process by name, starts a new one with the arguments from
        /// GetKinectSettings and returns true. It can be called on its own, for example with
        /// KinectServerPath.
        /// </summary>
        public bool StartKinectServer(string serverFileName)
        {
            if (serverFileName.Length == 0 || !File.Exists(serverFileName))
            {
                return false;
            }

            KillKinectProcesses();
            kinectProcess = new Process();
            kinectProcess.StartInfo.WindowStyle = ApplicationSettings.settings.kinectShow ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden;
            kinectProcess.StartInfo.FileName = serverFileName;
            kinectProcess.StartInfo.Arguments = GetKinectSettings();
            kinectProcess.Start();

            return true;
        }

        /// <summary>
        /// Kills every process on the machine with either Kinect server name, not only those
        /// started here. GetProcessesByName takes the name without the .exe extension.
        /// </summary>
        public void KillKinectProcesses()
        {
            Process[] processesKinectAzure = Process.GetProcessesByName("run_kinect_azure_server");
            Process[] processesKinect = Process.GetProcessesByName("run_kinect_server");
            foreach (Process p in processesKinectAzure)
            {
                p.Kill();
            }
            foreach (Process p in processesKinect)
            {
                p.Kill();
            }
        }

        /// <summary>
        /// Builds the Leap Motion command line; each option starts with a space so the pieces join
        /// cleanly. For example, player 2 on port 5000 with verbose, HMD, background and fake mode
        /// all off gives -n leap_frame_2 -p 5000 -s "&lt;endpoint&gt;" -l "&lt;location&gt;",
        /// followed by the local IP, proxy and certificate options when they apply.
        /// </summary>
        private string GetLeapSettings()
        {
            XdeLeapMotionSettings leapSettings = XdeLeapMotionSettings.getLeapMotionSettings();
            string leapSettingsValue = "";

            if (ApplicationSettings.settings.leapVerbose)
            {
                leapSettingsValue += " -v";
            }

            // The frame name carries the player id, so each player's stream gets its own name,
            // such as leap_frame_2.
            leapSettingsValue += " -n leap_frame_" + ApplicationSettings.settings.playerId.ToString();

            if (leapSettings.leapUseHMD)
            {
                leapSettingsValue += " -m ";
            }

            if (leapSettings.leapRunInBackground)
            {
                leapSettingsValue += " -b ";
            }

            if (leapSettings.leapFakeMode)
            {
                leapSettingsValue += " -f ";
            }

            leapSettingsValue += " -p " + ApplicationSettings.settings.leapPort.ToString();

            // The endpoint and location are wrapped in quotes so that values containing spaces
            // stay a single argument.
            leapSettingsValue += " -s \"" + GetEndpoint() + "\"";

            // --local_ip is added only when localAddress contains non-whitespace text.
            if (!string.IsNullOrWhiteSpace(ApplicationSettings.settings.localAddress))
            {
                leapSettingsValue += " --local_ip " + ApplicationSettings.settings.localAddress;
            }

            leapSettingsValue += " -l \"" + ApplicationSettings.settings.location + "\"";

            // The proxy is passed only when the proxy address is non-empty, and it uses the
            // AuthenticatedUrl.
            if (ApplicationSettings.settings.proxyData.address.Length > 0)
            {
                leapSettingsValue += " --proxy \"" + ApplicationSettings.settings.proxyData.AuthenticatedUrl + "\"";
            }

            // --trust-certificates is sent only when useWss and trustCertificates are both on.
            if (ApplicationSettings.settings.useWss && ApplicationSettings.settings.trustCertificates)
            {
                leapSettingsValue += " --trust-certificates";
            }

            return leapSettingsValue;
        }

        /// <summary>
        /// Same layout as the Leap command line, with the player id in the frame name, no HMD or
        /// background flags, and an added -t option.
        /// </summary>
        private string GetOpenVRSettings()
        {
            XdeOpenVRSettings openvrSettings = XdeOpenVRSettings.getOpenVRSettings();
            string openvrSettingsValue = "";

            if (ApplicationSettings.settings.openvrVerbose)
            {
                openvrSettingsValue += " -v";
            }

            openvrSettingsValue += " -n openvr_frame_" + ApplicationSettings.settings.playerId.ToString();

            if (openvrSettings.fakeMode)
            {
                openvrSettingsValue += " -f ";
            }

            // The period is multiplied by 1000, so a period of 0.5 gives -t 500.
            openvrSettingsValue += " -t " + (openvrSettings.period * 1000.0f).ToString();

            openvrSettingsValue += " -p " + ApplicationSettings.settings.openvrPort.ToString();

            openvrSettingsValue += " -s \"" + GetEndpoint() + "\"";

            if (!string.IsNullOrWhiteSpace(ApplicationSettings.settings.localAddress))
            {
                openvrSettingsValue += " --local_ip " + ApplicationSettings.settings.localAddress;
            }

            openvrSettingsValue += " -l \"" + ApplicationSettings.settings.location + "\"";

            if (ApplicationSettings.settings.proxyData.address.Length > 0)
            {
                openvrSettingsValue += " --proxy \"" + ApplicationSettings.settings.proxyData.AuthenticatedUrl + "\"";
            }

            if (ApplicationSettings.settings.useWss && ApplicationSettings.settings.trustCertificates)
            {
                openvrSettingsValue += " --trust-certificates";
            }

            return openvrSettingsValue;
        }

        /// <summary>
        /// Same options as the other sensor servers, but the frame name is fixed and carries no
        /// player id suffix.
        /// </summary>
        private string GetMoticonSettings()
        {
            string moticonSettingsValue = "";

            if (ApplicationSettings.settings.moticonVerbose)
            {
                moticonSettingsValue += " -v";
            }

            moticonSettingsValue += " -n moticon_frame";

            moticonSettingsValue += " -p " + ApplicationSettings.settings.moticonPort.ToString();

            moticonSettingsValue += " -s \"" + GetEndpoint() + "\"";

            if (!string.IsNullOrWhiteSpace(ApplicationSettings.settings.localAddress))
            {
                moticonSettingsValue += " --local_ip " + ApplicationSettings.settings.localAddress;
            }

            moticonSettingsValue += " -l \"" + ApplicationSettings.settings.location + "\"";

            if (ApplicationSettings.settings.proxyData.address.Length > 0)
            {
                moticonSettingsValue += " --proxy \"" + ApplicationSettings.settings.proxyData.AuthenticatedUrl + "\"";
            }

            if (ApplicationSettings.settings.useWss && ApplicationSettings.settings.trustCertificates)
            {
                moticonSettingsValue += " --trust-certificates";
            }

            return moticonSettingsValue;
        }

        /// <summary>
        /// Adds the update rate (-r) and radio channel (-c) from the Xsens settings; the frame name
        /// carries no player id.
        /// </summary>
        private string GetXsensSettings()
        {
            XdeXsensSettings xsensSettings = XdeXsensSettings.getXsensSettings();
            string xsensSettingsValue = "";

            if (ApplicationSettings.settings.xsensVerbose)
            {
                xsensSettingsValue += " -v";
            }

            xsensSettingsValue += " -n xsens_frame";

            xsensSettingsValue += " -r " + xsensSettings.updateRate.ToString();
            xsensSettingsValue += " -c " + xsensSettings.radioChannel.ToString();
            xsensSettingsValue += " -p " + ApplicationSettings.settings.xsensPort.ToString();

            xsensSettingsValue += " -s \"" + GetEndpoint() + "\"";

            if (!string.IsNullOrWhiteSpace(ApplicationSettings.settings.localAddress))
            {
                xsensSettingsValue += " --local_ip " + ApplicationSettings.settings.localAddress;
            }

            xsensSettingsValue += " -l \"" + ApplicationSettings.settings.location + "\"";

            if (ApplicationSettings.settings.proxyData.address.Length > 0)
            {
                xsensSettingsValue += " --proxy \"" + ApplicationSettings.settings.proxyData.AuthenticatedUrl + "\"";
            }

            if (ApplicationSettings.settings.useWss && ApplicationSettings.settings.trustCertificates)
            {
                xsensSettingsValue += " --trust-certificates";
            }

            return xsensSettingsValue;
        }

        /// <summary>
        /// Static and public, unlike the other builders. The frame name always ends in 0 whatever
        /// the player id, and -t is the period times 1000, as for OpenVR.
        /// </summary>
        public static string GetKinectSettings()
        {
            XdeKinectSettings kinectSettings = XdeKinectSettings.GetKinectSettings();
            string kinectSettingsValue = "";

            if (ApplicationSettings.settings.kinectVerbose)
            {
                kinectSettingsValue += " -v";
            }

            kinectSettingsValue += " -n kinect_frame_" + "0";

            if (kinectSettings.fakeMode)
            {
                kinectSettingsValue += " -f ";
            }

            kinectSettingsValue += " -t " + (kinectSettings.period * 1000.0f).ToString();

            kinectSettingsValue += " -p " + ApplicationSettings.settings.kinectPort.ToString();

            kinectSettingsValue += " -s \"" + GetEndpoint() + "\"";

            if (!string.IsNullOrWhiteSpace(ApplicationSettings.settings.localAddress))
            {
                kinectSettingsValue += " --local_ip " + ApplicationSettings.settings.localAddress;
            }

            kinectSettingsValue += " -l \"" + ApplicationSettings.settings.location + "\"";

            if (ApplicationSettings.settings.proxyData.address.Length > 0)
            {
                kinectSettingsValue += " --proxy \"" + ApplicationSettings.settings.proxyData.AuthenticatedUrl + "\"";
            }

            if (ApplicationSettings.settings.useWss && ApplicationSettings.settings.trustCertificates)
            {
                kinectSettingsValue += " --trust-certificates";
            }

            return kinectSettingsValue;
        }

        private static string GetEndpoint()
        {
            string address = ApplicationSettings.settings.useWan ? ApplicationSettings.settings.routerAddress : ApplicationSettings.settings.serverAddress;
            int port = ApplicationSettings.settings.useWan ? ApplicationSettings.settings.routerPort : ApplicationSettings.settings.serverPort;
            string realm = ApplicationSettings.settings.useWan ? ApplicationSettings.settings.routerRealm : ApplicationSettings.settings.serverRealm;
            string protocol = ApplicationSettings.settings.useWan && ApplicationSettings.settings.useWss ? "wss" : "ws";
            System.Text.StringBuilder endpoint = new System.Text.StringBuilder();
            endpoint.Append(realm).Append("@")
                .Append(protocol).Append("://").Append(address).Append(":").Append(port)
                .Append("/ws");
            return endpoint.ToString();
        }

        /// <summary>
        /// In WAN mode the main server gets the full endpoint plus the location, proxy and
        /// certificate options. On LAN it gets the plain server address, port and realm as separate
        /// options and no location.
        /// </summary>
        private string GetServerSettings()
        {
            string serverSettingsValue = "";

            if (ApplicationSettings.settings.serverVerbose)
            {
                serverSettingsValue += " -v";
            }

            if (ApplicationSettings.settings.useWan)
            {
                serverSettingsValue += " -s \"" + GetEndpoint() + "\"";

                serverSettingsValue += " -l \"" + ApplicationSettings.settings.location + "\"";

                if (ApplicationSettings.settings.proxyData.address.Length > 0)
                {
                    serverSettingsValue += " --proxy \"" + ApplicationSettings.settings.proxyData.AuthenticatedUrl + "\"";
                }

                if (ApplicationSettings.settings.useWss && ApplicationSettings.settings.trustCertificates)
                {
                    serverSettingsValue += " --trust-certificates";
                }
            }
            else
            {
                serverSettingsValue += " --server_ip " + ApplicationSettings.settings.serverAddress;
                serverSettingsValue += " -p " + ApplicationSettings.settings.serverPort.ToString();
                serverSettingsValue += " --realm " + ApplicationSettings.settings.serverRealm;
            }

            // The persistence folder sits one level above the data folder and is quoted in case
            // the path contains spaces.
            serverSettingsValue += " -P \"" + Application.dataPath + "/../.xde-persistence/\"";

            bool flexlmCheck = ApplicationSettings.settings.flexlmCheck;
            string flexlmServer = ApplicationSettings.settings.flexlmServer;
            bool limelmCheck = ApplicationSettings.settings.limelmCheck;
            string limelmServer = ApplicationSettings.settings.limelmServer;

            // At most one licence option is sent. flexlm wins when it is checked and has a server
            // name; limelm is used only otherwise, together with its port.
            if (flexlmCheck && !string.IsNullOrEmpty(flexlmServer))
            {
                serverSettingsValue += " --flexlm " + flexlmServer;
            }
            else if (limelmCheck && !string.IsNullOrEmpty(limelmServer))
            {
                serverSettingsValue += " --limelm " + limelmServer + " --limelm_port " + ApplicationSettings.settings.limelmPort.ToString();
            }

            return serverSettingsValue;
        }

        /// <summary>
        /// Kills the processes this instance started, for servers whose Enable flag is still set.
        /// An InvalidOperationException from Kill is caught separately for each server, so one
        /// failure does not stop the remaining kills.
        /// </summary>
        public void KillCurrentProcesses() 
        {
            try
            {
                if (ApplicationSettings.settings.leapEnable && (leapProcess != null))
                {
                    leapProcess.Kill();
                }
            }
            catch (InvalidOperationException) { }

            try
            {
                if (ApplicationSettings.settings.openvrEnable && (openvrProcess != null))
                {
                    openvrProcess.Kill();
                }
            }
            catch (InvalidOperationException) { }

            try
            {
                if (ApplicationSettings.settings.moticonEnable && (moticonProcess != null))
                {
                    moticonProcess.Kill();
                }
            }
            catch (InvalidOperationException) { }

            try
            {
                if (ApplicationSettings.settings.kinectEnable && (kinectProcess != null))
                {
                    kinectProcess.Kill();
                }
            }
            catch (InvalidOperationException) { }

            // The main server is not killed. On the primary, the client asks it to quit, and the
            // returned task is not awaited.
            if (clientSettings.desc.isPrimary && (xdeProcess != null))
            {
                xdeManager.Client.QUITAsync();
            }

        }

        /// <summary>
        /// Kills by executable name across the machine: the main server on the primary, and each
        /// enabled sensor server. Kinect goes through KillKinectProcesses so that both Kinect names
        /// are covered.
        /// </summary>
        private void KillPersistentProcesses()
        {
            if (clientSettings.desc.isPrimary)
            {
                Process[] proc = Process.GetProcessesByName("run_server");
                foreach (Process p in proc)
                {
                    p.Kill();
                }
            }

            if (ApplicationSettings.settings.leapEnable)
            {
                Process[] proc = Process.GetProcessesByName("run_leapmotion_server");
                foreach (Process p in proc)
                {
                    p.Kill();
                }
            }

            if (ApplicationSettings.settings.openvrEnable)
            {
                Process[] proc = Process.GetProcessesByName("run_openvr_server");
                foreach (Process p in proc)
                {
                    p.Kill();
                }
            }

            if (ApplicationSettings.settings.moticonEnable)
            {
                Process[] proc = Process.GetProcessesByName("run_moticon_server");
                foreach (Process p in proc)
                {
                    p.Kill();
                }
            }

            if (ApplicationSettings.settings.kinectEnable)
            {
                KillKinectProcesses();
            }
        }

        /// <summary>
        /// Stops the servers this instance started when the application quits.
        /// </summary>
        private void OnApplicationQuit()
        {
            KillCurrentProcesses();
        }
    }
}
