/*
 * Mirrors what the attached camera renders into a RawImage. A command buffer that runs after
 * everything the camera draws blits the camera's target texture into a screen-sized RenderTexture,
 * which the image shows. EnableCommandBuffer builds that pipeline and starts listening to the size
 * emitter, TryResize rebuilds it when the screen size has changed, and DisableCommandBuffer tears
 * it down. The camera is enabled only while copying.
 */
using GARTATRO.RuntimeEditor;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace XRTwin
{
    [RequireComponent(typeof(Camera))]
    public class CopyCamera : MonoBehaviour
    {
        /// <summary>
        /// Minimum number of seconds between two screen size checks in TryResize.
        /// </summary>
        private const float POLLING_STEP = 0.5f;
        //--

        [SerializeField] private ContentSizeEmitter m_sizeEmitter;

        private Camera m_camera;
        private bool m_isCopying;
        //--
        private RawImage m_image;
        private CommandBuffer m_cmdBuffer;
        private float m_lastPollTime;
        /// <summary>
        /// Set when TryResize was deferred and cleared once a check actually runs.
        /// </summary>
        private bool m_resizePending;
        /// <summary>
        /// Screen size the current texture was created with; it stays -1 until EnableCommandBuffer
        /// runs.
        /// </summary>
        private int m_screenWidth;
        private int m_screenHeight;
        public RawImage Image { get { return m_image; } }

        //--

        private void Awake()
        {
            m_camera = GetComponent<Camera>();
            m_isCopying = false;
            //--
            m_image = null;
            m_cmdBuffer = null;
            m_screenWidth = -1;
            m_screenHeight = -1;
        }

        private void OnEnable()
        {
            // Copy camera is independant of selection, so update its enable state when this object is activated
            m_camera.enabled = m_isCopying;
        }

        /// <summary>
        /// Rechecks a resize that TryResize dropped inside POLLING_STEP, as no later event may come.
        /// </summary>
        private void Update()
        {
            if (m_resizePending) TryResize(null);
        }

        public void EnableCommandBuffer(RawImage p_output)
        {
            if (m_isCopying)
            {
                Debug.LogError("[" + GetType().Name + "] Already enabled");
                return;
            }

            // The screen size and the image must be set before CreateCommandBuffer, which sizes
            // the texture from them and writes into the image.
            m_screenWidth = Screen.width;
            m_screenHeight = Screen.height;
            m_lastPollTime = Time.time;
            //--
            m_image = p_output;
            CreateCommandBuffer();
            //--
            m_isCopying = true;
            m_camera.enabled = m_isCopying;
            // Subscribed only after the buffer and texture exist, since TryResize rebuilds them.
            m_sizeEmitter.DimensionsChanged += TryResize;
        }

        public void DisableCommandBuffer()
        {
            if (!m_isCopying)
            {
                Debug.LogWarning("[" + GetType().Name + "] Not enabled");
                return;
            }

            // Unsubscribed first so no rebuild runs during teardown. A pending flag left set is
            // ignored, because TryResize returns early once copying stops.
            m_sizeEmitter.DimensionsChanged -= TryResize;
            //--
            RenderTexture oldTarget = m_image.texture as RenderTexture;
            // The texture is read from the image before the reference is cleared, so it can still
            // be released and destroyed.
            m_image.color = Color.clear;
            m_image.texture = null;
            m_image = null;
            if (oldTarget != null) { oldTarget.Release(); Destroy(oldTarget); }
            //--
            m_camera.RemoveAllCommandBuffers();
            if (m_cmdBuffer != null) { m_cmdBuffer.Release(); m_cmdBuffer = null; }
            //--
            m_isCopying = false;
            m_camera.enabled = m_isCopying;
        }

        /// <summary>
        /// With p_clean, the previous buffer and texture are released first. In both cases m_image
        /// must already be set.
        /// </summary>
        private void CreateCommandBuffer(bool p_clean = false)
        {
            if (p_clean)
            {
                m_camera.RemoveAllCommandBuffers();
                if (m_cmdBuffer != null) m_cmdBuffer.Release();
                RenderTexture oldTarget = m_image.texture as RenderTexture;
                if (oldTarget != null) { oldTarget.Release(); Destroy(oldTarget); }
            }

            // Create output texture, use same depth as main target
            RenderTexture target = new RenderTexture(m_screenWidth, m_screenHeight, 32, RenderTextureFormat.ARGB32);
            //--
            m_cmdBuffer = new CommandBuffer();
            m_cmdBuffer.name = "CopyCamera";
            m_cmdBuffer.Blit(m_camera.targetTexture, target);
            m_camera.AddCommandBuffer(CameraEvent.AfterEverything, m_cmdBuffer);
            //--
            m_image.color = Color.white;
            m_image.texture = target;
            // Only the image width follows the screen; its height keeps its current value.
            m_image.GetComponent<RectTransform>().sizeDelta = new Vector2(m_screenWidth, m_image.rectTransform.sizeDelta.y);
        }

        /// <summary>
        /// Ignores calls while not copying, and defers calls within POLLING_STEP of the last
        /// check; Update rechecks a deferred call once that window has passed.
        /// </summary>
        public void TryResize(RectTransform p_rt)
        {
            if (!m_isCopying)
                return;

            // The comparison is strict. With the last poll at 10.0, a call at 10.2 or at exactly
            // 10.5 is deferred, and a call at 10.6 runs the check.
            if (Time.time > m_lastPollTime + POLLING_STEP)
            {
                m_lastPollTime = Time.time;
                m_resizePending = false;

                // Rebuilds only on a real screen size change; a layout change alone from the
                // emitter does nothing.
                if (Screen.width != m_screenWidth || Screen.height != m_screenHeight)
                {
                    Debug.Log("[" + GetType().Name + "] Resize detected, recreate copy command buffer");
                    m_screenWidth = Screen.width;
                    m_screenHeight = Screen.height;
                    CreateCommandBuffer(true);
                }
            }
            else m_resizePending = true;
        }
    }
}
