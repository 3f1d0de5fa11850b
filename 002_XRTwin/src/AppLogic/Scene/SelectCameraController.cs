/*
 * Attaches an outline-drawing camera as a child of each scene camera that the camera selector
 * reports as active, and keeps it matched to its parent. m_instances maps each active scene camera
 * to its select camera. Selector changes add and destroy entries, LateUpdate copies the projection
 * mode every frame, and a viewport resize resynchronizes all copied settings. Outline color, width
 * and hidden alpha are pushed to shaders as global values.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using XRTwin.AppLogic.Scene.Cameras;

namespace XRTwin.AppLogic.Scene
{
    public class SelectCameraController : MonoBehaviour
    {
        [SerializeField]
        private Camera m_selectCameraPrefab;
        [Header("Outline shader")]
        [SerializeField] private float m_outlineSize = 4;
        [SerializeField] private Color m_outlineColor = new Color(1f, 0.3490196f, 0f, 0.05098039f);
        [Range(0f, 1f)]
        [SerializeField] private float m_alphaWhenHidden = 0.7f;

        [Header("References")]
        [SerializeField] private XRApplication m_application;
        [SerializeField] private ViewportController m_viewportController;
        [SerializeField]
        private Shader m_outlineShader;

        /// <summary>
        /// Only used to subscribe to CameraResized, and replaced by each newly spawned viewport.
        /// </summary>
        private IViewport m_viewport;

        /// <summary>
        /// Key is a scene camera and value is the select camera instantiated under it, so there is
        /// at most one select camera per scene camera.
        /// </summary>
        private Dictionary<Camera, Camera> m_instances;

        /// <summary>
        /// Property ids are resolved once and reused for every global shader write.
        /// </summary>
        private static readonly int OutlineColor = Shader.PropertyToID("_OutlineColor");
        private static readonly int OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        private static readonly int AlphaWhenHidden = Shader.PropertyToID("_AlphaWhenHidden");

        private void Awake()
        {
            m_instances = new Dictionary<Camera, Camera>();
        }

        private void OnEnable()
        {
            // The globals are set here and again in OnValidate, so inspector edits take effect
            // without re-enabling the component.
            Shader.SetGlobalColor(OutlineColor, m_outlineColor);
            Shader.SetGlobalFloat(OutlineWidth, m_outlineSize);
            Shader.SetGlobalFloat(AlphaWhenHidden, m_alphaWhenHidden);
            m_application.SceneCameraManager.CameraSelector.ActivatedCameraChanged += OnActivatedCameraChanged;
            m_application.SceneCameraManager.CameraSelector.Reset += OnSelectorReset;
            m_viewportController.ViewportSpawned += OnViewportSpawned;
            m_viewportController.ViewportDestroyed += OnViewportDestroyed;
        }

        private void OnDisable()
        {
            m_application.SceneCameraManager.CameraSelector.ActivatedCameraChanged -= OnActivatedCameraChanged;
            m_application.SceneCameraManager.CameraSelector.Reset -= OnSelectorReset;
            m_viewportController.ViewportSpawned -= OnViewportSpawned;
            m_viewportController.ViewportDestroyed -= OnViewportDestroyed;
        }

        private void OnValidate()
        {
            Shader.SetGlobalColor(OutlineColor, m_outlineColor);
            Shader.SetGlobalFloat(OutlineWidth, m_outlineSize);
            Shader.SetGlobalFloat(AlphaWhenHidden, m_alphaWhenHidden);
        }

        private void LateUpdate()
        {
            // Only the projection mode and orthographic size are copied each frame; field of view,
            // rect and the rest are copied only on creation and on resize.
            foreach (var v_pair in m_instances)
            {
                v_pair.Deconstruct(out var v_camera, out var v_selectCamera);
                v_selectCamera.orthographic = v_camera.orthographic;
                
                if (v_selectCamera.orthographic)
                {
                    v_selectCamera.orthographicSize = v_camera.orthographicSize;
                }
            }
        }

        private void OnViewportSpawned(IViewport p_viewport)
        {
            m_viewport = p_viewport;
            m_viewport.CameraResized += OnCameraResized;
        }

        private void OnViewportDestroyed()
        {
            m_viewport = null;
        }

        private void OnCameraResized()
        {
            foreach (var v_pair in m_instances)
            {
                v_pair.Deconstruct(out var v_camera, out var v_selectCamera);
                SyncCameras(v_camera, v_selectCamera);
            }
        }
        
        private void ClearInstances(List<Camera> p_camerasToKeep)
        {
            // Keys are copied first because ClearEntry removes entries from the dictionary, which
            // would break an enumeration of m_instances itself.
            var v_oldCameras = m_instances.Keys.ToList();
            for (int i = 0; i < v_oldCameras.Count; ++i)
            {
                var v_camera = v_oldCameras[i];
                if (!p_camerasToKeep.Contains(v_camera))
                {
                    ClearEntry(v_camera);
                }
            }
        }

        private void ClearEntry(Camera p_camera)
        {
            // The select camera's GameObject is destroyed before its entry is removed; ClearEntry
            // assumes the key is present.
            Destroy(m_instances[p_camera].gameObject);
            m_instances.Remove(p_camera);
        }

        private void OnActivatedCameraChanged(IReadOnlyCollection<CameraData> p_data)
        {
            // Example: with instances for A and B and received cameras B and C, A's select camera
            // is destroyed, B's is kept and logged, and a new one is created for C.
            var v_receivedCameras = p_data.Select(p_cameraData => p_cameraData.Camera).ToList();
            ClearInstances(v_receivedCameras);
            
            foreach (var v_camera in v_receivedCameras)
            {
                if (m_instances.ContainsKey(v_camera))
                {
                    Debug.Log($"[{GetType().Name}] OnCameraActivated, select camera already attached nothing to do.");
                    continue;
                }

                InstantiateSelectCamera(v_camera);
            }
        }

        private void OnSelectorReset()
        {
            // An empty keep-list makes ClearInstances destroy every select camera.
            ClearInstances(new List<Camera>());
        }

        private void InstantiateSelectCamera(Camera p_parent)
        {
            // Parenting under the scene camera's transform makes the select camera follow that
            // camera's position and rotation.
            Camera v_selectCamera = Instantiate(m_selectCameraPrefab, p_parent.transform);
            SyncCameras(p_parent, v_selectCamera);
            
            // With no replacement tag, the select camera renders through the outline shader
            // instead of the scene's own materials.
            v_selectCamera.SetReplacementShader(m_outlineShader, null);
            
            m_instances.Add(p_parent, v_selectCamera);
        }
        
        private void SyncCameras(Camera p_target, Camera p_select)
        {
            // Half a depth step above the parent, so it renders right after it: a parent at depth
            // 1 gives 1.5, which still renders before a camera at depth 2.
            p_select.depth = p_target.depth + 0.5f;
            p_select.fieldOfView = p_target.fieldOfView;
            p_select.orthographic = p_target.orthographic;
            p_select.orthographicSize = p_target.orthographicSize;
            // Sharing rect and target display keeps the outline over the same screen area as the
            // parent's image.
            p_select.rect = p_target.rect;
            p_select.targetDisplay = p_target.targetDisplay;
            p_select.stereoTargetEye = p_target.stereoTargetEye;
        }
    }
}
