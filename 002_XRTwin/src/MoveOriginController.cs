/*
 * Lets the user move an entity's origin (pivot) onto a detected shape without moving its visible
 * geometry. A MoveOrigin event from any of the four data-model managers stores the entity and runs
 * the "movepivot" command. ToolChanged then calls Init or Reset. While the tool is active,
 * hovering highlights the shape under the cursor with a plane mesh and a gizmo. A click builds a
 * new frame at the shape's center, facing along its axis. It re-expresses the mesh vertices, the
 * stored shape data and the children in that frame, then moves the transform there.
 */
using XdeGeometry;
using System;
using GARTATRO.RuntimeEditor;
using LS.Utility;
using UnityEngine;

namespace XRTwin
{
    public class MoveOriginController : MonoBehaviour, IInteractiveTool
    {
        [SerializeField] private XRApplication m_application;
        [SerializeField] private ToolsController m_toolsController;
        [SerializeField] private MeshFilter m_destinationShapeMesh;
        [SerializeField] private Transform m_ghostHolder;
        [SerializeField] private XRTwin.AppLogic.Scene.Cameras.ViewportController m_viewportController;

        /// <summary>
        /// Line color handed to the GizmoController when OnViewportSpawned creates it.
        /// </summary>
        private Color m_gizmoColor = new Color(0f, 0.52156866f, 1f, 0.75f);
        private GizmoController m_gizmoController;
        private MouseInteractions m_snappingInteractions;
        /// <summary>
        /// Set by OnMoveOrigin and read by OnClick; Reset clears both this and m_selectedEntity.
        /// </summary>
        private GameObject m_selectedGO;
        private XRTwin.Data.SceneEntity m_selectedEntity;
        /// <summary>
        /// Flipped by each INVERT alteration to reverse the target axis; Reset sets it back to
        /// false.
        /// </summary>
        private Boolean m_isInverted = false;
        /// <summary>
        /// Last shape whose plane mesh was built, compared by reference so the mesh is rebuilt only
        /// when the hovered shape changes.
        /// </summary>
        private Shape m_hoveredShape;
        private Vector3[] m_hoveredShapeWorldPoints;
        const string MOVEORIGIN_CMD = "movepivot";
        public InteractiveTool Tool => InteractiveTool.MOVEORIGIN;
        /// <summary>
        /// Interactions exist only from Start on, so the first subscription happens here; all four
        /// managers feed the same handler.
        /// </summary>
        private void Start()
        {
            m_snappingInteractions = m_toolsController.GetMouseInteractions(InteractiveTool.MOVEORIGIN);
            m_snappingInteractions.Hover.ActionOnClosestHit += OnHover;
            m_snappingInteractions.Click.ActionOnClosestHit += OnClick;
            m_application.DataModel.Managers.Nodes.MoveOrigin += OnMoveOrigin;
            m_application.DataModel.Managers.Models.MoveOrigin += OnMoveOrigin;
            m_application.DataModel.Managers.RigidBodies.MoveOrigin += OnMoveOrigin;
            m_application.DataModel.Managers.Groups.MoveOrigin += OnMoveOrigin;
        }

        void OnEnable()
        {
            // Unity calls OnEnable before the first Start, when the field is still null, so this
            // only re-subscribes after a later disable/enable and avoids doubling the handlers.
            if (m_snappingInteractions != null)
            {
                m_snappingInteractions.Hover.ActionOnClosestHit += OnHover;
                m_snappingInteractions.Click.ActionOnClosestHit += OnClick;
            }
            // Cleared so the first hover after re-enabling rebuilds the plane mesh.
            m_hoveredShape = null;
            m_toolsController.ToolChanged += OnToolChanged;
            m_viewportController.ViewportSpawned += OnViewportSpawned;
            m_viewportController.ViewportDestroyed += OnViewportDestroyed;
        }

        void OnDisable()
        {
            // Reset also detaches OnToolAltered, so a disabled tool stops reacting to INVERT.
            Reset();
            if (m_snappingInteractions != null)
            {
                m_snappingInteractions.Hover.ActionOnClosestHit -= OnHover;
                m_snappingInteractions.Click.ActionOnClosestHit -= OnClick;
            }
            m_toolsController.ToolChanged -= OnToolChanged;
            m_viewportController.ViewportSpawned -= OnViewportSpawned;
            m_viewportController.ViewportDestroyed -= OnViewportDestroyed;
        }

        public void OnViewportSpawned(XRTwin.AppLogic.Scene.Cameras.IViewport p_viewport)
        {
            // Created once and reused for later viewports; OnViewportDestroyed removes it so the
            // next spawn creates a fresh one.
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


        public void OnDesignEntered() { }

        public void OnDesignExited() { }

        public void OnSimulationEntered() { }

        public void OnSimulationExited() { }


        private void OnMoveOrigin(XRTwin.Data.SceneEntity p_entity)
        {
            // The selection must be stored before Execute, because OnClick relies on m_selectedGO
            // being set.
            m_selectedEntity = p_entity;
            m_selectedGO = m_selectedEntity.ScenePart;
            m_toolsController.Execute(MOVEORIGIN_CMD);
        }


        private void Init()
        {
            m_application.CursorSkinController.ToolTipText = "1. Select new origin";
            // Subscribed only while this tool is active; Reset removes the handler.
            m_toolsController.ToolAltered += OnToolAltered;
        }

        private void Reset()
        {
            if (m_gizmoController!=null)
            {
                m_gizmoController.RemoveAllGizmos();
            }
            m_selectedGO = null;
            m_selectedEntity = null;
            m_isInverted = false;
            m_destinationShapeMesh.gameObject.SetActive(false); 
            m_toolsController.ToolAltered -= OnToolAltered;
        }

        private void OnToolChanged(InteractiveTool p_interactiveTool)
        {
            if (p_interactiveTool == InteractiveTool.MOVEORIGIN)
            {
                Init();
            }
            else
            {
                Reset();
            }
        }

        void OnToolAltered(AlterationType p_type)
        {
            if (p_type == AlterationType.INVERT)
            {
                m_isInverted = !m_isInverted;
            }   
        }

        /// <summary>
        /// Gizmos are cleared and redrawn on every hover. The plane mesh is rebuilt only for a new
        /// shape with at least three line points, because HoveredNewShape takes a cross product of
        /// the first three.
        /// </summary>
        private void OnHover(UniversalRaycastHit p_hit)
        {
            if (m_gizmoController != null)
            {
                m_gizmoController.RemoveAllGizmos();
            }

            Shape l_shape = m_toolsController.ShapeDetectionController.GetShape(p_hit);
            if (l_shape == null)
            {
                m_destinationShapeMesh.gameObject.SetActive(false);
            }
            else
            {
                m_destinationShapeMesh.gameObject.SetActive(true);
                if (m_hoveredShape != l_shape)
                {
                    if (l_shape.lines.Length >= 3)
                    {
                        m_hoveredShape = l_shape;
                        HoveredNewShape(p_hit.transform, l_shape);
                    }
                }

                // The gizmo follows m_isInverted, so the drawn axis matches the direction a click
                // would use.
                Gizmo l_gizmo = ShapeUtility.GetGizmoFromShape(l_shape, p_hit.transform, true, m_isInverted);
                if (l_gizmo != null)
                {
                    m_gizmoController.DrawGizmo(l_gizmo);
                }
            }

        }

        /// <summary>
        /// A click on empty space or on a surface without a detected shape leaves the tool without
        /// changing anything.
        /// </summary>
        private void OnClick(UniversalRaycastHit p_hit)
        {
            // find selected shape
            if (p_hit.transform == null)
            {
                m_toolsController.BackToSelection();
                return;
            }
            Shape l_targetShape = m_toolsController.ShapeDetectionController.GetShape(p_hit);
            if (l_targetShape == null)
            {
                m_toolsController.BackToSelection();
                return;
            }

            // set new position and new rotation
            GameObject l_newDir= new GameObject();
            // A temporary object defines the new frame. Its position is the shape center in world
            // space, its forward is the shape axis (negated when inverted), and it keeps the
            // object's scale so the matrix below carries no scale change.
            l_newDir.transform.position = p_hit.transform.TransformPoint(l_targetShape.center);
            l_newDir.transform.rotation =Quaternion.LookRotation( p_hit.transform.TransformDirection(m_isInverted?-l_targetShape.axis:l_targetShape.axis));
            l_newDir.transform.localScale = m_selectedGO.transform.lossyScale;
            

            // apply change of reference during a rendering frame
            Matrix4x4 l_changeOfReference = l_newDir.transform.worldToLocalMatrix * m_selectedGO.transform.localToWorldMatrix;
            // l_changeOfReference maps old local coordinates to new local coordinates (new
            // worldToLocal times old localToWorld). Example with unit scale and no rotation: if
            // the new origin sits at world (1,0,0) and the old one at the world origin, a vertex
            // at local (0,0,0) becomes (-1,0,0), so its world position stays the same after the
            // transform moves.
            if (m_selectedGO.TryGetComponent<MeshFilter>(out MeshFilter l_meshFilter))
            {
                 // Re-bakes the vertices so the geometry stays in place while the transform moves
                 // to the new origin.
                 GARTATRO.Tools.ApplyTransform.ChangeMeshReferential(l_meshFilter.mesh, l_changeOfReference);
            }
            // LOD bounds depend on the vertex positions just changed, so they are recomputed.
            foreach (LODGroup group in m_selectedGO.GetComponentsInChildren<LODGroup>())
            {
                group.RecalculateBounds();
            }

            // change the transform of this object
            m_selectedGO.transform.position = l_newDir.transform.position;
            m_selectedGO.transform.rotation = l_newDir.transform.rotation;
            XRTwin.Data.SceneEntity l_entity = m_application.DataModel.SceneParts[m_selectedGO.GetInstanceID()];
            l_entity.RefreshTransformHandler();

            // apply change of reference for this ShapeBehaviour
            if (l_entity.TryGetBehaviour(XRTwin.Data.Feature.SHAPE, out XRTwin.Data.ShapeBehaviour l_shape))
            {
                // Stored shapes are in the object's local space, so they get the same matrix.
                // Points use MultiplyPoint, which adds translation; axes use MultiplyVector, which
                // ignores it.
                foreach (Face face in l_shape.faces)
                {
                    foreach (Shape shape in face.shapes)
                    {
                        shape.center = l_changeOfReference.MultiplyPoint(shape.center);
                        shape.axis = l_changeOfReference.MultiplyVector(shape.axis);
                        for (int i = 0; i < shape.lines.Length; i++)
                        {
                            shape.lines[i] = l_changeOfReference.MultiplyPoint(shape.lines[i]);
                        }
                    }
                }
            }


            // apply change of reference to all children
            foreach (XRTwin.Data.SceneEntity l_child in l_entity.Children)
            {
                // Children's local poses are relative to this transform, so applying the same
                // change keeps their world poses where they were.
                l_child.ScenePart.transform.localPosition =l_changeOfReference.MultiplyPoint3x4(l_child.ScenePart.transform.localPosition);
                l_child.ScenePart.transform.localRotation = l_changeOfReference.rotation*l_child.ScenePart.transform.localRotation;
                l_child.RefreshTransformHandler();
            }

            if (m_selectedGO.TryGetComponent<MeshCollider>(out MeshCollider l_meshCollider))
            {
                // Points the collider at the re-baked mesh so physics matches the moved vertices.
                l_meshCollider.sharedMesh = l_meshFilter.mesh;
            }
            m_toolsController.BackToSelection();
        }


        void HoveredNewShape(Transform p_objectTransform, Shape p_shape)
        {
            // Produces the highlight plane: the world-space center, the world-space outline
            // points, and a normal from the cross product of the edges meeting at point 1.
            Matrix4x4 l_localToWorld = p_objectTransform.localToWorldMatrix;
            Vector3 l_shapeWorldCenter = (l_localToWorld.MultiplyPoint(p_shape.center));

            m_hoveredShapeWorldPoints = ShapeUtility.RetrieveShapePoints(p_shape, p_objectTransform.gameObject);
            Vector3 l_forwardVector = Vector3.Cross(m_hoveredShapeWorldPoints[0] - m_hoveredShapeWorldPoints[1], m_hoveredShapeWorldPoints[2] - m_hoveredShapeWorldPoints[1]);
            m_destinationShapeMesh.mesh = ShapeUtility.GetPlaneMesh(m_hoveredShapeWorldPoints, l_forwardVector, l_shapeWorldCenter);
        }

    }
}
