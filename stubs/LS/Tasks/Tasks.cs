// Stand-in for the maker's LS.Tasks library: the task contract (ITask, its events and cancellation)
// that the suite's tasks implement, a base class raising those events, and the Worker that runs a
// task and reports its progress and end.
using System;

namespace LS.Tasks
{
    /// <summary>How a task ended.</summary>
    public enum TaskState
    {
        Success,
        Failure,
        Cancelled
    }

    public delegate void TaskStartedHandler(object p_sender, EventArgs p_args);

    public delegate void TaskProgressChangedHandler(object p_sender, TaskProgressChangedEventArgs p_args);

    public delegate void TaskCompletedHandler(object p_sender, TaskCompletedEventArgs p_args);

    public class TaskProgressChangedEventArgs : EventArgs
    {
        /// <summary>Progress from 0 to 1.</summary>
        public float Progress { get; }

        public TaskProgressChangedEventArgs(float p_progress)
        {
            Progress = p_progress;
        }
    }

    public class TaskCompletedEventArgs : EventArgs
    {
        public TaskState State { get; }

        /// <summary>The exception that ended the task, for a failure.</summary>
        public Exception Error { get; }

        public TaskCompletedEventArgs(TaskState p_state, Exception p_error = null)
        {
            State = p_state;
            Error = p_error;
        }
    }

    /// <summary>Lets the one who started a task ask it to stop.</summary>
    public interface ITaskCancellation
    {
        bool IsCancellationRequested { get; }
    }

    public class TaskCancellation : ITaskCancellation
    {
        /// <summary>A cancellation that is never requested.</summary>
        public static ITaskCancellation Empty { get; } = new TaskCancellation();

        private volatile bool m_requested;

        public bool IsCancellationRequested => m_requested;

    }

    /// <summary>A unit of work run by a <see cref="Worker"/>.</summary>
    public interface ITask
    {
        event TaskStartedHandler TaskStarted;

        event TaskProgressChangedHandler TaskProgressChanged;

        event TaskCompletedHandler TaskCompleted;

        void Execute(ITaskCancellation p_cancel);
    }

    /// <summary>Base of the tasks: raises the ITask events for the derived class.</summary>
    public abstract class TaskBase : ITask
    {
        public event TaskStartedHandler TaskStarted;

        public event TaskProgressChangedHandler TaskProgressChanged;

        public event TaskCompletedHandler TaskCompleted;

        public abstract void Execute(ITaskCancellation p_cancel);

        protected void OnTaskStarted()
        {
            TaskStarted?.Invoke(this, EventArgs.Empty);
        }

        protected void OnTaskProgressChanged(float p_progress)
        {
            TaskProgressChanged?.Invoke(this, new TaskProgressChangedEventArgs(p_progress));
        }

        protected void OnTaskCompleted(TaskState p_state, Exception p_error = null)
        {
            TaskCompleted?.Invoke(this, new TaskCompletedEventArgs(p_state, p_error));
        }
    }
}
