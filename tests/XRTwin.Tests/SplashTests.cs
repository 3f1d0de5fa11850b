/*
 * Drives the splash scene end to end: it writes a two-line notice into a temporary data folder,
 * builds the splash scene with its references set by field name, and checks that the notice and
 * first image appear. It then presses Enter and waits until the start scene has replaced the
 * splash.
 */
using System;
using System.IO;
using RalmeTor.Studio;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityStandIn;
using Xunit;

namespace XRTwin.Tests
{
    /// <summary>XRTwin's splash: the GDPR notice until Enter, then the intro video, whose end loads the start screen.</summary>
    public class SplashTests
    {
        [Fact]
        public void TheNoticeWaitsForEnterThenTheVideoEndsIntoTheStartScreen()
        {
            Host.Reset();
            // Each run gets a fresh GUID-named folder, so the notice file never collides with
            // another run's file and the finally block can delete the folder whole.
            string l_data = Path.Combine(Path.GetTempPath(), "xrtwin-splash-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(l_data, "RGPD"));
            File.WriteAllLines(Path.Combine(l_data, "RGPD", "notice.txt"), new[] { "Your data stay on this computer.", "Press Enter." });
            Host.SetPaths(l_data);
            var l_images = new Texture[] { new Texture2D(2, 2), new Texture2D(2, 2) };
            // The scene-build callback fills these in, so they stay null until Host.Start loads
            // Splash.
            Text l_text = null;
            RawImage l_image = null;
            GameObject l_pass = null;
            // the splash scene as its asset holds it; the video is missing art: a blank placeholder clip
            Host.RegisterScene("Splash", p_scene =>
            {
                var l_splash = new GameObject("Splash").AddComponent<ApplicationStartSplashScreen>();
                var l_video = l_splash.gameObject.AddComponent<VideoPlayer>();
                l_video.clip = new VideoClip();
                l_text = new GameObject("Notice").AddComponent<Text>();
                l_image = new GameObject("Image").AddComponent<RawImage>();
                l_pass = new GameObject("PassRGPD");
                Host.Set(l_splash, "m_video", l_video);
                Host.Set(l_splash, "m_text", l_text);
                Host.Set(l_splash, "m_rawImage", l_image);
                Host.Set(l_splash, "m_rawImages", l_images);
                Host.Set(l_splash, "m_passRGPD", l_pass);
                // m_subFolder and m_fileName point the component at RGPD/notice.txt under the data
                // path. The name carries no extension, yet notice.txt is the file read, as the
                // text assert confirms.
                Host.Set(l_splash, "m_subFolder", "RGPD");
                Host.Set(l_splash, "m_fileName", "notice");
            });
            Host.RegisterScene(ApplicationManager.StartScene, p_scene => new GameObject("StartScreen"));
            try
            {
                Host.Start("Splash");
                Host.Step(3);
                // Each of the two file lines comes back followed by a newline, including the last
                // one.
                Assert.Equal("Your data stay on this computer.\nPress Enter.\n", l_text.text);
                Assert.Same(l_images[0], l_image.texture);
                Assert.True(SceneManager.GetSceneByName("Splash").isLoaded);

                Host.KeyDown(KeyCode.Return);
                // RunUntil returns false if the start scene isn't loaded within its limit of 5, so
                // the test fails instead of hanging.
                Assert.True(Host.RunUntil(() => SceneManager.GetSceneByName(ApplicationManager.StartScene).isLoaded, 5));
                Assert.False(SceneManager.GetSceneByName("Splash").isLoaded);
            }
            finally
            {
                // This runs even when an assert fails, so neither the static engine state nor the
                // temp folder carries into the next test.
                Host.Reset();
                Directory.Delete(l_data, true);
            }
        }
    }
}
