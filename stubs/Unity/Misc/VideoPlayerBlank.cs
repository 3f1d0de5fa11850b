// Stands in for UnityEngine.Video.VideoPlayer reaching the end of a clip: the suite's videos are
// missing art, so they are blank placeholder clips (no frames), which end at the end of the frame
// they are played in (as in Unity, never inside Play: handlers subscribed right after Play still hear it).
namespace UnityEngine.Video
{
    public sealed partial class VideoPlayer
    {
        void EndIfBlank()
        {
            if (clip != null && clip.frameCount == 0 && !isLooping)
                Engine.s_EndOfFrame.Add(() =>
                {
                    if (this == null || !isPlaying) return;
                    isPlaying = false;
                    loopPointReached?.Invoke(this);
                });
        }
    }
}
