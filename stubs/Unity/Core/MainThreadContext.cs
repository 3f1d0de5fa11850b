// Stands in for Unity's UnitySynchronizationContext: work posted from other threads is queued and
// runs on the main thread at the start of the next frame; work sent from the main thread runs at once.
// It stays the main thread's context while a WinForms dialog is shown, as in Unity's player.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    internal sealed class MainThreadContext : SynchronizationContext
    {
        static readonly Queue<KeyValuePair<SendOrPostCallback, object>> s_Queue = new Queue<KeyValuePair<SendOrPostCallback, object>>();
        internal static MainThreadContext Instance;
        readonly Thread m_Thread = Thread.CurrentThread;

        // Installed on the calling (main) thread when the host starts the program.
        internal static void Install()
        {
            Instance = new MainThreadContext();
            SetSynchronizationContext(Instance);
            // Mono's WinForms Control constructor would put its own context (a queue only a WinForms
            // message loop runs) in place of this one; without a display WinForms cannot start.
            try { System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false; }
            catch (TypeInitializationException) { }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (s_Queue) s_Queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == m_Thread) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
        }

        // Runs what was posted before this frame began; an exception one throws is logged, as Unity
        // logs it, and the rest runs.
        internal static void Pump()
        {
            KeyValuePair<SendOrPostCallback, object>[] work;
            lock (s_Queue) { work = s_Queue.ToArray(); s_Queue.Clear(); }
            foreach (var w in work)
            {
                try { w.Key(w.Value); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
        // Forgets what was posted and not run (a new process has nothing queued).
        internal static void Clear() { lock (s_Queue) s_Queue.Clear(); }
    }
}
