/*
 * Renders a mask of the main camera's view for shaders. When enabled with m_mainCamera set, it
 * creates a disabled child camera that follows the main camera. Each LateUpdate renders that
 * camera with m_maskShader into m_maskRT, sized to the main view divided by m_downscale, and
 * publishes the texture globally as _AOCullMaskTex. With fill off the culling mask is 0, so the
 * texture holds only the black clear colour. Disabling destroys the camera and the texture and
 * publishes a black texture in their place.
 */
using GARTATRO.RuntimeEditor.Controllers;
using UnityEngine;
using XRTwin.AppLogic.Scene.Cameras;
using XRTwin.PreCompiledUtils;

namespace XRTwin
{
    public class MaskCamera : MonoBehaviour
    {
        [SerializeField] private Shader m_maskShader;
        [SerializeField] private int m_downscale = 1;
        /// <summary>
        /// -1 sets every bit, so all layers are drawn when fill is on.
        /// </summary>
        [SerializeField] private LayerMask m_layers = -1;

        public Camera m_mainCamera;
        /// <summary>
        /// Replaced whenever the view size changes, so other code should read it again rather than
        /// keep a reference.
        /// </summary>
        public RenderTexture m_maskRT;

        private Camera m_maskCam;

        private bool m_fillEnabled;

        private void OnEnable()
        {
            // An early return leaves m_maskCam null, and LateUpdate then renders nothing.
            if (m_maskShader == null)
            {
                Debug.LogWarning("Mask camera : Mask Shader Missing!");
                return;
            }

            if (m_mainCamera == null)
            {
                Debug.LogWarning("Mask camera : Main Camera Missing!");
                return;
            }

            GameObject l_cameraGo = new GameObject("MaskCamera");
            l_cameraGo.transform.SetPositionAndRotation(m_mainCamera.transform.position, m_mainCamera.transform.rotation);
            l_cameraGo.transform.SetParent(m_mainCamera.transform);

            m_maskCam = l_cameraGo.AddComponent<Camera>();
            m_maskCam.clearFlags = CameraClearFlags.Color;
            m_maskCam.backgroundColor = Color.black;
            m_maskCam.cullingMask = m_fillEnabled ? m_layers : 0;
            m_maskCam.nearClipPlane = m_mainCamera.nearClipPlane;
            m_maskCam.farClipPlane = m_mainCamera.farClipPlane;
            // The camera is disabled so that it renders only through RenderWithShader in
            // LateUpdate, not in the normal camera loop.
            m_maskCam.enabled = false;

            // Starts at 1×1; the first LateUpdate resizes it to fit the view.
            m_maskRT = new RenderTexture(1, 1, 24, RenderTextureFormat.ARGBHalf);
            m_maskRT.filterMode = FilterMode.Point;
            m_maskRT.wrapMode = TextureWrapMode.Clamp;
            m_maskRT.Create();

            m_maskCam.targetTexture = m_maskRT;
        }

        private void LateUpdate()
        {
            if (m_maskCam == null || m_maskRT == null)
                return;

            // Example: a 1920×1080 view with m_downscale 2 gives 960×540. A downscale below 1
            // counts as 1, and each side stays at least 1 pixel.
            int l_targetWidth = Mathf.Max(1, m_mainCamera.pixelWidth / Mathf.Max(1, m_downscale));
            int l_targetHeight = Mathf.Max(1, m_mainCamera.pixelHeight / Mathf.Max(1, m_downscale));

            if (m_maskRT.width != l_targetWidth || m_maskRT.height != l_targetHeight)
            {
                m_maskRT.Release();
                DestroyImmediate(m_maskRT);

                m_maskRT = new RenderTexture(l_targetWidth, l_targetHeight, 24, RenderTextureFormat.ARGBHalf);
                m_maskRT.filterMode = FilterMode.Point;
                m_maskRT.wrapMode = TextureWrapMode.Clamp;
                m_maskRT.Create();
                m_maskCam.targetTexture = m_maskRT;
            }

            m_maskCam.cullingMask = m_fillEnabled ? m_layers : 0;
            // An empty replacement tag draws every visible object with m_maskShader. The culling
            // mask is applied again each frame, so SetFillEnabled takes effect on the next
            // LateUpdate.
            m_maskCam.RenderWithShader(m_maskShader, string.Empty);

            Shader.SetGlobalTexture("_AOCullMaskTex", m_maskRT);
        }

        private void OnDisable()
        {
            if (m_maskRT != null)
            {
                m_maskRT.Release();
                DestroyImmediate(m_maskRT);
                m_maskRT = null;
            }

            if (m_maskCam != null)
            {
                Destroy(m_maskCam.gameObject);
                m_maskCam = null;
            }

            Shader.SetGlobalTexture("_AOCullMaskTex", Texture2D.blackTexture);
        }

        public void SetFillEnabled(bool p_enabled)
        {
            m_fillEnabled = p_enabled;
        }
    }
}
