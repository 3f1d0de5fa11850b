// XRTwin's own data-model code, missing from the first commit: the component on a media entity's
// scene object (image, video or sound) that holds its screen and players.
using UnityEngine;
using UnityEngine.Video;

namespace XRTwin.Data
{
    public class MediaPlayer : MonoBehaviour
    {
        public enum Media
        {
            IMAGE,
            VIDEO,
            AUDIO,
        }

        public Media MediaType;

        /// <summary>The screen object (images and videos), scaled to the media's aspect ratio.</summary>
        public GameObject Screen;

        /// <summary>The renderer whose material shows the picture.</summary>
        public MeshRenderer ScreenMeshRenderer;

        public VideoPlayer VideoPlayer;

        public AudioSource AudioPlayer;

        /// <summary>Starts the video or the sound; an image has nothing to play.</summary>
        public void Play()
        {
            if (VideoPlayer != null)
                VideoPlayer.Play();
            if (AudioPlayer != null)
                AudioPlayer.Play();
        }

        public void Stop()
        {
            if (VideoPlayer != null)
                VideoPlayer.Stop();
            if (AudioPlayer != null)
                AudioPlayer.Stop();
        }
    }
}
