/*
 * Handles the "screenshot" command for the current viewport. Registration with the application
 * happens in Start and is undone in OnDestroy. Execute starts a coroutine that hides the viewport
 * grid, waits for the end of the frame, and renders the viewport at screen size. The result is
 * saved as a timestamped PNG in the project's screenshots folder, after which the grid is
 * restored. Viewport spawn and destroy callbacks keep track of which viewport to capture.
 */
using System;
using UnityEngine;
using System.Collections;
using System.IO;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.UI;
using XRTwin.AppLogic.Scene.Cameras;

namespace XRTwin
{

    public class ScreenshotController : MonoBehaviour, ICommandHandler, IInteractiveTool
    {
        const string SCREENSHOT_CMD = "screenshot";

        [Header("XR Twin settings")]
        [SerializeField] private XRApplication m_application;
        [SerializeField] private XRTwinProjectManager m_xrProject;

        /// <summary>
        /// Null when no viewport exists, in which case the coroutine ends without capturing.
        /// </summary>
        IViewport m_currentViewport;

        /// <summary>
        /// Static, so listeners receive captures from every instance; CaptureSaved passes the full
        /// file path.
        /// </summary>
        public static event Action CaptureStarted;
        public static event Action<string> CaptureSaved;

        public InteractiveTool Tool => InteractiveTool.SCREENSHOT;

        public string[] Commands => new[] { SCREENSHOT_CMD };

        private void Start()
        {
            m_application.RegisterHandler(this);
        }

        private void OnDestroy()
        {
            m_application.UnregisterHandler(this);
        }

        public bool Validate(MenuItemValidationArgs p_args)
        {
            // The command is always reported as available.
            return true;
        }

        public void Execute(string p_cmd)
        {
            if (p_cmd == SCREENSHOT_CMD)
            {
                TakeScreenshot();
            }
        }

        private void TakeScreenshot()
        {
            StartCoroutine(TakeScreenshotCoroutine());
        }

        private IEnumerator TakeScreenshotCoroutine()
        {
            // Disable grid visibility if it's visible
            ObjectHandlesController l_handlesController = m_currentViewport?.HandlesController;
            // Remembers whether the grid was on so only a grid this method turned off is turned
            // back on.
            bool l_wasGridEnabled = l_handlesController != null && l_handlesController.IsGridEnabled;
            if (l_wasGridEnabled)
            {
                l_handlesController.IsGridEnabled=false;
            }

            if(m_currentViewport==null)
            {
                yield break;
            }

            // Wait for render to be completed
            yield return new WaitForEndOfFrame();

            // Generate filepath
            string l_filename = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".png";
            // The name has one-second resolution, so two captures within the same second resolve
            // to the same path.
            string l_filepath = Path.Combine(m_xrProject.CurrentProject.ScreenshotsPath, l_filename);

            CaptureStarted?.Invoke();

            // Save image as png
            Texture2DUtils.SaveTextureAsFile(m_currentViewport.GetTexture(Screen.width,Screen.height), l_filepath);

            // Restore the originally enabled grid visibility
            if (l_wasGridEnabled)
            {
                l_handlesController.IsGridEnabled=true;
            }

            CaptureSaved?.Invoke(l_filepath);
        }

        public void OnViewportSpawned(XRTwin.AppLogic.Scene.Cameras.IViewport p_viewport)
        {
            m_currentViewport = p_viewport;
        }

        public void OnViewportDestroyed()
        {
            m_currentViewport = null;
        }

        public void OnDesignEntered() { }

        public void OnDesignExited() { }

        public void OnSimulationEntered() { }

        public void OnSimulationExited() { }
    }
}
