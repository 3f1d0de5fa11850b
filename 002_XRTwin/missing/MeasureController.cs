// XRTwin's measure tool, missing from the first commit: ToolsController's MEASURE. In MEASURE a
// click on a part sets the start anchor of a new measure (the MeasureLine prefab) and a second
// click its end anchor, the label showing the distance; hovering a measure's label shows its delete
// button, whose click removes the measure; an anchor dragged onto another part moves there. With
// the project's "snap measure" setting an anchor takes the shape under the click (a circle's
// centre, a face), and "measure detail" shows the X, Y, Z distances. The measures draw into one
// command buffer per camera of the scene, cleared each frame.
using System.Collections.Generic;
using System.Linq;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.UI;
using UnityEngine;
using UnityEngine.Rendering;
using XdeGeometry;
using XRTwin.AppLogic.Scene.Cameras;
using XRTwin.Data;
using XRTwin.Settings;

namespace XRTwin
{
    public class MeasureController : MonoBehaviour, IInteractiveTool
    {
        [SerializeField] private XRApplication m_application;
        [SerializeField] private ToolsController m_toolsController;
        [SerializeField] private SettingsController m_settingsController;
        [SerializeField] private SceneObjectController m_sceneObjectController;
        [SerializeField] private XRToggle m_measureToggle;
        [SerializeField] private MeasureLine m_measureLinePrefab;

        private readonly List<MeasureLine> m_measures = new List<MeasureLine>();
        private readonly Dictionary<Camera, CommandBuffer> m_buffers = new Dictionary<Camera, CommandBuffer>();
        private CameraRenderSettings.CommandBufferConfig m_bufferConfig;
        private MouseInteractions m_measureInteractions;
        /// <summary>The measure whose start anchor is set, waiting for the click on its end.</summary>
        private MeasureLine m_placedMeasure;
        private IViewport m_viewport;
        private bool m_snapMeasure;
        private bool m_measureDetail;

        public InteractiveTool Tool => InteractiveTool.MEASURE;

        private void Start()
        {
            m_measureInteractions = m_toolsController.GetMouseInteractions(InteractiveTool.MEASURE);
            m_measureInteractions.Click.ActionOnAllHits += OnClick;
            m_measureInteractions.Hover.ActionOnAllHits += OnHover;
            m_measureInteractions.Drag.ActionOnAllHits += OnDrag;
            m_measureInteractions.Release.ActionOnAllHits += OnRelease;
            m_toolsController.ToolChanged += OnToolChanged;
            m_settingsController.ProjectSettingsApplied += OnProjectSettings;
            m_settingsController.ProjectSettingsImported += OnProjectSettings;
            m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Entered += DeleteAllMeasures;
            m_application.SceneCameraManager.CameraSelector.DisplayedCameraChanged += OnDisplayedCameraChanged;
            m_bufferConfig = new CameraRenderSettings.CommandBufferConfig { creator = CreateBuffer, destructor = DestroyBuffer };
            m_application.SceneCameraManager.CameraRenderSettings.AddCommandBufferConfiguration(m_bufferConfig);
        }

        private void OnDestroy()
        {
            m_measureInteractions.Click.ActionOnAllHits -= OnClick;
            m_measureInteractions.Hover.ActionOnAllHits -= OnHover;
            m_measureInteractions.Drag.ActionOnAllHits -= OnDrag;
            m_measureInteractions.Release.ActionOnAllHits -= OnRelease;
            m_toolsController.ToolChanged -= OnToolChanged;
            m_settingsController.ProjectSettingsApplied -= OnProjectSettings;
            m_settingsController.ProjectSettingsImported -= OnProjectSettings;
            m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Entered -= DeleteAllMeasures;
            m_application.SceneCameraManager.CameraSelector.DisplayedCameraChanged -= OnDisplayedCameraChanged;
            m_application.SceneCameraManager.CameraRenderSettings.RemoveCommandBufferConfiguration(m_bufferConfig);
        }

        /// <summary>The measures draw in their LateUpdate: the buffers are emptied before.</summary>
        private void Update()
        {
            foreach (CommandBuffer l_buffer in m_buffers.Values)
                l_buffer.Clear();
        }

        /// <summary>Out of the modes the tool works in, the measures are hidden (and draw nothing).</summary>
        private void OnEnable() => m_measures.ForEach(p_measure => p_measure.gameObject.SetActive(true));

        private void OnDisable()
        {
            DeletePlacedMeasure();
            m_measures.ForEach(p_measure => p_measure.gameObject.SetActive(false));
            foreach (CommandBuffer l_buffer in m_buffers.Values)
                l_buffer.Clear();
        }

        #region IInteractiveTool

        public void OnViewportSpawned(IViewport p_viewport) => m_viewport = p_viewport;

        public void OnViewportDestroyed() => m_viewport = null;

        public void OnDesignEntered() { }

        public void OnDesignExited() { }

        public void OnSimulationEntered() { }

        public void OnSimulationExited() { }

        #endregion

        private void OnToolChanged(InteractiveTool p_tool)
        {
            if (p_tool == InteractiveTool.MEASURE)
            {
                m_application.CursorSkinController.ToolTipText = "1. Click the start point of the measure";
                return;
            }
            DeletePlacedMeasure();
            m_measureToggle.SetOnWithoutNotify(false);
        }

        private void OnProjectSettings(ProjectSettings p_settings)
        {
            m_snapMeasure = p_settings.CurrentGraphicsSettings.snapMeasure;
            m_measureDetail = p_settings.CurrentGraphicsSettings.measureDetail;
            m_measures.ForEach(p_measure => p_measure.ShowMeasureDetail(m_measureDetail));
        }

        private void OnDisplayedCameraChanged(CameraData p_cameraData)
        {
            m_measures.ForEach(p_measure => p_measure.ActiveCamera = ActiveCamera);
        }

        private Camera ActiveCamera
        {
            get
            {
                Camera l_displayed = m_application.SceneCameraManager.CameraSelector.DisplayedCamera.Camera;
                return l_displayed != null ? l_displayed : m_viewport?.Camera;
            }
        }

        private CommandBuffer CreateBuffer(Camera p_camera)
        {
            var l_buffer = new CommandBuffer { name = "Measures" };
            p_camera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, l_buffer);
            m_buffers[p_camera] = l_buffer;
            m_measures.ForEach(p_measure => p_measure.AddCamera(p_camera, l_buffer));
            return l_buffer;
        }

        private void DestroyBuffer(Camera p_camera, CommandBuffer p_buffer)
        {
            m_measures.ForEach(p_measure => p_measure.RemoveCamera(p_camera, p_buffer));
            m_buffers.Remove(p_camera);
            if (p_camera != null)
                p_camera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, p_buffer);
        }

        /// <summary>
        /// A click on a measure's delete button removes it, on one of its anchors starts dragging
        /// it; on a part it sets both anchors of a new measure (its end then follows the pointer),
        /// or the end of the one placed.
        /// </summary>
        private void OnClick(UniversalRaycastHit[] p_hits)
        {
            // The measure being placed is not clicked: its end goes on what is behind it.
            UniversalRaycastHit l_hit = p_hits.OrderBy(p_hit => p_hit.distance).FirstOrDefault(p_hit => m_placedMeasure == null || !p_hit.transform.IsChildOf(m_placedMeasure.transform));
            MeasureLine l_clicked = l_hit.transform == null ? null : m_measures.FirstOrDefault(p_measure => l_hit.transform.IsChildOf(p_measure.transform));
            foreach (MeasureLine l_measure in m_measures.Where(p_measure => p_measure != m_placedMeasure).ToList())
                l_measure.MeasureDeleter.OnClick(p_hits);
            if (l_hit.transform == null)
                return;
            if (l_clicked != null)
            {
                if (m_measures.Contains(l_clicked))
                {
                    l_clicked.PointStart.OnClick(l_hit);
                    l_clicked.PointEnd.OnClick(l_hit);
                }
                return;
            }
            if (m_placedMeasure == null)
            {
                m_placedMeasure = CreateMeasure();
                Attach(m_placedMeasure, true, l_hit);
                Attach(m_placedMeasure, false, l_hit);
                m_application.CursorSkinController.ToolTipText = "2. Click the end point of the measure";
                return;
            }
            Attach(m_placedMeasure, false, l_hit);
            m_placedMeasure.IsEditing = false;
            m_placedMeasure.SetupAnchor();
            m_placedMeasure = null;
            m_application.CursorSkinController.ToolTipText = "1. Click the start point of the measure";
        }

        /// <summary>The measure being placed ends on the part under the pointer; a label or delete button under it reacts.</summary>
        private void OnHover(UniversalRaycastHit[] p_hits)
        {
            foreach (MeasureLine l_measure in m_measures)
            {
                l_measure.OnHover(p_hits);
                l_measure.MeasureDeleter.OnHover(p_hits);
            }
            if (m_placedMeasure == null)
                return;
            UniversalRaycastHit l_hit = p_hits.OrderBy(p_hit => p_hit.distance).FirstOrDefault(p_hit => !m_measures.Any(p_measure => p_hit.transform.IsChildOf(p_measure.transform)));
            if (l_hit.transform != null)
            {
                m_placedMeasure.SetEndAnchorGameObject(l_hit.transform.gameObject, l_hit.transform.InverseTransformPoint(l_hit.point));
                m_placedMeasure.UpdateLineLabel();
            }
        }

        private void OnDrag(UniversalRaycastHit[] p_hits)
        {
            foreach (MeasureLine l_measure in m_measures)
            {
                l_measure.PointStart.OnDrag(p_hits);
                l_measure.PointEnd.OnDrag(p_hits);
            }
        }

        private void OnRelease(UniversalRaycastHit[] p_hits)
        {
            foreach (MeasureLine l_measure in m_measures)
            {
                l_measure.PointStart.OnRelease(p_hits);
                l_measure.PointEnd.OnRelease(p_hits);
            }
        }

        /// <summary>A new measure drawn in every camera's buffer, seen from the displayed camera; drawn while its end is placed.</summary>
        private MeasureLine CreateMeasure()
        {
            MeasureLine l_measure = Instantiate(m_measureLinePrefab, transform);
            l_measure.ActiveCamera = ActiveCamera;
            foreach (KeyValuePair<Camera, CommandBuffer> l_buffer in m_buffers)
                l_measure.AddCamera(l_buffer.Key, l_buffer.Value);
            if (m_sceneObjectController.ObjectHandlesController != null)
                l_measure.SetRuntimeSceneComponent(m_sceneObjectController);
            l_measure.ShowMeasureDetail(m_measureDetail);
            l_measure.MeasureDeleter.DeleteMeasure += DeleteMeasure;
            // A dragged anchor follows the surface under the pointer, and is attached where it is released.
            l_measure.PointStart.OnAnchorMoved += (p_line, p_hit) => Follow(p_line, true, p_hit);
            l_measure.PointEnd.OnAnchorMoved += (p_line, p_hit) => Follow(p_line, false, p_hit);
            l_measure.PointStart.OnAnchorChangedAttachment += (p_line, p_hit) => Attach(p_line, true, p_hit);
            l_measure.PointEnd.OnAnchorChangedAttachment += (p_line, p_hit) => Attach(p_line, false, p_hit);
            l_measure.IsEditing = true;
            m_measures.Add(l_measure);
            return l_measure;
        }

        private static void Follow(MeasureLine p_measure, bool p_start, UniversalRaycastHit p_hit)
        {
            Vector3 l_local = p_hit.transform.InverseTransformPoint(p_hit.point);
            if (p_start)
                p_measure.SetStartAnchorGameObject(p_hit.transform.gameObject, l_local);
            else
                p_measure.SetEndAnchorGameObject(p_hit.transform.gameObject, l_local);
            p_measure.UpdateLineLabel();
        }

        /// <summary>
        /// An anchor set where p_hit is: on the part's entity (on its shape under the hit when
        /// measures snap), or on the object hit when it is no entity's.
        /// </summary>
        private void Attach(MeasureLine p_measure, bool p_start, UniversalRaycastHit p_hit)
        {
            SceneEntity l_entity = m_application.DataModel.GetEntityFromObject(p_hit.transform.gameObject);
            Shape l_shape = m_snapMeasure && l_entity != null ? m_toolsController.ShapeDetectionController.GetShape(p_hit) : null;
            Vector3 l_local = p_hit.transform.InverseTransformPoint(p_hit.point);
            if (l_shape != null && p_start)
                p_measure.SetStartAnchorShape(l_entity, l_shape);
            else if (l_shape != null)
                p_measure.SetEndAnchorShape(l_entity, l_shape);
            else if (l_entity != null && p_start)
                p_measure.SetStartAnchorEntity(l_entity, l_local);
            else if (l_entity != null)
                p_measure.SetEndAnchorEntity(l_entity, l_local);
            else
            {
                Follow(p_measure, p_start, p_hit);
                return;
            }
            p_measure.UpdateLineLabel();
        }

        private void DeleteMeasure(MeasureLine p_measure)
        {
            m_measures.Remove(p_measure);
            if (m_placedMeasure == p_measure)
                m_placedMeasure = null;
            Destroy(p_measure.gameObject);
        }

        private void DeletePlacedMeasure()
        {
            if (m_placedMeasure != null)
                DeleteMeasure(m_placedMeasure);
        }

        private void DeleteAllMeasures()
        {
            foreach (MeasureLine l_measure in m_measures.ToList())
                DeleteMeasure(l_measure);
        }
    }
}
