/*
 * Keeps the main window's panels, scene view components and viewport widgets in step with the
 * application mode. Each mode's Entered handler records the mode and clears the exiting flag, then
 * refreshes the UI. Each Exited handler sets the flag, which makes the refresh methods skip their
 * work or only hide the widgets. Viewport spawn and destroy events keep the viewport reference
 * that widget refreshes and transform commands rely on. The controller also registers itself as
 * the handler for the translate, rotate and scale commands, which it allows only in design mode.
 */
using Battlehub.RTCommon;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using XRTwin.AppLogic;
using XRTwin.AppLogic.Scene.Cameras;

namespace XRTwin
{
    /// <summary>
    /// Controller of the main UI elements of the application. Handles User input for all modes
    /// </summary>
    public class MainWindowController : MonoBehaviour, ICommandHandler
    {
        /// <summary>
        /// Command names exposed by Commands and matched by the switch in Execute.
        /// </summary>
        private const string MOVE_CMD = "translate";
        private const string ROTATE_CMD = "rotate";
        private const string SCALE_CMD = "scale";

        /// <summary>
        /// Serialized references must be assigned in the Inspector, because Start and OnEnable use
        /// them without checks.
        /// </summary>
        [SerializeField]
        private XRApplication m_application;

        [SerializeField]
        private WindowReference m_windowData;

        [SerializeField]
        private WindowLibrary m_windowLibrary;

        [SerializeField]
        private PlayerController m_playerController;

        [SerializeField]
        private ViewportController m_viewportController;

        [SerializeField]
        private ToolsController m_toolsController;

        [SerializeField] private MainWindow m_mainWindow;

        [SerializeField] private MenuCreator m_menuCreator;

        /// <summary>
        /// Manages loaded panels in the UI
        /// </summary>
        private XRPanelManager m_panelManager;

        /// <summary>
        /// Enables, disables or clears scene view components depending on the mode.
        /// </summary>
        private SceneViewManager m_sceneViewManager;

        /// <summary>
        /// Set by OnViewportSpawned and cleared by OnViewportDestroyed. RefreshWidgets throws while
        /// it is null, and OnToolChanged returns early.
        /// </summary>
        private IViewport m_viewport;

        /// <summary>
        /// Holds the enum's default value until the first Entered event fires.
        /// </summary>
        private XRApplicationMode m_currentMode;
        private InteractiveTool m_currentTool;
        /// <summary>
        /// True between a mode's Exited event and the next Entered event. While it is set,
        /// RefreshPanels and RefreshSceneViewComponents do nothing, and RefreshWidgets only hides
        /// both widgets.
        /// </summary>
        private bool m_isExitingState;

        /// <summary>
        /// Behaviours that EnableWidget attaches to and detaches from the widgets'
        /// ToggleItemChanged events.
        /// </summary>
        private POVModeBehaviour m_togglePOVBehaviour;
        private RuntimeToolBehaviour m_toggleTransformBehaviour;


        private IRTE m_editor;

        /// <summary>
        /// Builds a new array on each read.
        /// </summary>
        public string[] Commands { get => new[] { MOVE_CMD, ROTATE_CMD, SCALE_CMD }; }

        // Start is called before the first frame update
        private void Start()
        {
            // The editor is resolved first because RuntimeToolBehaviour is constructed with it.
            m_editor = IOC.Resolve<IRTE>();

            m_currentTool = InteractiveTool.SELECTION;

            m_panelManager = new XRPanelManager(m_windowData.manager, m_windowLibrary.Windows);
            m_sceneViewManager = new SceneViewManager(m_windowData);                            

            m_toggleTransformBehaviour = new RuntimeToolBehaviour(m_editor);
            m_togglePOVBehaviour = new POVModeBehaviour(m_application.SceneCameraManager, m_application.NavigationController, m_playerController, m_toolsController);

            // Registration comes last, so Validate and Execute can only be reached once the
            // behaviours exist.
            m_application.RegisterHandler(this);
        }


        /// <summary>
        /// Every subscription here has a matching removal in OnDisable, so disabling and
        /// re-enabling the component does not leave duplicate handlers.
        /// </summary>
        private void OnEnable()
        {
            //Register for mode changes
            m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Entered += OnLauncherEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Exited += OnLauncherExited;

            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered += OnDesignEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Exited += OnDesignExited;

            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Entered += OnSimulationEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Exited += OnSimulationExited;

            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Entered += OnReportingEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Exited += OnReportingExited;

            //Register for viewport changes
            m_viewportController.ViewportSpawned += OnViewportSpawned;
            m_viewportController.ViewportDestroyed += OnViewportDestroyed;

            // The menu is rebuilt from the application each time the component is enabled.
            m_menuCreator.InitMenu(m_application);

            m_application.FeatureRegistry.OnUpdated += OnFeaturesUpdated;

            m_mainWindow.OnOpenPopup += OnDialogOpened;
            m_toolsController.ToolChanged += OnToolChanged;
        }


        private void OnDisable()
        {
            //Unregister to mode changes
            m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Entered -= OnLauncherEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Exited -= OnLauncherExited;

            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered -= OnDesignEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Exited -= OnDesignExited;

            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Entered -= OnSimulationEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Exited -= OnSimulationExited;

            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Entered -= OnReportingEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Exited -= OnReportingExited;

            //Unregister for viewport changes
            m_viewportController.ViewportSpawned -= OnViewportSpawned;
            m_viewportController.ViewportDestroyed -= OnViewportDestroyed;

            m_application.FeatureRegistry.OnUpdated -= OnFeaturesUpdated;

            m_mainWindow.OnOpenPopup -= OnDialogOpened;
            m_toolsController.ToolChanged -= OnToolChanged;
        }

        /// <summary>
        /// The arguments are ignored; every command is allowed in design mode and refused in all
        /// other modes.
        /// </summary>
        public bool Validate(MenuItemValidationArgs p_args)
        {
            if (m_currentMode == XRApplicationMode.DESIGN)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each command selects the transform widget toggle that matches its tool, and unknown
        /// names do nothing. A viewport must already have spawned, because m_viewport is used
        /// directly.
        /// </summary>
        public void Execute(string p_cmd)
        {
            switch (p_cmd)
            {
                case MOVE_CMD:
                    m_viewport.TransformWidget.SetCurrentToggle(m_toggleTransformBehaviour.FromEnumToInt(RuntimeTool.Move));
                    break;
                case ROTATE_CMD:
                    m_viewport.TransformWidget.SetCurrentToggle(m_toggleTransformBehaviour.FromEnumToInt(RuntimeTool.Rotate));
                    break;
                case SCALE_CMD:
                    m_viewport.TransformWidget.SetCurrentToggle(m_toggleTransformBehaviour.FromEnumToInt(RuntimeTool.Scale));
                    break;
            }
        }



        #region viewport
        /// <summary>
        /// Refreshing here brings a newly spawned viewport's widgets in line with the current mode.
        /// </summary>
        private void OnViewportSpawned(IViewport p_viewport)
        {
            m_viewport = p_viewport;
            RefreshWidgets();
        }

        private void OnViewportDestroyed()
        {
            m_viewport = null;
        }
        #endregion


        #region on mode switch
        /// <summary>
        /// Launcher only clears scene components. It neither refreshes panels nor touches widgets.
        /// </summary>
        private void OnLauncherEntered()
        {
            m_isExitingState = false;
            m_currentMode = XRApplicationMode.LAUNCHER;
            RefreshSceneViewComponents();
        }

        /// <summary>
        /// Only the flag is set here, unlike the other Exited handlers, which also hide the
        /// widgets.
        /// </summary>
        private void OnLauncherExited()
        {
            m_isExitingState = true;
        }

        /// <summary>
        /// Panels are refreshed first, then scene components, then widgets. All three need the mode
        /// set just above.
        /// </summary>
        private void OnDesignEntered()
        {
            m_isExitingState = false;
            m_currentMode = XRApplicationMode.DESIGN;
            RefreshPanels();
            RefreshSceneViewComponents();
            RefreshWidgets();
        }

        /// <summary>
        /// With the flag set, RefreshWidgets hides both widgets and detaches their behaviours.
        /// </summary>
        private void OnDesignExited()
        {
            m_isExitingState = true;
            RefreshWidgets();
        }


        private void OnSimulationEntered()
        {
            m_isExitingState = false;
            m_currentMode = XRApplicationMode.SIMULATION;
            RefreshPanels();
            RefreshSceneViewComponents();
            RefreshWidgets();
        }

        private void OnSimulationExited()
        {
            m_isExitingState = true;
            RefreshWidgets();
        }

        /// <summary>
        /// RefreshSceneViewComponents is not called here because the REPORTING branch of
        /// RefreshPanels disables scene components itself.
        /// </summary>
        private void OnReportingEntered()
        {
            m_isExitingState = false;
            m_currentMode = XRApplicationMode.REPORTING;
            RefreshPanels();
            RefreshWidgets();
        }

        private void OnReportingExited()
        {
            m_isExitingState = true;
            RefreshWidgets();
        }
        #endregion

        #region refresh UI


        /// <summary>
        /// REPORTING has no case in this switch, so this method leaves scene components unchanged
        /// in that mode.
        /// </summary>
        private void RefreshSceneViewComponents()
        {
            if (m_isExitingState)
            {
                return;
            }

            switch (m_currentMode)
            {
                case XRApplicationMode.LAUNCHER:
                    m_sceneViewManager.ClearSceneComponents();
                    break;
                case XRApplicationMode.DESIGN:
                    m_sceneViewManager.EnableComponents();
                    break;
                case XRApplicationMode.SIMULATION:
                    m_sceneViewManager.DisableComponents();
                    break;
            }
        }

        /// <summary>
        /// LAUNCHER has no case, so entering it leaves the panels as they were.
        /// </summary>
        private void RefreshPanels()
        {
            if (m_isExitingState)
            {
                return;
            }

            switch (m_currentMode)
            {
                case XRApplicationMode.DESIGN:

                    m_panelManager.DefaultContext = m_currentMode;
                    m_panelManager.UnlockPanels();
                    m_panelManager.OpenPanels(m_currentMode);

                    break;
                case XRApplicationMode.SIMULATION:

                    m_panelManager.DefaultContext = XRApplicationMode.SIMULATION;
                    m_panelManager.LockPanels();

                    // A human player keeps only the inspector, with the hierarchy closed. Any
                    // other player has all panels closed.
                    if (m_playerController.PlayerIsHuman)
                    {
                        m_panelManager.CloseHierarchy();
                        m_panelManager.OpenInspector(XRApplicationMode.SIMULATION);
                    }
                    else
                    {
                        m_panelManager.ClosePanels();
                    }

                    break;
                case XRApplicationMode.REPORTING:

                    m_panelManager.DefaultContext = m_currentMode;
                    m_panelManager.LockPanels();
                    m_sceneViewManager.DisableComponents();
                    break;
            }
        }


        /// <summary>
        /// This runs on every mode change except launcher, so a viewport must exist at that point
        /// or the exception is thrown.
        /// </summary>
        private void RefreshWidgets()     
        {
            if(m_viewport == null)
            {
                throw new System.NullReferenceException("Viewport is null");
            }

           
            if (m_isExitingState)
            {
                EnableWidget(m_viewport.TransformWidget, m_toggleTransformBehaviour, false);
                EnableWidget(m_viewport.POVWidget, m_togglePOVBehaviour, false);
                return;
            }

            // The POV behaviour is given the mode before any widget is initialised, so the toggle
            // calls below see the current mode.
            m_togglePOVBehaviour.ApplicationMode = m_currentMode;

            switch (m_currentMode)
            {
                case XRApplicationMode.DESIGN:
                    EnableWidget(m_viewport.TransformWidget, m_toggleTransformBehaviour, true);
                    InitWidget(m_viewport.TransformWidget, m_toggleTransformBehaviour, RuntimeTool.Move);
                    break;
                case XRApplicationMode.SIMULATION:
                    // Only a VR display device gets the POV widget in simulation. For other
                    // devices no widget is enabled here.
                    if (m_application.DataModel.Managers.Players.CurrentPlayer.PlayerInfo.playerRule.DisplayDevice == PlayerDevice.DisplayDevice.VR)
                    {
                        EnableWidget(m_viewport.POVWidget, m_togglePOVBehaviour, true);
                        InitWidget(m_viewport.POVWidget, m_togglePOVBehaviour, POVMode.FirstPerson);
                    }
                    break;
                case XRApplicationMode.REPORTING:
                    EnableWidget(m_viewport.POVWidget, m_togglePOVBehaviour, true);
                    InitWidget(m_viewport.POVWidget, m_togglePOVBehaviour, POVMode.ThirdPerson);
                    break;
            }
        }

        /// <summary>
        /// The tool is recorded even without a viewport or in design mode. In simulation or
        /// reporting, the transform widget is shown only for the cutting plane tool: for example,
        /// CUTTINGPLANE shows it and SELECTION hides it.
        /// </summary>
        private void OnToolChanged(InteractiveTool p_tool)
        {
            m_currentTool = p_tool;

            if(m_viewport == null)
            {
                return;
            }

            if (m_currentMode != XRApplicationMode.SIMULATION && m_currentMode != XRApplicationMode.REPORTING)
            {
                return;
            }

            bool isEnabled = m_currentTool == InteractiveTool.CUTTINGPLANE;
            EnableWidget(m_viewport.TransformWidget, m_toggleTransformBehaviour, isEnabled);
        }

        /// <summary>
        /// Activates or deactivates the widget's GameObject and attaches or detaches the
        /// behaviour's handler. Removing a handler that was never added has no effect in C#, so
        /// hiding an already hidden widget changes nothing.
        /// </summary>
        private void EnableWidget<T>(WidgetToggle p_widget, WidgetBehaviour<T> p_behaviour, bool p_enabled) where T: System.Enum
        {
            p_widget.gameObject.SetActive(p_enabled);

            if (p_enabled)
            {
                p_widget.ToggleItemChanged += p_behaviour.OnToggleChanged;
                return;
            }

            p_widget.ToggleItemChanged -= p_behaviour.OnToggleChanged;
        }

        /// <summary>
        /// Converts the enum value to the widget's toggle index and selects it, then calls the
        /// behaviour's handler directly. When that toggle item was already the current one before
        /// the switch, the handler is called a second time.
        /// </summary>
        private void InitWidget<T>(WidgetToggle p_widget, WidgetBehaviour<T> p_behaviour, T p_inialValue) where T : System.Enum
        {
            int intValue = p_behaviour.FromEnumToInt(p_inialValue);     
            ToggleItem oldToggle = p_widget.GetCurrentToggleItem();
            p_widget.SetCurrentToggle(intValue);

            p_behaviour.OnToggleChanged(intValue);
            if (oldToggle == p_widget.GetToggleItem(intValue))      //Force action without toogle changes
            {
                p_behaviour.OnToggleChanged(intValue);
            }  
        }
        #endregion

        #region features
        /// <summary>
        /// The registry argument is unused, and the whole menu is rebuilt on every update.
        /// </summary>
        private void OnFeaturesUpdated(FeatureRegistry p_registry)
        {
            m_menuCreator.RecreateMenu(m_application);
        }
        #endregion

        #region Misc
        /// <summary>
        /// Rounds only the x position of the dialog's parent region to the nearest whole unit, for
        /// example 12.6 becomes 13. The y and z values are kept.
        /// </summary>
        private void OnDialogOpened(Dialog p_dialog)
        {
            Vector3 pos = p_dialog.ParentRegion.transform.position;
            pos.x = Mathf.Round(pos.x);
            p_dialog.ParentRegion.transform.position = pos;
        }
        #endregion
    }
}
