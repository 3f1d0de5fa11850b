// Stands in for UnityEngine's coroutine types: Coroutine, YieldInstruction, WaitForSeconds(Realtime),
// WaitForEndOfFrame, CustomYieldInstruction, WaitUntil, WaitWhile, AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour m_Owner;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        Func<bool> m_Wait;
        bool m_EndOfFrame;
        int m_ResumeFrame;
        internal readonly IEnumerator Root;
        internal readonly string MethodName;
        internal bool Done { get; private set; }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner; Root = routine; m_Stack.Push(routine);
            string n = routine.GetType().Name;
            MethodName = n.StartsWith("<") && n.IndexOf('>') > 1 ? n.Substring(1, n.IndexOf('>') - 1) : n;
        }

        internal void Stop() { Done = true; m_Stack.Clear(); m_Owner.m_Coroutines.Remove(this); }

        internal void Tick(bool endOfFrame)
        {
            if (Done || endOfFrame != m_EndOfFrame) return;
            if (!endOfFrame && Time.frameCount < m_ResumeFrame) return;
            if (m_Wait != null && !m_Wait()) return;
            Advance();
        }

        // Runs the routine until its next yield and records what it waits for.
        internal void Advance()
        {
            m_Wait = null; m_EndOfFrame = false; m_ResumeFrame = 0;
            while (m_Stack.Count > 0)
            {
                IEnumerator top = m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (Done) return;
                if (!more) { m_Stack.Pop(); continue; }
                object y = top.Current;
                switch (y)
                {
                    case null: break;
                    case WaitForSeconds w: { float until = Time.time + w.m_Seconds; m_Wait = () => Time.time >= until; break; }
                    case WaitForSecondsRealtime w: { float until = Time.realtimeSinceStartup + w.waitTime; m_Wait = () => Time.realtimeSinceStartup >= until; break; }
                    case WaitForEndOfFrame _: m_EndOfFrame = true; return;
                    case Coroutine c: m_Wait = () => c.Done; break;
                    case AsyncOperation op: m_Wait = () => op.isDone; break;
                    case IEnumerator e: m_Stack.Push(e); continue;
                }
                m_ResumeFrame = Time.frameCount + 1;
                return;
            }
            Done = true;
            m_Owner.m_Coroutines.Remove(this);
        }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_Until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0f) m_Until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_Until) return true;
                m_Until = -1f; return false;
            }
        }
    }
    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public override bool keepWaiting => !m_Predicate();
    }
    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public override bool keepWaiting => m_Predicate();
    }

    public partial class AsyncOperation : YieldInstruction
    {
        bool m_IsDone, m_Allow = true;
        internal Action m_OnActivate;
        internal Func<bool> m_Ready;
        public bool isDone => m_IsDone;
        public bool allowSceneActivation { get => m_Allow; set => m_Allow = value; }
        public event Action<AsyncOperation> completed
        {
            add { if (m_IsDone) value(this); else m_Completed += value; }
            remove { m_Completed -= value; }
        }
        Action<AsyncOperation> m_Completed;

        internal bool TryComplete()
        {
            if (m_IsDone) return true;
            if (!m_Allow || (m_Ready != null && !m_Ready())) return false;
            m_OnActivate?.Invoke();
            m_IsDone = true;
            m_Completed?.Invoke(this);
            return true;
        }
        internal void CompleteNow() { m_IsDone = true; m_Completed?.Invoke(this); }
    }
}
