// Stands in for UnityEngine.Application, PlayerPrefs and Resources: paths set by the host, preferences
// kept in one file under the persistent data path, resources registered by the host
// (UnityStandIn.Host.RegisterResource).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }

    public static partial class Application
    {
        public static string dataPath { get; internal set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "Data");
        public static string persistentDataPath { get; internal set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "PersistentData");
        public static string streamingAssetsPath { get; internal set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "Data", "StreamingAssets");
        public static bool isPlaying { get; internal set; } = true;
        public static bool isFocused { get; internal set; } = true;
        public static bool isEditor => false;
        public static string productName { get; internal set; } = "XRTwin";
        public static string version { get; internal set; } = "1.0";
        /// <summary>
        /// Always LinuxPlayer whatever the host OS runs, and isEditor is always false, where Unity
        /// reports the platform it is running on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool QuitRequested { get; internal set; }
        public static List<string> OpenedURLs { get; } = new List<string>();

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        internal static void RaiseLog(string text, string stack, LogType type) { logMessageReceived?.Invoke(text, stack, type); }

        public static void Quit() => Quit(0);
        /// <summary>
        /// exitCode is ignored and the process keeps running after a quit that no wantsToQuit
        /// handler refuses, whereas Unity ends the player.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Cast<Func<bool>>().Any(f => !f())) return;
            QuitRequested = true;
            foreach (var mb in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true)) Engine.Call(mb, "OnApplicationQuit");
            quitting?.Invoke();
        }
        /// <summary>
        /// Only records the URL, where Unity opens it.
        /// </summary>
        public static void OpenURL(string url) => OpenedURLs.Add(url);
        internal static void ResetEvents() { logMessageReceived = null; quitting = null; wantsToQuit = null; QuitRequested = false; OpenedURLs.Clear(); }
    }

    // Read from the persistent data path's file at the first use and written there at each change, so a
    // value set in one run is there in the next; the host's Reset forgets what was read.
    public static partial class PlayerPrefs
    {
        static Dictionary<string, object> s_Values;
        static string FilePath => System.IO.Path.Combine(Application.persistentDataPath, "PlayerPrefs.xml");
        static Dictionary<string, object> Values => s_Values ?? (s_Values = !System.IO.File.Exists(FilePath) ? new Dictionary<string, object>()
            : XElement.Load(FilePath).Elements("pref").ToDictionary(e => (string)e.Attribute("name"), e => (string)e.Attribute("type") == "int" ? (object)(int)e : e.Value));
        static void Set(string key, object value)
        {
            Values[key] = value;
            System.IO.Directory.CreateDirectory(Application.persistentDataPath);
            new XElement("PlayerPrefs", Values.Select(p => new XElement("pref", new XAttribute("name", p.Key), new XAttribute("type", p.Value is int ? "int" : "string"), p.Value))).Save(FilePath);
        }
        public static void SetInt(string key, int value) => Set(key, value);
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static void SetString(string key, string value) => Set(key, value);
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        internal static void Reset() => s_Values = null;
    }

    public static partial class Resources
    {
        internal static readonly Dictionary<string, Func<Object>> s_Registered = new Dictionary<string, Func<Object>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        static string Key(string path) => path.Replace('\\', '/').Trim('/');

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type systemTypeInstance)
        {
            string k = Key(path);
            if (!s_Loaded.TryGetValue(k, out var o) || o == null)
            {
                if (!s_Registered.TryGetValue(k, out var make)) return null;
                s_Loaded[k] = o = make();
            }
            if (o != null && !systemTypeInstance.IsInstanceOfType(o))
                return (o as GameObject)?.GetComponent(systemTypeInstance);
            return o;
        }
        /// <summary>
        /// Looks up resources registered by the host, not Unity's built-in ones.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => Load<T>(path);
        public static Object GetBuiltinResource(Type type, string path) => Load(path, type);
        /// <summary>
        /// Unloads nothing and completes at once, where Unity unloads unreferenced assets in the
        /// background.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.CompleteNow(); return op; }
        internal static void Reset() { s_Registered.Clear(); s_Loaded.Clear(); }
    }
}
