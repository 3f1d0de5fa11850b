// Stands in for UnityEngine.Video.VideoPlayer reaching the end of a clip: the suite's videos are
// missing art, so they are blank placeholder clips (no frames), which end as soon as they play.
namespace UnityEngine.Video
{
    public sealed partial class VideoPlayer
    {
        void EndIfBlank()
        {
            if (clip != null && clip.frameCount == 0 && !isLooping)
            {
                isPlaying = false;
                loopPointReached?.Invoke(this);
            }
        }
    }
}
