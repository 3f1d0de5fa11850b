/*
 * Shows a short preview whenever ReportManager reports a screenshot. The newest report item's
 * image file is read from disk into a RawImage, and its folder is shown as text. The panel is
 * shown and then hidden after two seconds by a coroutine. Awake needs the ScreenshotPanel child
 * and its two named children, or the lookups throw.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
    public class ReportMenu : Menu
    {
        #region Variables
        ReportManager reportManager;

        GameObject screenshotPanel;
        RawImage screenshotImage;
        Text screenshotPath;
        #endregion

        #region Unity callbacks
        void Awake()
        {
            base.Awake();
            reportManager = FindObjectOfType<ReportManager>();

            // Throws if the child is missing, because .gameObject is read without a check.
            screenshotPanel = transform.Find("ScreenshotPanel").gameObject;
            screenshotImage = screenshotPanel.transform.Find("ScreenshotImage").GetComponent<RawImage>();
            screenshotPath = screenshotPanel.transform.Find("ScreenshotPath").GetComponent<Text>();
        }

        new void OnEnable()
        {
            base.OnEnable();
            reportManager.ScreenshotTaken += ScreenshotTaken;
        }

        new void OnDisable()
        {
            base.OnDisable();
            reportManager.ScreenshotTaken -= ScreenshotTaken;
        }
        #endregion

        #region Callbacks
        void ScreenshotTaken()
        {
            ShowLastScreenshot();
            screenshotPanel.SetActive(true);
            // Each screenshot starts its own two-second timer.
            StartCoroutine(HideScreenshotInDt(2f));
        }

        void ShowLastScreenshot()
        {
            // The newest item is assumed to be the one just taken. An empty items list would throw
            // here.
            string path = reportManager.items[reportManager.items.Count - 1].screenshotPath;
            if (System.IO.File.Exists(path))
            {
                byte[] data = System.IO.File.ReadAllBytes(path);
                // The 2x2 size is only an initial size. LoadImage resizes the texture to the
                // decoded image.
                Texture2D tex = new Texture2D(2, 2);
                tex.LoadImage(data);
                if (tex)
                {
                    screenshotImage.texture = tex;
                }
            }
            // The folder is shown even when the file does not exist, in which case the previous
            // texture stays visible.
            screenshotPath.text = System.IO.Path.GetDirectoryName(path);
        }

        IEnumerator HideScreenshotInDt(float dt)
        {
            yield return new WaitForSeconds(dt);
            screenshotPanel.SetActive(false);
        }
        #endregion

        #region Buttons callbacks
        public void OnTakeScreenshot()
        {
            reportManager.TakeScreenshot("");
        }
        #endregion
    }
}
