/*
 * Plays the assigned video when Start runs and, once playback reaches its end, loads the start
 * scene.
 */
using UnityEngine;
using UnityEngine.Video;

namespace RalmeTor.Studio
{
    public class ApplicationSplashScreen : MonoBehaviour
    {
        public VideoPlayer videoPlayer;

        void Start()
        {
            videoPlayer.loopPointReached += EndReached;
            videoPlayer.Play();
        }

        void EndReached(VideoPlayer vp)
        {
            ApplicationManager.LoadStartScene();
        }
    }
}
