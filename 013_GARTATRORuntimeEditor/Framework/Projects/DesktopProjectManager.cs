using System;
using LS.Tasks;
using UnityEngine;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>
    /// Base of the application's project manager: projects live under RootDirectory, and project
    /// work (creating, opening, ...) runs as DesktopProjectTasks whose end it forwards with the
    /// task's mode.
    /// </summary>
    public class DesktopProjectManager : MonoBehaviour
    {
        /// <summary>What a project task does.</summary>
        public enum ProjectTask
        {
            CreateProject,
            /// <summary>The same task: ApplicationController names the create task's mode so, SceneSerializationController CreateProject.</summary>
            DefaultProject = CreateProject,
            OpenProject,
        }

        public string RootDirectory { get; set; }

        /// <summary>The task run to create a project.</summary>
        public DesktopProjectTask CreateTask { get; set; }

        public event EventHandler<ProjectTaskEventArgs> ProjectTaskEnded;

        /// <summary>Runs p_task through a Worker; ProjectTaskEnded reports its end.</summary>
        public Worker RunTask(DesktopProjectTask p_task, ITaskCancellation p_cancel = null)
        {
            var worker = new Worker(p_task);
            worker.TaskCompleted += (s, e) => ProjectTaskEnded?.Invoke(this, new ProjectTaskEventArgs(p_task));
            worker.Execute(p_cancel ?? TaskCancellation.Empty);
            return worker;
        }
    }

    /// <summary>A project task's end.</summary>
    public class ProjectTaskEventArgs : EventArgs
    {
        public ProjectTaskEventArgs(DesktopProjectTask p_task)
        {
            ProjectTask = p_task;
        }

        public DesktopProjectTask ProjectTask { get; }
        public DesktopProjectManager.ProjectTask TaskMode => ProjectTask.Mode;
    }

    /// <summary>Project work run by DesktopProjectManager; ProjectId names the project it works on.</summary>
    public abstract class DesktopProjectTask : TaskBase
    {
        protected DesktopProjectTask(DesktopProjectManager.ProjectTask p_mode)
        {
            Mode = p_mode;
        }

        public DesktopProjectManager.ProjectTask Mode { get; }
        public string ProjectId { get; set; }
    }

    public abstract class DesktopProjectTask<T> : DesktopProjectTask
    {
        protected DesktopProjectTask(DesktopProjectManager.ProjectTask p_mode) : base(p_mode) { }

        /// <summary>The project the task works on, set by the manager before it runs.</summary>
        public T Project { get; set; }
    }
}
