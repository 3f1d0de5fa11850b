/*
 * Draws a measurement between two anchors and keeps a distance label in the middle. Each anchor is
 * attached to a scene entity, a shape on an entity, or a plain GameObject. The line and its end
 * cones are recorded every LateUpdate into command buffers held in parallel with a list of
 * cameras. Subscriptions to entity transform updates and to the position, rotation and scale
 * handle drags refresh the label; OnDestroy undoes them. Outside editing, the distance from
 * ActiveCamera to the segment decides whether the measure and the label are hidden, so
 * ActiveCamera must be set before the first LateUpdate. The anchors stay hidden until SetupAnchor
 * is called.
 */
using XdeGeometry;
using System.Collections.Generic;
using XRTwin.Data;
using Battlehub.RTHandles;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using TMPro;
using UnityEngine.Events;
using GARTATRO.Tools;
using System;
using GARTATRO.RuntimeEditor;

namespace XRTwin
{
    public class MeasureLine : MonoBehaviour
    {
        [Header("Label")]
        [SerializeField] GameObject m_labelGO;
        [SerializeField] SpriteRenderer m_backgroundLabelSprite;
        [SerializeField] SpriteRenderer m_labelSprite;
        [SerializeField] Color m_normalColor;
        [SerializeField] Color m_hoverColor;
        [SerializeField] TextMeshPro m_text;
        [SerializeField] BoxCollider m_textCollider;
        /// <summary>
        /// Length threshold between the two label formats. Lines at least this long are shown in
        /// metres, shorter ones in millimetres.
        /// </summary>
        [SerializeField] float m_minDistToMeter;
        /// <summary>
        /// Label is shown only while the camera-to-segment distance is below this factor times the
        /// line length.
        /// </summary>
        [SerializeField] float m_factorBeforeHideLabel;

        [Header("Arrow")]
        [SerializeField] Material m_lineMaterial;
        [SerializeField] Material m_coneMaterial;
        [SerializeField] Material m_selectedConeMaterial;
        /// <summary>
        /// Measure is hidden once the camera-to-segment distance exceeds this factor times the line
        /// length.
        /// </summary>
        [SerializeField] float m_factorBeforeHideMeasure;

        [Header("Delete button")]
        [SerializeField] MeasureDeleter m_measureDeleter;

        [Header("Detail")]
        [SerializeField] GameObject m_detailGo;
        [SerializeField] SpriteRenderer m_detailBackground;
        [SerializeField] TextMeshPro m_detailText;

        /// <summary>
        /// Index-matched with m_buffers: the buffer at index i receives the drawing for the camera
        /// at index i.
        /// </summary>
        List<Camera> m_cameras;
        List<CommandBuffer> m_buffers;

        [Header("Anchor")]
        [SerializeField] MeasureAnchor m_pointStart;
        [SerializeField] MeasureAnchor m_pointEnd;

        bool m_isHoveringLabel;
        /// <summary>
        /// Stays false until SetupAnchor, so LateUpdate does not toggle anchor visibility before
        /// then.
        /// </summary>
        bool m_anchorsSetup;
        SceneObjectController m_sceneController;
        public bool HideMeasure { get; private set; }
        public bool IsEditing { get; set; }
        /// <summary>
        /// True when the pointer is on the label or on the delete button, since either one keeps
        /// the button shown.
        /// </summary>
        public bool IsHoveringDelete => m_isHoveringLabel || m_measureDeleter.IsHovered;

        public MeasureAnchor PointStart => m_pointStart;
        public MeasureAnchor PointEnd => m_pointEnd;
        public MeasureDeleter MeasureDeleter => m_measureDeleter;
        Vector3 Line => m_pointEnd.Position - m_pointStart.Position;
        public Vector3 Center => m_labelGO.transform.position;
        /// <summary>
        /// True only when both anchors sit on the same non-null shape. This selects the diameter
        /// prefix on circles.
        /// </summary>
        public bool MeasureSameShape => (m_pointStart != null) &&
            (m_pointEnd != null) &&
            (m_pointStart.Shape != null) &&
            (m_pointEnd.Shape != null) &&
            (m_pointStart.Shape == m_pointEnd.Shape);

        public Camera ActiveCamera { get; set; }

        void Awake()
        {
            m_cameras = new List<Camera>();
            m_buffers = new List<CommandBuffer>();

            m_pointStart.gameObject.SetActive(false);
            m_pointEnd.gameObject.SetActive(false);

            HideMeasure = false;

            m_isHoveringLabel = false;
        }

        void LateUpdate()
        {
            // A label colour equal to the normal colour means OnHover last saw no hit on the
            // label. In that case the hover flag clears and the button fades out one step.
            if (m_labelSprite.color == m_normalColor && !m_measureDeleter.IsHovered)
            {
                m_isHoveringLabel = false;
                m_measureDeleter.UpdateFadeOut();
            }

            // A mismatch means the index pairing is broken, so nothing is drawn this frame.
            if (m_cameras.Count != m_buffers.Count)
            {
                Debug.LogError("Not same number of camera and buffer");
                return;
            }

            // The anchors are out of sync when their active state equals HideMeasure. This uses
            // the previous frame's HideMeasure, because UpdateMeasureLine recomputes it below.
            if (m_anchorsSetup && m_pointStart.gameObject.activeSelf == HideMeasure)
            {
                m_pointStart.gameObject.SetActive(!HideMeasure);
                m_pointEnd.gameObject.SetActive(!HideMeasure);
            }

            // While editing, the line is always drawn, and HideMeasure and label visibility stay
            // frozen at their last values.
            if (IsEditing)
            {
                DrawMeasure();
                return;
            }

            UpdateMeasureLine();
        }

        /// <summary>
        /// Unsubscribes from both anchor entities and all three handle drags, so a destroyed line
        /// is not called back.
        /// </summary>
        void OnDestroy()
        {
            if (m_pointStart != null && m_pointStart.Entity != null) m_pointStart.Entity.TransformUpdated -= UpdateLineLabel;
            if (m_pointEnd != null && m_pointEnd.Entity != null) m_pointEnd.Entity.TransformUpdated -= UpdateLineLabel;
            if (m_sceneController != null && m_sceneController.ObjectHandlesController != null)
            {
                m_sceneController.ObjectHandlesController.PositionHandle.Drag.RemoveListener(UpdateLineLabel);
                m_sceneController.ObjectHandlesController.RotationHandle.Drag.RemoveListener(UpdateLineLabel);
                m_sceneController.ObjectHandlesController.ScaleHandle.Drag.RemoveListener(UpdateLineLabel);
            }
        }

        void UpdateMeasureLine()
        {
            Vector3 cameraPosition = ActiveCamera.transform.position;
            float dist = DistancePointLine(cameraPosition, m_pointStart.Position, m_pointEnd.Position);
            // The threshold scales with the line length. With length 2 and
            // m_factorBeforeHideMeasure 5, the measure hides once the camera is more than 10 units
            // from the segment.
            HideMeasure = dist > m_factorBeforeHideMeasure * Line.magnitude;
            m_labelGO.SetActive(dist < m_factorBeforeHideLabel * Line.magnitude);

            if (!HideMeasure)
            {
                DrawMeasure();
            }
        }

        void DrawMeasure()
        {
            for (int i = 0; i < m_cameras.Count; i++)
            {
                // Both cone calls take both endpoints, presumably to orient each cone along the
                // line. A selected anchor's cone uses the selected material.
                MeasureUtility.DrawMeasureLine(m_pointStart.Position, m_pointEnd.Position, m_buffers[i], m_lineMaterial);
                MeasureUtility.DrawMeasureConeStart(m_pointStart.Position, m_pointEnd.Position, m_cameras[i], m_buffers[i], m_pointStart.IsSelected ? m_selectedConeMaterial : m_coneMaterial);
                MeasureUtility.DrawMeasureConeEnd(m_pointStart.Position, m_pointEnd.Position, m_cameras[i], m_buffers[i], m_pointEnd.IsSelected ? m_selectedConeMaterial : m_coneMaterial);
            }
        }
        /// <summary>
        /// The optional parameter lets this method subscribe directly to the handle drag events as
        /// well as to the entity transform updates.
        /// </summary>
        public void UpdateLineLabel(BaseHandle p_handle = null)
        {
            m_labelGO.transform.position = (m_pointStart.Position + m_pointEnd.Position) / 2;


            float bgSize;
            
            // Squared lengths are compared so no square root is needed for the choice.
            if (Line.sqrMagnitude >= m_minDistToMeter * m_minDistToMeter)
            {
                if (m_text != null)
                {
                    // Example: a line (0.3, 0.4, 0) with m_minDistToMeter 0.1 reads "0.500 m",
                    // which is 7 characters. Between two points on the same circle it gets a "Ø "
                    // prefix.
                    m_text.text = Line.magnitude.ToString("F3") + " m";

                    if (MeasureSameShape && m_pointStart.Shape.type == Shape.Type.CIRCLE)
                    {
                        m_text.text = "Ø " + m_text.text;
                    }
                }

                if (m_detailText != null)
                {
                    // Shows each axis component as an absolute value, so direction along an axis
                    // is not shown.
                    m_detailText.text = "X : " + Mathf.Abs(Line.x).ToString("F3") + "  Y : " + Mathf.Abs(Line.y).ToString("F3") + "  Z : " + Mathf.Abs(Line.z).ToString("F3");
                }

                // The background width grows with the text length: 7 characters × 0.2 gives 1.4.
                bgSize = 0.2f * m_text.text.Length;
            }
            else
            {
                if (m_text != null)
                {
                    // The same (0.3, 0.4, 0) line with m_minDistToMeter 1 reads "500 mm", so
                    // bgSize below is 6 × 0.25 = 1.5.
                    m_text.text = Mathf.Round((Line.magnitude * 1000)).ToString() + " mm";

                    if (MeasureSameShape && m_pointStart.Shape.type == Shape.Type.CIRCLE)
                    {
                        m_text.text = "Ø " + m_text.text;
                    }
                }

                if (m_detailText != null)
                {
                    m_detailText.text = "X : " + Mathf.Round((Mathf.Abs(Line.x) * 1000)).ToString() + "  Y : " + Mathf.Round((Mathf.Abs(Line.y) * 1000)).ToString() + "  Z : " + Mathf.Round((Mathf.Abs(Line.z) * 1000)).ToString();
                }

                bgSize = 0.25f * m_text.text.Length;
            }

            // The label sprite is 0.05 narrower and 0.05 lower than its background.
            m_backgroundLabelSprite.size = new Vector2(bgSize, 0.4f);
            m_labelSprite.size = new Vector2(bgSize - 0.05f, 0.35f);
            m_detailBackground.size = new Vector2(0.1f * m_detailText.text.Length, 0.25f);

        }
        public void SetStartAnchorEntity(SceneEntity p_entity, Vector3 p_localposition)
        {
            // The previous entity is unsubscribed first, so repeated calls never stack handlers.
            // With a null entity the method then returns with the old entity left in place but
            // unsubscribed.
            if (m_pointStart.Entity != null)
            {
                m_pointStart.Entity.TransformUpdated -= UpdateLineLabel;
            }

            if (p_entity == null) return;

            m_pointStart.Entity = p_entity;
            m_pointStart.AttachedGO = p_entity.ScenePart;
            m_pointStart.LocalPosition = p_localposition;
            m_pointStart.Shape = null;

            // Clearing this anchor's shape makes the shapes differ, so the other anchor returns to
            // its shape's centre if it had been snapped to an edge.
            ResetMeasureSameShape();

            m_pointStart.Entity.TransformUpdated += UpdateLineLabel;
        }
        public void SetStartAnchorShape(SceneEntity p_entity, Shape p_shape)
        {
            if (m_pointStart.Entity != null)
            {
                m_pointStart.Entity.TransformUpdated -= UpdateLineLabel;
            }

            if (p_entity == null || p_shape == null) return;

            m_pointStart.Entity = p_entity;
            m_pointStart.AttachedGO = p_entity.ScenePart;
            // Starts at the shape centre. CheckMeasureSameShape then moves both anchors onto the
            // shape if the end anchor is on the same one.
            m_pointStart.LocalPosition = p_shape.center;
            m_pointStart.Shape = p_shape;

            CheckMeasureSameShape();

            m_pointStart.Entity.TransformUpdated += UpdateLineLabel;
        }
        public void SetStartAnchorGameObject(GameObject p_gameObject, Vector3 p_localposition)
        {
            if (m_pointStart.Entity != null)
            {
                m_pointStart.Entity.TransformUpdated -= UpdateLineLabel;
            }

            if (p_gameObject == null) return;

            // Without an entity there is no transform subscription, so the label is refreshed only
            // by handle drags or other calls.
            m_pointStart.Entity = null;
            m_pointStart.AttachedGO = p_gameObject;
            m_pointStart.LocalPosition = p_localposition;
            m_pointStart.Shape = null;

            ResetMeasureSameShape();
        }
        public void SetEndAnchorEntity(SceneEntity p_entity, Vector3 p_localposition)
        {
            if (m_pointEnd.Entity != null)
            {
                m_pointEnd.Entity.TransformUpdated -= UpdateLineLabel;
            }

            if (p_entity == null) return;

            m_pointEnd.Entity = p_entity;
            m_pointEnd.AttachedGO = p_entity.ScenePart;
            m_pointEnd.LocalPosition = p_localposition;
            m_pointEnd.Shape = null;

            ResetMeasureSameShape();

            m_pointEnd.Entity.TransformUpdated += UpdateLineLabel;
        }
        public void SetEndAnchorShape(SceneEntity p_entity, Shape p_shape)
        {
            if (m_pointEnd.Entity != null)
            {
                m_pointEnd.Entity.TransformUpdated -= UpdateLineLabel;
            }

            if (p_entity == null || p_shape == null) return;

            m_pointEnd.Entity = p_entity;
            m_pointEnd.AttachedGO = p_entity.ScenePart;
            m_pointEnd.LocalPosition = p_shape.center;
            m_pointEnd.Shape = p_shape;

            CheckMeasureSameShape();

            m_pointEnd.Entity.TransformUpdated += UpdateLineLabel;
        }
        public void SetEndAnchorGameObject(GameObject p_gameObject, Vector3 p_localposition)
        {
            if (m_pointEnd.Entity != null)
            {
                m_pointEnd.Entity.TransformUpdated -= UpdateLineLabel;
            }

            if (p_gameObject == null) return;

            m_pointEnd.Entity = null;
            m_pointEnd.AttachedGO = p_gameObject;
            m_pointEnd.LocalPosition = p_localposition;
            m_pointEnd.Shape = null;

            ResetMeasureSameShape();
        }
        /// <summary>
        /// Adds UpdateLineLabel as a listener on all three handles. OnDestroy removes these
        /// listeners through the stored controller.
        /// </summary>
        public void SetRuntimeSceneComponent(SceneObjectController p_sceneController)
        {
            m_sceneController = p_sceneController;
            p_sceneController.ObjectHandlesController.PositionHandle.Drag.AddListener(UpdateLineLabel);
            p_sceneController.ObjectHandlesController.RotationHandle.Drag.AddListener(UpdateLineLabel);
            p_sceneController.ObjectHandlesController.ScaleHandle.Drag.AddListener(UpdateLineLabel);
        }

        public void SetBillboardVRCamera(Camera p_vrCamera)
        {

            // Only billboards found under this object get the VR camera as an extra forward-facing
            // camera. GetComponentsInChildren skips inactive children by default.
            foreach (var billboard in GetComponentsInChildren<Billboard>().ToList())
            {
                billboard.OtherCameras.Add(new CameraBillboard {camera = p_vrCamera, type = BillboardType.DirectionForward});
            }
        }

        /// <summary>
        /// A null or already-registered camera is ignored. Otherwise the buffer is appended at the
        /// same index as its camera.
        /// </summary>
        public void AddCamera(Camera p_camera, CommandBuffer p_buffer)
        {
            if (p_camera == null) return;
            if (m_cameras.Contains(p_camera)) return;

            m_cameras.Add(p_camera);
            m_buffers.Add(p_buffer);
        }
        /// <summary>
        /// Camera and buffer are removed by value independently. Passing a pair that does not match
        /// leaves the counts unequal, and LateUpdate then stops drawing.
        /// </summary>
        public void RemoveCamera(Camera p_camera, CommandBuffer p_commandBuffer)
        {
            m_cameras.Remove(p_camera);
            m_buffers.Remove(p_commandBuffer);
        }
        public void RemoveAllCamera()
        {
            m_cameras.Clear();
            m_buffers.Clear();
        }

        public void OnHover(UniversalRaycastHit[] p_hits)
        {
            if (IsEditing) return;

            // Same membership test as the delete button, but against the label collider.
            if (p_hits.FirstOrDefault((p_hit) => p_hit.collider == m_textCollider).collider == m_textCollider)
            {
                m_isHoveringLabel = true;

                m_measureDeleter.UpdateFadeIn();
                m_labelSprite.color = m_hoverColor;
            }
            else
            {
                // The hover flag is not cleared here. LateUpdate clears it once it sees the normal
                // colour.
                m_labelSprite.color = m_normalColor;
            }
        }
        public void ShowMeasureDetail(bool p_showDetail)
        {
            m_detailGo.SetActive(p_showDetail);
        }
        public void SetupAnchor()
        {
            m_anchorsSetup = true;
            m_pointStart.gameObject.SetActive(true);
            m_pointEnd.gameObject.SetActive(true);
        }
        /// <summary>
        /// Returns the distance from a point to the closest point on the segment, not on the
        /// infinite line. Example: with start (0,0,0), end (2,0,0) and point (3,1,0), the
        /// projection 3 clamps to 2, so the result is √2 ≈ 1.414.
        /// </summary>
        float DistancePointLine(Vector3 p_point, Vector3 p_lineStart, Vector3 p_lineEnd)
        {
            //Get heading
            Vector3 heading = (p_point - p_lineStart);
            Vector3 direction = (p_lineEnd - p_lineStart);
            float magnitudeMax = direction.magnitude;
            // A near-zero segment is left unnormalised. The clamp range then collapses to about
            // zero, so the result is the distance to the start point.
            if (magnitudeMax > 1E-06f) direction /= magnitudeMax;

            //Do projection from the point but clamp it
            float dotP = Mathf.Clamp(Vector3.Dot(direction, heading), 0f, magnitudeMax);
            // Nearest point on the segment minus the query point.
            return Vector3.Magnitude(p_lineStart + direction * dotP - p_point);
        }

        void CheckMeasureSameShape()
        {
            // This runs only right after one anchor received a non-null shape, so equal shapes
            // here are never both null.
            if (m_pointStart.Shape == m_pointEnd.Shape)
            {
                switch (m_pointStart.Shape.type)
                {
                    case Shape.Type.AXIS:
                        // On an axis the anchors move to the first two entries of lines.
                        m_pointStart.LocalPosition = m_pointStart.Shape.lines[0];
                        m_pointEnd.LocalPosition = m_pointEnd.Shape.lines[1];
                        break;
                    case Shape.Type.PLANE:
                        // Planes are snapped only when lines holds exactly 5 entries. Otherwise
                        // the anchors stay at the centre.
                        if (m_pointStart.Shape.lines.Length == 5)
                        {
                            m_pointStart.LocalPosition = m_pointStart.Shape.lines[0];
                            m_pointEnd.LocalPosition = m_pointEnd.Shape.lines[1];
                        }
                        break;
                    case Shape.Type.CIRCLE:
                        m_pointStart.LocalPosition = m_pointStart.Shape.lines[0];
                        // The end point is the start point moved 2r toward the centre. Example:
                        // centre (0,0,0), radius 1 and lines[0] = (1,0,0) give (-1,0,0), the
                        // opposite point.
                        m_pointEnd.LocalPosition = m_pointEnd.Shape.lines[0] + (m_pointEnd.Shape.center - m_pointEnd.Shape.lines[0]).normalized * (m_pointEnd.Shape.radius * 2f);
                        break;
                }
            }
        }
        void ResetMeasureSameShape()
        {
            // Anchors on different shapes return to their shape centres, which undoes any snap
            // made by CheckMeasureSameShape.
            if (m_pointStart.Shape != m_pointEnd.Shape)
            {
                if (m_pointStart.Shape != null) m_pointStart.LocalPosition = m_pointStart.Shape.center;
                if (m_pointEnd.Shape != null) m_pointEnd.LocalPosition = m_pointEnd.Shape.center;
            }
        }
    }
}
