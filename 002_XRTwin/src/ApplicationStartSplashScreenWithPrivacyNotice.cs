/*
 * Shows a privacy notice read from a text file under the data folder, then plays a splash video
 * and loads the start scene when the video ends. The notice is dismissed with Enter or Return or
 * by calling PassRGPD, and it is skipped when the file is missing. m_rawImages needs at least two
 * textures: index 0 for the notice and index 1 for the video.
 */
using LS.XRSuite.DesignSystem.Runtime.Launcher;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using RalmeTor.Core.Commands;
using RalmeTor.Studio;
using RalmeTor.Studio.Editor;

namespace XRTwin
{
    public class ApplicationStartSplashScreen : MonoBehaviour
    {
        [SerializeField] private VideoPlayer m_video = null!;

        [SerializeField] private RawImage m_rawImage = null!;
        [SerializeField] private Text m_text = null!;

        [SerializeField] private string m_subFolder = null!;
        [SerializeField] private string m_fileName = null!;

        [SerializeField] private Texture[] m_rawImages = null!;

        [SerializeField] private GameObject m_passRGPD = null!;

        private void Awake()
        {
            // Example: m_subFolder "Notice" and m_fileName "privacy" give
            // dataPath/Notice/privacy.txt.
            string path = Path.Combine(Application.dataPath, $@"{Path.Combine(m_subFolder, m_fileName)}.txt");

            LoadText(path);
        }

        private void LoadText(string p_path)
        {
            string[] lines = new string[] { };
            if (CheckFile(p_path))
            {
                lines = File.ReadAllLines(p_path);

                if (lines != null && lines.Length > 0)
                {
                    foreach (var item in lines)
                    {
                        // Each line is appended with a newline to whatever text the label already
                        // holds.
                        m_text.text += item + "\n";
                    }

                    m_rawImage.texture = m_rawImages[0];
                }
            }
            else
            {
                // Without a notice file the video starts at once.
                PassRGPD();
            }
        }

        private void Update()
        {
            // Checked every frame, so each press calls PassRGPD again and restarts playback.
            if (Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Return))
            {
                PassRGPD();
            }
        }

        public void PassRGPD()
        {
            m_passRGPD.SetActive(false);
            m_text.text = string.Empty;
            m_rawImage.texture = m_rawImages[1];
            m_video.Play();

            // Removing the handler before adding it keeps a single subscription, even when
            // PassRGPD runs several times.
            m_video.loopPointReached -= OnVideoFinished;
            m_video.loopPointReached += OnVideoFinished;
        }

        private void OnDestroy()
        {
            m_video.loopPointReached -= OnVideoFinished;
        }


        private bool CheckFile(string p_path)
        {
            return File.Exists(p_path);

        }

        private void OnVideoFinished(VideoPlayer p_vp)
        {
            ApplicationManager.LoadStartScene();
        }
    }
}
