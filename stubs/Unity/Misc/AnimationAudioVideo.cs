// Stands in for Unity's Gradient, AnimationCurve/Keyframe (evaluated for real), Animator,
// AudioSource/AudioClip and UnityEngine.Video.VideoPlayer (plain players that keep their state).
using System;
using System.Linq;

namespace UnityEngine
{
    public enum GradientMode { Blend, Fixed }
    [Serializable] public partial struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    [Serializable] public partial struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    [Serializable]
    public partial class Gradient : IEquatable<Gradient>
    {
        [SerializeField] GradientColorKey[] m_Color = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] GradientAlphaKey[] m_Alpha = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_Color.Clone(); set => m_Color = value.OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_Alpha.Clone(); set => m_Alpha = value.OrderBy(k => k.time).ToArray(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }

        public Color Evaluate(float time)
        {
            Color c = Sample(m_Color.Select(k => (k.time, (Vector4)k.color)).ToArray(), time);
            c.a = Sample(m_Alpha.Select(k => (k.time, new Vector4(k.alpha, 0, 0, 0))).ToArray(), time).x;
            return c;
        }
        Vector4 Sample((float t, Vector4 v)[] keys, float time)
        {
            if (keys.Length == 0) return Vector4.one;
            if (time <= keys[0].t) return keys[0].v;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].t)
                    return mode == GradientMode.Fixed ? keys[i].v : Vector4.Lerp(keys[i - 1].v, keys[i].v, (time - keys[i - 1].t) / Math.Max(1e-6f, keys[i].t - keys[i - 1].t));
            return keys[keys.Length - 1].v;
        }
        public bool Equals(Gradient o) => o != null && mode == o.mode && m_Color.SequenceEqual(o.m_Color) && m_Alpha.SequenceEqual(o.m_Alpha);
        public override bool Equals(object o) => Equals(o as Gradient);
        public override int GetHashCode() => m_Color.Length ^ (m_Alpha.Length << 4);
    }

    [Serializable]
    public partial struct Keyframe
    {
        public float time, value, inTangent, outTangent;
    }

    [Serializable]
    public partial class AnimationCurve
    {
        [SerializeField] Keyframe[] m_Keys;
        public AnimationCurve() { m_Keys = new Keyframe[0]; }

        // Cubic Hermite between neighbouring keys, clamped outside the key range.
        public float Evaluate(float time)
        {
            if (m_Keys.Length == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            for (int i = 1; i < m_Keys.Length; i++)
            {
                Keyframe a = m_Keys[i - 1], b = m_Keys[i];
                if (time > b.time) continue;
                float dt = b.time - a.time;
                if (dt <= 0f) return b.value;
                if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
                float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
                return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
            }
            return m_Keys[m_Keys.Length - 1].value;
        }
    }

    public partial class RuntimeAnimatorController : Object { }
    public partial class Animator : Behaviour
    {
        System.Collections.Generic.Dictionary<string, object> m_Params { get { var p = Native<System.Collections.Generic.Dictionary<string, object>>(null); if (p == null) SetNative(p = new System.Collections.Generic.Dictionary<string, object>()); return p; } }
        public RuntimeAnimatorController runtimeAnimatorController { get => Native<RuntimeAnimatorController>(default(RuntimeAnimatorController)); set => SetNative(value); }
        /// <summary>
        /// Empty here: Unity's Animator.Update steps the state machine and applies animation by
        /// deltaTime, so calling this advances nothing.
        /// </summary>
        public void Update(float deltaTime) { }
        /// <summary>
        /// Uses string.GetHashCode, so the IDs differ from Unity's and, on runtimes that randomize
        /// string hashing, change from one process to the next, while Unity's ID for a given name
        /// stays the same.
        /// </summary>
        public static int StringToHash(string name) => name.GetHashCode();
    }

    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
    public sealed partial class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        /// <summary>
        /// The stream argument is ignored and the clip holds no sample data.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }
    public partial class AudioSource : Behaviour
    {
        public AudioClip clip { get => Native<AudioClip>(default(AudioClip)); set => SetNative(value); }
        public float time { get => Native<float>(default(float)); set => SetNative(value); }
        public bool isPlaying { get => Native<bool>(default(bool)); private set => SetNative(value); }
        /// <summary>
        /// Playback never runs: time stays put and isPlaying stays true until Stop, whereas Unity
        /// advances time and clears isPlaying when a non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() { isPlaying = false; time = 0f; }
    }
}

namespace UnityEngine.Video
{
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public sealed partial class VideoClip : Object { public ulong frameCount { get; set; } public double frameRate { get; set; } = 30; public double length => frameRate > 0 ? frameCount / frameRate : 0; }

    // No decoding: a URL or clip "prepares" at once with no frames.
    public sealed partial class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public event EventHandler prepareCompleted, started, loopPointReached;
        public string url { get => Native<string>(""); set => SetNative(value); } // empty until set, as in Unity
        public VideoClip clip { get => Native<VideoClip>(default(VideoClip)); set => SetNative(value); }
        public VideoRenderMode renderMode { get => Native<VideoRenderMode>(default(VideoRenderMode)); set => SetNative(value); }
        public RenderTexture targetTexture { get => Native<RenderTexture>(default(RenderTexture)); set => SetNative(value); }
        public Renderer targetMaterialRenderer { get => Native<Renderer>(default(Renderer)); set => SetNative(value); }
        public string targetMaterialProperty { get => Native<string>(default(string)); set => SetNative(value); }
        public bool playOnAwake { get => Native<bool>(true); set => SetNative(value); }
        public bool isLooping { get => Native<bool>(default(bool)); set => SetNative(value); }
        public float playbackSpeed { get => Native<float>(1f); set => SetNative(value); }
        public long frame { get => Native<long>(-1); set => SetNative(value); }
        public ulong frameCount => clip?.frameCount ?? 0;
        public double time { get => Native<double>(default(double)); set => SetNative(value); }
        public double length => clip?.length ?? 0;
        public bool isPrepared { get => Native<bool>(default(bool)); private set => SetNative(value); }
        public bool isPlaying { get => Native<bool>(default(bool)); private set => SetNative(value); }
        public bool isPaused { get => Native<bool>(default(bool)); private set => SetNative(value); }
        /// <summary>
        /// prepareCompleted fires inside this call, before Prepare returns; Unity raises it on a
        /// later frame.
        /// </summary>
        public void Prepare() { isPrepared = true; prepareCompleted?.Invoke(this); }
        public void Play() { if (!isPrepared) Prepare(); isPlaying = true; isPaused = false; started?.Invoke(this); EndIfBlank(); }
        public void Pause() { isPlaying = false; isPaused = true; }
        public void Stop() { isPlaying = false; isPaused = false; isPrepared = false; frame = -1; time = 0; }
    }
}
