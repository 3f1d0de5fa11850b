using XdeGeometry;
using GARTATRO.RuntimeEditor;
using System;
using System.Linq;
using UnityEngine;
using XRTwin.Data;

namespace XRTwin
{
    /// <summary>
    /// An anchor box MonoBehaviour
    /// </summary>
    public class MeasureAnchor : MonoBehaviour
    {
        [SerializeField] private SphereCollider m_collider;
        [SerializeField] private MeasureLine m_measureLine;
        [SerializeField] private float m_anchorSize;

        private bool m_isDraging;
        public GameObject AttachedGO { get; set; }
        public SceneEntity Entity { get; set; }
        public Vector3 LocalPosition { get; set; }

        /// <summary>
        /// The shape attached to this object - an object that contains a collision shape from which this anchor is attached 
        /// </summary>
        public Shape Shape { get; set; }

        /// <summary>
        /// Attached GO position 
        /// </summary>
        public Vector3 Position
        {
            get
            {
                // Without an attached object the last computed world position is returned, which
                // starts at the origin.
                if (AttachedGO != null)
                {
                    // extract the world position from the attached GO
                    m_position = AttachedGO.transform.localToWorldMatrix.MultiplyPoint(LocalPosition);
                }
                return m_position;
            }
        }

        /// <summary>
        /// Check is gizmo is being touched.
        /// </summary>
        public bool IsSelected
        {
            get { return m_isDraging; }
        }

        /// <summary>
        /// Called during the frame.
        /// </summary>
        private void Update()
        {
            // While dragging, placement is skipped so the handle is not pulled back to the old
            // attachment point mid-drag.
            if (!m_measureLine.HideMeasure && !m_isDraging)
            {
                // Screen scale keeps the handle at a constant on-screen size whatever the camera
                // distance; m_anchorSize multiplies it below.
                float scale = GraphicsUtility.GetScreenScale(Position, m_measureLine.ActiveCamera);
                Vector3 dir = (m_measureLine.Center - Position).normalized;
                // Offsets the handle from the measured point toward the line's center by half a
                // cone height, scaled like the handle, so it sits beside the point instead of
                // covering it.
                transform.position = Position + dir * (MeasureUtility.ConeHeight / 2 * scale);
                transform.localScale = new Vector3(scale, scale, scale) * m_anchorSize;
            }
        }

        /// <summary>
        /// Use this function if you want to check if move and rotate handles has been clicked.
        /// </summary>
        /// <param name="p_hit">UT of Physics.Raycast</param>
        public void OnClick(UniversalRaycastHit p_hit)
        {
            if(!m_measureLine.HideMeasure)
            {
                if (p_hit.collider == m_collider)
                {
                    // clicked
                    m_isDraging = true;

                    // Clearing Shape detaches the anchor from its old collision shape as soon as a
                    // drag starts.
                    Shape = null;

                    m_measureLine.IsEditing = true;
                }
            }
        }

        /// <summary>
        /// Use this function if you want to process dragging of move and rotate handles.
        /// </summary>
        /// <param name="p_hits">UT of Physics.Raycast</param>
        public void OnDrag(UniversalRaycastHit[] p_hits)
        {
            if (m_isDraging)
            {
                // Hits are sorted nearest first so the first hit that is not part of this measure
                // line is the closest surface under the pointer.
                p_hits = p_hits.OrderBy((p_hit) => p_hit.distance).ToArray();
                // Hits on the line's own children, including this handle, are skipped so the
                // anchor never attaches to itself.
                UniversalRaycastHit hit = p_hits.FirstOrDefault((p_hit) => !p_hit.transform.IsChildOf(m_measureLine.transform));
                // A default hit has a null transform, so an empty array or one holding only the
                // line's own parts raises no event.
                if (hit.transform != null)
                {
                    if (OnAnchorMoved != null)
                    {
                        OnAnchorMoved(m_measureLine, hit);
                    }
                }
            }
        }

        /// <summary>
        /// Use this function if you want to check when dragging is finished.
        /// </summary>
        /// <param name="p_hits">UT of Physics.Raycast</param>
        public void OnRelease(UniversalRaycastHit[] p_hits)
        {
            if (m_isDraging)
            {
                // Dragging ends here even when nothing was hit, so the anchor keeps its old
                // attachment point.
                m_isDraging = false;
                m_measureLine.IsEditing = false;

                p_hits = p_hits.OrderBy((p_hit) => p_hit.distance).ToArray();
                UniversalRaycastHit hit = p_hits.FirstOrDefault((p_hit) => !p_hit.transform.IsChildOf(m_measureLine.transform));
                if (hit.transform != null)
                {
                    if (OnAnchorChangedAttachment != null)
                    {
                        OnAnchorChangedAttachment(m_measureLine, hit);
                    }
                }
            }
        }

        public event Action<MeasureLine, UniversalRaycastHit> OnAnchorMoved;
        public event Action<MeasureLine, UniversalRaycastHit> OnAnchorChangedAttachment;

        /// <summary>
        /// Position
        /// </summary>
        private Vector3 m_position = new Vector3(0, 0, 0);
    }
}
