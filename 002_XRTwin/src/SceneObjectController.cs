/*
 * Connects the XR application's data model, mode state machine, tools and viewports to the live
 * scene: transform gizmos, LOD groups, camera focus and simulation activation. OnEnable subscribes
 * every handler and OnDisable removes the same set; Start registers this component with IOC and
 * points the data model at the loader's scene objects. A spawned viewport supplies the handles
 * controller, which the mode, tool and selection handlers drive through ActivateGizmoHandles,
 * gated by the m_gizmosEnabled switch. Created or updated models get one-level LOD groups built
 * from the project's level-of-detail setting, and a settings change rewrites the threshold of
 * existing groups.
 */
using Battlehub.RTHandles;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using RalmeTor.Core.Monitoring;
using RalmeTor.Studio;
using XRTwin.AppLogic.Scene.Cameras;
using XRTwin.Data;
using XRTwin.Scripts.Scene;
using XRTwin.Settings;
using XRTwin.UI;
using Battlehub.RTCommon;
using Battlehub.RTEditor;

namespace XRTwin
{
    public class SceneObjectController : MonoBehaviour
    {
        [SerializeField, Header("XR Twin settings")]
        private XRApplication m_application;
        [SerializeField]
        private SettingsController m_settingsController;
        [SerializeField]
        private LayerLayout m_layerLayout;
        [SerializeField]
        private ViewportController m_viewportController;
        [SerializeField]
        private ToolsController m_toolsController;
        [SerializeField] GameObject m_sceneObjects;

        [SerializeField, Header("XDE / Studio settings")]
        private SceneLoader m_sceneLoader;
        [SerializeField]
        private RalmeTor.Core.XdeScene m_xdeScene;
        [SerializeField]
        private XdePerformancesTimerMonitor m_xdePerformancesTimerMonitor;
        /// <summary>
        /// How many tilts, and the interval between them, that Focus passes to the highlight
        /// service's tilt coroutine.
        /// </summary>
        [SerializeField]
        private int m_tiltTimes;
        [SerializeField]
        private float m_tiltInterval;

        private SelectionGizmoService m_selectionGizmoService;
        /// <summary>
        /// Taken from the most recently spawned viewport and set to null when it is destroyed; all
        /// gizmo changes go through it.
        /// </summary>
        private ObjectHandlesController m_handlesController;
        private Vector3 m_savedFocalPoint;
        /// <summary>
        /// Bit flags for the allowed transform handles; for example MOVE | SCALE = 1 + 4 = 5, and
        /// ALL = 7.
        /// </summary>
        [Flags]
        private enum HandleType
        {
            NONE = 0,
            MOVE = 1 << 0,
            ROTATE = 1 << 1,
            SCALE = 1 << 2,
            ALL = MOVE | ROTATE | SCALE
        }
        /// <summary>
        /// Last requested handle set, kept even while gizmos are off so EnableAllGizmo can reapply
        /// it; Start seeds it with ALL.
        /// </summary>
        private HandleType m_currentGizmoHandleType;
        /// <summary>
        /// Master switch: a handle is shown only when its flag is set and this is true.
        /// </summary>
        private bool m_gizmosEnabled;
        /// <summary>
        /// Read by OnToolChanged; OnDesignExit leaves it unchanged, and the next mode's Entered
        /// handler overwrites it.
        /// </summary>
        private XRApplicationMode m_currentMode;

        public GameObject SceneObject => m_sceneObjects;
        public ObjectHandlesController ObjectHandlesController => m_handlesController;

        ObjectHighlightService m_highlightService;

        private void Awake()
        {
            // Created in Awake, before OnEnable subscribes to ViewportSpawned, so it exists when a
            // viewport's selection controller is given it.
            m_highlightService = new ObjectHighlightService(m_layerLayout);
            m_selectionGizmoService = new SelectionGizmoService(IOC.Resolve<IRTE>());
        }

        private void OnEnable()
        {
            m_application.DataModel.Selection.SelectionChanged += OnSelectionChanged;
            // Both model update events go to the same handler, which rebuilds LODs for the
            // entities it receives.
            m_application.DataModel.Managers.Models.EntitiesCreated += OnModeledCreated;
            m_application.DataModel.Managers.Models.EntitiesUpdated += OnModelsUpdated;
            m_application.DataModel.Managers.Models.EntitiesGameObjectUpdated += OnModelsUpdated;
            m_settingsController.ProjectSettingsApplied += OnProjectSettingsControllerChanged;
            m_viewportController.ViewportSpawned += OnViewportSpawned;
            m_viewportController.ViewportDestroyed += OnViewportDestroyed;
            // Entering the launcher destroys everything under the scene object root.
            m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Entered += ClearSceneObjects;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered += OnDesignEnter;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Exited += OnDesignExit;
            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Entered += OnSimulationEnter;
            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Entered += OnReportingEnter;
            m_toolsController.ToolChanged += OnToolChanged;
        }

        private void OnDisable()
        {
            m_application.DataModel.Selection.SelectionChanged -= OnSelectionChanged;
            m_application.DataModel.Managers.Models.EntitiesCreated -= OnModeledCreated;
            m_application.DataModel.Managers.Models.EntitiesUpdated -= OnModelsUpdated;
            m_application.DataModel.Managers.Models.EntitiesGameObjectUpdated -= OnModelsUpdated;
            m_settingsController.ProjectSettingsApplied -= OnProjectSettingsControllerChanged;
            m_viewportController.ViewportSpawned -= OnViewportSpawned;
            m_viewportController.ViewportDestroyed -= OnViewportDestroyed;
            m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Entered -= ClearSceneObjects;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered -= OnDesignEnter;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Exited -= OnDesignExit;
            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Entered -= OnSimulationEnter;
            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Entered -= OnReportingEnter;
            m_toolsController.ToolChanged -= OnToolChanged;
        }

        private void Start()
        {
            // Lets other code resolve the performance monitor and this controller through IOC.
            IOC.Register<XdePerformancesTimerMonitor>(m_xdePerformancesTimerMonitor);
            IOC.Register(this);

            // The entity source is the scene loader's sceneObjects transform, which is a different
            // reference from m_sceneObjects.
            m_application.DataModel.SetEntitySource(m_sceneLoader.sceneObjects.transform);

            m_currentGizmoHandleType = HandleType.ALL;
            m_gizmosEnabled = false;

            // Seeds the mode from the state machine so OnToolChanged has a mode before any Entered
            // event fires.
            m_currentMode = m_application.ApplicationModeMachine.CurrentState.Mode;
        }

        public void StartSimulation()
        {
            m_xdeScene.ActivateGameObject(m_sceneObjects);
            
        }

        /// <summary>
        /// Awaits the XdeScene's asynchronous deactivation of the scene object root, passing false
        /// for its second argument.
        /// </summary>
        public async Task StopSimulation()
        {
            await m_xdeScene.DeactivateGameObjectAsync(m_sceneObjects, false);
        }

        private void OnDesignEnter()
        {
            // Design mode turns gizmos on with the stored handle set, reinitialises the transform
            // handles and shows the grid.
            m_currentMode = XRApplicationMode.DESIGN;
            EnableAllGizmo(true);
            m_handlesController.InitTransformHandles();
            m_handlesController.IsGridEnabled = true;
        }
        private void OnDesignExit()
        {
            // Only hides gizmos; the grid stays as it was and the mode is updated by whichever
            // mode is entered next.
            EnableAllGizmo(false);            
        }
        private void OnSimulationEnter()
        {
            m_currentMode = XRApplicationMode.SIMULATION;
            EnableAllGizmo(false);
            m_handlesController.IsGridEnabled = false;
        }

        private void OnReportingEnter()
        {
            // Reporting hides gizmos and reinitialises the handles but does not change the grid
            // setting.
            m_currentMode = XRApplicationMode.REPORTING;
            EnableAllGizmo(false);
            m_handlesController.InitTransformHandles();
        }

        private void OnToolChanged(InteractiveTool p_tool)
        {
            // In design the selection logic is rerun, because the cutting-plane tool forces all
            // handles; in simulation or reporting gizmos are on only while the cutting plane is
            // the tool, using the last stored handle set.
            if (m_currentMode == XRApplicationMode.DESIGN)
                OnSelectionChanged();
            else if (m_currentMode == XRApplicationMode.SIMULATION || m_currentMode == XRApplicationMode.REPORTING)
                EnableAllGizmo(p_tool == InteractiveTool.CUTTINGPLANE);
        }

        private void OnViewportSpawned(IViewport p_viewport)
        {
            m_handlesController = p_viewport.HandlesController;
            // Injects the shared highlight service into the new viewport's selection controller.
            p_viewport.SelectionController.HighlightService = m_highlightService;
        }

        private void OnViewportDestroyed()
        {
            m_handlesController = null;
        }

        /// <summary>
        /// Registered on every enabled handle's Drop event; after a drag each selected entity
        /// refreshes its transform handler.
        /// </summary>
        private void OnHandleDrop(BaseHandle p_baseHandle)
        {
            foreach (SceneEntity entity in m_application.DataModel.Selection.Entities)
                entity.RefreshTransformHandler();
        }

        private void OnProjectSettingsControllerChanged(ProjectSettings p_settings)
        {
            // Converts the setting to a screen height: a levelOfDetail of 80 gives (100 - 80) /
            // 100 = 0.2, and 100 gives 0.
            SetLODCullingThreshold((100 - p_settings.CurrentGraphicsSettings.levelOfDetail) / 100f);
        }       

        private void OnSelectionChanged()
        {
            // Reuses the selection if it is already a List, otherwise copies it once, so the three
            // All checks below do not re-enumerate it.
            var entities = m_application.DataModel.Selection.Entities as List<SceneEntity> ?? m_application.DataModel.Selection.Entities.ToList();
            
            if (m_toolsController.CurrentTool != InteractiveTool.CUTTINGPLANE) 
            {
                HandleType currentHandles = HandleType.NONE;
                // A handle is allowed only if every selected entity permits it; an empty selection
                // passes all three checks and so gets ALL.
                if (entities.All(p_entity => p_entity.InspectorConfiguration.canMove))
                    currentHandles |= HandleType.MOVE;
                if (entities.All(p_entity => p_entity.InspectorConfiguration.canRotate))
                    currentHandles |= HandleType.ROTATE;
                if (entities.All(p_entity => p_entity.InspectorConfiguration.canScale))
                    currentHandles |= HandleType.SCALE;
                ActivateGizmoHandles(currentHandles);
            }
            else
            {
                // The cutting-plane tool always gets all three handles, whatever the entities
                // permit.
                HandleType currentHandles = HandleType.ALL;
                ActivateGizmoHandles(currentHandles);
            }
            
            // The gizmo service receives the same list after the handle set is applied.
            m_selectionGizmoService.OnSelectionChanged(entities);
        }

        private void ClearSceneObjects()
        {
            foreach (Transform child in SceneObject.transform)
            {
                // Destroy is deferred until the end of the frame, so the children stay in the
                // transform while this loop walks them.
                Destroy(child.gameObject);
            }
        }
        private void ActivateGizmoHandles(HandleType p_handles)
        {
            // Stored before applying so a later EnableAllGizmo(true) restores this set.
            m_currentGizmoHandleType = p_handles;
            m_handlesController.IsPositionHandleEnabled = p_handles.HasFlag(HandleType.MOVE) && m_gizmosEnabled;
            m_handlesController.IsRotationHandleEnabled = p_handles.HasFlag(HandleType.ROTATE) && m_gizmosEnabled;
            m_handlesController.IsScaleHandleEnabled = p_handles.HasFlag(HandleType.SCALE) && m_gizmosEnabled;

            // Listeners are removed first so repeated calls never stack duplicates, and a handle
            // that ends up off has no listener.
            m_handlesController.PositionHandle.Drop.RemoveListener(OnHandleDrop);
            m_handlesController.RotationHandle.Drop.RemoveListener(OnHandleDrop);
            m_handlesController.ScaleHandle.Drop.RemoveListener(OnHandleDrop);

            if (p_handles.HasFlag(HandleType.MOVE) && m_gizmosEnabled)
                m_handlesController.PositionHandle.Drop.AddListener(OnHandleDrop);
            if (p_handles.HasFlag(HandleType.ROTATE) && m_gizmosEnabled)
                m_handlesController.RotationHandle.Drop.AddListener(OnHandleDrop);
            if (p_handles.HasFlag(HandleType.SCALE) && m_gizmosEnabled)
                m_handlesController.ScaleHandle.Drop.AddListener(OnHandleDrop);
        }

        public void EnableAllGizmo(bool p_enabled)
        {
            // Toggles the master switch and reapplies the stored handle set under it.
            m_gizmosEnabled = p_enabled;
            ActivateGizmoHandles(m_currentGizmoHandleType);
        }

        public void Focus(SceneEntity p_entity, bool p_tilt = false)
        {
            Bounds bounds = p_entity.TransformHandler.GetBounds(p_entity);
            // Frames the entity's bounds through the navigation controller, passing 0.1 as its
            // second argument.
            m_application.NavigationController.Focus(bounds, 0.1f);

            if (p_tilt)
            {
                // Runs on this component, so the tilt stops if its GameObject is deactivated or
                // destroyed.
                StartCoroutine(m_highlightService.TiltCoroutine(p_entity.ScenePart, m_tiltTimes, m_tiltInterval));
            }
        }

        private void OnModeledCreated(EntityCreationEvent p_event)
        {
            // Entities without a ScenePart are skipped.
            foreach (SceneEntity entity in p_event.Entities)
            {
                if (entity.ScenePart != null)
                {
                    CreateLods(entity.ScenePart);
                }
            }
        }

        private void OnModelsUpdated(IEnumerable<SceneEntity> p_entities)
        {
            foreach (SceneEntity entity in p_entities)
            {
                if (entity.ScenePart != null)
                {
                    CreateLods(entity.ScenePart);
                }
            }
        }

        private void CreateLods(GameObject p_rootObject)
        {
            // Same formula as the settings handler, so new groups match the current threshold.
            float lodRatio = (100 - m_settingsController.CurrentProjectSettings.CurrentGraphicsSettings.levelOfDetail) / 100f;
            MeshRenderer[] renderers = p_rootObject.GetComponentsInChildren<MeshRenderer>();
            foreach (MeshRenderer renderer in renderers)
            {
                LODGroup lodGroup = renderer.GetComponentInParent<LODGroup>();
                // Each renderer gets a single-level LOD array holding only itself.
                LOD[] lods = new LOD[] { new(lodRatio, new[] { renderer }) };

                // GetComponentInParent also checks the renderer's own object, so an existing group
                // on it or any ancestor has its LODs replaced.
                if (lodGroup != null)
                {
                    lodGroup.SetLODs(lods);
                    lodGroup.RecalculateBounds();
                }
                else
                {
                    // Create LODGroup on the part above the root.
                    Transform rootTransform = p_rootObject.transform.root;
                    Transform contextRoot = renderer.transform;
                    // Climbs while the parent holds no more MeshFilters than the current node; for
                    // a leaf with one filter whose parent also holds a sibling mesh, counts are 1
                    // and 2, so the climb stops at the leaf.
                    while (contextRoot.parent && contextRoot.GetComponentsInChildren<MeshFilter>().Length == contextRoot.parent.GetComponentsInChildren<MeshFilter>().Length)
                        contextRoot = contextRoot.parent;

                    // If the climb reached the hierarchy root, the group is placed on the root's
                    // first child instead.
                    if (contextRoot == rootTransform)
                        contextRoot = contextRoot.GetChild(0);

                    // Reuses a LODGroup already on the chosen transform, otherwise adds one.
                    lodGroup = contextRoot.TryGetComponent(out LODGroup lg) ? lg : contextRoot.gameObject.AddComponent<LODGroup>();
                    lodGroup.SetLODs(lods);
                    lodGroup.RecalculateBounds();
                }
            }
        }

        private void SetLODCullingThreshold(float p_value)
        {
            // Without includeInactive, only groups on active objects under the root are updated.
            IEnumerable<LODGroup> lodGroups = m_sceneObjects.GetComponentsInChildren<LODGroup>();
            foreach (LODGroup lodGroup in lodGroups)
            {
                if (lodGroup == null) continue;
                LOD[] lods = lodGroup.GetLODs();
                for (int i = 0; i < lods.Length; i++)
                {
                    // Every level gets the same height; groups built by CreateLods have one level,
                    // so this is their cull height.
                    lods[i].screenRelativeTransitionHeight = p_value;
                }

                // GetLODs hands back an array of LOD structs, so the edited values take effect
                // only when written back here.
                lodGroup.SetLODs(lods);
                lodGroup.RecalculateBounds();
            }
        }
    }
}
