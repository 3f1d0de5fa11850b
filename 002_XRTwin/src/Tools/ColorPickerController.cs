using System;
using System.Collections;

using GARTATRO.RuntimeEditor.Key;

using UnityEngine;

using RalmeTor.Studio.Model;

using XRTwin.AppLogic.Scene.Cameras;

namespace XRTwin.Tools
{
    /// <summary>
    /// Active only while the selected tool is PICKCOLOR. On each frame of picking it samples the
    /// pixel under the cursor and raises ColorChanged when that pixel's color differs from the last
    /// one. A left click raises ColorPicked and returns to the selection tool.
    /// </summary>
    public class ColorPickerController : MonoBehaviour, IInteractiveTool
    {
        [SerializeField] private ToolsController m_toolsController;
        [SerializeField] private XRApplication m_application;
        [SerializeField] private Shader m_unlitReplacementShader;

        private Camera m_camera;
        private bool m_picking;
        private Battlehub.RTCommon.IRTE m_editor;

        private Vector3 m_mousePos;
        private Texture2D m_texture;
        private RenderTexture m_renderTexture;
        public InteractiveTool Tool => InteractiveTool.PICKCOLOR;
        private Color m_currentColor;

        public event Action<Color> ColorChanged;
        public event Action ColorPicked;


        private void OnEnable()
        {
            m_toolsController.ToolChanged += OnToolChanged;
            m_editor = Battlehub.RTCommon.IOC.Resolve<Battlehub.RTCommon.IRTE>();

            // register the object for dependency injection
            Battlehub.RTCommon.IOC.Register<ColorPickerController>(this);
        }

        private void OnDisable()
        {
            m_toolsController.ToolChanged -= OnToolChanged;
        }

        private void Update()
        {
            if (!m_picking)
            {
                return;
            }

            // Captured here and read later by GetColor at the end of the frame. GetColor clamps
            // this field in place.
            m_mousePos = Input.mousePosition;

            if (m_editor.Input.GetPointerDown(0)) // Left click
            {
                ColorPicked?.Invoke();
                EndPick();
            }
            else
            {
                // Starts one coroutine per frame while picking. The string must match the GetColor
                // method name, so renaming that method without updating this string stops
                // sampling.
                StartCoroutine("GetColor");
            }
        }

        private void OnToolChanged(InteractiveTool p_tool)
        {
            if (p_tool == Tool)
            {
                Init();
            }
            else
            {
                Reset();
            }
        }


        /// <summary>
        /// Init the class.
        /// </summary>
        private void Init()
        {
            // get the display camera
            m_camera = m_application.SceneCameraManager.CameraSelector.DisplayedCamera.Camera;

            //  init parameters
            m_picking = true;

            // init the texture to read the pixel color
            m_texture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            // Both textures are sized to the screen as it is when the tool is selected.
            m_renderTexture = new RenderTexture(Screen.width, Screen.height, 24);
        }

        private void EndPick()
        {
            m_toolsController.BackToSelection();
        }

        /// <summary>
        /// Reset to initial state.
        /// </summary>
        private void Reset()
        {
            // destroy the texture
            Destroy(m_texture);
            Destroy(m_renderTexture);

            // reset parameters
            m_picking = false;
            // A null camera makes any GetColor still waiting exit without reading a pixel.
            m_camera = null;
        }

        private IEnumerator GetColor()
        {
            // The read happens after the frame has finished rendering, so it sees the final image.
            yield return new WaitForEndOfFrame();

            // do not get color if camera is null
            if (m_camera == null)
            {
                yield break;
            }

            // clamp the mouse position within viewport
            m_mousePos.x = Mathf.Clamp(m_mousePos.x, 0f, Screen.width - 1);
            m_mousePos.y = Mathf.Clamp(m_mousePos.y, 0f, Screen.height - 1);

            Color color;

            // if mouse is on a 3d viewport, we want to ignore the lighting to match the color that appears in advanced render.
            if (IsMouseInsideViewport())
            {
                // The displayed camera is shared, so its rendering path is saved here and restored
                // after the off-screen render.
                RenderingPath initialRenderingPath = m_camera.renderingPath;
                m_camera.renderingPath = RenderingPath.Forward;
                // Objects are redrawn with the unlit shader, matched by their RenderType tag, so
                // the sampled color ignores lighting.
                m_camera.SetReplacementShader(m_unlitReplacementShader, "RenderType");
                m_camera.targetTexture = m_renderTexture;
                m_camera.Render();

                // ReadPixels reads from the active RenderTexture. Outside the viewport it stays
                // null, so the read comes from the screen itself.
                RenderTexture.active = m_renderTexture;

                // get pixel color from the camera used to display at mouse position
                m_texture.ReadPixels(new Rect(Mathf.FloorToInt(m_mousePos.x), Mathf.FloorToInt(m_mousePos.y), 1f, 1f), 0, 0);
                color = m_texture.GetPixel(0, 0);

                // Restoring the camera here lets the next frame render to the screen with normal
                // shading again.
                m_camera.targetTexture = null;
                m_camera.renderingPath = initialRenderingPath;
                m_camera.ResetReplacementShader();
                RenderTexture.active = null; //added to avoid errors 
            }
            else
            {
                // get pixel color from the camera used to display at mouse position
                m_texture.ReadPixels(new Rect(Mathf.FloorToInt(m_mousePos.x), Mathf.FloorToInt(m_mousePos.y), 1f, 1f), 0, 0);
                color = m_texture.GetPixel(0, 0);
            }

            // warn all color are on we pick a new color
            if (color != m_currentColor)
            {
                m_currentColor = color;
                ColorChanged?.Invoke(m_currentColor);
            }
        }

        /// <summary>
        /// Check if the mouse is inside the viewport
        /// </summary>
        /// <returns></returns>
        private bool IsMouseInsideViewport()
        {
            Vector3 viewPos = m_camera.ScreenToViewportPoint(m_mousePos);
            // Bounds are inclusive and relative to this camera's viewport rectangle, not the whole
            // screen.
            return viewPos.x >= 0 && viewPos.x <= 1 && viewPos.y >= 0 && viewPos.y <= 1;
        }

        #region IToolController

        public void OnViewportSpawned(IViewport p_viewport)
        {
        }

        public void OnViewportDestroyed()
        {
        }

        public void OnDesignEntered()
        {
        }

        /// <summary>
        /// Leaving design mode cancels picking.
        /// </summary>
        public void OnDesignExited()
        {
            m_toolsController.BackToSelection();
        }

        public void OnSimulationEntered()
        {
        }

        public void OnSimulationExited()
        {
        }

        #endregion
    }
}
