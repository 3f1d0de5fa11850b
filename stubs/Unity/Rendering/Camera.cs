// Stands in for UnityEngine.Camera, Screen, Input and KeyCode: cameras keep their
// settings and do the projection math (world <-> screen, rays); nothing is rendered; input reports
// what the host gives (UnityStandIn.Host: keys and mouse buttons, the pointer, the wheel), nothing by
// default; the axes "Mouse X" and "Mouse Y" are the pointer's movement over the frame in pixels times
// 0.1 (the Input Manager's default sensitivity).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags] public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }

    public partial class Camera : Behaviour
    {
        public float fieldOfView { get => Native<float>(60f); set => SetNative(value); }
        public float nearClipPlane { get => Native<float>(0.3f); set => SetNative(value); }
        public float farClipPlane { get => Native<float>(1000f); set => SetNative(value); }
        public bool orthographic { get => Native<bool>(default(bool)); set => SetNative(value); }
        public float orthographicSize { get => Native<float>(5f); set => SetNative(value); }
        public float depth { get => Native<float>(default(float)); set => SetNative(value); }
        public int cullingMask { get => Native<int>(-1); set => SetNative(value); }
        public CameraClearFlags clearFlags { get => Native<CameraClearFlags>(CameraClearFlags.Skybox); set => SetNative(value); }
        public Color backgroundColor { get => Native<Color>(new Color(0.19f, 0.3f, 0.47f, 0f)); set => SetNative(value); }
        public RenderTexture targetTexture { get => Native<RenderTexture>(default(RenderTexture)); set => SetNative(value); }
        public RenderingPath renderingPath { get => Native<RenderingPath>(RenderingPath.UsePlayerSettings); set => SetNative(value); }
        public Rect rect { get => Native<Rect>(new Rect(0, 0, 1, 1)); set => SetNative(value); }
        public int pixelWidth => targetTexture != null ? targetTexture.width : (int)(Screen.width * rect.width);
        public int pixelHeight => targetTexture != null ? targetTexture.height : (int)(Screen.height * rect.height);
        public float aspect { get => m_Aspect ?? (pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight); set => m_Aspect = value; }
        float? m_Aspect { get => Native<float?>(null); set => SetNative(value); }

        public static Camera main => All().FirstOrDefault(c => c.CompareTag("MainCamera"));
        static IEnumerable<Camera> All() => Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled);

        // View space is right-handed looking down -z, as in Unity.
        public Matrix4x4 worldToCameraMatrix { get => m_View ?? Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix; set => m_View = value; }
        Matrix4x4? m_View { get => Native<Matrix4x4?>(null); set => SetNative(value); }
        Matrix4x4? m_Proj { get => Native<Matrix4x4?>(null); set => SetNative(value); }
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_Proj.HasValue) return m_Proj.Value;
                var m = new Matrix4x4();
                float n = nearClipPlane, f = farClipPlane;
                if (orthographic)
                {
                    m.m00 = 1f / (orthographicSize * aspect); m.m11 = 1f / orthographicSize; m.m22 = -2f / (f - n); m.m23 = -(f + n) / (f - n); m.m33 = 1f;
                }
                else
                {
                    float t = 1f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
                    m.m00 = t / aspect; m.m11 = t; m.m22 = -(f + n) / (f - n); m.m23 = -2f * f * n / (f - n); m.m32 = -1f;
                }
                return m;
            }
            set => m_Proj = value;
        }

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 v = worldToCameraMatrix.MultiplyPoint3x4(p);
            Vector4 c = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
            float w = c.w == 0f ? 1f : c.w;
            return new Vector3((c.x / w + 1f) / 2f, (c.y / w + 1f) / 2f, -v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { Vector3 v = WorldToViewportPoint(p); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Vector3 ViewportToWorldPoint(Vector3 p)
        {
            Matrix4x4 inv = (projectionMatrix * worldToCameraMatrix).inverse;
            Vector3 near = inv.MultiplyPoint(new Vector3(p.x * 2f - 1f, p.y * 2f - 1f, -1f)), far = inv.MultiplyPoint(new Vector3(p.x * 2f - 1f, p.y * 2f - 1f, 1f));
            Vector3 dir = (far - near).normalized, fwd = transform.forward;
            float along = Vector3.Dot(dir, fwd);
            Vector3 origin = orthographic ? near : transform.position;
            float start = orthographic ? Vector3.Dot(near - transform.position, fwd) : 0f;
            return origin + dir * ((p.z - start) / (along == 0f ? 1f : along));
        }
        public Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3(p.x / Math.Max(1, pixelWidth), p.y / Math.Max(1, pixelHeight), p.z);
        public Ray ViewportPointToRay(Vector3 p)
        {
            Vector3 a = ViewportToWorldPoint(new Vector3(p.x, p.y, nearClipPlane)), b = ViewportToWorldPoint(new Vector3(p.x, p.y, farClipPlane));
            return new Ray(a, b - a);
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(ScreenToViewportPoint(p));

        public void Render() { }
        public void RenderWithShader(Shader shader, string replacementTag) { }
        public int targetDisplay { get => Native<int>(default(int)); set => SetNative(value); }
        public StereoTargetEyeMask stereoTargetEye { get => Native<StereoTargetEyeMask>(StereoTargetEyeMask.Both); set => SetNative(value); }
        public void SetReplacementShader(Shader shader, string replacementTag) { }
        public void ResetReplacementShader() { }
        public void RemoveAllCommandBuffers() => m_Buffers.Clear();
    }


    public static partial class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 unless the host sets it, while Unity reports the real
        /// window or display size. pixelWidth, pixelHeight, aspect and every screen-space
        /// conversion follow from this value.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }


    public static partial class Input
    {
        internal static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>(), s_Down = new HashSet<KeyCode>(), s_Up = new HashSet<KeyCode>();
        internal static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();
        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta { get; internal set; }
        public static string inputString { get; internal set; } = "";
        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        /// <summary>
        /// An axis name that was never filled gives 0 here, while Unity throws an ArgumentException
        /// for an axis that is not set up in the Input Manager.
        /// </summary>
        public static float GetAxis(string axisName) => s_Axes.TryGetValue(axisName, out float v) ? v : 0f;
        // The pointer's movement since the last frame began.
        internal static Vector3 s_Delta, s_LastPosition;
        // Before the frame's scripts: the pointer's movement, then the Input System's actions.
        internal static void BeginFrame()
        {
            s_Delta = mousePosition - s_LastPosition;
            s_LastPosition = mousePosition;
            s_Axes["Mouse X"] = s_Delta.x * 0.1f;
            s_Axes["Mouse Y"] = s_Delta.y * 0.1f;
            InputSystem.InputSystem.Update();
        }
        internal static void EndFrame() { s_Down.Clear(); s_Up.Clear(); mouseScrollDelta = Vector2.zero; inputString = ""; }
        internal static void Reset() { s_Held.Clear(); EndFrame(); s_Axes.Clear(); mousePosition = s_LastPosition = s_Delta = Vector3.zero; InputSystem.InputSystem.s_Enabled.Clear(); }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32, Quote = 39, Comma = 44, Minus, Period, Slash, Colon = 58, Semicolon, Equals = 61,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        LeftBracket = 91, Backslash, RightBracket, BackQuote = 96, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand = 309, LeftCommand = 310,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}
