/*
 * Snaps one object onto another in two clicks. The first click picks a shape on the object to
 * move. The owning object is then cloned as a ghost with the ghost material, placed on the Ignore
 * Raycast layer. While hovering another object, ShowDestinationGhost rotates and translates the
 * ghost so the picked shape's axis faces the hovered shape's axis and their centers coincide. The
 * second click applies the ghost's pose through a SnapAction whose callback is DoSnap.
 * m_isSnapping separates the two phases, and Reset clears all state and destroys the ghost.
 * RaycastOptions supplies a default mask that leaves out the layer the ghost is moved to.
 */
using XdeGeometry;
using System;
using System.Linq;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.UI;
using UnityEngine;

namespace XRTwin
{
    public class ObjectSnappingController : MonoBehaviour, IInteractiveTool
    {
        [SerializeField] private XRApplication m_application;
        /// <summary>
        /// Built in Start around DoSnap; SecondClick passes it the ghost's final pose.
        /// </summary>
        private XRTwin.Data.SnapAction m_snapAction;
        [SerializeField] private ToolsController m_toolsController;
        [SerializeField] private Material m_ghostMat;
        [SerializeField] private MeshFilter m_startShapeMesh;
        [SerializeField] private MeshFilter m_destinationShapeMesh;
        [SerializeField] private XRToggle m_objectSnappingToogle;
        [SerializeField] private LayerMask m_ghostLayer;
        [SerializeField] private Color m_gizmoColor = new Color(0f, 0.52156866f, 1f, 0.75f);

        private GizmoController m_gizmoController;
        private MouseInteractions m_snappingInteractions;
        private GameObject m_selectedShapeGO;
        /// <summary>
        /// The object that actually moves, which FindHighestParent may resolve to an ancestor of
        /// the clicked object.
        /// </summary>
        private GameObject m_ObjectToBeSnapped;
        private Shape m_selectedShape;
        private Shape m_destinationShape;
        private GameObject m_destinationGo;
        private Vector3[] m_hoveredShapeWorldPoints;
        private GameObject m_ghost;
        private bool m_isInverted = false;
        /// <summary>
        /// Forces ShowDestinationGhost to recompute even when the destination shape is unchanged,
        /// as after an invert.
        /// </summary>
        private bool m_refreshGhost;
        private Shape m_hoveredShape;
        /// <summary>
        /// True from the first click until Reset.
        /// </summary>
        private bool m_isSnapping;
        const string SNAPPING_CMD = "objectsnapping";

        public InteractiveTool Tool => InteractiveTool.OBJECTSNAPPING;

        private void OnEnable()
        {
            // Null before the first Start, so this only re-subscribes on later enables.
            if (m_snappingInteractions != null)
            {
                m_snappingInteractions.Hover.ActionOnClosestHit += OnHover;
                m_snappingInteractions.Click.ActionOnClosestHit += OnClick;
            }
            m_toolsController.ToolChanged += OnToolChanged;
        }

        private void Start()
        {
            m_snapAction = new XRTwin.Data.SnapAction(DoSnap);
            m_isSnapping = false;
            m_selectedShapeGO = null;
            m_ObjectToBeSnapped = null;
            m_selectedShape = null;
            m_hoveredShape = null;

            m_snappingInteractions = m_toolsController.GetMouseInteractions(InteractiveTool.OBJECTSNAPPING);
            // Both raycasts enable DetectPcl, so hovering and clicking can hit what that option
            // covers as well as regular colliders.
            m_snappingInteractions.Click.RaycastOptions.DetectPcl = true;
            m_snappingInteractions.Hover.RaycastOptions.DetectPcl = true;
            m_snappingInteractions.Hover.ActionOnClosestHit += OnHover;
            m_snappingInteractions.Click.ActionOnClosestHit += OnClick;

            // Removed again in OnDestroy rather than OnDisable.
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered += OnDesignEntered;
        }

        void OnDisable()
        {
            Reset();
            if (m_snappingInteractions != null)
            {
                m_snappingInteractions.Hover.ActionOnClosestHit -= OnHover;
                m_snappingInteractions.Click.ActionOnClosestHit -= OnClick;
            }
            m_toolsController.ToolChanged -= OnToolChanged;
        }

        void OnDestroy()
        {
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered -= OnDesignEntered;
        }

        public void OnViewportSpawned(XRTwin.AppLogic.Scene.Cameras.IViewport p_viewport)
        {
            if (m_gizmoController == null)
            {
                m_gizmoController = gameObject.AddComponent<GizmoController>();
                m_gizmoController.m_lineColor = m_gizmoColor;
            }
        }

        public void OnViewportDestroyed()
        {
            Destroy(m_gizmoController);
        }

        public void OnDesignEntered() {

         }

        public void OnDesignExited() { }

        public void OnSimulationEntered() { }

        public void OnSimulationExited() { }

        private void DoSnap(XRTwin.Data.SceneEntity p_entity, Vector3 p_position, Quaternion p_rotation)
        {
            // Runs as the snap action's callback: it sets the world pose, then refreshes the
            // entity's transform handler.
            p_entity.ScenePart.transform.SetPositionAndRotation(p_position, p_rotation);
            p_entity.RefreshTransformHandler();
        }

        private void OnHover(UniversalRaycastHit p_hit)
        {
            if (m_gizmoController != null)
            {
                m_gizmoController.RemoveAllGizmos();
            }

            // draw the picked shape if exists
            if (m_selectedShape != null && m_selectedShapeGO != null)
            {
                Gizmo selectedShapeGimzo=ShapeUtility.GetGizmoFromShape(m_selectedShape, m_selectedShapeGO.transform, true, false);
                if(selectedShapeGimzo!=null)
                {
                    m_gizmoController.DrawGizmo(selectedShapeGimzo);
                }
            }

            // Nothing under the cursor hides the ghost and highlight and forgets the hovered
            // shape.
            if (p_hit.transform == null)
            {
                m_ghost?.SetActive(false);
                m_destinationShapeMesh.gameObject.SetActive(false);
                m_hoveredShape = null;

                return;
            }

            // get the shape under the cursor
            Shape l_shape = m_toolsController.ShapeDetectionController.GetShape(p_hit);
            if (l_shape == null)
            {
                if (!m_isSnapping)
                {
                    m_ghost?.SetActive(false);
                    m_destinationShapeMesh.gameObject.SetActive(false);
                    m_hoveredShape = null;
                    return;
                }
                // During snapping, a surface without a detected shape still becomes a target. A
                // circle shape is synthesized from the hit normal and point in the hit object's
                // local space, with id -1, radius 0.5 and no lines, so no plane mesh is drawn for
                // it.
                l_shape = new Shape() { axis = p_hit.transform.InverseTransformDirection(p_hit.normal), center = p_hit.transform.InverseTransformPoint(p_hit.point), id = -1, lines = new Vector3[] { }, radius = 0.5f, type = Shape.Type.CIRCLE };
            }


            // Compared by reference; a synthesized shape is new on each hover, so it always counts
            // as changed.
            if (m_hoveredShape != l_shape)
            {
                m_hoveredShape = l_shape;
                if (m_hoveredShape.lines.Length >= 3 )
                {
                    m_destinationShapeMesh.gameObject.SetActive(true);
                    HoveredNewShape(p_hit.transform, m_hoveredShape);
                }
                else
                {
                    m_destinationShapeMesh.gameObject.SetActive(false);
                }
            }

            Gizmo l_gizmo = ShapeUtility.GetGizmoFromShape(l_shape, p_hit.transform, true, false);
            if (l_gizmo != null)
            {
                m_gizmoController.DrawGizmo(l_gizmo);
            }

            // The ghost is shown only over an object other than the one holding the picked shape.
            // Hovering the picked object hides it and clears the destination, so SecondClick
            // ignores that click.
            if (m_selectedShapeGO != p_hit.transform.gameObject)
            {
                if (m_isSnapping)
                {
                    m_destinationGo = p_hit.transform.gameObject;
                    ShowDestinationGhost(l_shape, m_destinationGo);
                }
            }
            else
            {
                m_ghost?.SetActive(false);
                m_destinationShapeMesh.gameObject.SetActive(false);
                m_destinationGo = null;
                m_destinationShape = null;
            }
        }


        void HoveredNewShape(Transform p_objectTransform, Shape p_shape)
        {
            Matrix4x4 l_localToWorld = p_objectTransform.localToWorldMatrix;
            Vector3 l_shapeWorldCenter = (l_localToWorld.MultiplyPoint(p_shape.center));

            // Needs at least three outline points, which callers check through the lines count.
            m_hoveredShapeWorldPoints = ShapeUtility.RetrieveShapePoints(p_shape, p_objectTransform.gameObject);
            Vector3 l_forwardVector = Vector3.Cross(m_hoveredShapeWorldPoints[0] - m_hoveredShapeWorldPoints[1], m_hoveredShapeWorldPoints[2] - m_hoveredShapeWorldPoints[1]);

            m_destinationShapeMesh.mesh = ShapeUtility.GetPlaneMesh(m_hoveredShapeWorldPoints, l_forwardVector, l_shapeWorldCenter);
            m_destinationShapeMesh.gameObject.SetActive(true);
        }

        void ShowDestinationGhost(Shape p_shape, GameObject p_gameObject)
        {
            // There is no ghost before the first click, so hover has nothing to place.
            if (m_ghost == null)
            {
                return;
            }
            m_ghost.SetActive(true);
            // Recomputed only when the destination shape changes or a refresh is requested, and
            // always starting from the real object's current pose.
            if (m_destinationShape != p_shape || m_refreshGhost)
            {
                // ghost of the destination
                m_destinationShape = p_shape;

                // get all transform we need to know 
                Quaternion l_initialRotation = m_ObjectToBeSnapped.transform.rotation;
                Vector3 l_initialPosition = m_ObjectToBeSnapped.transform.position;
                m_ghost.transform.SetPositionAndRotation(l_initialPosition, l_initialRotation);

                Matrix4x4 l_targetLocalToWorld = m_selectedShapeGO.transform.localToWorldMatrix;
                Matrix4x4 l_hoveredLocalToWorld = p_gameObject.transform.localToWorldMatrix;

                // Alignement of the axis
                Vector3 l_targetDirection = l_targetLocalToWorld.MultiplyVector(m_selectedShape.axis).normalized;
                Vector3 l_destinationDirection = l_hoveredLocalToWorld.MultiplyVector(p_shape.axis).normalized;
                // Turns the picked axis onto the opposite of the destination axis so the two faces
                // meet; inverted mode uses the same direction instead. Example: both axes (0,1,0)
                // in world space give a target of (0,-1,0), which is a 180 degree turn.
                Quaternion l_rotation = Quaternion.FromToRotation(l_targetDirection, m_isInverted ? l_destinationDirection : -l_destinationDirection);

                // Apply transformation
                m_ghost.transform.rotation = l_rotation * l_initialRotation;

                // Alignement of the center
                Vector3 l_targetCenter = l_targetLocalToWorld.MultiplyPoint(m_selectedShape.center);
                // The vector from pivot to picked center is rotated by the same rotation to find
                // where that center lands. Example: pivot (0,0,0), picked center (0,1,0), 180
                // degrees about X gives (0,-1,0). With destination center (5,0,0), the offset is
                // (5,1,0), so the ghost goes to (5,1,0) and its picked center lands on (5,0,0).
                Vector3 l_VectorPositionToTargetShape = l_targetCenter - m_ghost.transform.position;
                l_VectorPositionToTargetShape = l_rotation * l_VectorPositionToTargetShape;
                l_targetCenter = m_ghost.transform.position + l_VectorPositionToTargetShape;
                Vector3 l_destinationCenter = l_hoveredLocalToWorld.MultiplyPoint(p_shape.center);
                Vector3 l_VectorFromTargetShapeToDestinationShape = l_destinationCenter - l_targetCenter;

                // Apply transformation
                m_ghost.transform.position = l_initialPosition + l_VectorFromTargetShapeToDestinationShape;
                m_refreshGhost = false;
            }
        }

        private void OnClick(UniversalRaycastHit p_hit)
        {
            // Clicking empty space cancels the whole operation.
            if (p_hit.transform == null)
            {
                Reset();
                return;
            }
            // get the shape under the hit
            Shape l_shape = m_toolsController.ShapeDetectionController.GetShape(p_hit);
            {
                // Only the first click needs a shape; the second uses the ghost's pose, not the
                // hit.
                if (!m_isSnapping)
                {
                    if (l_shape != null)
                    { FirstClick(l_shape, p_hit); }
                    else
                    {
                        Reset();
                    }
                }
                else
                {
                    SecondClick();
                }
            }

        }

        private void FirstClick(Shape p_shape, UniversalRaycastHit p_hit)
        {
            // save temp values
            m_isSnapping = true;
            m_selectedShape = p_shape;
            m_selectedShapeGO = p_hit.transform.gameObject;
            m_ObjectToBeSnapped = FindHighestParent(p_hit);


            // generate visual tools
            m_startShapeMesh.mesh = m_destinationShapeMesh.mesh;
            m_startShapeMesh.gameObject.SetActive(true);

            // create the ghost
            m_ghost = Instantiate(m_ObjectToBeSnapped, m_ObjectToBeSnapped.transform.parent, true);
            foreach (MeshRenderer meshRenderer in m_ghost.GetComponentsInChildren<MeshRenderer>())
            {
                // Each renderer gets an array of the same length, filled entirely with the ghost
                // material, so every submesh is drawn with it.
                Material[] ghostMaterials = new Material[meshRenderer.materials.Length];
                for (int i = 0; i < meshRenderer.materials.Length; i++)
                {
                    ghostMaterials[i] = m_ghostMat;
                }
                meshRenderer.materials = ghostMaterials;
            }
            // Kept hidden until a valid destination is hovered.
            m_ghost.SetActive(false);

            // set ghost out of Raycast
            SetLayerRecursively(m_ghost, LayerMask.NameToLayer("Ignore Raycast"));
            m_application.CursorSkinController.ToolTipText = "2. Select the face to snap the object onto";
        }

        /// <summary>
        /// Prefers a selected object that contains the hit; IsChildOf also matches the object
        /// itself. Otherwise it climbs while the parent has exactly one child. Example: hit A under
        /// B, with A as B's only child, and B under C, which has two children, returns B.
        /// </summary>
        private GameObject FindHighestParent(UniversalRaycastHit p_hit)
        {
            if (m_application.DataModel.Selection.GameObjects.Any())
            {
                // Used to support selection of objects which has at least one parent.
                foreach (var item in m_application.DataModel.Selection.GameObjects)
                {
                    if (p_hit.transform.IsChildOf(item.transform))
                    {
                        return item;
                    }
                }
            }

            GameObject l_highestParent = p_hit.transform.gameObject;
            while (l_highestParent.transform.parent != null && l_highestParent.transform.parent.childCount == 1)
            {
                l_highestParent = l_highestParent.transform.parent.gameObject;
            }
            return l_highestParent;
        }


        private void SecondClick()
        {
            // An inactive ghost means no valid destination is hovered, so the click is ignored and
            // the snapping phase continues.
            if (!m_ghost.activeSelf)
            {
                // second click but no target shape
                return;
            }

            // Do the Snapping
            XRTwin.Data.SceneEntity l_entity = m_application.DataModel.GetEntityFromObject(m_ObjectToBeSnapped);
            m_snapAction.Do(l_entity, m_ghost.transform.position, m_ghost.transform.rotation);

            m_toolsController.BackToSelection();
        }

        private void Init()
        {
            m_application.CursorSkinController.ToolTipText = "1. Select the face from the object to be snapped";
            m_toolsController.ToolAltered += OnToolAltered;
        }

        private void Reset()
        {
            // Unsubscribing here pairs with Init, so INVERT only reaches an active tool.
            m_toolsController.ToolAltered -= OnToolAltered;
            m_isSnapping = false;
            m_isInverted = false;
            m_selectedShapeGO = null;
            m_ObjectToBeSnapped = null;
            m_selectedShape = null;
            m_hoveredShape = null;
            m_hoveredShapeWorldPoints = null;
            m_destinationShape = null;
            m_destinationGo = null;
            m_startShapeMesh.gameObject.SetActive(false);
            m_destinationShapeMesh.gameObject.SetActive(false);

            if (m_ghost != null)
            {
                // The ghost is a scene clone created in FirstClick, so it is destroyed rather than
                // just hidden.
                Destroy(m_ghost);
                m_ghost = null;
            }

            if (m_gizmoController != null)
            {
                m_gizmoController.RemoveAllGizmos();
            }
        }

        void SetLayerRecursively(GameObject p_go, int p_newLayer)
        {
            if (p_go == null)
                return;
            p_go.layer = p_newLayer;
            foreach (Transform child in p_go.transform)
            {
                // Relies on Transform enumeration to visit direct children, so recursion covers
                // the whole hierarchy.
                if (child == null)
                    continue;
                SetLayerRecursively(child.gameObject, p_newLayer);
            }
        }

        private void OnToolChanged(InteractiveTool p_interactiveTool)
        {
            if (p_interactiveTool == InteractiveTool.OBJECTSNAPPING)
            {
                Init();
            }
            else
            {
                Reset();
                // Switching away turns the UI toggle off without firing its change event.
                m_objectSnappingToogle.SetOnWithoutNotify(false);
            }
        }

        private void OnToolAltered(AlterationType p_type)
        {
            if (p_type == AlterationType.INVERT)
            {
                // Inverting only matters once a destination is known; the flip then forces the
                // ghost to be recomputed at once.
                if(!m_isSnapping||m_destinationGo==null||m_destinationShape==null)
                {
                    return;
                }
                m_isInverted = !m_isInverted;
                m_refreshGhost = true;
                ShowDestinationGhost(m_destinationShape, m_destinationGo);
            }
        }
    }
    public class RaycastOptions
    {
        public bool DetectPcl;

        public int LayerMask;

        public RaycastOptions()
        {
            DetectPcl = false;
            // Includes every layer except layer 2, Unity's built-in Ignore Raycast layer, which is
            // where FirstClick puts the ghost.
            LayerMask = ~(1 << 2);
        }
    }

}
