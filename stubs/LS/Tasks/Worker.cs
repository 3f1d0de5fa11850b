// Stand-in for the maker's LS.Tasks.Worker: runs one ITask and reports its progress and its end
// (success, failure or cancellation) with itself as the sender.
using System;
using System.Threading;

namespace LS.Tasks
{
    /// <summary>
    /// Runs a task the way BackgroundWorker does: when the caller has a synchronization context
    /// (the engine's main thread) the task runs on the thread pool and the events are posted back
    /// to that context; without one the task runs at once on the calling thread.
    /// </summary>
    public class Worker
    {
        private SynchronizationContext m_context;

        private ITaskCancellation m_cancel;

        private int m_completed;

        public ITask Task { get; }

        public bool IsBusy { get; private set; }

        public event TaskProgressChangedHandler TaskProgressChanged;

        public event TaskCompletedHandler TaskCompleted;

        public Worker(ITask p_task)
        {
            Task = p_task ?? throw new ArgumentNullException(nameof(p_task));
        }

        public void Execute(ITaskCancellation p_cancel)
        {
            if (IsBusy)
            {
                throw new InvalidOperationException("The worker is already running its task.");
            }
            IsBusy = true;
            m_cancel = p_cancel ?? TaskCancellation.Empty;
            m_completed = 0;
            m_context = SynchronizationContext.Current;
            if (m_context == null)
            {
                Run();
            }
            else
            {
                ThreadPool.QueueUserWorkItem(_ => Run());
            }
        }

        private void Run()
        {
            if (m_cancel.IsCancellationRequested)
            {
                Complete(new TaskCompletedEventArgs(TaskState.Cancelled));
                return;
            }
            Task.TaskProgressChanged += OnTaskProgressChanged;
            Task.TaskCompleted += OnTaskCompleted;
            try
            {
                Task.Execute(m_cancel);
            }
            catch (Exception l_exception)
            {
                Complete(new TaskCompletedEventArgs(TaskState.Failure, l_exception));
                return;
            }
            // A task that returns without reporting its end after a cancel request was cancelled;
            // otherwise it may still report its end later.
            if (m_cancel.IsCancellationRequested)
            {
                Complete(new TaskCompletedEventArgs(TaskState.Cancelled));
            }
        }

        private void OnTaskProgressChanged(object p_sender, TaskProgressChangedEventArgs p_args)
        {
            Post(() => TaskProgressChanged?.Invoke(this, p_args));
        }

        private void OnTaskCompleted(object p_sender, TaskCompletedEventArgs p_args)
        {
            Complete(p_args);
        }

        /// <summary>Reports the end once, whichever of the task or the worker sees it first.</summary>
        private void Complete(TaskCompletedEventArgs p_args)
        {
            if (Interlocked.Exchange(ref m_completed, 1) == 1)
            {
                return;
            }
            Task.TaskProgressChanged -= OnTaskProgressChanged;
            Task.TaskCompleted -= OnTaskCompleted;
            Post(() =>
            {
                IsBusy = false;
                TaskCompleted?.Invoke(this, p_args);
            });
        }

        private void Post(Action p_action)
        {
            if (m_context == null)
            {
                p_action();
            }
            else
            {
                m_context.Post(_ => p_action(), null);
            }
        }
    }
}
