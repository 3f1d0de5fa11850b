using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityStandIn;

namespace RalmeTor.Studio.Tests
{
    /// <summary>
    /// Runs the program's async code on the test thread, as Unity's main thread does: awaited
    /// continuations are queued and run between frames.
    /// </summary>
    sealed class FramePump : SynchronizationContext
    {
        readonly Queue<(SendOrPostCallback, object)> m_Queue = new Queue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state) { lock (m_Queue) m_Queue.Enqueue((d, state)); }

        /// <summary>Starts the call on the frame thread and steps frames until it and done() hold.</summary>
        public static T Run<T>(Func<Task<T>> call, Func<bool> done = null, int maxFrames = 5000)
        {
            var previous = Current;
            var pump = new FramePump();
            SetSynchronizationContext(pump);
            try
            {
                Task<T> task = call();
                for (int i = 0; i < maxFrames && !(task.IsCompleted && (done == null || done())); i++)
                {
                    // only what was posted before this frame, as the main thread does: a loop that
                    // awaits Task.Yield until a coroutine ends must let frames run in between
                    (SendOrPostCallback, object)[] queued;
                    lock (pump.m_Queue) { queued = pump.m_Queue.ToArray(); pump.m_Queue.Clear(); }
                    foreach (var next in queued) next.Item1(next.Item2);
                    Host.Step();
                    if (!task.IsCompleted || (done != null && !done())) Thread.Sleep(1);
                }
                if (!task.IsCompleted || (done != null && !done())) throw new TimeoutException("the program did not finish");
                return task.Result;
            }
            finally { SetSynchronizationContext(previous); }
        }
    }
}
