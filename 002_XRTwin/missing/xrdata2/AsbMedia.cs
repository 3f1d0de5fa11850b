// XRTwin's own scenario steps, missing from the first commit: the media steps (image, video,
// sound) a scenario shows, with the values their 006 serializers save.
using RalmeTor.Assembly;

namespace XRTwin
{
    /// <summary>
    /// A scenario step showing the media of a scene object: ScenePart is that object's instance
    /// id, DisplayDuration how long the media is shown, HideWhenCompete whether it is hidden once
    /// the step is complete.
    /// </summary>
    public abstract class AsbMedia : XdeAsbStep
    {
        public float DisplayDuration { get; set; }
        public bool HideWhenCompete { get; set; }
        public int ScenePart { get; set; } = -1;
    }

    public class AsbImage : AsbMedia
    {
    }

    public class AsbVideo : AsbMedia
    {
    }

    public class AsbAudio : AsbMedia
    {
    }
}
