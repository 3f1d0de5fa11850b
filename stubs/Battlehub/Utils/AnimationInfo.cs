// Stand-in for Battlehub.Utils.AnimationInfo (Battlehub Runtime Editor): a value animated from
// one end to the other over a duration with an easing, handed to a callback at each step.
using System;
using UnityEngine;

namespace Battlehub.Utils
{
    public interface IAnimationInfo
    {
        float Duration { get; }
        /// <summary>Applies the animation at normalized time p_t (0..1).</summary>
        void Apply(float p_t, bool p_completed);
    }

    public abstract class AnimationInfo<TObj, TValue> : IAnimationInfo
    {
        public delegate void AnimationCallback(TObj p_target, TValue p_value, float p_t, bool p_completed);

        public static float EaseLinear(float p_t) => p_t;

        private readonly Func<float, float> m_ease;
        private readonly AnimationCallback m_callback;

        protected AnimationInfo(TValue p_from, TValue p_to, float p_duration, Func<float, float> p_ease, AnimationCallback p_callback, TObj p_target)
        {
            From = p_from;
            To = p_to;
            Duration = p_duration;
            m_ease = p_ease ?? EaseLinear;
            m_callback = p_callback;
            Target = p_target;
        }

        public TValue From { get; }
        public TValue To { get; }
        public float Duration { get; }
        public TObj Target { get; }

        public void Apply(float p_t, bool p_completed)
        {
            float t = Mathf.Clamp01(p_t);
            m_callback?.Invoke(Target, Lerp(From, To, m_ease(t)), t, p_completed);
        }

        protected abstract TValue Lerp(TValue p_from, TValue p_to, float p_t);
    }
}
