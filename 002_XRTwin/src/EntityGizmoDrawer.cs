/*
 * Shows a joint gizmo for each rigid body in the current selection while a viewport exists. When a
 * viewport spawns, a GizmoController is added to this object if there is none, and the code
 * subscribes to selection and data changes. Each of those events clears all gizmos and rebuilds
 * one per selected rigid body from its part type, center, axis and limits. When the viewport is
 * destroyed, the gizmos are cleared, the events are dropped and the controller is destroyed; the
 * next spawn adds it again.
 */
using GARTATRO.RuntimeEditor;
using System.Linq;
using UnityEngine;
using static RalmeTor.Studio.KinematicsManager;
using XRTwin.AppLogic.Scene.Cameras;
using XRTwin.Data;

namespace XRTwin
{
    public class EntityGizmoDrawer : MonoBehaviour
    {
        [SerializeField]
        private XRApplication m_application;
        [SerializeField]
        private ViewportController m_viewportController;

        /// <summary>
        /// Created on a viewport spawn and destroyed with the viewport. Once the destroy has taken
        /// effect, Unity's null comparison reports it as null, so a later spawn adds a fresh one.
        /// </summary>
        private GizmoController m_gizmoController;

        private void Start()
        {
            // Only viewport events are subscribed here. Selection and data events wait for a
            // viewport, so RefreshGizmo is only reached after the controller has been created.
            m_viewportController.ViewportSpawned += OnViewportSpawned;
            m_viewportController.ViewportDestroyed += OnViewportDestroyed;
        }

        private void OnDestroy()
        {
            m_viewportController.ViewportSpawned -= OnViewportSpawned;
            m_viewportController.ViewportDestroyed -= OnViewportDestroyed;
        }

        private void OnViewportSpawned(IViewport p_viewport)
        {
            if(m_gizmoController == null)
            {
                m_gizmoController = gameObject.AddComponent<GizmoController>();
            }
            
            // Removing before adding keeps exactly one subscription when several viewports spawn
            // in a row. Removing a handler that was never added does nothing.
            m_application.DataModel.Selection.SelectionChanged -= OnSelectionChanged;
            m_application.DataModel.DataUpdated -= OnDataUpdated;
            m_application.DataModel.Selection.SelectionChanged += OnSelectionChanged;
            m_application.DataModel.DataUpdated += OnDataUpdated;
            // Draws gizmos for whatever is already selected when the viewport appears.
            RefreshGizmo();
        }

        private void OnViewportDestroyed()
        {
            // Gizmos are cleared before the controller is destroyed, and the data events are
            // dropped so that no refresh reaches the destroyed controller.
            m_gizmoController.RemoveAllGizmos();
            m_application.DataModel.Selection.SelectionChanged -= OnSelectionChanged;
            m_application.DataModel.DataUpdated -= OnDataUpdated;
            Destroy(m_gizmoController);
        }

        private void OnDataUpdated(Entity p_obj)
        {
            RefreshGizmo();
        }

        private void OnSelectionChanged()
        {
            RefreshGizmo();
        }

        /// <summary>
        /// Fixed, NONE and MOBILE parts get no gizmo; any part type not listed here falls through with
        /// the default gizmo type.
        /// </summary>
        private void DrawGizmo(RigidBodyEntity p_Entity)
        {
            Gizmo gizmoToDraw = new Gizmo();
            // Setup the gizmo type.
            switch (p_Entity.RigidBodyHandler.PartType)
            {
                case PartType.HINGE:
                    {
                        gizmoToDraw.GizmoType = Gizmo.GizmoTypes.Rotation;
                        break;
                    }
                case PartType.PRISMATIC:
                    {
                        gizmoToDraw.GizmoType = Gizmo.GizmoTypes.Translation;
                        break;
                    }
                case PartType.MAPPED:
                    {
                        // A MAPPED part with neither mimic flag keeps the new Gizmo's default
                        // type. With both flags set, Translation wins because it is checked last.
                        if (p_Entity.RigidBodyHandler.IsMimicHinge)
                        {
                            gizmoToDraw.GizmoType = Gizmo.GizmoTypes.Rotation;
                        }

                        if (p_Entity.RigidBodyHandler.IsMimicPrismatic)
                        {
                            gizmoToDraw.GizmoType = Gizmo.GizmoTypes.Translation;
                        }

                        break;
                    }
                case PartType.BALL:
                    {
                        gizmoToDraw.GizmoType = Gizmo.GizmoTypes.Pivot;
                        break;
                    }
                case PartType.HELICAL:
                    {
                        gizmoToDraw.GizmoType = Gizmo.GizmoTypes.Screw;
                        break;
                    }
                case PartType.FIXED:
                case PartType.NONE:
                case PartType.MOBILE:
                    {                        
                        return;
                    }
            }

            // A reference transform takes priority as the parent. Otherwise the part's own
            // transform is the parent, and Center is rescaled only when a part parent exists.
            Transform referenceTransform = p_Entity.RigidBodyHandler.ReferenceTransform;
            if (referenceTransform != null)
            {
                gizmoToDraw.Parent = referenceTransform;
                var referenceScale = referenceTransform.lossyScale;
                // Center is divided component by component by the reference's world scale. For
                // lossyScale (2, 2, 0.5) and Center (4, 1, 1), the gizmo center is (2, 0.5, 2).
                gizmoToDraw.Center = Vector3.Scale(new Vector3(1.0f / referenceScale.x, 1.0f / referenceScale.y, 1.0f / referenceScale.z), p_Entity.RigidBodyHandler.Center);
            }
            else
            {
                
                Transform partParentTransform = p_Entity.RigidBodyHandler.PartParent;
                if (partParentTransform != null)
                {
                    gizmoToDraw.Parent = p_Entity.RigidBodyHandler.TransformHandler.Transform;
                    var partParentScale = partParentTransform.lossyScale;
                    // The same rescaling, but it uses the part parent's world scale while the
                    // gizmo is parented to the part's own transform.
                    gizmoToDraw.Center = Vector3.Scale(new Vector3(1.0f / partParentScale.x, 1.0f / partParentScale.y, 1.0f / partParentScale.z), p_Entity.RigidBodyHandler.Center);
                }
                else
                {
                    gizmoToDraw.Parent = p_Entity.RigidBodyHandler.TransformHandler.Transform;
                    gizmoToDraw.Center = p_Entity.RigidBodyHandler.Center;
                }
                
            }

            gizmoToDraw.Axis = p_Entity.RigidBodyHandler.Axis;
            gizmoToDraw.useMinLimit = p_Entity.RigidBodyHandler.UseAxisMinValue;
            gizmoToDraw.useMaxLimit = p_Entity.RigidBodyHandler.UseAxisMaxValue;

            if (p_Entity.RigidBodyHandler.PartType == PartType.HELICAL)
            {
                // Helical limits become linear travel. With ScrewValue 2 and MinAxisValue 720000,
                // the limit is 2 * 720000 / 360000 = 4, which is two turns of a lead of 2.
                gizmoToDraw.MinLimit = (p_Entity.RigidBodyHandler.ScrewValue * p_Entity.RigidBodyHandler.MinAxisValue) / 360000f;
                gizmoToDraw.MaxLimit = (p_Entity.RigidBodyHandler.ScrewValue * p_Entity.RigidBodyHandler.MaxAxisValue) / 360000f; //lead (mm) * angle (degree * 1000)
            }
            else
            {
                gizmoToDraw.MinLimit = p_Entity.RigidBodyHandler.MinAxisValue;
                gizmoToDraw.MaxLimit = p_Entity.RigidBodyHandler.MaxAxisValue;
            }

            //the gizmo controller uses this tangent direction to construct the options coordinate system
            if (gizmoToDraw.GizmoType == Gizmo.GizmoTypes.Rotation)
            {
                //for hinge and flexible hinged joint, the axis reference point is always the center
                Vector3 centerToAxisRef = -p_Entity.RigidBodyHandler.Center;

                //first we try to find the tangential component of the axis reference w.r.t the rotation axis
                gizmoToDraw.TangentDirection = ComputeTangentialComponent(p_Entity.RigidBodyHandler.Axis, centerToAxisRef);

                //if the rotation axis is the same as the direction from the rotation center to the axis reference, fall back to the up direction, then to the right direction
                if (gizmoToDraw.TangentDirection == Vector3.zero)
                {
                    // A zero tangent means the axis is parallel to the direction toward the axis
                    // reference, or that Center is zero.
                    gizmoToDraw.TangentDirection = Vector3.up;

                    // Axis was copied from the handler above, so this tests whether the rotation
                    // axis is parallel to world up; if it is, right is used instead.
                    if (ComputeTangentialComponent(gizmoToDraw.Axis, gizmoToDraw.TangentDirection) == Vector3.zero)
                    {
                        gizmoToDraw.TangentDirection = Vector3.right;
                    }
                }
            }

            // The handler's reference position is narrowed to float before the finished
            // description is handed to the controller.
            gizmoToDraw.ReferenceOffset = (float)p_Entity.RigidBodyHandler.ReferencePosition;
            m_gizmoController.DrawGizmo(gizmoToDraw);
        }

        /// <summary>
        /// Removes from v its component along direction and normalizes the rest. For direction (0,
        /// 1, 0) and v (3, 4, 0), the dot is 4 and the result is (1, 0, 0). The whole parallel part
        /// is removed only if direction has unit length. Unity's normalized returns the zero vector
        /// when the remainder is very small, which the caller uses to detect parallel or zero
        /// input.
        /// </summary>
        private static Vector3 ComputeTangentialComponent(Vector3 direction, Vector3 v)
        {
            float normalProj = Vector3.Dot(direction, v);
            return (v - direction * normalProj).normalized;
        }

        private void RefreshGizmo()
        {
            // Clearing first makes the gizmos shown match the current selection instead of
            // building up across refreshes.
            m_gizmoController.RemoveAllGizmos();
            
            // ToList copies the selection before drawing. Entities that are not rigid bodies are
            // skipped, and each rigid body gets at most one gizmo.
            foreach (var entity in m_application.DataModel.Selection.Entities.ToList())
            {
                if (entity.EntityType == EntityType.RIGIDBODY)
                {
                    DrawGizmo(entity as RigidBodyEntity);
                }
            }
        }
    }
}
