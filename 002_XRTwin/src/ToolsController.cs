/*
 * Tracks the active interactive tool, turns menu commands into tool changes, and shows or hides
 * external tools as the application mode and camera view change. Awake builds a MouseInteractions
 * per tool. Start creates the cursor and shape-detection controllers, subscribes to mode,
 * viewport, camera and data-model events, then selects SELECTION. Tool switches go through
 * ChangeSelectionMode, which re-enables all raycast engines, passes the tool's MouseInteractions
 * to the cursor manager via CurrentTool and raises ToolChanged. Mode and view changes end in
 * OnNewApplicationModeEntered, which enables each external tool by its mode mask and falls back to
 * SELECTION if the active tool gets switched off.
 */
using Battlehub.RTCommon;
using LS.XRSuite.UI;
using System.Collections.Generic;
using System;
using UnityEngine;
using GARTATRO.RuntimeEditor;
using XRTwin.AppLogic.Scene.Cameras;

namespace XRTwin
{
    /// <summary>
    /// Handles the different interactive tools and the mouse cursor's behavior.
    /// </summary>
    public class ToolsController : MonoBehaviour, ICommandHandler
    {
        #region Fields

        /// <summary>
        /// Command names reported by Commands and matched in Execute; each maps to a tool switch
        /// except INVERTTOOL_CMD, which only raises ToolAltered.
        /// </summary>
        private const string DESKTOPMANIPULATOR_CMD = "desktopmanipulator";
        private const string MEASURE_CMD = "measure";
        private const string PICKAXIS_CMD = "pickaxis";
        private const string SELECTION_CMD = "selection";
        private const string OBJECTSNAPPING_CMD = "objectsnapping";
        private const string MOVEPIVOT_CMD = "movepivot";
        private const string INVERTTOOL_CMD = "inverttool";
        public const string COLORPICKER_CMD = "colorpicker";
        public const string CUTTINGPLANE_CMD = "cuttingplane";
        public const string OBJECTPICKER_CMD = "objectpicker";

        /// <summary>
        /// XRApplication is used to subscribe to project state events
        /// </summary>
        [SerializeField]
        private XRApplication m_application;
        /// <summary>
        /// MainWindow handles selectable UI.
        /// </summary>
        [SerializeField]
        private GARTATRO.RuntimeEditor.MainWindow m_mainWindow;
        /// <summary>
        /// Used for Viewport events.
        /// </summary>
        [SerializeField]
        private ViewportController m_viewportController;
        /// <summary>
        /// Switched off on launcher and reporting entry, and made visible on design and simulation
        /// entry.
        /// </summary>
        [SerializeField]
        private XRToggle m_statisticsToggle;

        /// <summary>
        /// Each entry pairs a UI selectable with a script and a mode mask;
        /// OnNewApplicationModeEntered enables both only in modes present in the mask, and scripts
        /// implementing IInteractiveTool also receive viewport and mode events.
        /// </summary>
        [Header("External Tools")]
        [SerializeField]
        private List<ExternalTool> m_externalTools;

        /// <summary>
        /// Created in Start from the application's raycast and navigation controllers; every
        /// spawned viewport forwards its pointer events here.
        /// </summary>
        private CursorActionManager m_cursorManager;
        private ShapeDetectionController m_shapeDetectionController;

        /// <summary>
        /// Nine entries, one per tool, filled in Awake; the CurrentTool setter hands the matching
        /// entry to the cursor manager, so a tool missing here makes GetMouseInteractions throw
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<InteractiveTool, MouseInteractions> m_interactionsByTool;
        /// <summary>
        /// Current interactive tool selected 
        /// If you are using a new tool, search InteractiveTool type.
        /// </summary>
        public InteractiveTool m_currentTool;
        /// <summary>
        /// Last mode passed to OnNewApplicationModeEntered, kept so view-type changes can reapply
        /// the same mode filtering.
        /// </summary>
        private XRApplicationMode m_currentMode;
        /// <summary>
        /// Set from the displayed camera or OnRequestedViewType; any value other than DESKTOP
        /// disables the cutting plane, measure and manipulation tools in simulation and reporting.
        /// </summary>
        private ViewType m_currentViewType;

        #endregion Fields


        #region Properties

        public ShapeDetectionController ShapeDetectionController { get { return m_shapeDetectionController; } }
        /// <summary>
        /// Accessor for the tool selected and deselection of previous tool.
        /// </summary>
        public InteractiveTool CurrentTool
        {
            get { return m_currentTool; }
            // Writing the field alone would leave the cursor manager on the previous tool's
            // interactions; this setter keeps both in step, so it needs m_cursorManager from
            // Start.
            private set
            {
                m_currentTool = value;
                m_cursorManager.CurrentInteractions = GetMouseInteractions(m_currentTool);
            }
        }

        #region ICommandHandler

        /// <summary>
        /// Builds a new array on every read, listing every name Execute switches on.
        /// </summary>
        public string[] Commands => new string[]
        {
            DESKTOPMANIPULATOR_CMD,
            MEASURE_CMD,
            PICKAXIS_CMD,
            SELECTION_CMD,
            OBJECTSNAPPING_CMD,
            MOVEPIVOT_CMD,
            INVERTTOOL_CMD,
            COLORPICKER_CMD,
            CUTTINGPLANE_CMD,
            OBJECTPICKER_CMD
        };

        #endregion ICommandHandler

        #endregion Properties


        #region MonoBehaviour

        void Awake()
        {
            // Registers in IOC, then sets m_currentTool directly, bypassing the CurrentTool setter
            // whose m_cursorManager is only created in Start.
            IOC.Register<ToolsController>(this);
            ///Initialisation of different mode
            m_currentTool = InteractiveTool.SELECTION;

            // One MouseInteractions per tool; every InteractiveTool that CurrentTool may take
            // needs an entry here.
            m_interactionsByTool = new Dictionary<InteractiveTool, MouseInteractions>()
            {
                { InteractiveTool.SELECTION, new MouseInteractions() },
                { InteractiveTool.MEASURE, new MouseInteractions() },
                { InteractiveTool.MANIPULATION, new MouseInteractions() },
                { InteractiveTool.PICKSHAPE, new MouseInteractions() },
                { InteractiveTool.OBJECTSNAPPING, new MouseInteractions() },
                { InteractiveTool.MOVEORIGIN, new MouseInteractions() },
                { InteractiveTool.PICKCOLOR, new MouseInteractions() },
                { InteractiveTool.CUTTINGPLANE, new MouseInteractions() },
                { InteractiveTool.OBJECTPICKER, new MouseInteractions() }
            };
        }


        private void Start()
        {
            m_cursorManager = new CursorActionManager(m_application.RaycastController,
                                                      m_application.RaycastConfigurator,
                                                      m_application.NavigationController);
            m_shapeDetectionController = new ShapeDetectionController(m_application, m_application.SettingsController);

            // The subscriptions below are removed as a matching set in OnDestroy; any handler
            // added here needs its removal there.
            m_application.RegisterHandler(this);
            m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Entered += OnLauncherEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered += OnDesignEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Exited += OnDesignExited;
            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Entered += OnSimulationEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Exited += OnSimulationExited;
            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Entered += OnReportingEntered;
            m_viewportController.ViewportSpawned += OnViewportSpawned;
            m_viewportController.ViewportDestroyed += OnViewportDestroyed;
            m_application.SceneCameraManager.CameraSelector.DisplayedCameraChanged += OnDisplayedCameraChanged;

            m_application.DataModel.EntitiesCreated += OnEntitiesCreated;
            m_application.DataModel.Selection.SelectionChanged += OnSelectionChanged;

            // Applies the initial tool through the setter now that m_cursorManager exists, and
            // broadcasts it via ToolChanged.
            ChangeSelectionMode(InteractiveTool.SELECTION);
        }

        private void OnDestroy()
        {
            m_application.UnregisterHandler(this);
            m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Entered -= OnLauncherEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered -= OnDesignEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Exited -= OnDesignExited;
            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Entered -= OnSimulationEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Exited -= OnSimulationExited;
            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Entered -= OnReportingEntered;
            m_viewportController.ViewportSpawned -= OnViewportSpawned;
            m_viewportController.ViewportDestroyed -= OnViewportDestroyed;
            m_application.SceneCameraManager.CameraSelector.DisplayedCameraChanged -= OnDisplayedCameraChanged;

            m_application.DataModel.EntitiesCreated -= OnEntitiesCreated;
            m_application.DataModel.Selection.SelectionChanged -= OnSelectionChanged;

            // Disposes the shape-detection controller created in Start.
            m_shapeDetectionController.Dispose();
        }

        #endregion MonoBehaviour

        #region Events

        private void OnViewportSpawned(IViewport p_viewport)
        {
            // Routes this viewport's hover, click, release and drag events to the cursor manager.
            p_viewport.PointerHover += m_cursorManager.OnPointerHover;
            p_viewport.PointerClick += m_cursorManager.OnPointerClick;
            p_viewport.PointerRelease += m_cursorManager.OnPointerRelease;
            p_viewport.PointerDrag += m_cursorManager.OnPointerDrag;

            foreach (var item in m_externalTools)
            {
                if (item.script is IInteractiveTool tool)
                    tool.OnViewportSpawned(p_viewport);
            }
        }

        private void OnViewportDestroyed()
        {
            // Cursor handling stays off until OnDisplayedCameraChanged sets IsActivated again.
            m_cursorManager.IsActivated = false;
            foreach (var item in m_externalTools)
            {
                if (item.script is IInteractiveTool tool)
                    tool.OnViewportDestroyed();
            }
        }

        /// <summary>
        /// Records a view type without a camera change and reapplies the current mode's filtering;
        /// for example, switching away from DESKTOP while in SIMULATION hides the cutting plane,
        /// measure and manipulation tools.
        /// </summary>
        public void OnRequestedViewType(ViewType p_viewType)
        {
            m_currentViewType = p_viewType;
            OnNewApplicationModeEntered(m_currentMode);
        }

        private void OnDisplayedCameraChanged(CameraData p_cameraData)
        {
            // Points the cursor manager at the new camera and enables it only for DESKTOP views,
            // then reapplies tool filtering for the current mode under the new view type.
            m_currentViewType = p_cameraData.ViewType;
            m_cursorManager.Camera = p_cameraData.Camera;
            m_cursorManager.IsActivated = p_cameraData.ViewType == ViewType.DESKTOP;
            OnNewApplicationModeEntered(m_currentMode);
        }

        private void OnLauncherEntered()
        {
            //(not simulating)
            ChangeSelectionMode(InteractiveTool.SELECTION);
            // Stops every shape-detection worker and turns statistics off before the launcher's
            // tool filtering is applied.
            m_shapeDetectionController.StopAllWorkers();
            m_statisticsToggle.IsOn = false;
            OnNewApplicationModeEntered(XRApplicationMode.LAUNCHER);
        }

        private void OnDesignEntered()
        {
            //(not simulating)
            ChangeSelectionMode(InteractiveTool.SELECTION);
            // Shape detection is active from design entry until OnDesignExited turns it off.
            m_shapeDetectionController.IsActive = true;
            m_statisticsToggle.gameObject.SetActive(true);
            // Tool filtering runs before external tools hear OnDesignEntered, so each tool already
            // has its enabled state when notified.
            OnNewApplicationModeEntered(XRApplicationMode.DESIGN);
            foreach (var item in m_externalTools)
            {
                if (item.script is IInteractiveTool tool)
                    tool.OnDesignEntered();
            }
        }

        private void OnDesignExited()
        {
            m_shapeDetectionController.IsActive = false;
            foreach (var item in m_externalTools)
            {
                if (item.script is IInteractiveTool tool)
                    tool.OnDesignExited();
            }
        }

        private void OnSimulationEntered()
        {
            // Unlike design and launcher entry, the current tool is kept; only the filtering can
            // force SELECTION if that tool is disabled for simulation.
            m_statisticsToggle.gameObject.SetActive(true);
            OnNewApplicationModeEntered(XRApplicationMode.SIMULATION);
            foreach (var item in m_externalTools)
            {
                if (item.script is IInteractiveTool tool)
                    tool.OnSimulationEntered();
            }
        }

        private void OnSimulationExited()
        {
            // Leaving simulation always returns to SELECTION before external tools are told.
            ChangeSelectionMode(InteractiveTool.SELECTION);
            //(not simulating)
            foreach (var item in m_externalTools)
            {
                if (item.script is IInteractiveTool tool)
                    tool.OnSimulationExited();
            }
        }

        private void OnReportingEntered()
        {
            //Not simulating
            ChangeSelectionMode(InteractiveTool.SELECTION);
            m_statisticsToggle.IsOn = false; // might be useless to turn it off in reporting (but here as a failsafe).
            OnNewApplicationModeEntered(XRApplicationMode.REPORTING);
        }

        /// <summary>
        /// Example: a tool whose mask holds DESIGN and SIMULATION is enabled on entering SIMULATION
        /// with a DESKTOP view, but disabled there under another view type if it is a cutting
        /// plane, measure or manipulation tool, and disabled in REPORTING regardless.
        /// </summary>
        private void OnNewApplicationModeEntered(XRApplicationMode p_mode)
        {
            m_currentMode = p_mode;
            var needDeactivate = false;
            foreach (var item in m_externalTools)
            {
                // Bitwise test, so modes is a mask and a tool may belong to several modes at once.
                var activated = (item.modes & p_mode) != 0;
                if (activated)
                {
                    if (p_mode == XRApplicationMode.SIMULATION
                        || p_mode == XRApplicationMode.REPORTING)
                    {
                        // Non-desktop views in simulation and reporting exclude these three tools
                        // even if their mask allows the mode.
                        if (m_currentViewType != ViewType.DESKTOP)
                        {
                            if (item.script is IInteractiveTool tool)
                            {
                                if (tool.Tool == InteractiveTool.CUTTINGPLANE
                                    || tool.Tool == InteractiveTool.MEASURE
                                    || tool.Tool == InteractiveTool.MANIPULATION)
                                {
                                    activated = false;
                                }
                            }
                        }
                    }
                }
                if (item.selectable != null)
                {
                    item.selectable.gameObject.SetActive(activated);
                    if (!activated)
                    {
                        // Clears the toggle without raising its event, so hiding a tool does not
                        // fire its on/off callback.
                        if (item.selectable is XRToggle toggle)
                            toggle.SetOnWithoutNotify(false);
                    }
                }
                
                if (item.script != null)
                {
                    item.script.enabled = activated;
                    if (!activated)
                    {
                        // Only flags the switch here; the fallback runs once after the loop, so
                        // every tool's state is set first.
                        if (item.script is IInteractiveTool tool && tool.Tool == m_currentTool)
                            needDeactivate = true;
                    }
                }
            }

            if (needDeactivate)
            {
                ChangeSelectionMode(InteractiveTool.SELECTION);
            }
        }
        #endregion Events

        #region ICommandHandler

        public bool Validate(MenuItemValidationArgs p_args)
        {
            // Every command is reported valid, whatever the mode or tool.
            return true;
        }

        public void Execute(string p_cmd)
        {
            switch (p_cmd)
            {
                case DESKTOPMANIPULATOR_CMD:
                    // Manipulation toggles: issued while MANIPULATION is active it returns to
                    // SELECTION, otherwise it selects MANIPULATION; measure, snapping, pivot,
                    // color, cutting plane and object picker follow the same pattern.
                    ChangeSelectionMode(m_currentTool != InteractiveTool.MANIPULATION ? InteractiveTool.MANIPULATION : InteractiveTool.SELECTION);
                    break;

                case MEASURE_CMD:
                    ChangeSelectionMode(m_currentTool != InteractiveTool.MEASURE ? InteractiveTool.MEASURE : InteractiveTool.SELECTION);
                    break;

                case PICKAXIS_CMD:
                    // Unlike the others, pick axis always selects PICKSHAPE, even when it is
                    // already active.
                    ChangeSelectionMode(InteractiveTool.PICKSHAPE);
                    break;

                case SELECTION_CMD:
                    ChangeSelectionMode(InteractiveTool.SELECTION);
                    break;

                case OBJECTSNAPPING_CMD:
                    ChangeSelectionMode(m_currentTool != InteractiveTool.OBJECTSNAPPING ? InteractiveTool.OBJECTSNAPPING : InteractiveTool.SELECTION);
                    break;

                case MOVEPIVOT_CMD:
                    ChangeSelectionMode(m_currentTool != InteractiveTool.MOVEORIGIN ? InteractiveTool.MOVEORIGIN : InteractiveTool.SELECTION);
                    break;

                case COLORPICKER_CMD:
                    ChangeSelectionMode(m_currentTool != InteractiveTool.PICKCOLOR ? InteractiveTool.PICKCOLOR : InteractiveTool.SELECTION);
                    break;

                case CUTTINGPLANE_CMD:
                    ChangeSelectionMode(m_currentTool != InteractiveTool.CUTTINGPLANE ? InteractiveTool.CUTTINGPLANE : InteractiveTool.SELECTION);
                    break;

                case OBJECTPICKER_CMD:
                    ChangeSelectionMode(m_currentTool != InteractiveTool.OBJECTPICKER ? InteractiveTool.OBJECTPICKER : InteractiveTool.SELECTION);
                    break;
                    
                case INVERTTOOL_CMD:
                    // Leaves the current tool unchanged and only raises ToolAltered with INVERT;
                    // nothing happens without subscribers.
                    ToolAltered?.Invoke(AlterationType.INVERT);
                    break;
            }
            // Logs every command, including names not matched above, which change nothing.
            Debug.Log($"ToolsController::Execute : Command received : {p_cmd}, Current mode : {m_currentTool}");
        }
        #endregion ICommandHandler

        /// <summary>
        /// Public accessor use by ExternalTool logic ( must be replaced if you use a new Interactive Tool )
        /// </summary>
        public void BackToSelection()
        {
            ChangeSelectionMode(InteractiveTool.SELECTION);
        }

        private void OnEntitiesCreated(IEnumerable<XRTwin.Data.Entity> p_entities)
        {
            // Creating entities ends cutting-plane mode.
            if (m_currentTool == InteractiveTool.CUTTINGPLANE)
            {
                BackToSelection();
            }
        }

        private void OnSelectionChanged()
        {
            // Any selection change ends object-picker mode, returning to SELECTION.
            if (m_currentTool == InteractiveTool.OBJECTPICKER)
            {
                BackToSelection();
            }
        }

        /// <summary>
        /// Desktop "Move/Duplicate/Rotate" button
        /// </summary>
        public void ActiveToolDesktopManipulator()
        {
            // Always selects MANIPULATION, unlike DESKTOPMANIPULATOR_CMD, which toggles it off
            // when already active.
            ChangeSelectionMode(InteractiveTool.MANIPULATION);
        }

        /// <summary>
        /// Switch current selection mode and broadcast the new tool.
        /// </summary>
        private void ChangeSelectionMode(InteractiveTool p_newType)
        {
            //Broadcast changes to tools
            m_application.RaycastConfigurator.EnableEngine(RaycastConfigurator.RaycasterType.ALL);
            // Set before raising ToolChanged so listeners reading CurrentTool or
            // GetMouseInteractions see the new tool.
            CurrentTool = p_newType;
            ToolChanged?.Invoke(p_newType);
        }
        #region Public Interface

        /// <summary>
        /// Access to Tools mouse behaviors
        /// </summary>
        public MouseInteractions GetMouseInteractions(InteractiveTool p_type)
        {
            return m_interactionsByTool[p_type];
        }

        public event Action<InteractiveTool> ToolChanged;
        public event Action<AlterationType> ToolAltered;
        #endregion Public Interface
    }
}
