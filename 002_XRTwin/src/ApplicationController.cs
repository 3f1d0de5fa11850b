/*
 * Connects an XRApplication to the top bar, scene saving, project state and the application mode
 * machine, and answers the menu commands listed in Commands. Awake builds the warning manager, the
 * checker manager and a SimulationCheckerService, then hands that service's start check to
 * m_application.Init. Start registers this object as a command handler and subscribes to top bar,
 * serialization and mode events; OnDestroy removes them again. Mode-entry handlers set up the top
 * bar for design, simulation or reporting. m_enableSimulation gates the go-to-simulation command,
 * and launcher requests from either the command or the top bar go through GoToLauncher's
 * confirmation dialog.
 */
using System;
using System.Diagnostics;
using System.Linq;
using GARTATRO.RuntimeEditor;
using LS.XRTwin.NetworkData;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Studio;
using Battlehub.RTCommon;
using RalmeTor.Assembly;
using Application = UnityEngine.Application;

namespace XRTwin
{
    /// <summary>
    /// Acts as an ICommandHandler: Commands names the commands it answers, Validate says whether
    /// one is currently allowed, and Execute runs it.
    /// </summary>
    public class ApplicationController : MonoBehaviour, ICommandHandler
    {
        /// <summary>
        /// Command identifiers used by Commands, Validate and Execute; Start also passes the two
        /// simulation ones to the simulation controller.
        /// </summary>
        private const string GOTOLAUNCHER_CMD = "gotolauncher";
        private const string GOTOSIMULATION_CMD = "gotosimulation";
        private const string STOPSIMULATION_CMD = "stopsimulation";
        private const string ABOUT_CMD = "about";
        private const string DOCUMENTATION_CMD = "gotodocumentation";
        private const string RELEASENOTE_CMD = "gotoreleasenote";
        private const string SHOWLOGFOLDER_CMD = "openlogfolder";
        private const string RELEASENOTE_URL = "https://docs.example/xrtwin/changelog";
        public const string DOCUMENTATION_URL = "https://docs.example/xrtwin/";
        public const string NAVIGATION_DOCUMENTATION_URL = DOCUMENTATION_URL+"userInterface#select-your-navigation-style-preset";

        /*
         * Fields 
         */
        [SerializeField]
        private XRApplication m_application;
        [SerializeField]
        private XRTwinProjectManager m_project;
        [SerializeField]
        private ControllerCache m_controllerCache;
        [SerializeField]
        private NetworkControllerCache m_networkControllerCache;
        [SerializeField]
        private XRNativeWindowController m_applicationWindow;
        
        /// <summary>
        /// Resolved from the IOC container in Awake; only its cursor helper is used here.
        /// </summary>
        private IRTE m_irte;
        private XRTwin.UI.Scene.XRSceneView m_sceneView;
        private XRTwin.Data.WarningManager m_warningManager;
        private SimulationCheckerService m_simulationCheckerService;
        /// <summary>
        /// Stays false until Start has finished wiring, and Validate refuses the go-to-simulation
        /// command while it is false; entering reporting clears it and leaving reporting sets it
        /// again.
        /// </summary>
        private bool m_enableSimulation = false;
        
        /// <summary>
        /// Returns a new array on every read, holding each command that Execute handles.
        /// </summary>
        public string[] Commands
        {
            get { return new string[]{GOTOLAUNCHER_CMD, GOTOSIMULATION_CMD, STOPSIMULATION_CMD, ABOUT_CMD, DOCUMENTATION_CMD, RELEASENOTE_CMD, SHOWLOGFOLDER_CMD}; }
        }

        /// <summary>
        /// Order matters: the checker manager must be added to the cache before
        /// SimulationCheckerService is built, because the service keeps the reference it receives
        /// in its constructor.
        /// </summary>
        private void Awake()
        {
            //Init Warning dialog
            m_warningManager = new XRTwin.Data.WarningManager(m_application);

            // Inject Checker Manager
            m_controllerCache.checkerManager = gameObject.AddComponent<CheckerManager>();
            
            m_simulationCheckerService = new SimulationCheckerService(m_application, m_warningManager, m_controllerCache.simulationController, m_controllerCache.checkerManager, m_controllerCache.topBar);
            
            // Passes the CanStartSimulation method itself, not a result, so the checks run
            // whenever the application invokes it rather than once here.
            m_application.Init(m_controllerCache, m_networkControllerCache, m_simulationCheckerService.CanStartSimulation);

            m_irte = IOC.Resolve<IRTE>();
            // Must follow the IOC resolve above, since the cursor skin controller takes its helper
            // from the resolved IRTE.
            m_controllerCache.cursorSkinController.CursorHelper = m_irte.CursorHelper;
            
            // Apply UI Appearance
            m_application.ApplyUiAppearance(m_controllerCache.mainWindowController.transform);
        }

        private void Start()
        {
            m_application.InitOctopclEngine();
            // Registering here routes Validate and Execute calls to this object; OnDestroy
            // unregisters it.
            m_application.RegisterHandler(this);
            
            //tobar top callback
            m_controllerCache.topBar.ScreenshotButton.onClick.AddListener(() =>
            {
                m_application.OnExecuteCommand("screenshot");
            });

            // The play toggle goes to OnPlayButtonPressed, which acts only in solo network mode;
            // the home request goes to GoToLauncher, which asks for confirmation first.
            m_controllerCache.topBar.ApplicationModeChanged += OnPlayButtonPressed;
            m_controllerCache.topBar.ApplicationModeChangedToLauncher += GoToLauncher;
            
            //SceneSerialization
            m_controllerCache.sceneSerializationController.SceneSaving += OnSceneSaving;
            m_controllerCache.sceneSerializationController.SceneSaved += OnSceneSaved;
            
            //register to application mode event
            m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Entered += OnLauncherEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered += OnDesignEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Entered += OnSimulationEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Entered += OnReportingEntered;
            // Reporting is the only mode with an exit handler here; it re-enables the
            // go-to-simulation command.
            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Exited += OnReportingExited;

            // create default project
            m_project.CreateTask = new CreateXRTwinProjectTask(GARTATRO.RuntimeEditor.DesktopProjectManager.ProjectTask.DefaultProject, m_controllerCache.sceneController);
            
            // Init Simulation Commands
            m_controllerCache.simulationController.SetSimulationCmd(GOTOSIMULATION_CMD, STOPSIMULATION_CMD);
            
            // Enabled only after the simulation controller has received its start and stop command
            // names.
            m_enableSimulation = true;
            
            m_applicationWindow.InitializeWindowControl(m_controllerCache.sceneSerializationController, m_project);
        }

        /// <summary>
        /// Runs once per frame; the detection and firing of debug mode changes happen inside the
        /// application.
        /// </summary>
        public void Update()
        {
            m_application.DetectAndFireDebugModeChange();
        }

        /// <summary>
        /// These subscriptions are paired with OnDisable, while the top bar and mode subscriptions
        /// last from Start until OnDestroy.
        /// </summary>
        private void OnEnable()
        {
            //observe navigation change
            m_application.NavigationController.OnOrbitalChanged += m_controllerCache.cursorSkinController.OnOrbitChange;
            m_application.NavigationController.OnPanChanged += m_controllerCache.cursorSkinController.OnPanChange;

            //observe tool change
            m_controllerCache.toolsController.ToolChanged += m_controllerCache.cursorSkinController.OnSelectedToolChange;
            
            //observe project doirty state change
            m_project.ProjectStatusChanged += OnProjectStatusChanged;
        }

        private void OnDisable()
        {
            //unobserve navigation change
            m_application.NavigationController.OnOrbitalChanged -= m_controllerCache.cursorSkinController.OnOrbitChange;
            m_application.NavigationController.OnPanChanged -= m_controllerCache.cursorSkinController.OnPanChange;

            //unobserve tool change
            m_controllerCache.toolsController.ToolChanged -= m_controllerCache.cursorSkinController.OnSelectedToolChange;
            
            //unobserve project doirty state change
            m_project.ProjectStatusChanged -= OnProjectStatusChanged;
        }

        private void OnDestroy()
        {
            //unregister topbar
            m_controllerCache.topBar.ApplicationModeChanged -= OnPlayButtonPressed;
            m_controllerCache.topBar.ApplicationModeChangedToLauncher -= GoToLauncher;
            
            //unregister SceneSerialization
            m_controllerCache.sceneSerializationController.SceneSaving -= OnSceneSaving;
            m_controllerCache.sceneSerializationController.SceneSaved -= OnSceneSaved;
            
            //unregister application mode event
            m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Entered -= OnLauncherEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered -= OnDesignEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Entered -= OnSimulationEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Entered -= OnReportingEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Exited -= OnReportingExited;
            
            m_application.UnregisterHandler(this);
        }

        /// <summary>
        /// Only three commands have conditions, and every other command is reported valid. Stop
        /// simulation needs solo network mode, go-to-simulation needs m_enableSimulation, and
        /// go-to-launcher uses CanGoToLauncher with the current mode; for example, a host in design
        /// mode is refused.
        /// </summary>
        public bool Validate(MenuItemValidationArgs p_args)
        {
            switch (p_args.Command)
            {
                case STOPSIMULATION_CMD:
                    return m_application.CurrentNetworkMode == NetworkMode.SOLO;
                case GOTOSIMULATION_CMD:
                    return m_enableSimulation;
                case GOTOLAUNCHER_CMD:
                    return CanGoToLauncher(m_application.ApplicationModeMachine.CurrentState.Mode, m_application.CurrentNetworkMode);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Commands not named in the switch fall through and do nothing; the simulation commands
        /// call SwitchMode directly.
        /// </summary>
        public async void Execute(string p_cmd)
        {
            switch (p_cmd)
            {
                case GOTOLAUNCHER_CMD:
                    GoToLauncher();
                    break;
                case ABOUT_CMD:
                    OpenAboutDialog();
                    break;
                case RELEASENOTE_CMD:
                    Application.OpenURL(RELEASENOTE_URL);
                    break;
                case DOCUMENTATION_CMD:
                    Application.OpenURL(DOCUMENTATION_URL);
                    break;
                case SHOWLOGFOLDER_CMD:
                    OpenLogsFolder();
                    break;
                case GOTOSIMULATION_CMD:
                    m_application.SwitchMode(XRApplicationMode.SIMULATION);
                    break;
                case STOPSIMULATION_CMD:
                    m_application.SwitchMode(XRApplicationMode.DESIGN);
                    break;
            }
        }

        /// <summary>
        /// Maps dirty state to the saved flag: p_isDirty true sets IsProjectSaved false, and the
        /// reverse.
        /// </summary>
        private void OnProjectStatusChanged(bool p_isDirty)
        {
            m_controllerCache.topBar.IsProjectSaved = !p_isDirty;
        }
        
        /// <summary>
        /// The save button stays disabled from SceneSaving until SceneSaved, which blocks a second
        /// save while one is running; a failed save ends in the launcher, which enables it again.
        /// </summary>
        private void OnSceneSaving()
        {
            m_controllerCache.topBar.SaveButton.interactable = false;
        }

        private void OnSceneSaved()
        {
            m_controllerCache.topBar.SaveButton.interactable = true;
        }
        
       /// <summary>
       /// Creates the dialog under the ABOUT_CMD name and passes the release-note and documentation
       /// links to its first AboutDialog content.
       /// </summary>
       private void OpenAboutDialog()
        {
            m_application.WindowManager.CreateDialogWindow(ABOUT_CMD).GetDialogContent<AboutDialog>().FirstOrDefault().Init(RELEASENOTE_URL, DOCUMENTATION_URL);
        }
       
       /// <summary>
       /// Opens Windows Explorer with the player log selected. It returns quietly when the path is
       /// empty and logs an error without opening anything when the folder is missing.
       /// </summary>
       private void OpenLogsFolder()
       {
           string logFilePath = GetLogsPath();
           if (string.IsNullOrEmpty(logFilePath))
           {
               return;
           }
           string logFolderPath = System.IO.Path.GetDirectoryName(logFilePath);
           if (!System.IO.Directory.Exists(logFolderPath))
           {
               UnityEngine.Debug.LogError("Log folder path doesn't exist : "+logFolderPath, gameObject);
               return;
           }

           // Explorer's /select argument gets backslash separators; for example a/b/Player.log
           // becomes a\b\Player.log.
           string sanitizedLogFilePath = logFilePath.Replace("/", "\\");
           ProcessStartInfo startInfo = new ProcessStartInfo
           {
               FileName = "explorer.exe",
               Arguments = "/select," + sanitizedLogFilePath,
               UseShellExecute = true
           };
           Process.Start(startInfo);
       }
       
       private string GetLogsPath()
       {
           string logFilePath = System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "Player.log");
           if (string.IsNullOrEmpty(logFilePath))
           {
               UnityEngine.Debug.LogError("Log file path is empty.", gameObject);
           }
           return logFilePath;
       }
        
        /// <summary>
        /// Maps the play toggle to a mode: true goes to simulation and false goes to design.
        /// Outside solo network mode it logs an error and changes nothing.
        /// </summary>
        private void OnPlayButtonPressed(bool p_state)
        {
            if (m_application.CurrentNetworkMode != NetworkMode.SOLO)
            {
                UnityEngine.Debug.LogError("This n\"OnapplicationModeChangedn\" shouldn't be called on networking mode");
                return;
            }

            m_application.SwitchMode(p_state ? XRApplicationMode.SIMULATION : XRApplicationMode.DESIGN);
        }

        private void OnLauncherEntered()
        {
            // Entering the launcher resets the navigation configuration and loads the launcher
            // through the window manager, which the cast requires to be a MainWindow.
            m_application.NavigationController.Configuration.Reset();
            ((MainWindow)m_application.WindowManager).LoadLauncher();
            m_controllerCache.topBar.SaveButton.interactable = true;
        }

        private void OnDesignEntered()
        {
            m_controllerCache.topBar.SetDesignButtons(m_project.CurrentProject.Metadata.Name);
        }

        private void OnSimulationEntered()
        {
            // The registry count read at entry is the number passed to the top bar.
            int nClients = m_application.NetworkDataModel.ReadOnlyClientRegistry.Count;
            // CanGoToLauncher is asked with SIMULATION, so it returns false here and the home
            // button is disabled in every network mode.
            m_controllerCache.topBar.SetSimulationButtons(m_application.CurrentNetworkMode,m_project.CurrentProject.Metadata.Name, nClients, CanGoToLauncher(XRApplicationMode.SIMULATION, m_application.CurrentNetworkMode), m_controllerCache.commsController);
        }

        private void OnReportingEntered()
        {
            // Blocks the go-to-simulation command for as long as reporting is the current mode.
            m_enableSimulation = false;
            m_controllerCache.topBar.SetReportingButtons(m_project.CurrentProject.Metadata.Name);
        }

        private void OnReportingExited()
        {
            m_enableSimulation = true;
        }

        /// <summary>
        /// Only solo mode outside simulation may go to the launcher. Solo design or solo reporting
        /// return true; host or client in any mode, or simulation in any network mode, return
        /// false.
        /// </summary>
        private bool CanGoToLauncher(XRApplicationMode p_applicationState, NetworkMode p_networkMode)
        {
            if (p_networkMode != NetworkMode.SOLO || p_applicationState == XRApplicationMode.SIMULATION)
            {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Builds a dialog whose text and accept action depend on the current mode, and nothing
        /// changes until the user accepts. Solo simulation, and any mode other than design,
        /// reporting or simulation, return without showing a dialog.
        /// </summary>
        private void GoToLauncher()
        {
            // Open Leave dialog
            string command = "warning";

            string title = "Warning !";

            Sprite icon = null;

            string message = "";

            string additionnalMessage = "";

            string rightButtonText;

            Action<DialogContent> callback;

            switch (m_application.ApplicationModeMachine.CurrentState.Mode)
            {
                case XRApplicationMode.DESIGN:
                    message = "You are about to leave the current project." +
                        "\nDon't forget to save it to avoid losing unsaved changes.";
                    icon = m_application.IconLibrary.FetchDialog("warning").icon;
                    rightButtonText = "Leave project";
                    callback = (p_dialog) =>
                    {
                        m_application.SwitchMode(XRApplicationMode.LAUNCHER);
                    };
                    break;
                case XRApplicationMode.REPORTING:
                    message = "You are about to leave the reporting mode";
                    icon = m_application.IconLibrary.FetchDialog("warning").icon;
                    rightButtonText = "Leave";
                    // Reporting does not switch mode here; accepting hands the exit to the replay
                    // controller's ExitReportingMode.
                    callback = (p_dialogContent) =>
                    {
                        m_controllerCache.replayController.ExitReportingMode();
                       
                    };
                    break;
                case XRApplicationMode.SIMULATION:
                    // Solo simulation shows no dialog; in that case the play toggle is the way
                    // back to design.
                    if (m_application.CurrentNetworkMode == NetworkMode.SOLO)
                    {
                        return;
                    }
                    command = "confirmation-destructive";
                    // Any non-solo mode other than HOST takes the client wording.
                    if (m_application.CurrentNetworkMode == NetworkMode.HOST)
                    {
                        title = "Close session";
                        message = "Are you sure you want to close the group session?";
                        additionnalMessage = "All viewers that are currently logged in" +
                            "\nthe group session will be disconnected";
                        rightButtonText = "Close session";
                    }
                    else
                    {
                        title = "Leave session";
                        message = "Are you sure you want to leave?";
                        additionnalMessage = "You will be disconnected from" +
                            "\nthe group session";
                        rightButtonText = "Leave session";
                    }
                    icon = null;

                    // The network mode switch to solo starts only after the switch to launcher has
                    // completed.
                    callback = async (p_dialog) =>
                    {
                        await m_application.SwitchMode(XRApplicationMode.LAUNCHER);
                        await m_application.SwitchNetworkMode(NetworkMode.SOLO);
                    };
                    break;
                default:
                    return;
            }

            // Each case that reaches here must assign rightButtonText and callback before its
            // break, because both are used below.
            Dialog dialog = m_application.WindowManager.CreateDialogWindow(command);
            dialog.HeaderText = title;
            var warningDialog = dialog.GetDialogContent<WarningDialog>().FirstOrDefault();
            warningDialog.Init(icon, rightButtonText, "Cancel", message, additionnalMessage);
            // Only acceptance is handled; Cancel has no handler here, so cancelling leaves the
            // mode unchanged.
            warningDialog.Accepted += callback;
        }
    }
}
