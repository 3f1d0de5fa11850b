/*
 * Gives visual feedback for screenshots and lets the user open the result. When a capture starts,
 * a white overlay flashes and fades to transparent over m_flashTime seconds. When either
 * ScreenshotController or the physics manager's Screener reports a save, the saved path is stored,
 * its file name is shown and the slide-in notification runs. The review button opens the directory
 * that holds that file in the shell and, once the application loses focus, types the file name
 * into the focused window.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Interact.Simulation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XRTwin
{
    public class ScreenShotNotification : MonoBehaviour
    {
        [SerializeField]
        private ScreenShotAnimation m_screenShotAnimation;
        [SerializeField]
        private UnityEngine.UI.Button m_review;
        [SerializeField]
        private TextMeshProUGUI m_label;
        [SerializeField]
        public float m_flashTime;
        [SerializeField]
        protected Image m_flashImage;

        /// <summary>
        /// Holds the path passed by the last save event. OpenFolder treats it as a file path and
        /// does nothing unless it names an existing file.
        /// </summary>
        private string m_folderPath;
        private IEnumerator m_flashing;

        private void OnEnable()
        {            
            m_flashImage.enabled = false;

        }

        private void Start()
        {
            ScreenshotController.CaptureStarted += OnCaptureStarted;
            ScreenshotController.CaptureSaved += OnCaptureSaved;
            InteractPhysicsManager.Instance.Screener.ScreenshotSaved += OnCaptureSaved;

            m_review.onClick.AddListener(() => {
                OpenFolder(m_folderPath);
            });
        }

        private void OnDestroy()
        {
            ScreenshotController.CaptureStarted -= OnCaptureStarted;
            ScreenshotController.CaptureSaved -= OnCaptureSaved;
            // The manager instance may already be destroyed during teardown, so its event is only
            // detached while the instance still exists.
            if(InteractPhysicsManager.Instance)
            { 
                InteractPhysicsManager.Instance.Screener.ScreenshotSaved -= OnCaptureSaved;
            }
            m_review.onClick.RemoveAllListeners();
        }

        private void OnCaptureStarted()
        {
            if (m_flashing != null)
            {
                StopCoroutine(m_flashing);
            }
            
            // Color.white restores full alpha, since an interrupted flash may have left the
            // overlay partly faded.
            m_flashImage.color = Color.white;
            m_flashImage.enabled = true;
            m_flashing = FlashCoroutine();
            StartCoroutine(m_flashing);   
        }

        private void OnCaptureSaved(string p_folderPath)
        {
            m_folderPath = p_folderPath;
            m_label.text = Path.GetFileName(p_folderPath);
            m_screenShotAnimation.RunAnimation();
        }
        
        private void OpenFolder(string p_folderPath)
        {
            if (File.Exists(p_folderPath))
            {
                FileInfo file = new FileInfo(p_folderPath);
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = file.Directory.FullName,
                    WindowStyle = ProcessWindowStyle.Normal,
                    UseShellExecute = true,
                    Verb = "open"
                };
                Process.Start(psi);
                // The file name is sent as keystrokes to whichever window takes focus after the
                // folder opens.
                StartCoroutine(SendKeysWhenUnfocused(file.Name));
            }
        }

        private IEnumerator SendKeysWhenUnfocused(string p_keys)
        {
            // The keys wait until the application has lost focus to the folder window.
            while (UnityEngine.Application.isFocused)
            {
                // Polls once per frame; if focus never leaves the application, the keys are never
                // sent.
                yield return null;
            }
            SendKeys.SendWait(p_keys);
        }
        
        private IEnumerator FlashCoroutine()
        {
            // Starting after the end of the frame lets the fully white overlay render at least
            // once before the fade begins.
            yield return new WaitForEndOfFrame();
            
            bool l_done = false;
            float l_startTime = Time.time;

            while(!l_done)
            {
                Color l_color = m_flashImage.color;

                float l_dt = Time.time - l_startTime;
                // Elapsed time as a fraction of m_flashTime. With m_flashTime 0.5, after 0.25
                // seconds l_dt is 0.5 and the alpha becomes 0.5.
                l_dt /= m_flashTime;

                if(l_dt > 1.0f)
                {
                    // Clamping gives a final alpha of 0 and ends the loop; clearing m_flashing
                    // marks that no flash is running.
                    l_dt = 1.0f;
                    l_done = true;
                    m_flashing = null;
                    m_flashImage.enabled = false;
                }

                l_color.a = Mathf.Lerp(1.0f, 0.0f, l_dt);
                m_flashImage.color = l_color;

                yield return null;
            }
        }
    }
}
