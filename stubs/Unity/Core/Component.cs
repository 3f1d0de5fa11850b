// Stands in for UnityEngine.Component, Behaviour and MonoBehaviour: parts attached to a GameObject;
// MonoBehaviours get Awake/OnEnable/Start/Update/LateUpdate/FixedUpdate/OnDisable/OnDestroy,
// coroutines and Invoke from the stand-in's frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class Component : Object
    {
        GameObject _gameObject;
        internal GameObject m_GameObject { get => _gameObject; set => _gameObject = value; }
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public override string name { get => m_GameObject != null ? m_GameObject.name : base.name; set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; } }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        // State Unity keeps in native code (engine components: renderers, colliders, cameras...) is
        // stored here rather than in fields of the component's own type, so reflection over those
        // fields sees none of it, as in Unity; Instantiate copies it, all but m_Owned: a copy shares the
        // original's materials and mesh until it first hands them out, then makes its own.
        Dictionary<string, object> _native;
        internal T Native<T>(T fallback, [CallerMemberName] string key = null) => _native != null && _native.TryGetValue(key, out var v) ? (T)v : fallback;
        internal void SetNative(object value, [CallerMemberName] string key = null) => (_native ?? (_native = new Dictionary<string, object>()))[key] = value;
        internal void CopyNative(Component from, Func<object, object> copy)
        {
            if (from._native != null) _native = from._native.Where(kv => kv.Key != "m_Owned").ToDictionary(kv => kv.Key, kv => copy(kv.Value));
        }

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>();
    }

    public partial class Behaviour : Component
    {
        bool _enabled = true;
        internal bool m_Enabled { get => _enabled; set => _enabled = value; }
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                bool before = Engine.IsRunning(this);
                m_Enabled = value;
                Engine.ApplyEnabled(this, before);
            }
        }
        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.IsRunning;
    }

    public partial class MonoBehaviour : Behaviour
    {
        bool _awoken, _started;
        readonly List<Coroutine> _coroutines = new List<Coroutine>();
        readonly List<Engine.Invocation> _invokes = new List<Engine.Invocation>();
        internal bool m_Awoken { get => _awoken; set => _awoken = value; }
        internal bool m_Started { get => _started; set => _started = value; }
        internal List<Coroutine> m_Coroutines => _coroutines;
        internal List<Engine.Invocation> m_Invokes => _invokes;


        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!m_GameObject.IsRunning)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            m_Coroutines.Add(c);
            c.Advance();
            return c;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = Engine.FindMethod(GetType(), methodName);
            // Here a name that matches no method leaves m null and throws a
            // NullReferenceException, whereas Unity logs an error that the coroutine couldn't be
            // started.
            return StartCoroutine((IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value }));
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in m_Coroutines.ToArray()) if (c.Root == routine) c.Stop(); }
        public void StopAllCoroutines() { foreach (var c in m_Coroutines.ToArray()) c.Stop(); }


    }
}
