/*
 * Loads the studio's configuration from an XML settings file into one static SettingsDesc value,
 * pushes those values into scene components and the network connection, and can write the live
 * values back to the same file. On startup, Awake finds the scene components, imports the file,
 * yields once, configures the connection descriptor and loads asset bundles. Start waits for Awake
 * to finish, raises SettingsImported, connects, starts servers and applies scene and web service
 * values. Player placement is applied later, when the injected client reports a server connection,
 * or directly from Start in viewer mode. Every static method reads and writes the shared static
 * settings field, so calling an import before an apply decides what the components receive.
 */
using UnityEngine;
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Linq.Expressions;
using UnityEngine.Networking;
using RalmeTor.Core;
using Zenject;
using XdeNetwork;
using math = cysario.unity.math;

namespace RalmeTor.Studio
{
    /// <summary>
    /// The Unity lifecycle of an instance drives import and apply. The static members can also be
    /// called without an instance, and they work on the same shared settings.
    /// </summary>
    public class ApplicationSettings : MonoBehaviour
    {
        /// <summary>
        /// Set by Zenject field injection before RegisterConnection runs, so the subscription there
        /// always has a client to attach to.
        /// </summary>
        [Inject] private XsmClient xdeClient;
        /// <summary>
        /// The component references are filled once in Awake with FindObjectOfType and stay null
        /// when the scene lacks that component; SetSceneSettings skips null ones.
        /// </summary>
        private ObjectManager objectManager;
        private PhysicsEngineSettings physicsSettings;
        private GizmoManager gizmoManager;
        private PlayerManager playerManager;
        private ApplicationStartServers startServers;

        /// <summary>
        /// Awake is async void, so Unity does not wait for its continuation after Task.Yield; Start
        /// polls this flag so that it never runs ahead of the network setup and bundle loading.
        /// </summary>
        private bool awakeIsDone = false;
        
        public delegate void SettingsImportedHandler();
        public delegate void PlayerSettingsImportedHandler();

        /// <summary>
        /// Raised once from Start, after the settings file has been imported and the connection
        /// descriptor written.
        /// </summary>
        public event SettingsImportedHandler SettingsImported;
        /// <summary>
        /// Raised after player placement has been pushed, or right away when
        /// applyPlayerSettingsAtStart is false.
        /// </summary>
        public event PlayerSettingsImportedHandler PlayerSettingsImported;

        /// <summary>
        /// When false, OnConnectionAsync skips SetPlayerSettingsAsync, but PlayerSettingsImported
        /// is still raised.
        /// </summary>
        public bool applyPlayerSettingsAtStart = true;

        /// <summary>
        /// Mutable struct held in a static field, so methods assign its fields in place through
        /// settings; a copy of the struct shares the same players list reference.
        /// </summary>
        public struct SettingsDesc
        {
            // scene graphics and manipulation
            public float lodCullingThreshold;
            public bool useThresholds;
            public float translationThreshold;
            public float rotationThreshold;
            public float scaleThreshold;

            // physics
            public bool showContacts;
            // assembly
            public bool asbTakePictures;
            // environment
            public bool envLoadAtStart;
            /// <summary>
            /// Parsed from the Environment startId attribute and written back on export.
            /// </summary>
            public int envStartId;
            // webservice
            public string webserviceURL;
            public string webserviceGetResource;
            public string webservicePostResource;
            // wan
            public bool useWan;
            public string routerAddress;
            public int routerPort;
            public string routerRealm;
            public bool useWss;
            public bool trustCertificates;
            /// <summary>
            /// Replaced as a whole on import; SetNetworkSettings copies its address, port, user and
            /// password into each new ConnectionSettings.
            /// </summary>
            public network.ProxyData proxyData;
            // server
            public string serverAddress;
            public int serverPort;
            public string serverRealm;
            public bool serverVerbose;
            public bool serverShow;
            // leap motion
            public bool leapEnable;
            public int leapPort;
            public bool leapShow;
            public bool leapVerbose;
            // openvr
            public bool openvrEnable;
            public int openvrPort;
            public bool openvrShow;
            public bool openvrVerbose;
            // kinect 2
            public bool kinectEnable;
            public int kinectPort;
            public bool kinectShow;
            public bool kinectVerbose;
            // moticon
            public bool moticonEnable;
            public int moticonPort;
            public bool moticonShow;
            public bool moticonVerbose;
            // xsens
            public bool xsensEnable;
            public int xsensPort;
            public bool xsensShow;
            public bool xsensVerbose;
            // client
            public string localAddress;
            /// <summary>
            /// Copied into the connection descriptor's unityPort by SetNetworkSettings; the default
            /// is 0.
            /// </summary>
            public int unityPort;
            /// <summary>
            /// Copied into the connection descriptor's publisherPort; the default is 0.
            /// </summary>
            public int clientPubPort;
            public string location;
            // multi player
            public int playerId;
            /// <summary>
            /// Optional on import (missing gives ""); ImportProjectSettingsFile checks it against
            /// the project's viewer keywords.
            /// </summary>
            public string mode;
            // bandwidth
            public int pubCompressionLevel;
            /// <summary>
            /// Only overwritten on import when the file holds a value above zero, so 0 or a
            /// negative value keeps the previous value.
            /// </summary>
            public double pubPeriod;
            // licensing
            public bool flexlmCheck;
            public string flexlmServer;
            public bool limelmCheck;
            public string limelmServer;
            public int limelmPort;
            // WebLoader
            public string webloaderAddress;
            // startup
            public bool loadAtStart;
            public string sceneFile;
            public string scenesFolder;
            public string recordFile;
            /// <summary>
            /// One list instance that is cleared and refilled in place by both the import and
            /// GetPlayerSettings.
            /// </summary>
            public List<PlayerManager.PlayerDesc> players;
            // viewer mode
            public bool isViewer;
        };

        /// <summary>
        /// The first folder name StudioPath probes under Application.dataPath.
        /// </summary>
        public static string ApplicationBuildSubfolder
        {
            get
            {
                return "xde_studio";
            }
        }

        /// <summary>
        /// Returns the studio path but does NOT check if it exists or not  
        /// </summary>
        public static string StudioPath
        {
            // Probes in this order: dataPath/xde_studio, dataPath/xde_cardboard, Root.Path/Studio,
            // then a recursive search of Assets for a folder named Studio. It returns "" when the
            // search finds nothing, and it repeats the disk checks on every access.
            get
            {
                if (Directory.Exists(Application.dataPath + "/" + ApplicationBuildSubfolder))
                {
                    return Application.dataPath + "/" + ApplicationBuildSubfolder;
                }
                else if (Directory.Exists(Application.dataPath + "/" + "xde_cardboard"))
                {
                    return Application.dataPath + "/" + "xde_cardboard";
                }
                else
                {
                    string root = RalmeTor.Core.Utils.Root.Path;
                    if (Directory.Exists(root + "/Studio"))
                    {
                        return root + "/Studio";
                    }
                    else
                    {
                        // "Assets" is relative, so it is resolved against the process working
                        // directory.
                        string[] studioDirs = Directory.GetDirectories("Assets", "Studio", SearchOption.AllDirectories);
                        if (studioDirs.Length == 0)
                        {
                            Debug.LogError("No Studio directory found, Studio folder should not be renamed");
                            return "";
                        }
                        // Several matches are only logged; the first one returned by the search is
                        // still used.
                        if (studioDirs.Length > 1)
                        {
                            Debug.LogError("More than one Studio directory found, please clean up your Asset folder");
                        }
                        return studioDirs[0];
                    }
                }
            }
        }

        /// <summary>
        /// Built on each access from StudioPath, so every use repeats the folder probing.
        /// </summary>
        public static string SettingsFile
        {
            get
            {
                return StudioPath + "/Settings/Settings.xml";
            }
        }

        /// <summary>
        /// This and the other paths below are only composed from StudioPath; none of them checks
        /// that the file or folder exists.
        /// </summary>
        public static string ManipulationSettingsFile
        {
            get
            {
                return StudioPath + "/Settings/ManipulationSettings.xml";
            }
        }

        public static string PiXYZConfigFile
        {
            get
            {
                return StudioPath + "/PiXYZ/PiXYZConfig.xml";
            }
        }

        public static string ReportTemplateFile
        {
            get
            {
                return StudioPath + "/Reporting/report_template.xlsx";
            }
        }

        public static string ScenarioTemplateFile
        {
            get
            {
                return StudioPath + "/Reporting/scenario_template.xlsx";
            }
        }

        public static string ChronosTemplateFile
        {
            get
            {
                return StudioPath + "/Reporting/chronos_template.xlsx";
            }
        }

        public static string HistoryTemplateFile
        {
            get
            {
                return StudioPath + "/Reporting/history_template.xlsx";
            }
        }

        public static string ScreenshotsFolder
        {
            get
            {
                return StudioPath + "/Screenshots";
            }
        }

        public static string BundlesFolder
        {
            get
            {
                return StudioPath + "/Bundles";
            }
        }

        /// <summary>
        /// Invariant format keeps a dot as decimal separator in both import and export. Without it,
        /// a comma-decimal locale would write 0.02 as "0,02", and the text would no longer match
        /// what the invariant parse expects.
        /// </summary>
        private static readonly NumberFormatInfo numberFormat = CultureInfo.InvariantCulture.NumberFormat;
        /// <summary>
        /// Static initializer, so the defaults exist before any instance wakes and stay in place
        /// for any value an import does not overwrite.
        /// </summary>
        public static SettingsDesc settings = GetDefaultSettings();

        /// <summary>
        /// Zenject calls [Inject] methods after field injection, so xdeClient is available here.
        /// From then on each server connection runs OnConnectionAsync.
        /// </summary>
        [Inject]
        void RegisterConnection()
        {
            xdeClient.OnServerConnection += OnConnectionAsync;
        }

        /// <summary>
        /// Called before Start()
        /// </summary>
        private async void Awake()
        {
            // These lookups run before the import, and any of them may return null.
            objectManager = FindObjectOfType<ObjectManager>();
            physicsSettings = FindObjectOfType<PhysicsEngineSettings>();
            gizmoManager = FindObjectOfType<GizmoManager>();
            playerManager = FindObjectOfType<PlayerManager>();
            startServers = FindObjectOfType<ApplicationStartServers>();

            // Reads Settings.xml from disk synchronously. A missing file leaves the defaults; a
            // parse exception leaves this async void method before the steps below, including
            // setting awakeIsDone.
            ImportSettingsFile();

            await Task.Yield(); // wait till all scripts have run Awake first
            // Writes the connection descriptor before Start calls Connect, so the connection uses
            // the imported addresses and ports.
            SetNetworkSettings();
            // Asset bundles come from the Bundles folder under StudioPath.
            BundleManager.LoadAssetBundles(BundlesFolder);
            awakeIsDone = true;
        }

        private async void Start()
        {
            // Yields once per loop pass until Awake's continuation has set the flag.
            while (!awakeIsDone)
            {
                await Task.Yield();
            }
            // Listeners run with settings already imported and the connection descriptor set, but
            // before Connect and before the scene components receive their values.
            SettingsImported?.Invoke();
            // Runs before the servers start and before scene values are applied.
            Connect();
            if (startServers)
            {
                startServers.StartServers();
            }
            // Uses the references found in Awake; null ones are skipped inside.
            SetSceneSettings(objectManager, physicsSettings, gizmoManager);
            SetWebServiceSettings();
            // In viewer mode Connect does not call xdeConnection.Connect, so player settings are
            // applied here directly instead of waiting for the connection event.
            if (settings.isViewer)
            {
                await OnConnectionAsync();
            }
        }

        /// <summary>
        /// Shared by the connection event subscribed in RegisterConnection and the viewer path in
        /// Start.
        /// </summary>
        private async Task OnConnectionAsync()
        {
            if (applyPlayerSettingsAtStart)
            {
                await SetPlayerSettingsAsync(playerManager);
            }
            PlayerSettingsImported?.Invoke();
        }


        /// <summary>
        /// Pulls the live values from the scene components into settings, then writes the file. The
        /// object manager found in Awake must be present, because GetSceneSettings reads it without
        /// a null test.
        /// </summary>
        public void ExportSettings()
        {
            GetSceneSettings(objectManager, physicsSettings, gizmoManager);
            GetPlayerSettings(playerManager);
            GetWebServiceSettings();
            ExportSettingsFile();
        }

        /// <summary>
        /// Unity's bool conversion treats missing and destroyed components as false, so each group
        /// of values is applied only when its component is alive.
        /// </summary>
        public static void SetSceneSettings(
            ObjectManager objectManager,
            PhysicsEngineSettings physicsSettings,
            GizmoManager gizmoManager
        )
        {
            if (objectManager)
            {
                objectManager.LodCullingThreshold = settings.lodCullingThreshold;
            }
            if (gizmoManager)
            {
                gizmoManager.GizmoUseThresholds = settings.useThresholds;
                gizmoManager.GizmoTranslationThreshold = settings.translationThreshold;
                gizmoManager.GizmoRotationThreshold = settings.rotationThreshold;
                gizmoManager.GizmoScaleThreshold = settings.scaleThreshold;
            }
            if (physicsSettings)
            {
                physicsSettings.ShowContacts = settings.showContacts;
            }
        }

        /// <summary>
        /// The reverse of SetSceneSettings, copying component values into settings.
        /// </summary>
        public static void GetSceneSettings(
            ObjectManager objectManager,
            PhysicsEngineSettings physicsSettings,
            GizmoManager gizmoManager
        )
        {
            // Read without a null test, so objectManager must be non-null.
            settings.lodCullingThreshold = objectManager.LodCullingThreshold;
            if (gizmoManager)
            {
                settings.useThresholds = gizmoManager.GizmoUseThresholds;
                settings.translationThreshold = gizmoManager.GizmoTranslationThreshold;
                settings.rotationThreshold = gizmoManager.GizmoRotationThreshold;
                settings.scaleThreshold = gizmoManager.GizmoScaleThreshold;
            }
            if (physicsSettings)
            {
                settings.showContacts = physicsSettings.ShowContacts;
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper: the caller cannot await it, and an exception from the async
        /// work is not returned to the caller.
        /// </summary>
        public static async void SetPlayerSettings(PlayerManager playerManager)
        {
            await SetPlayerSettingsAsync(playerManager);
        }

        /// <summary>
        /// This should only be called after the XDE server has set up the players - e.g by awaiting the ConnectAsync task
        /// </summary>
        public static async Task SetPlayerSettingsAsync(PlayerManager playerManager)
        {
            // Only player 1 pushes the player list; every other id returns without touching
            // playerManager.
            if (settings.playerId != 1)
            {
                return;
            }

            List<PlayerManager.PlayerDesc> players = settings.players;
            List<math.Displacement> playerPos = new List<math.Displacement>();
            List<float> playerHeights = new List<float>();
            List<float> playerMasses = new List<float>();
            List<int> playerTypes = new List<int>();
            // Splits the descriptors into four parallel lists that share one index. For example,
            // two players give four lists of count 2, with index 0 holding the first player's
            // type, height, mass and position.
            for (int i = 0; i < players.Count; i++)
            {
                playerPos.Add(players[i].position);
                playerHeights.Add(players[i].height);
                playerMasses.Add(players[i].mass);
                playerTypes.Add(players[i].templateId);
            }
            DateTime start = DateTime.Now;
            // Yields repeatedly until at least one second of wall-clock time has passed since
            // start, then refreshes.
            while ((DateTime.Now - start).TotalSeconds < 1)
            {
                await Task.Yield();
            }

            // playerManager must be non-null here. The four lists are passed as type, height, mass
            // and position.
            await playerManager.RefreshAllPlayersAsync(playerTypes, playerHeights, playerMasses, playerPos);
        }

        /// <summary>
        /// Rebuilds the list from the live players in index order. The arguments go in the order
        /// type, position, height, mass, the same order the import uses.
        /// </summary>
        public static void GetPlayerSettings(PlayerManager playerManager)
        {
            settings.players.Clear();
            for (int i = 0; i < playerManager.players.Count; i++)
            {
                settings.players.Add(
                    new PlayerManager.PlayerDesc(
                        playerManager.PlayerType(i),
                        playerManager.PlayerPosition(i),
                        playerManager.PlayerHeight(i),
                        playerManager.PlayerMass(i)
                    )
                );
            }
        }

        public static void SetWebServiceSettings()
        {
            // Returns silently when the scene has no web service. Otherwise the same object must
            // carry both the Get and the Post component, because their resources are assigned
            // without null tests.
            XdeWebService webService = GameObject.FindObjectOfType<XdeWebService>();
            if (webService == null)
            {
                return;
            }
            webService.url = settings.webserviceURL;
            webService.GetComponent<XdeWebServiceGet>().resource = settings.webserviceGetResource;
            webService.GetComponent<XdeWebServicePost>().resource = settings.webservicePostResource;
        }

        public static void GetWebServiceSettings()
        {
            XdeWebService webService = GameObject.FindObjectOfType<XdeWebService>();
            if (webService == null)
            {
                return;
            }
            settings.webserviceURL = webService.url;
            // A missing Get or Post component is stored as "" instead of failing.
            settings.webserviceGetResource = webService.GetComponent<XdeWebServiceGet>()?.resource ?? "";
            settings.webservicePostResource = webService.GetComponent<XdeWebServicePost>()?.resource ?? "";
        }

        public static void SetNetworkSettings()
        {
            XdeConnection xdeConnection = FindObjectOfType<XdeConnection>();
            ConnectionSettings connection = ScriptableObject.CreateInstance<ConnectionSettings>();
            // useWan selects the router triple instead of the server triple for address, port and
            // realm. For example, with useWan true and routerPort 5555, the connection uses 5555
            // whatever serverPort holds.
            connection.serverAddress = (settings.useWan ? settings.routerAddress : settings.serverAddress);
            connection.serverPort = (settings.useWan ? settings.routerPort : settings.serverPort);
            connection.serverRealm = (settings.useWan ? settings.routerRealm : settings.serverRealm);
            // Location, proxy, WSS and certificate values are copied whichever triple is chosen.
            connection.location = settings.location;
            connection.proxyAddress = settings.proxyData.address;
            connection.proxyPassword = settings.proxyData.password;
            connection.proxyPort = settings.proxyData.port;
            connection.proxyUser = settings.proxyData.user;
            connection.useWss = settings.useWss;
            connection.trustAllCertificates = settings.trustCertificates;
            // Without an XdeConnection in the scene, the new ConnectionSettings is built but
            // attached to nothing.
            if (xdeConnection != null)
            {
                // The embedded server is switched off, so the connection goes to the address
                // configured above.
                xdeConnection.desc.useEmbeddedServer = false;
                // Only playerId 1 is primary, which matches the only id that
                // SetPlayerSettingsAsync acts on.
                xdeConnection.desc.isPrimary = (settings.playerId == 1);
                xdeConnection.desc.id = "player_" + settings.playerId;
                xdeConnection.desc.role = "player_" + settings.playerId;
                xdeConnection.desc.unityPort = settings.unityPort;
                xdeConnection.desc.publisherPort = settings.clientPubPort;
                xdeConnection.desc.connection = connection;
            }
        }

        /// <summary>
        /// Connects only when the scene has an XdeConnection.
        /// </summary>
        private void Connect()
        {
            XdeConnection xdeConnection = FindObjectOfType<XdeConnection>();
            if (xdeConnection != null)
            {
                // when true, do not connect (will be done by viewer center only)
                if (!settings.isViewer)
                {
                    xdeConnection.Connect();
                }
            }
        }

        /// <summary>
        /// Holds the values used before any import and for every field the import does not set:
        /// isViewer, pubPeriod when the file value is not above zero, and the optional mode and web
        /// service entries.
        /// </summary>
        private static SettingsDesc GetDefaultSettings()
        {
            SettingsDesc defaultSettings = new SettingsDesc()
            {
                lodCullingThreshold = 0.02f,
                useThresholds = true,
                translationThreshold = 0.1f,
                rotationThreshold = 5,
                scaleThreshold = 0.1f,
                showContacts = false,
                asbTakePictures = false,
                envLoadAtStart = true,
                envStartId = 0,
                webserviceURL = "",
                webserviceGetResource = "",
                webservicePostResource = "",
                useWan = false,
                routerAddress = "localhost",
                routerPort = 5555,
                routerRealm = "xsm",
                useWss = false,
                trustCertificates = false,
                serverAddress = "localhost",
                serverPort = 5555,
                serverRealm = "xsm",
                serverShow = false,
                serverVerbose = false,
                proxyData = new network.ProxyData(),
                leapEnable = true,
                leapPort = 5556,
                leapShow = false,
                leapVerbose = false,
                openvrEnable = true,
                openvrPort = 5557,
                openvrShow = false,
                openvrVerbose = false,
                kinectEnable = false,
                kinectPort = 5558,
                kinectShow = true,
                kinectVerbose = false,
                moticonEnable = false,
                moticonPort = 5559,
                moticonShow = false,
                moticonVerbose = false,
                xsensEnable = false,
                xsensPort = 5560,
                xsensShow = true,
                xsensVerbose = false,
                localAddress = "localhost",
                unityPort = 0,
                clientPubPort = 0,
                location = "",
                playerId = 1,
                mode = "",
                pubCompressionLevel = 0,
                pubPeriod = 0,
                flexlmCheck = false,
                flexlmServer = "",
                limelmCheck = false,
                limelmServer = "",
                limelmPort = 3894,
                webloaderAddress = "",
                loadAtStart = false,
                sceneFile = "",
                recordFile = "",
                scenesFolder = "",
                isViewer = false,
                players = new List<PlayerManager.PlayerDesc>()
            };
            return defaultSettings;
        }

        public static void ImportSettingsFile()
        {
            // Keeps the current values and returns when the path is empty or no file exists there.
            if (SettingsFile.Length == 0 || !File.Exists(SettingsFile))
            {
                return;
            }
            ImportSettingsFile(SettingsFile, true);
        }

        /// <summary>
        /// Set by the coroutine and polled by ImportWebSettingsFile.
        /// </summary>
        private bool isImportingWebSettings = false;

        /// <summary>
        /// StartCoroutine runs the coroutine up to its first yield at once, so the flag is already
        /// true when the loop below first checks it. The method completes once the request has
        /// finished.
        /// </summary>
        public async Task ImportWebSettingsFile()
        {
            if (SettingsFile.Length == 0)
            {
                return;
            }
            // The composed settings path is used as the request URI.
            StartCoroutine(ImportWebSettingsFileAsync(SettingsFile));
            while (isImportingWebSettings)
            {
                await Task.Yield();
            }
        }

        /// <summary>
        /// Unity runs any IEnumerator as a coroutine, and the async operation returned by
        /// SendWebRequest is a YieldInstruction, so it fits this element type.
        /// </summary>
        private IEnumerator<YieldInstruction> ImportWebSettingsFileAsync(string uri)
        {
            isImportingWebSettings = true;
            using (UnityWebRequest webRequest = UnityWebRequest.Get(uri))
            {
                yield return webRequest.SendWebRequest();
                // On failure only the error is logged, and settings keep their current values.
                if (webRequest.result != UnityWebRequest.Result.Success)
                {
                    Debug.Log("Web request error: " + webRequest.error);
                }
                else
                {
                    Debug.Log("Web request success");
                    try
                    {
                        // Passes the downloaded body as XML text, so useFile is false.
                        ImportSettingsFile(webRequest.downloadHandler.text, false);
                    }
                    finally
                    {
                        // The finally block clears the flag even when parsing throws, so the
                        // waiting loop still ends.
                        isImportingWebSettings = false;
                    }
                }
            }
            // Clears the flag for the error branch, which has no finally of its own.
            isImportingWebSettings = false;
        }

        /// <summary>
        /// When useFile is true, xml is a file path; otherwise it is the XML text itself.
        /// </summary>
        public static void ImportSettingsFile(string xml, bool useFile)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, the document does not fetch external DTDs or entities that it
            // references.
            doc.XmlResolver = null;
            if (useFile)
            {
                doc.Load(xml);
            }
            else
            {
                doc.LoadXml(xml);
            }
            // The absolute path selects a root element named Settings. Any other root name gives
            // null, and the first section lookup below then throws.
            XmlNode settingsNode = doc.DocumentElement.SelectSingleNode("/Settings");
            // LODs
            XmlNode lodsNode = settingsNode["LODs"];
            // Most sections and attributes are required: a missing element or attribute makes
            // Value throw, and the rest of the import does not run. bool.Parse ignores case, so
            // the "True" and "False" written on export read back correctly.
            settings.lodCullingThreshold = float.Parse(lodsNode.Attributes["cullingThreshold"].Value, numberFormat);
            // Manipulation
            XmlNode manipulationNode = settingsNode["Manipulation"];
            settings.useThresholds = bool.Parse(manipulationNode.Attributes["useThresholds"].Value);
            settings.translationThreshold = float.Parse(manipulationNode.Attributes["translationThreshold"].Value, numberFormat);
            settings.rotationThreshold = float.Parse(manipulationNode.Attributes["rotationThreshold"].Value, numberFormat);
            settings.scaleThreshold = float.Parse(manipulationNode.Attributes["scaleThreshold"].Value, numberFormat);
            // Assembly
            XmlNode assemblyNode = settingsNode["Assembly"];
            settings.asbTakePictures = bool.Parse(assemblyNode.Attributes["takePictures"].Value);
            // Webservice
            XmlNode webServiceNode = settingsNode["Webservice"];
            // The null-conditional operator makes a missing Webservice element give "". If the
            // element is present, each of its attributes must exist.
            settings.webserviceURL = webServiceNode?.Attributes["url"].Value ?? "";
            settings.webserviceGetResource = webServiceNode?.Attributes["get"].Value ?? "";
            settings.webservicePostResource = webServiceNode?.Attributes["post"].Value ?? "";
            // Contacts
            XmlNode contactsNode = settingsNode["Contacts"];
            settings.showContacts = bool.Parse(contactsNode.Attributes["show"].Value);
            // Environment
            XmlNode environmentNode = settingsNode["Environment"];
            settings.envLoadAtStart = bool.Parse(environmentNode.Attributes["loadAtStart"].Value);
            settings.envStartId = int.Parse(environmentNode.Attributes["startId"].Value);
            // Network Wan
            XmlNode networkWanNode = settingsNode["NetworkWan"];
            settings.useWan = bool.Parse(networkWanNode.Attributes["useWan"].Value);
            settings.routerAddress = networkWanNode.Attributes["routerAddress"].Value;
            settings.routerPort = int.Parse(networkWanNode.Attributes["port"].Value);
            settings.routerRealm = networkWanNode.Attributes["realm"].Value;
            settings.useWss = bool.Parse(networkWanNode.Attributes["useWss"].Value);
            settings.trustCertificates = bool.Parse(networkWanNode.Attributes["trustCertificates"].Value);
            // Network Server
            XmlNode networkServerNode = settingsNode["NetworkServer"];
            settings.serverAddress = networkServerNode.Attributes["serverAddress"].Value;
            settings.serverPort = int.Parse(networkServerNode.Attributes["port"].Value);
            settings.serverRealm = networkServerNode.Attributes["realm"].Value;
            settings.serverShow = bool.Parse(networkServerNode.Attributes["show"].Value);
            settings.serverVerbose = bool.Parse(networkServerNode.Attributes["verbose"].Value);
            // Network Client
            XmlNode networkClientNode = settingsNode["NetworkClient"];
            settings.localAddress = networkClientNode.Attributes["localAddress"].Value;
            settings.unityPort = int.Parse(networkClientNode.Attributes["unityPort"].Value);
            settings.clientPubPort = int.Parse(networkClientNode.Attributes["pubPort"].Value);
            settings.location = networkClientNode.Attributes["location"].Value;
            // Proxy
            XmlElement proxyNode = settingsNode["NetworkProxy"];
            string proxyAddress = proxyNode.Attributes["address"].Value;
            string proxyPassword = proxyNode.Attributes["password"].Value;
            int proxyPort = int.Parse(proxyNode.Attributes["port"].Value);
            string proxyUser = proxyNode.Attributes["user"].Value;
            // Replaces the whole proxy record, so no part of the earlier proxy values is kept.
            settings.proxyData = new network.ProxyData
            {
                address = proxyAddress,
                port = proxyPort,
                user = proxyUser,
                password = proxyPassword
            };
            // bandwidth
            XmlNode bwidthNode = settingsNode["NetworkBandwidth"];
            settings.pubCompressionLevel = int.Parse(bwidthNode.Attributes["pubCompressionLevel"].Value);
            // clamp to permitted values
            settings.pubCompressionLevel = Mathf.Clamp(settings.pubCompressionLevel, 0, 3);
            double pubPeriod = double.Parse(bwidthNode.Attributes["pubPeriod"].Value, numberFormat);
            // For example, "0" keeps the previous period, while "0.05" replaces it.
            if (pubPeriod > 0)
            {
                settings.pubPeriod = pubPeriod;
            }
            // Leap Motion
            XmlNode leapNode = settingsNode["LeapMotion"];
            settings.leapEnable = bool.Parse(leapNode.Attributes["enable"].Value);
            settings.leapPort = int.Parse(leapNode.Attributes["port"].Value);
            settings.leapShow = bool.Parse(leapNode.Attributes["show"].Value);
            settings.leapVerbose = bool.Parse(leapNode.Attributes["verbose"].Value);
            // OpenVR
            XmlNode openvrNode = settingsNode["OpenVR"];
            settings.openvrEnable = bool.Parse(openvrNode.Attributes["enable"].Value);
            settings.openvrPort = int.Parse(openvrNode.Attributes["port"].Value);
            settings.openvrShow = bool.Parse(openvrNode.Attributes["show"].Value);
            settings.openvrVerbose = bool.Parse(openvrNode.Attributes["verbose"].Value);
            // Kinect
            XmlNode kinectNode = settingsNode["Kinect"];
            settings.kinectEnable = bool.Parse(kinectNode.Attributes["enable"].Value);
            settings.kinectPort = int.Parse(kinectNode.Attributes["port"].Value);
            settings.kinectShow = bool.Parse(kinectNode.Attributes["show"].Value);
            settings.kinectVerbose = bool.Parse(kinectNode.Attributes["verbose"].Value);
            // Moticon
            XmlNode moticonNode = settingsNode["Moticon"];
            settings.moticonEnable = bool.Parse(moticonNode.Attributes["enable"].Value);
            settings.moticonPort = int.Parse(moticonNode.Attributes["port"].Value);
            settings.moticonShow = bool.Parse(moticonNode.Attributes["show"].Value);
            settings.moticonVerbose = bool.Parse(moticonNode.Attributes["verbose"].Value);
            // Xsens
            XmlNode xsensNode = settingsNode["Xsens"];
            settings.xsensEnable = bool.Parse(xsensNode.Attributes["enable"].Value);
            settings.xsensPort = int.Parse(xsensNode.Attributes["port"].Value);
            settings.xsensShow = bool.Parse(xsensNode.Attributes["show"].Value);
            settings.xsensVerbose = bool.Parse(xsensNode.Attributes["verbose"].Value);
            // MultiPlayer
            XmlNode mplayerNode = settingsNode["MultiPlayer"];
            settings.playerId = int.Parse(mplayerNode.Attributes["playerId"].Value);
            // mode is the only optional attribute in this section; missing gives "".
            settings.mode = mplayerNode.Attributes["mode"]?.Value ?? "";
            // FlexLM
            XmlNode flexlmNode = settingsNode["FlexLM"];
            settings.flexlmCheck = bool.Parse(flexlmNode.Attributes["check"].Value);
            settings.flexlmServer = flexlmNode.Attributes["server"].Value;
            // LimeLM
            XmlNode limelmNode = settingsNode["LimeLM"];
            settings.limelmCheck = bool.Parse(limelmNode.Attributes["check"].Value);
            settings.limelmServer = limelmNode.Attributes["server"].Value;
            settings.limelmPort = int.Parse(limelmNode.Attributes["port"].Value);
            // WebLoader
            XmlNode webloaderNode = settingsNode["WebLoader"];
            settings.webloaderAddress = webloaderNode.Attributes["address"].Value;
            // Startup
            XmlNode startupNode = settingsNode["Startup"];
            settings.loadAtStart = bool.Parse(startupNode.Attributes["loadAtStart"].Value);
            settings.sceneFile = startupNode.Attributes["sceneFile"].Value;
            settings.recordFile = startupNode.Attributes["recordFile"].Value;
            settings.scenesFolder = startupNode.Attributes["scenesFolder"].Value;
            // Players
            XmlNode playersNode = settingsNode["Players"];
            // Cleared first, so duplicated imports do not pile up players. Every child node is
            // read as a player and must carry type, position, height and mass.
            settings.players.Clear();
            for (int i = 0; i < playersNode.ChildNodes.Count; i++)
            {
                XmlNode playerNode = playersNode.ChildNodes[i];
                settings.players.Add(
                    new PlayerManager.PlayerDesc(
                        int.Parse(playerNode.Attributes["type"].Value),
                        StringToDisplacement(playerNode.Attributes["position"].Value),
                        float.Parse(playerNode.Attributes["height"].Value, numberFormat),
                        float.Parse(playerNode.Attributes["mass"].Value, numberFormat)
                    )
                );
            }
            // done with xml settings, handle remaining command line parameters
            ImportWebSettingsArgs();
            // are we in viewer mode? read project settings file
            ImportProjectSettingsFile();
            // done!
        }

        /// <summary>
        /// Loads the XdeStudioProjectSettings text resource; the resource must exist, since its
        /// text is read without a null check. A true useViewer forces viewer mode. Otherwise each
        /// ViewerKeywords child's name is passed with settings.mode to Password.Verify, and the
        /// first true result sets viewer mode.
        /// </summary>
        private static void ImportProjectSettingsFile()
        {
            // read project settings file
            TextAsset xdeSettingsText = Resources.Load<TextAsset>("XdeStudioProjectSettings");
            XmlDocument xdoc = new XmlDocument();
            xdoc.LoadXml(xdeSettingsText.text);
            XmlNode projNode = xdoc.DocumentElement.SelectSingleNode("/XdeStudioProjectSettings");
            bool isViewer = bool.Parse(projNode["Viewer"].Attributes["useViewer"].Value);
            if (!isViewer)
            {
                XmlNode keywordsNode = projNode["ViewerKeywords"];
                for (int i = 0; i < keywordsNode.ChildNodes.Count; i++)
                {
                    // Stops at the first keyword that passes, so later keywords are not checked.
                    if (Password.Verify(keywordsNode.ChildNodes[i].Attributes["name"].Value, settings.mode))
                    {
                        isViewer = true;
                        break;
                    }
                }
            }
            settings.isViewer = isViewer;
        }

        public static void ImportWebSettingsArgs()
        {
        }

        /// <summary>
        ///  Decodes the query parameters specified at the start of the query component of a URI
        /// </summary>
        /// <param name="uri">URI whose query to decode</param>
        /// <returns>A dictionary of the query parameters in the specified URI.</returns>
        private static Dictionary<string, string> DecodeQueryParameters(System.Uri uri)
        {
            // A null URI or an empty query gives an empty dictionary instead of throwing.
            if (uri == null || uri.Query.Length == 0)
            {
                return new Dictionary<string, string>();
            }
            // Strips the leading '?' and splits on '&' or ';' into pairs, then splits each pair on
            // '=', dropping empty pieces. Pieces after the first are rejoined with '=', so "a=b=c"
            // gives a → "b=c", and a bare "a" gives a → "". Repeated keys are joined with commas,
            // so "?x=1&x=2" gives x → "1,2".
            return uri.Query.TrimStart('?')
                .Split(new[] { '&', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(parameter => parameter.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries))
                .GroupBy(
                    parts => parts[0],
                    parts => parts.Length > 2 ? string.Join("=", parts, 1, parts.Length - 1) : (parts.Length > 1 ? parts[1] : ""))
                .ToDictionary(
                    grouping => grouping.Key,
                    grouping => string.Join(",", grouping));
        }

        /// <summary>
        /// Writes the file line by line with the same element and attribute names
        /// ImportSettingsFile reads. Booleans use bool.ToString and decimals use the invariant
        /// format, so the written values parse back. isViewer is not written; it is recomputed on
        /// import.
        /// </summary>
        public static void ExportSettingsFile()
        {
            if (SettingsFile.Length == 0)
            {
                return;
            }
            // When the folder is missing it is created; if creation fails, the error is logged and
            // nothing is written.
            string dirName = Path.GetDirectoryName(SettingsFile);
            if (!Directory.Exists(dirName))
            {
                try
                {
                    Directory.CreateDirectory(dirName);
                }
                catch (Exception e)
                {
                    Debug.LogError("Could not create folder " + dirName + " " + e);
                    return;
                }
            }
            // The StreamWriter path constructor replaces any existing file, and disposal at the
            // end of the using block flushes and closes it.
            using (StreamWriter outputFile = new StreamWriter(SettingsFile))
            {
                outputFile.WriteLine("<Settings>");
                // LODs
                outputFile.WriteLine("  <LODs"
                    + " cullingThreshold=\"" + settings.lodCullingThreshold.ToString(numberFormat) + "\""
                    + "/>"
                );
                // Manipulation
                outputFile.WriteLine("  <Manipulation"
                    + " useThresholds=\"" + settings.useThresholds + "\""
                    + " translationThreshold=\"" + settings.translationThreshold.ToString(numberFormat) + "\""
                    + " rotationThreshold=\"" + settings.rotationThreshold.ToString(numberFormat) + "\""
                    + " scaleThreshold=\"" + settings.scaleThreshold.ToString(numberFormat) + "\""
                    + "/>"
                );
                // Assembly
                outputFile.WriteLine("  <Assembly"
                    + " takePictures=\"" + settings.asbTakePictures.ToString() + "\""
                    + "/>"
                );
                // Webservice
                outputFile.WriteLine("  <Webservice"
                    + " url=\"" + settings.webserviceURL + "\""
                    + " get=\"" + settings.webserviceGetResource + "\""
                    + " post=\"" + settings.webservicePostResource + "\""
                    + "/>"
                );
                // Contacts
                outputFile.WriteLine("  <Contacts"
                    + " show=\"" + settings.showContacts + "\""
                    + "/>"
                );
                // Environment
                outputFile.WriteLine("  <Environment"
                    + " loadAtStart=\"" + settings.envLoadAtStart + "\""
                    + " startId=\"" + settings.envStartId + "\""
                    + "/>"
                );
                // Network Wan
                outputFile.WriteLine("  <NetworkWan"
                    + " useWan=\"" + settings.useWan + "\""
                    + " routerAddress=\"" + settings.routerAddress + "\""
                    + " port=\"" + settings.routerPort + "\""
                    + " realm=\"" + settings.routerRealm + "\""
                    + " useWss=\"" + settings.useWss + "\""
                    + " trustCertificates=\"" + settings.trustCertificates + "\""
                    + "/>"
                );
                // Network Server
                outputFile.WriteLine("  <NetworkServer"
                    + " serverAddress=\"" + settings.serverAddress + "\""
                    + " port=\"" + settings.serverPort + "\""
                    + " realm=\"" + settings.serverRealm + "\""
                    + " show=\"" + settings.serverShow + "\""
                    + " verbose=\"" + settings.serverVerbose + "\""
                    + "/>"
                );
                // Network Client
                outputFile.WriteLine("  <NetworkClient"
                    + " localAddress=\"" + settings.localAddress + "\""
                    + " unityPort=\"" + settings.unityPort + "\""
                    + " pubPort=\"" + settings.clientPubPort + "\""
                    + " location=\"" + settings.location + "\""
                    + "/>"
                );
                // Network Proxy
                outputFile.WriteLine("  <NetworkProxy"
                    + " address=\"" + settings.proxyData.address + "\""
                    + " password=\"" + settings.proxyData.password + "\""
                    + " port=\"" + settings.proxyData.port + "\""
                    + " user=\"" + settings.proxyData.user + "\""
                    + "/>"
                );
                // Network Bandwidth
                outputFile.WriteLine("  <NetworkBandwidth"
                    + " pubCompressionLevel=\"" + settings.pubCompressionLevel + "\""
                    + " pubPeriod=\"" + settings.pubPeriod.ToString(numberFormat) + "\""
                    + "/>"
                );
                // Leap Motion
                outputFile.WriteLine("  <LeapMotion"
                    + " enable=\"" + settings.leapEnable + "\""
                    + " port=\"" + settings.leapPort + "\""
                    + " show=\"" + settings.leapShow + "\""
                    + " verbose=\"" + settings.leapVerbose + "\""
                    + "/>"
                );
                // Open VR
                outputFile.WriteLine("  <OpenVR"
                    + " enable=\"" + settings.openvrEnable + "\""
                    + " port=\"" + settings.openvrPort + "\""
                    + " show=\"" + settings.openvrShow + "\""
                    + " verbose=\"" + settings.openvrVerbose + "\""
                    + "/>"
                );
                // Kinect
                outputFile.WriteLine("  <Kinect"
                    + " enable=\"" + settings.kinectEnable + "\""
                    + " port=\"" + settings.kinectPort + "\""
                    + " show=\"" + settings.kinectShow + "\""
                    + " verbose=\"" + settings.kinectVerbose + "\""
                    + "/>"
                );
                // Moticon
                outputFile.WriteLine("  <Moticon"
                    + " enable=\"" + settings.moticonEnable + "\""
                    + " port=\"" + settings.moticonPort + "\""
                    + " show=\"" + settings.moticonShow + "\""
                    + " verbose=\"" + settings.moticonVerbose + "\""
                    + "/>"
                );
                // Xsens
                outputFile.WriteLine("  <Xsens"
                    + " enable=\"" + settings.xsensEnable + "\""
                    + " port=\"" + settings.xsensPort + "\""
                    + " show=\"" + settings.xsensShow + "\""
                    + " verbose=\"" + settings.xsensVerbose + "\""
                    + "/>"
                );
                // Main
                outputFile.WriteLine("  <MultiPlayer"
                    + " playerId=\"" + settings.playerId + "\""
                    + " mode=\"" + settings.mode + "\""
                    + "/>"
                );
                // FlexLM
                outputFile.WriteLine("  <FlexLM"
                    + " check=\"" + settings.flexlmCheck + "\""
                    + " server=\"" + settings.flexlmServer + "\""
                    + "/>"
                );
                // LimeLM
                outputFile.WriteLine("  <LimeLM"
                    + " check=\"" + settings.limelmCheck + "\""
                    + " server=\"" + settings.limelmServer + "\""
                    + " port=\"" + settings.limelmPort + "\""
                    + "/>"
                );
                // WebLoader
                outputFile.WriteLine("  <WebLoader"
                    + " address=\"" + settings.webloaderAddress + "\""
                    + "/>"
                );
                // Startup
                outputFile.WriteLine("  <Startup"
                    + " loadAtStart=\"" + settings.loadAtStart + "\""
                    + " sceneFile=\"" + settings.sceneFile + "\""
                    + " recordFile=\"" + settings.recordFile + "\""
                    + " scenesFolder=\"" + settings.scenesFolder + "\""
                    + "/>"
                );
                // Players
                outputFile.WriteLine("  <Players>");
                // One Player element per descriptor, in list order, so a later import restores the
                // same order.
                for (int i = 0; i < settings.players.Count; i++)
                {
                    outputFile.WriteLine("    <Player"
                        + " type=\"" + settings.players[i].templateId + "\""
                        + " position=\"" + DisplacementToString(settings.players[i].position) + "\""
                        + " height=\"" + settings.players[i].height.ToString(numberFormat) + "\""
                        + " mass=\"" + settings.players[i].mass.ToString(numberFormat) + "\""
                        + "/>"
                    );
                }
                outputFile.WriteLine("  </Players>");
                outputFile.WriteLine("</Settings>");
            }
        }

        /// <summary>
        /// Each of the seven values is followed by ';', including the last. A pose at the origin
        /// with rotation (0,0,0,1) becomes "0;0;0;0;0;0;1;".
        /// </summary>
        private static string DisplacementToString(math.Displacement disp)
        {
            string delim = ";";
            StringBuilder str = new StringBuilder();
            str.Append(disp.position.x.ToString(numberFormat)).Append(delim);
            str.Append(disp.position.y.ToString(numberFormat)).Append(delim);
            str.Append(disp.position.z.ToString(numberFormat)).Append(delim);
            str.Append(disp.rotation.x.ToString(numberFormat)).Append(delim);
            str.Append(disp.rotation.y.ToString(numberFormat)).Append(delim);
            str.Append(disp.rotation.z.ToString(numberFormat)).Append(delim);
            str.Append(disp.rotation.w.ToString(numberFormat)).Append(delim);
            return str.ToString();
        }

        /// <summary>
        /// Splitting the trailing ';' leaves an eighth empty entry, which is ignored. Fewer than
        /// seven entries throws, and the order is position x, y, z then rotation x, y, z, w,
        /// matching DisplacementToString.
        /// </summary>
        private static math.Displacement StringToDisplacement(string data)
        {
            string[] vals = data.Split(new char[] { ';' });
            float px = float.Parse(vals[0], numberFormat);
            float py = float.Parse(vals[1], numberFormat);
            float pz = float.Parse(vals[2], numberFormat);
            float rx = float.Parse(vals[3], numberFormat);
            float ry = float.Parse(vals[4], numberFormat);
            float rz = float.Parse(vals[5], numberFormat);
            float rw = float.Parse(vals[6], numberFormat);
            return new math.Displacement(px, py, pz, rx, ry, rz, rw);
        }

    }
}
