// Stands in for Unity's immediate-mode GUI (GUI, GUILayout, GUILayoutUtility, GUIUtility, GUIStyle,
// GUISkin, GUIContent, Event): OnGUI runs each frame (a Layout then a Repaint pass, and a pass per
// event the host queues); GUILayout stacks rects top-down in the current area; nothing is drawn and
// text fields return their text unchanged.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, Ignore = 11 }
    public enum FocusType { Keyboard = 1, Passive = 2 }

    public sealed partial class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;
        /// <summary>
        /// rawType is set only by Use, so until then it keeps its default, MouseDown, while Unity's
        /// rawType always gives the event's type, whether used or not.
        /// </summary>
        public EventType rawType { get; private set; }
        public Event() { }
        public void Use() { rawType = type; type = EventType.Used; }
    }

    public partial class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text { get; set; }
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text; }
    }
    public partial class GUIStyleState { public Texture2D background { get; set; } }
    public partial class GUIStyle
    {
        public GUIStyle() { }
        public static GUIStyle none => new GUIStyle();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public int fontSize { get; set; }
        /// <summary>
        /// Taken from fontSize alone (12 gives 15, zero gives 18), while Unity's line height comes
        /// from the style's font.
        /// </summary>
        public float lineHeight => fontSize > 0 ? fontSize * 1.25f : 18f;
    }
    public sealed partial class GUISkin : ScriptableObject
    {
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
    }
    public sealed partial class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinWidth, MaxWidth, MinHeight, MaxHeight, ExpandWidth, ExpandHeight }
        internal readonly Kind kind; internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    public partial class GUI
    {
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool changed { get; set; }
        public static GUISkin skin { get => s_Skin ?? (s_Skin = ScriptableObject.CreateInstance<GUISkin>()); set => s_Skin = value; }
        static GUISkin s_Skin;

        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, string text) { }
        public static string TextField(Rect position, string text) => text;
        public static string TextField(Rect position, string text, GUIStyle style) => text;
        public static bool Toggle(Rect position, bool value, string text) => Clicked(position) ? !value : value;
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;
        public static void BeginGroup(Rect position) => GUILayoutUtility.PushArea(position);
        public static void EndGroup() => GUILayoutUtility.PopArea();

        // A button reports a click on mouse-up over it, as Unity's does.
        internal static bool Clicked(Rect r)
        {
            var e = Event.current;
            // Only the mouse-up is checked, so a release over the rect clicks even if the press
            // began elsewhere, whereas Unity's button also needs the press to have started on it.
            if (e == null || !enabled || e.type != EventType.MouseUp || e.button != 0 || !r.Contains(e.mousePosition)) return false;
            e.Use(); changed = true;
            return true;
        }
    }

    public partial class GUILayout
    {
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);

        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.GetRect(new GUIContent(text), style, options);
        public static void Label(string text, params GUILayoutOption[] options) => GUILayoutUtility.GetRect(new GUIContent(text), GUI.skin.label, options);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Clicked(GUILayoutUtility.GetRect(new GUIContent(text), GUI.skin.button, options));
        public static void BeginArea(Rect screenRect) => GUILayoutUtility.PushArea(screenRect);
        public static void EndArea() => GUILayoutUtility.PopArea();
        /// <summary>
        /// Returns the position unchanged and clips nothing, so later rects keep stacking in the
        /// current area, whereas Unity's scroll view scrolls its content inside its own clipped
        /// area.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }

    public partial class GUILayoutUtility
    {
        sealed class Area { public Rect rect; public float cursor; }
        static readonly Stack<Area> s_Areas = new Stack<Area>();
        static Rect s_Last;
        internal static void BeginPass() { s_Areas.Clear(); s_Areas.Push(new Area { rect = new Rect(0, 0, Screen.width, Screen.height) }); s_Last = default; }
        internal static void PushArea(Rect r) => s_Areas.Push(new Area { rect = r });
        internal static void PopArea() { if (s_Areas.Count > 1) s_Areas.Pop(); }
        static Area Current { get { if (s_Areas.Count == 0) BeginPass(); return s_Areas.Peek(); } }

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            Area a = Current;
            float w = style?.fixedWidth > 0 ? style.fixedWidth : a.rect.width, h = style?.fixedHeight > 0 ? style.fixedHeight : (style ?? GUIStyle.none).lineHeight;
            foreach (var o in options ?? new GUILayoutOption[0])
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Width: w = o.value; break;
                    case GUILayoutOption.Kind.Height: h = o.value; break;
                    case GUILayoutOption.Kind.MinWidth: w = Math.Max(w, o.value); break;
                    case GUILayoutOption.Kind.MaxWidth: w = Math.Min(w, o.value); break;
                    case GUILayoutOption.Kind.MinHeight: h = Math.Max(h, o.value); break;
                    case GUILayoutOption.Kind.MaxHeight: h = Math.Min(h, o.value); break;
                }
            // The rect is the same in every pass, while Unity's GUILayout returns a placeholder
            // rect during Layout and the computed one in later passes.
            s_Last = new Rect(a.rect.x, a.rect.y + a.cursor, w, h);
            a.cursor += h;
            return s_Last;
        }
        public static Rect GetLastRect() => s_Last;
    }

    public partial class GUIUtility
    {
        static int s_NextId;
        internal static void BeginPass() => s_NextId = 1;
        public static int GetControlID(FocusType focus) => s_NextId++;
        public static int GetControlID(FocusType focus, Rect position) => s_NextId++;
        public static string systemCopyBuffer { get; set; } = "";
    }

    internal static partial class ImGuiLoop
    {
        internal static readonly List<Event> s_Queued = new List<Event>();
        // One Layout pass before each queued event, then Layout and Repaint, each calling OnGUI.
        internal static void Run(MonoBehaviour[] behaviours)
        {
            var withGui = behaviours.Where(b => Engine.FindMethod(b.GetType(), "OnGUI") != null).ToArray();
            var events = s_Queued.ToArray(); s_Queued.Clear();
            if (withGui.Length == 0) return;
            foreach (var e in events) { Pass(withGui, new Event { type = EventType.Layout, mousePosition = e.mousePosition }); Pass(withGui, e); }
            Pass(withGui, new Event { type = EventType.Layout });
            Pass(withGui, new Event { type = EventType.Repaint });
            Event.current = null;
        }
        static void Pass(MonoBehaviour[] behaviours, Event e)
        {
            foreach (var mb in behaviours)
            {
                if (!Engine.IsRunning(mb)) continue;
                Event.current = e;
                GUILayoutUtility.BeginPass(); GUIUtility.BeginPass();
                Engine.Call(mb, "OnGUI");
            }
        }
    }
}
