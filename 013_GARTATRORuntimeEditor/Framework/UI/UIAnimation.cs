/*
 * Runs UI animations made of tracks. Run asks each added factory for a fresh track, registers the
 * animation with a shared UIAnimationRunner and applies the first values at once. The runner's
 * Update then calls Advance with each frame's delta time. Advance turns the elapsed time into each
 * track's normalized position, wraps or mirrors it for the repeat and play modes, and stops the
 * animation when every track has finished. FloatAnimationInfo and Vector2AnimationInfo supply the
 * value types, and ChangePosition and RotateZ serve as appliers for CreateCallback.
 */
using System;
using System.Collections.Generic;
using Battlehub.Utils;
using UnityEngine;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>
    /// Plays animation tracks (e.g. a spinner's rotation) frame by frame, forward or backward,
    /// once or looping, until Stop.
    /// </summary>
    public class UIAnimation
    {
        public enum PlayMode
        {
            PlayForward,
            PlayBackward,
            /// <summary>
            /// The aliases share the values of PlayForward and PlayBackward, so Advance treats them
            /// identically.
            /// </summary>
            BEGINNING_TO_END = PlayForward,
            END_TO_BEGINNING = PlayBackward,
            FORWARD = PlayForward,
        }

        public enum RepeatMode
        {
            Once,
            Loop,
            ONCE = Once,
            REPEATING = Loop,
            NONE = Once,
        }

        /// <summary>What a track factory gets: the animation and the track's index.</summary>
        public class Parameters
        {
            public UIAnimation animation;
            public int track;
            public object userData;
        }

        private readonly PlayMode m_playMode;
        private readonly RepeatMode m_repeatMode;
        /// <summary>
        /// Factories are stored rather than tracks, so every Run builds new tracks from them.
        /// </summary>
        private readonly List<Func<Parameters, IAnimationInfo>> m_factories = new List<Func<Parameters, IAnimationInfo>>();
        private readonly List<IAnimationInfo> m_tracks = new List<IAnimationInfo>();
        /// <summary>
        /// Seconds since Run, shared by all tracks; each track divides it by its own Duration.
        /// </summary>
        private float m_time;

        public UIAnimation(PlayMode p_playMode, RepeatMode p_repeatMode)
        {
            m_playMode = p_playMode;
            m_repeatMode = p_repeatMode;
        }

        public bool IsRunning { get; private set; }

        public void AddTrack(Func<Parameters, IAnimationInfo> p_factory) => m_factories.Add(p_factory);

        /// <summary>Builds the tracks and starts playing them on the frame loop.</summary>
        public void Run(object p_userData = null)
        {
            m_tracks.Clear();
            for (int i = 0; i < m_factories.Count; i++)
                m_tracks.Add(m_factories[i](new Parameters { animation = this, track = i, userData = p_userData }));
            m_time = 0f;
            IsRunning = true;
            UIAnimationRunner.Add(this);
            // Advancing by zero sets every track to its start value on the same frame rather than
            // on the next Update.
            Advance(0f);
        }

        public void Stop()
        {
            IsRunning = false;
            UIAnimationRunner.Remove(this);
        }

        /// <summary>Moves the tracks on by p_deltaTime seconds.</summary>
        public void Advance(float p_deltaTime)
        {
            if (!IsRunning)
                return;
            m_time += p_deltaTime;
            bool allDone = true;
            foreach (IAnimationInfo track in m_tracks)
            {
                // A track with zero or negative Duration counts as already at its end. Example: a
                // Duration of 2 with 3 s elapsed gives t = 1.5.
                float t = track.Duration > 0f ? m_time / track.Duration : 1f;
                if (m_repeatMode == RepeatMode.Loop)
                    t = t >= 1f ? t % 1f : t;
                bool done = m_repeatMode == RepeatMode.Once && t >= 1f;
                allDone &= done;
                // Backward play clamps t to 0..1 and mirrors it, so 0.25 is applied as 0.75;
                // forward play passes t on unchanged.
                track.Apply(m_playMode == PlayMode.PlayBackward ? 1f - Mathf.Clamp01(t) : t, done);
            }
            if (allDone)
                Stop();
        }

        /// <summary>A track callback that applies each value with p_apply.</summary>
        public AnimationInfo<object, T>.AnimationCallback CreateCallback<T>(Action<object, T> p_apply, int p_track)
        {
            // Only the target and the value reach p_apply; p_t, p_completed and p_track are not
            // used.
            return (p_target, p_value, p_t, p_completed) => p_apply(p_target, p_value);
        }

        /// <summary>Moves a RectTransform to p_position (anchored position).</summary>
        public static void ChangePosition(object p_target, Vector2 p_position)
        {
            if (p_target is RectTransform rect)
                rect.anchoredPosition = p_position;
        }

        /// <summary>Sets a Transform's z rotation (degrees).</summary>
        public static void RotateZ(object p_target, float p_angle)
        {
            if (p_target is Transform transform)
                transform.localRotation = Quaternion.Euler(0f, 0f, p_angle);
        }
    }

    /// <summary>A float animated between two values.</summary>
    public class FloatAnimationInfo : AnimationInfo<object, float>
    {
        public FloatAnimationInfo(float p_from, float p_to, float p_duration, Func<float, float> p_ease, AnimationCallback p_callback, object p_target)
            : base(p_from, p_to, p_duration, p_ease, p_callback, p_target) { }

        /// <summary>
        /// LerpUnclamped lets an ease that returns values outside 0..1 overshoot past p_from or
        /// p_to.
        /// </summary>
        protected override float Lerp(float p_from, float p_to, float p_t) => Mathf.LerpUnclamped(p_from, p_to, p_t);
    }

    /// <summary>A 2D position animated between two points.</summary>
    public class Vector2AnimationInfo : AnimationInfo<object, Vector2>
    {
        public Vector2AnimationInfo(Vector2 p_from, Vector2 p_to, float p_duration, Func<float, float> p_ease, AnimationCallback p_callback, object p_target)
            : base(p_from, p_to, p_duration, p_ease, p_callback, p_target) { }

        protected override Vector2 Lerp(Vector2 p_from, Vector2 p_to, float p_t) => Vector2.LerpUnclamped(p_from, p_to, p_t);
    }

    /// <summary>Advances the running UIAnimations once per frame.</summary>
    internal class UIAnimationRunner : MonoBehaviour
    {
        private static UIAnimationRunner s_instance;
        private readonly List<UIAnimation> m_animations = new List<UIAnimation>();

        public static void Add(UIAnimation p_animation)
        {
            // The first Add creates the runner's GameObject, and later calls reuse it while it
            // exists.
            if (s_instance == null)
            {
                var go = new GameObject(nameof(UIAnimationRunner));
                s_instance = go.AddComponent<UIAnimationRunner>();
            }
            // The Contains check keeps a second Run from advancing the same animation twice per
            // frame.
            if (!s_instance.m_animations.Contains(p_animation))
                s_instance.m_animations.Add(p_animation);
        }

        public static void Remove(UIAnimation p_animation)
        {
            if (s_instance != null)
                s_instance.m_animations.Remove(p_animation);
        }

        private void Update()
        {
            // Iterates over a copy because Advance may call Stop, which removes the animation from
            // m_animations during the loop.
            foreach (UIAnimation animation in m_animations.ToArray())
                animation.Advance(Time.deltaTime);
        }
    }
}
