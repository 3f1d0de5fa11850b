// Stands in for UnityEngine.SceneManagement (Scene, SceneManager, LoadSceneMode): scenes are built by
// actions the host registers (UnityStandIn.Host.RegisterScene) and loaded by name or build index.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        static int s_NextHandle;
        internal readonly int Handle = ++s_NextHandle;
        internal string Name, Path;
        internal int BuildIndex = -1;
        internal bool IsLoaded, IsAsset, Building;
        readonly List<GameObject> m_RootOrder = new List<GameObject>();

        internal static SceneData Active, Loading, DontDestroy, Assets;
        internal static SceneData ForNewObject => Loading ?? Active;
        internal static readonly List<SceneData> Loaded = new List<SceneData>();

        internal IEnumerable<GameObject> Roots()
        {
            var roots = Engine.All.Where(g => !g.m_Destroyed && g.m_Scene == this && g.transform.m_Parent == null).ToList();
            m_RootOrder.RemoveAll(g => !roots.Contains(g));
            foreach (var g in roots) if (!m_RootOrder.Contains(g)) m_RootOrder.Add(g);
            return m_RootOrder.ToArray();
        }
        internal int RootIndex(GameObject go) => Roots().ToList().IndexOf(go);
        internal void SetRootIndex(GameObject go, int index)
        {
            Roots();
            m_RootOrder.Remove(go);
            m_RootOrder.Insert(Math.Max(0, Math.Min(index, m_RootOrder.Count)), go);
        }

        internal static void Reset()
        {
            Loaded.Clear();
            Active = new SceneData { Name = "SampleScene", Path = "Assets/Scenes/SampleScene.unity", BuildIndex = 0, IsLoaded = true };
            Loaded.Add(Active);
            DontDestroy = new SceneData { Name = "DontDestroyOnLoad", IsLoaded = true };
            Assets = new SceneData { Name = "", IsAsset = true };
            Loading = null;
        }
        static SceneData() => Reset();
    }

    public partial struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData m_Data;
        internal Scene(SceneData data) { m_Data = data; }
        public int handle => m_Data?.Handle ?? 0;
        public string name { get => m_Data?.Name; set { if (m_Data != null) m_Data.Name = value; } }
        public bool isLoaded => m_Data != null && m_Data.IsLoaded;
        public bool IsValid() => m_Data != null && !m_Data.IsAsset;
        /// <summary>
        /// Returns the roots even for a scene that is not loaded, where Unity throws an
        /// ArgumentException.
        /// </summary>
        public GameObject[] GetRootGameObjects() => m_Data?.Roots().ToArray() ?? new GameObject[0];
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public enum LoadSceneMode { Single, Additive }

    public static partial class SceneManager
    {
        internal sealed class Registered { public string Name, Path; public Action<Scene> Build; }
        internal static readonly List<Registered> s_BuildScenes = new List<Registered>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        public static int sceneCount => SceneData.Loaded.Count;

        public static Scene GetActiveScene() => new Scene(SceneData.Active);
        public static Scene GetSceneAt(int index) => new Scene(SceneData.Loaded[index]);
        public static Scene GetSceneByName(string name) => new Scene(SceneData.Loaded.FirstOrDefault(s => s.Name == name || s.Path == name));
        /// <summary>
        /// A child object is silently left in place here, where Unity throws for an object that is
        /// not a root.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { if (go.transform.parent == null) go.MoveToScene(scene.m_Data); }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Load(Lookup(sceneName), mode, false);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => Load(Lookup(sceneBuildIndex), mode, false);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Load(Lookup(sceneName), mode, true);

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.IsValid()) return null;
            var op = new AsyncOperation();
            op.m_OnActivate = () => Unload(scene.m_Data);
            Engine.s_Operations.Add(op);
            return op;
        }

        static Registered Lookup(string name)
        {
            var r = s_BuildScenes.FirstOrDefault(s => s.Name == name || s.Path == name || System.IO.Path.GetFileNameWithoutExtension(s.Path ?? "") == name);
            if (r == null) Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            return r;
        }
        static Registered Lookup(int index)
        {
            if (index >= 0 && index < s_BuildScenes.Count) return s_BuildScenes[index];
            Debug.LogError("Cannot load scene: Invalid scene index (" + index + ").");
            return null;
        }

        // Loads now outside a frame; inside a frame (or async) at the next frame, as Unity does.
        static AsyncOperation Load(Registered r, LoadSceneMode mode, bool async)
        {
            if (r == null) return null;
            var op = new AsyncOperation();
            // A deferred load lists its scene at once (not loaded yet), as Unity does.
            var pending = async || Engine.InFrame ? new SceneData { Name = r.Name, Path = r.Path, BuildIndex = s_BuildScenes.IndexOf(r) } : null;
            if (pending != null) SceneData.Loaded.Add(pending);
            op.m_OnActivate = () => DoLoad(r, mode, pending);
            if (async || Engine.InFrame) Engine.s_Operations.Add(op);
            else op.TryComplete();
            return op;
        }

        static void DoLoad(Registered r, LoadSceneMode mode, SceneData pending = null)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var s in SceneData.Loaded.ToArray()) if (s.IsLoaded) Unload(s);
            var d = pending ?? new SceneData { Name = r.Name, Path = r.Path, BuildIndex = s_BuildScenes.IndexOf(r) };
            d.IsLoaded = true;
            if (pending == null) SceneData.Loaded.Add(d);
            if (mode == LoadSceneMode.Single || SceneData.Active == null) SceneData.Active = d;
            var scene = new Scene(d);
            var before = SceneData.Loading;
            SceneData.Loading = d;
            d.Building = true;
            // Scene content comes from the registered action rather than a scene file as in Unity;
            // objects it creates land in d because Loading points at it until the finally block
            // restores the previous value.
            try { r.Build?.Invoke(scene); }
            finally { SceneData.Loading = before; d.Building = false; }
            Engine.StartTree(d.Roots().ToArray());
            if (mode == LoadSceneMode.Single) Time.LevelLoadTime = Time.time;
            sceneLoaded?.Invoke(scene, mode);
        }

        static void Unload(SceneData s)
        {
            foreach (var g in s.Roots().ToArray()) Engine.DestroyObject(g);
            s.IsLoaded = false;
            SceneData.Loaded.Remove(s);
            if (SceneData.Active == s) SceneData.Active = SceneData.Loaded.FirstOrDefault();
            sceneUnloaded?.Invoke(new Scene(s));
        }

        /// <summary>
        /// No Unity counterpart: clears both event handlers and the registered scenes, then
        /// rebuilds the starting scene state.
        /// </summary>
        internal static void ResetEvents() { sceneLoaded = null; sceneUnloaded = null; s_BuildScenes.Clear(); SceneData.Reset(); }
    }
}
