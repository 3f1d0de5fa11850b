/*
 * Shows a movable cutting plane while the CUTTINGPLANE tool is active. Choosing the tool spawns a
 * GameObject at the centre of the scene bounds, makes it the forced target of the viewport
 * handles, and turns on the global cut flag and the mask camera. Choosing another tool, or
 * disabling the component, tears all of this down. While the plane exists, Update sends its
 * equation to shaders every frame and snaps its normal to world axes. Project settings switch the
 * fill keyword and the mask camera's fill separately.
 */
using GARTATRO.RuntimeEditor;
using GARTATRO.RuntimeEditor.Controllers;
using GARTATRO.RuntimeEditor.Inspector.Viewers;
using LS.Utility.Extensions;
using LS.XRSuite.UI;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using RalmeTor.Core;
using XRTwin.AppLogic.Scene.Cameras;
using XRTwin.Data;
using XRTwin.Settings;

namespace XRTwin
{
    public class CuttingPlaneController : MonoBehaviour, IInteractiveTool
    {
        [SerializeField] XRApplication m_application;
        [SerializeField] private ToolsController m_toolsController;
        [SerializeField] private XRToggle m_cuttingPlaneToogle;
        [SerializeField] SettingsController m_settingsController;
        [SerializeField] MaskCamera m_maskCamera;

        private GameObject m_cuttingPlaneGO;
        private IViewport m_currentViewport;
        private GizmoController m_gizmoController;
        private Gizmo m_cuttingPlaneGizmo;
        private const string CUTTINGPLANE_CMD = "cuttingplane";

        private readonly Color m_gizmoColor = Color.yellow;

        private bool m_isAxisSnapped;
        private Quaternion m_snappedRotation;
        private Quaternion m_snapDrag;
        /// <summary>
        /// The six world directions that the plane's up vector can snap to.
        /// </summary>
        private static readonly Vector3[] s_snapAxes =
        {
            Vector3.right, Vector3.up, Vector3.forward,
            Vector3.left, Vector3.down, Vector3.back
        };
        /// <summary>
        /// Snapping in needs the up vector within 10° of an axis, while snapping out needs more
        /// than 20° of accumulated drag, so small handle jitter near an axis does not release the
        /// plane.
        /// </summary>
        private const float SNAP_IN_THRESHOLD = 10f;
        private const float SNAP_OUT_THRESHOLD = 20f;

        private static readonly int CUTTING_ON = Shader.PropertyToID("_cuttingOn");
        private static readonly int PLANE_EQUATION = Shader.PropertyToID("_planeEquation");

        private GlobalKeyword m_cuttingFillKeyword;

        public InteractiveTool Tool => InteractiveTool.CUTTINGPLANE;

        private void Awake()
        {
            m_cuttingFillKeyword = GlobalKeyword.Create("COMPILECUTTINGMASK_ON");
        }

        private void OnEnable()
        {
            m_toolsController.ToolChanged += OnToolChanged;
            m_settingsController.ProjectSettingsApplied += OnProjectSettingsApplied;
            m_settingsController.ProjectSettingsImported += OnProjectSettingsImported;
        }

        private void OnDisable()
        {
            m_toolsController.ToolChanged -= OnToolChanged;
            m_settingsController.ProjectSettingsApplied -= OnProjectSettingsApplied;
            m_settingsController.ProjectSettingsImported -= OnProjectSettingsImported;
            DestroyCuttingPlane();
        }

        #region IInteractive

        public void OnViewportSpawned(IViewport p_viewport)
        {
            m_currentViewport = p_viewport;

            if (m_gizmoController == null)
            {
                m_gizmoController = gameObject.AddComponent<GizmoController>();
                m_gizmoController.m_lineColor = m_gizmoColor;
            }
        }

        public void OnViewportDestroyed()
        {
            Destroy(m_gizmoController);
            m_gizmoController = null;
            m_cuttingPlaneGizmo = null;
            m_currentViewport = null;
        }

        public void OnDesignEntered()
        {
        }

        public void OnDesignExited()
        {
        }

        public void OnSimulationEntered()
        {
        }

        public void OnSimulationExited()
        {
        }

        #endregion

        private void Update()
        {
            if (m_cuttingPlaneGO == null)
                return;

            // The equation is read before UpdateAxisSnapping adjusts the rotation, so a snap
            // reaches the shader one frame later.
            Shader.SetGlobalVector(PLANE_EQUATION, GetPlaneEquation());

            UpdateAxisSnapping();
        }

        /// <summary>
        /// Holds the plane on a world axis once its up vector comes near one, and lets it go only
        /// after the handle has dragged it far enough.
        /// </summary>
        private void UpdateAxisSnapping()
        {
            Vector3 l_planeUp = m_cuttingPlaneGO.transform.up;

            if (m_isAxisSnapped)
            {
                // Check if player dragged handle out of snapping zone
                Transform l_handleTransform = m_currentViewport?.HandlesController?.RotationHandle?.transform;
                // Without a rotation handle, the snapped branch does nothing and the plane keeps
                // its current rotation.
                if (l_handleTransform != null)
                {
                    // The handle turns the plane a step each frame; the steps add up in m_snapDrag
                    // while the plane is held at the snapped rotation.
                    m_snapDrag = m_cuttingPlaneGO.transform.rotation * Quaternion.Inverse(m_snappedRotation) * m_snapDrag;
                    float l_handleAngle = Quaternion.Angle(m_snapDrag, Quaternion.identity);
                    // The drag is measured against the snapped plane, so the snap releases only
                    // after a drag of more than 20° away from it.
                    if (l_handleAngle > SNAP_OUT_THRESHOLD)
                    {
                        // Example: a handle turning 3° per frame about one axis builds up 21°
                        // after seven frames, so the plane is released at 21° from the snapped
                        // orientation instead of jumping back. A twist about the plane normal also
                        // adds to m_snapDrag, but after such a release the up vector still lies on
                        // the axis, so the next Update snaps it again and drops the twist.
                        m_isAxisSnapped = false;
                        m_cuttingPlaneGO.transform.rotation = m_snapDrag * m_snappedRotation;
                    }
                    else
                    {
                        // Below the threshold, the handle's step is undone each frame, so the
                        // plane stays fixed while m_snapDrag keeps growing.
                        m_cuttingPlaneGO.transform.rotation = m_snappedRotation;
                    }
                }
            }
            else
            {
                // Check for snapping candidates
                foreach (Vector3 l_snapAxis in s_snapAxes)
                {
                    // The first axis within 10° wins, in the order of s_snapAxes. FromToRotation
                    // is built from the up vector alone, so any twist about the normal is dropped.
                    // Example: an up vector 8° off Vector3.up snaps to the identity rotation.
                    if (Vector3.Angle(l_planeUp, l_snapAxis) <= SNAP_IN_THRESHOLD)
                    {
                        m_snappedRotation = Quaternion.FromToRotation(Vector3.up, l_snapAxis);
                        m_snapDrag = Quaternion.identity;
                        m_isAxisSnapped = true;
                        m_cuttingPlaneGO.transform.rotation = m_snappedRotation;
                        return;
                    }
                }
            }
        }

        private void OnToolChanged(InteractiveTool p_tool)
        {
            if (p_tool == InteractiveTool.CUTTINGPLANE)
            {
                SpawnCuttingPlane();
            }
            else
            {
                m_cuttingPlaneToogle.SetOnWithoutNotify(false);
                DestroyCuttingPlane();
            }
        }
        
        private void SpawnCuttingPlane()
        {
            // Destroying first removes an earlier plane and its drag subscriptions, so a respawn
            // neither leaves a second object nor doubles the handlers. It also disables the mask
            // camera, so enabling it below runs MaskCamera.OnEnable again for the current
            // viewport.
            DestroyCuttingPlane();

            m_isAxisSnapped = false;

            Bounds l_bounds = GetBoundsScene();

            m_cuttingPlaneGO = new GameObject("CuttingPlane");
            m_cuttingPlaneGO.transform.position = l_bounds.center;

            m_currentViewport?.HandlesController?.SetForcedTargets(new Transform[] { m_cuttingPlaneGO.transform });

            if (m_gizmoController != null)
            {
                // The gizmo exists only if a spawned viewport has created the gizmo controller.
                // Its limits come from the bounds' x and z sizes, and its axis is the plane's
                // local up, the same direction GetPlaneEquation negates.
                m_cuttingPlaneGizmo = new Gizmo(Gizmo.GizmoTypes.LIMITEDPLANE)
                {
                    Parent = m_cuttingPlaneGO.transform,
                    Center = Vector3.zero,
                    Axis = Vector3.up,
                    TangentDirection = Vector3.forward,
                    MinLimit = l_bounds.size.x,
                    MaxLimit = l_bounds.size.z
                };
            }

            if (m_currentViewport?.HandlesController != null)
            {
                m_currentViewport.HandlesController.DragStarted += OnHandleDragStarted;
                m_currentViewport.HandlesController.DragEnded += OnHandleDragEnded;
            }


            EnableCutShader();

            if(m_maskCamera != null)
            {
                if(m_currentViewport?.Camera != null)
                {
                    // m_mainCamera is set before enabling, because MaskCamera.OnEnable builds its
                    // camera from it and does nothing when it is missing.
                    m_maskCamera.m_mainCamera = m_currentViewport.Camera;
                    m_maskCamera.enabled = true;
                }
            }

            m_application.NavigationController.Focus(l_bounds, 0.1f);
        }

        /// <summary>
        /// Undoes everything SpawnCuttingPlane set up. Every step checks for null, so it also runs
        /// when nothing was spawned, as it can from OnDisable.
        /// </summary>
        private void DestroyCuttingPlane()
        {
            
            if (m_currentViewport?.HandlesController != null)
            {
                m_currentViewport.HandlesController.DragStarted -= OnHandleDragStarted;
                m_currentViewport.HandlesController.DragEnded -= OnHandleDragEnded;
            }

            if (m_gizmoController != null)
                m_gizmoController.RemoveAllGizmos();
            m_cuttingPlaneGizmo = null;

            m_currentViewport?.HandlesController?.ClearForcedTargets();
            if (m_cuttingPlaneGO != null)
            {
                Destroy(m_cuttingPlaneGO);
                m_cuttingPlaneGO = null;
            }

            if(m_maskCamera != null)
            {
                m_maskCamera.enabled = false;
            }

            DisableCutShader();
        }

        private void EnableCutShader()
        {
            Shader.SetGlobalInt(CUTTING_ON, 1);
        }

        private void DisableCutShader()
        {
            Shader.SetGlobalInt(CUTTING_ON, 0);
        }

        private void OnProjectSettingsApplied(ProjectSettings p_settings)
        {
            ApplyFillCuttingPlaneSetting(p_settings.CurrentGraphicsSettings.fillCuttingPlane);
        }

        private void OnProjectSettingsImported(ProjectSettings p_settings)
        {
            ApplyFillCuttingPlaneSetting(p_settings.CurrentGraphicsSettings.fillCuttingPlane);
        }

        /// <summary>
        /// Fill is switched in two places: the global shader keyword and the mask camera, whose
        /// culling mask draws nothing when fill is off.
        /// </summary>
        private void ApplyFillCuttingPlaneSetting(bool p_fill)
        {
            if (p_fill)
                Shader.EnableKeyword(ref m_cuttingFillKeyword);
            else
                Shader.DisableKeyword(ref m_cuttingFillKeyword);

            if (m_maskCamera != null)
            {
                m_maskCamera.SetFillEnabled(p_fill);
            }
        }

        /// <summary>
        /// The normal is the plane's down direction and d is its dot product with the plane's
        /// position, giving (n.x, n.y, n.z, d). Example: a plane at (0, 2, 0) with up (0, 1, 0)
        /// yields (0, -1, 0, -2).
        /// </summary>
        private Vector4 GetPlaneEquation()
        {
            Vector3 l_normal = -m_cuttingPlaneGO.transform.up;
            float l_d = Vector3.Dot(l_normal, m_cuttingPlaneGO.transform.position);
            return new Vector4(l_normal.x, l_normal.y, l_normal.z, l_d);
        }

        private void OnHandleDragStarted()
        {
            if (m_gizmoController != null && m_cuttingPlaneGizmo != null)
                m_gizmoController.DrawGizmo(m_cuttingPlaneGizmo);
        }

        private void OnHandleDragEnded()
        {
            if (m_gizmoController != null)
                m_gizmoController.RemoveAllGizmos();
        }

        /// <summary>
        /// Merges the bounds of the top-level data entities other than PLAYER, ENVIRONMENT and
        /// SCENARIO, and returns zero-sized bounds at the origin when there are none. Later
        /// entities are skipped when their extents are zero, but the first one is always the
        /// starting bounds, so its centre always lies inside the result.
        /// </summary>
        private Bounds GetBoundsScene()
        {
            List<SceneEntity> l_sceneEntities = m_application.DataModel.RootData.OfType<SceneEntity>().Where((SceneEntity p_entity) =>
            {
                return p_entity.EntityType != EntityType.PLAYER && p_entity.EntityType != EntityType.ENVIRONMENT && p_entity.EntityType != EntityType.SCENARIO;
            }).ToList();

            Bounds l_bounds = new Bounds(Vector3.zero, Vector3.zero);
            if (l_sceneEntities.Any())
            {
                l_bounds = l_sceneEntities[0].TransformHandler.GetBounds(l_sceneEntities[0]);
                for (int i = 1; i < l_sceneEntities.Count; i++)
                {
                    Bounds l_currentBounds = l_sceneEntities[i].TransformHandler.GetBounds(l_sceneEntities[i]);

                    // Avoid empty bounds of entities without 3D
                    if (l_currentBounds.extents != Vector3.zero)
                        l_bounds.Encapsulate(l_currentBounds);
                }
            }

            return l_bounds;
        }
    }
}
