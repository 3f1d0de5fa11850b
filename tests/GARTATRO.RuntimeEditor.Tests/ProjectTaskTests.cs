using System;
using System.Collections.Generic;
using LS.Tasks;
using UnityEngine;
using Xunit;

namespace GARTATRO.RuntimeEditor.Tests
{
    public class ProjectTaskTests
    {
        // Without a synchronization context the Worker runs the task at once on this thread.
        private static DesktopProjectManager Manager()
        {
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            return new GameObject("Projects").AddComponent<DesktopProjectManager>();
        }

        private class CreateTask : DesktopProjectTask<string>
        {
            public CreateTask() : base(DesktopProjectManager.ProjectTask.CreateProject) { }

            public override void Execute(ITaskCancellation p_cancel)
            {
                OnTaskStarted();
                OnTaskProgressChanged(0.5f);
                if (Project == null)
                    throw new InvalidOperationException("no project");
                OnTaskCompleted(TaskState.Success);
            }
        }

        [Fact]
        public void TaskRunsAndReportsProgressAndItsEnd()
        {
            var manager = Manager();
            var progress = new List<float>();
            ProjectTaskEventArgs ended = null;
            manager.ProjectTaskProgressChanged += (s, e) => progress.Add(e.Progress);
            manager.ProjectTaskEnded += (s, e) => ended = e;

            manager.RunTask(new CreateTask { Project = "C:/projects/p1", ProjectId = "p1" });

            Assert.Equal(new[] { 0.5f }, progress);
            Assert.Equal(DesktopProjectManager.ProjectTask.CreateProject, ended.TaskMode);
            Assert.Equal(TaskState.Success, ended.State);
            Assert.Equal("p1", ended.ProjectTask.ProjectId);
        }

        [Fact]
        public void FailingTaskEndsWithItsError()
        {
            var manager = Manager();
            ProjectTaskEventArgs ended = null;
            manager.ProjectTaskEnded += (s, e) => ended = e;

            manager.RunTask(new CreateTask());

            Assert.Equal(TaskState.Failure, ended.State);
            Assert.IsType<InvalidOperationException>(ended.Error);
        }
    }
}
