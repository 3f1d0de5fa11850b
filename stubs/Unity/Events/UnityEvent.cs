// Stands in for UnityEngine.Events (UnityEvent, UnityEvent<T..>, UnityAction): runtime listeners only
// (the inspector's persistent listeners do not exist here).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract partial class UnityEventBase
    {
        [NonSerialized] internal List<Delegate> m_Calls = new List<Delegate>();
        internal void Add(Delegate d) { if (d != null) m_Calls.Add(d); }
        internal void Remove(Delegate d) { int i = m_Calls.LastIndexOf(d); if (i >= 0) m_Calls.RemoveAt(i); }
        // Listeners are called in order; one that throws is logged and the others still run, as in Unity.
        internal void Each<T>(Action<T> call) where T : Delegate
        {
            foreach (var d in m_Calls.ToArray())
                try { call((T)d); } catch (Exception e) { Debug.LogException(e); }
        }
        public void RemoveAllListeners() => m_Calls.Clear();
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() => Each<UnityAction>(a => a());
    }
    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) => Each<UnityAction<T0>>(a => a(arg0));
    }
}
