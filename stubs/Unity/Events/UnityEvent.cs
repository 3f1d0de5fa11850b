// Stands in for UnityEngine.Events (UnityEvent, UnityEvent<T..>, UnityAction): runtime listeners, and the
// persistent ones a scene or prefab asset holds (the inspector's: a target object, its public method's name
// and the inspector's constant argument, or none: the event's own), which Instantiate keeps, pointed at the
// clone's objects. UnityEditor.Events.UnityEventTools adds persistent listeners as the inspector does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract partial class UnityEventBase
    {
        [NonSerialized] internal List<Delegate> m_Calls = new List<Delegate>();
        [SerializeField] internal List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();
        internal void Add(Delegate d) { if (d != null) m_Calls.Add(d); }
        internal void Remove(Delegate d) { int i = m_Calls.LastIndexOf(d); if (i >= 0) m_Calls.RemoveAt(i); }
        internal void AddPersistent(Delegate call, object[] arguments) =>
            m_PersistentCalls.Add(new PersistentCall { m_Target = (Object)call.Target, m_MethodName = call.Method.Name, m_Arguments = arguments });
        // The persistent listeners, then the runtime ones, in order, as Unity calls them; one that throws is
        // logged and the others still run. A persistent listener whose target is destroyed is skipped.
        internal void Each<T>(Action<T> call, params object[] args) where T : Delegate
        {
            foreach (var p in m_PersistentCalls.ToArray())
                if (p.m_Target != null)
                    try { p.Invoke(args); } catch (Exception e) { Debug.LogException(e); }
            foreach (var d in m_Calls.ToArray())
                try { call((T)d); } catch (Exception e) { Debug.LogException(e); }
        }
        public void RemoveAllListeners() => m_Calls.Clear();
    }

    [Serializable]
    internal partial class PersistentCall
    {
        [SerializeField] internal Object m_Target;
        [SerializeField] internal string m_MethodName;
        [SerializeField] internal object[] m_Arguments;

        // The target's public method of that name taking the arguments (the constant one, else the event's).
        internal void Invoke(object[] eventArgs)
        {
            object[] args = m_Arguments ?? eventArgs;
            var method = m_Target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).First(m => m.Name == m_MethodName
                && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(args.Select(a => a.GetType())));
            try { method.Invoke(m_Target, args); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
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
        public void Invoke(T0 arg0) => Each<UnityAction<T0>>(a => a(arg0), arg0);
    }
}

namespace UnityEditor.Events
{
    using UnityEngine.Events;

    // Stands in for the editor's UnityEventTools: what the inspector saves in a scene or prefab when a control's
    // event is wired to a handler, with no argument, the event's own, or a constant one.
    public static partial class UnityEventTools
    {
        public static void AddVoidPersistentListener(UnityEventBase unityEvent, UnityAction call) => unityEvent.AddPersistent(call, new object[0]);
        public static void AddPersistentListener<T0>(UnityEvent<T0> unityEvent, UnityAction<T0> call) => unityEvent.AddPersistent(call, null);
        public static void AddIntPersistentListener(UnityEventBase unityEvent, UnityAction<int> call, int argument) => unityEvent.AddPersistent(call, new object[] { argument });
        public static void AddBoolPersistentListener(UnityEventBase unityEvent, UnityAction<bool> call, bool argument) => unityEvent.AddPersistent(call, new object[] { argument });
    }
}
