// Stands in for the Unity player loop: the registry of live objects, the MonoBehaviour lifecycle
// (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy), coroutines,
// Invoke and deferred Destroy. Driven by UnityStandIn.Host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Engine
    {
        static readonly List<GameObject> s_Objects = new List<GameObject>();
        internal static readonly List<Object> s_Assets = new List<Object>();
        static readonly List<KeyValuePair<Object, float>> s_PendingDestroy = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        internal static bool InFrame;
        internal static readonly List<Action> s_EndOfFrame = new List<Action>();
        internal static readonly List<AsyncOperation> s_Operations = new List<AsyncOperation>();

        internal sealed class Invocation
        {
            public readonly string Method; public float Due; public readonly float Repeat;
        }

        internal static void Register(GameObject go) => s_Objects.Add(go);
        internal static IEnumerable<GameObject> Live() => s_Objects.Where(g => !g.m_Destroyed && g.m_Scene != null && !g.m_Scene.IsAsset).ToArray();
        internal static IEnumerable<GameObject> All => s_Objects;

        internal static void Reset()
        {
            foreach (var g in Live().Where(g => g.transform.m_Parent == null)) DestroyObject(g); // their OnDisable, OnDestroy
            foreach (var g in s_Objects.ToArray()) g.m_Destroyed = true;
            foreach (var c in s_Objects.SelectMany(g => g.m_Components)) c.m_Destroyed = true;
            s_Objects.Clear(); s_Assets.Clear(); s_PendingDestroy.Clear(); s_EndOfFrame.Clear(); s_Operations.Clear();
            InFrame = false;
        }

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (var g in Live())
            {
                if (!includeInactive && !g.activeInHierarchy) continue;
                if (type.IsInstanceOfType(g)) yield return g;
                foreach (var c in g.m_Components.ToArray()) if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
            }
            foreach (var a in s_Assets.ToArray()) if (!a.m_Destroyed && type.IsInstanceOfType(a)) yield return a;
        }

        internal static MethodInfo FindMethod(Type t, string name)
        {
            var key = (t, name);
            if (s_Methods.TryGetValue(key, out var m)) return m;
            for (Type b = t; b != null && b != typeof(MonoBehaviour) && m == null; b = b.BaseType)
                m = b.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .Where(x => x.Name == name && x.GetParameters().Length <= 1).OrderBy(x => x.GetParameters().Length).FirstOrDefault();
            return s_Methods[key] = m;
        }
        internal static object Call(MonoBehaviour mb, string name)
        {
            var m = FindMethod(mb.GetType(), name);
            if (m == null || m.GetParameters().Length != 0) return null;
            try { return m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        // ---- lifecycle --------------------------------------------------------------------------

        internal static bool IsRunning(Behaviour b) => b.m_Enabled && !b.m_Destroyed && b.m_GameObject != null && b.m_GameObject.IsRunning;

        internal static HashSet<Component> RunningBehaviours(GameObject go)
        {
            var set = new HashSet<Component>();
            Collect(go, set);
            return set;
        }
        static void Collect(GameObject go, HashSet<Component> set)
        {
            if (!go.IsRunning) return;
            foreach (var c in go.m_Components) if (c is MonoBehaviour mb && IsRunning(mb)) set.Add(mb);
            foreach (var t in go.transform.m_Children) Collect(t.gameObject, set);
        }

        // After an activation change under go: Awake newly active objects, then OnEnable/OnDisable the
        // behaviours whose running state changed.
        internal static void ApplyActivation(GameObject go, HashSet<Component> before)
        {
            var after = RunningBehaviours(go);
            foreach (var mb in before.Where(b => !after.Contains(b)).Cast<MonoBehaviour>())
            {
                foreach (var c in mb.m_Coroutines.ToArray()) c.Stop();
                Call(mb, "OnDisable");
            }
            if (!go.IsRunning) return;
            foreach (var mb in AllBehaviours(go).Where(m => m.m_GameObject.IsRunning && !m.m_Awoken).ToArray()) Awake(mb);
            foreach (var mb in after.Where(b => !before.Contains(b)).Cast<MonoBehaviour>())
                if (IsRunning(mb)) Call(mb, "OnEnable");
        }
        static IEnumerable<MonoBehaviour> AllBehaviours(GameObject go) =>
            go.m_Components.OfType<MonoBehaviour>().Concat(go.transform.m_Children.SelectMany(t => AllBehaviours(t.gameObject)));

        static void Awake(MonoBehaviour mb)
        {
            if (mb.m_Awoken || mb.m_Destroyed) return;
            mb.m_Awoken = true;
            Call(mb, "Awake");
        }

        internal static void ApplyEnabled(Behaviour b, bool before)
        {
            if (!(b is MonoBehaviour mb)) return;
            bool now = IsRunning(b);
            if (now && !before) { Awake(mb); if (IsRunning(mb)) Call(mb, "OnEnable"); }
            else if (!now && before) Call(mb, "OnDisable");
        }

        internal static void OnComponentAdded(Component c)
        {
            if (!(c is MonoBehaviour mb) || !c.m_GameObject.IsRunning) return;
            Awake(mb);
            if (IsRunning(mb)) Call(mb, "OnEnable");
        }

        // Runs Awake/OnEnable for freshly built trees (clone or loaded scene), in [DefaultExecutionOrder].
        internal static void StartTree(params GameObject[] roots)
        {
            foreach (var mb in roots.Where(r => r.IsRunning).SelectMany(AllBehaviours).OrderBy(Order).ToArray())
            {
                if (!mb.m_GameObject.IsRunning || mb.m_Destroyed) continue;
                Awake(mb);
                if (IsRunning(mb)) Call(mb, "OnEnable");
            }
        }

        static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();
        internal static int Order(MonoBehaviour mb)
        {
            Type t = mb.GetType();
            if (!s_Order.TryGetValue(t, out int o))
                s_Order[t] = o = t.GetCustomAttributes(typeof(DefaultExecutionOrder), true).Cast<DefaultExecutionOrder>().FirstOrDefault()?.order ?? 0;
            return o;
        }

        // ---- destroy ----------------------------------------------------------------------------

        internal static void ScheduleDestroy(Object o, float due) => s_PendingDestroy.Add(new KeyValuePair<Object, float>(o, due));

        internal static void DestroyObject(Object o)
        {
            if (ReferenceEquals(o, null) || o.m_Destroyed) return;
            switch (o)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t: Debug.LogError("Destroying the transform component is not allowed."); break;
                case Component c:
                    if (c is MonoBehaviour mb)
                    {
                        if (IsRunning(mb)) Call(mb, "OnDisable");
                        foreach (var co in mb.m_Coroutines.ToArray()) co.Stop();
                        if (mb.m_Awoken) Call(mb, "OnDestroy");
                    }
                    c.m_GameObject?.m_Components.Remove(c);
                    c.DestroyNow();
                    break;
                default: o.DestroyNow(); s_Assets.Remove(o); break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            var running = RunningBehaviours(go);
            foreach (var mb in running.Cast<MonoBehaviour>()) Call(mb, "OnDisable");
            var all = AllBehaviours(go).ToList();
            foreach (var mb in all) foreach (var co in mb.m_Coroutines.ToArray()) co.Stop();
            foreach (var mb in all) if (mb.m_Awoken && !mb.m_Destroyed) Call(mb, "OnDestroy");
            go.transform.m_Parent?.m_Children.Remove(go.transform);
            MarkDestroyed(go);
        }
        static void MarkDestroyed(GameObject go)
        {
            foreach (var t in go.transform.m_Children.ToArray()) MarkDestroyed(t.gameObject);
            foreach (var c in go.m_Components) c.DestroyNow();
            go.m_Destroyed = true;
            s_Objects.Remove(go);
        }

        // ---- frame ------------------------------------------------------------------------------

        internal static void Frame(float dt)
        {
            InFrame = true;
            try
            {
                Input.BeginFrame(); // the actions' callbacks run in the frame (a Destroy waits for its end)
                Time.frameCount++;
                Time.unscaledDeltaTime = dt;
                // Here dt is not capped; Unity limits deltaTime to Time.maximumDeltaTime, so in
                // Unity a long frame advances time by less.
                Time.deltaTime = dt * Time.timeScale;
                Time.time += Time.deltaTime;
                Time.unscaledTime += dt;
                // This advances by the frame's dt instead of following the wall clock as in Unity,
                // so WaitForSecondsRealtime and other realtime waits follow simulated frames.
                Time.realtimeSinceStartup += dt;
                Time.fixedTime = Time.time;

                MainThreadContext.Pump();
                foreach (var op in s_Operations.ToArray()) if (op.TryComplete()) s_Operations.Remove(op);
                var behaviours = Live().SelectMany(g => g.m_Components.OfType<MonoBehaviour>()).OrderBy(Order).ToArray();
                foreach (var mb in behaviours)
                    if (!mb.m_Started && IsRunning(mb))
                    {
                        mb.m_Started = true;
                        if (Call(mb, "Start") is IEnumerator e) mb.StartCoroutine(e);
                    }
                // Here FixedUpdate runs exactly once per frame, with fixedTime equal to time;
                // Unity runs it zero or more times per frame in steps of fixedDeltaTime.
                Phase(behaviours, "FixedUpdate");
                Phase(behaviours, "Update");
                foreach (var mb in behaviours) RunInvokes(mb);
                foreach (var mb in behaviours) foreach (var c in mb.m_Coroutines.ToArray()) c.Tick(false);
                Phase(behaviours, "LateUpdate");
                ImGuiLoop.Run(behaviours);
                foreach (var mb in behaviours) foreach (var c in mb.m_Coroutines.ToArray()) c.Tick(true);
                var end = s_EndOfFrame.ToArray(); s_EndOfFrame.Clear();
                foreach (var a in end) a();
                Input.EndFrame();
                foreach (var p in s_PendingDestroy.Where(p => p.Value <= Time.time).ToArray())
                {
                    s_PendingDestroy.Remove(p);
                    DestroyObject(p.Key);
                }
            }
            finally { InFrame = false; }
        }
        static void Phase(MonoBehaviour[] behaviours, string name)
        {
            foreach (var mb in behaviours) if (mb.m_Started && IsRunning(mb)) Call(mb, name);
        }
        static void RunInvokes(MonoBehaviour mb)
        {
            foreach (var inv in mb.m_Invokes.ToArray())
            {
                if (inv.Due > Time.time || !mb.m_Invokes.Contains(inv)) continue;
                if (inv.Repeat > 0f) inv.Due += inv.Repeat; else mb.m_Invokes.Remove(inv);
                if (!mb.m_Destroyed) Call(mb, inv.Method);
            }
        }
    }
}
