// XRTwin's own scenario steps, missing from the first commit: the media steps (image, video,
// sound) a scenario shows, with the values their 006 serializers save.
using RalmeTor.Assembly;

namespace XRTwin
{
    /// <summary>
    /// A scenario step showing the media of a scene object: ScenePart is that object's entity id
    /// (kept by the project), DisplayDuration how long the media is shown, HideWhenCompete whether it is hidden once
    /// the step is complete.
    /// </summary>
    public abstract class AsbMedia : XdeAsbStep, IAsbMedia
    {
        private bool m_initialState;

        public float DisplayDuration { get; set; }
        public bool HideWhenCompete { get; set; }
        public int ScenePart { get; set; } = -1;

        /// <summary>The media's entity (xrsim: the scenario builder binds it through Init, a loaded step by its ScenePart).</summary>
        public Data.SceneEntity SceneEntity { get; private set; }

        /// <summary>Whether the media object is shown.</summary>
        public bool State => SceneEntity?.ScenePart != null && SceneEntity.ScenePart.activeSelf;

        public XdeAsbStep XdeAsb => this;

        public void Init(XRApplication p_application, Data.SceneEntity p_entity)
        {
            SceneEntity = p_entity;
            ScenePart = p_entity != null ? p_entity.Id : -1;
            m_initialState = State;
        }

        public void Disable()
        {
            if (SceneEntity?.ScenePart != null)
                SceneEntity.ScenePart.SetActive(false);
        }

        public void SetAtInitialState()
        {
            if (SceneEntity?.ScenePart != null)
                SceneEntity.ScenePart.SetActive(m_initialState);
        }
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
