// XRTwin's own scenario steps, missing from the first commit: the media steps (image, video,
// sound) a scenario shows, with the values their 006 serializers save.
using RalmeTor.Assembly;
using UnityEngine;

namespace XRTwin
{
    /// <summary>
    /// A scenario step showing the media of a scene object: ScenePart is that object's entity id
    /// (kept by the project), DisplayDuration how long the media is shown, HideWhenCompete whether it is hidden once
    /// the step is complete. Activated, the step shows its media (and plays a video or sound by its
    /// MediaPlayer) and completes DisplayDuration seconds later.
    /// </summary>
    public abstract class AsbMedia : XdeAsbStep, IAsbMedia
    {
        private bool m_initialState;
        private float m_elapsed;

        public float DisplayDuration { get; set; }
        public bool HideWhenCompete { get; set; }
        public int ScenePart { get; set; } = -1;

        /// <summary>The media's entity (the scenario builder binds it through Init, a loaded step by its ScenePart).</summary>
        public Data.SceneEntity SceneEntity { get; private set; }

        /// <summary>Whether the media object is shown.</summary>
        public bool State => SceneEntity?.ScenePart != null && SceneEntity.ScenePart.activeSelf;

        public XdeAsbStep XdeAsb => this;

        /// <summary>The media object's MediaPlayer (the image or video reader's, or the sound's).</summary>
        private Data.MediaPlayer Player => SceneEntity?.ScenePart != null ? SceneEntity.ScenePart.GetComponent<Data.MediaPlayer>() : null;

        public void Init(XRApplication p_application, Data.SceneEntity p_entity)
        {
            SceneEntity = p_entity;
            ScenePart = p_entity != null ? p_entity.Id : -1;
            m_initialState = State;
        }

        /// <summary>Shows the media and plays it.</summary>
        public override void Activate(bool delayed = false)
        {
            m_elapsed = 0;
            if (SceneEntity?.ScenePart != null)
                SceneEntity.ScenePart.SetActive(true);
            Player?.Play();
            base.Activate(delayed);
        }

        protected override void FixedUpdate()
        {
            if (!isActive || isCompleted)
                return;
            m_elapsed += Time.fixedDeltaTime;
            if (m_elapsed >= DisplayDuration)
                Solve();
        }

        /// <summary>Completes the step, its media hidden when HideWhenCompete.</summary>
        public override void Solve()
        {
            base.Solve();
            if (HideWhenCompete)
                Disable();
        }

        /// <summary>Stops and hides the media.</summary>
        public void Disable()
        {
            Player?.Stop();
            if (SceneEntity?.ScenePart != null)
                SceneEntity.ScenePart.SetActive(false);
        }

        /// <summary>Stops the media and shows or hides it as it was when the step was bound (Init: the scenario builder, and ScenarioController when SIMULATION starts).</summary>
        public void SetAtInitialState()
        {
            Player?.Stop();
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
