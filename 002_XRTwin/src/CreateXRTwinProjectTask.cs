/*
 * Desktop project task that lays out an XRTwin project on disk: Execute reports the task as
 * started, creates the project root and its screenshots, assets and replays folders, then reports
 * success.
 */
using System.IO;
using LS.XRSuite.DesignSystem.Runtime;
using LS.XRSuite.RuntimeEditor;
using LS.Tasks;
using Battlehub.RTCommon;
using UnityEngine;

namespace XRTwin
{
    public class CreateXRTwinProjectTask : GARTATRO.RuntimeEditor.DesktopProjectTask<XRTwinProject>
    {
        private SceneObjectController m_sceneController;
        #region RoboticSuiteProjectTask
        public event TaskStartedHandler TaskStarted;

        public event TaskCompletedHandler TaskCompleted;

        public event TaskProgressChangedHandler TaskProgressChanged;

        /// <summary>
        /// Executed via CreateProjectTask.Execute
        /// </summary>
        public CreateXRTwinProjectTask(GARTATRO.RuntimeEditor.DesktopProjectManager.ProjectTask p_mode, SceneObjectController p_sceneController) : base(p_mode)
        {
            this.m_sceneController = p_sceneController;
        }

        //overriden create project wich replaces SDK manager.
        public override void Execute(ITaskCancellation p_cancel)
        {
            this.OnTaskStarted();
            DirectoryInfo l_projectDir = new DirectoryInfo(Project.Path);
            // Directory.CreateDirectory does nothing for a folder that already exists and also
            // creates any missing parent folders, so running the task on an existing project does
            // not fail.
            Directory.CreateDirectory(Project.Path);
            Directory.CreateDirectory(Project.ScreenshotsPath);
            Directory.CreateDirectory(Project.AssetsPath);
            Directory.CreateDirectory(Project.ReplaysPath);
            this.OnTaskCompleted(TaskState.Success);
        }
        #endregion
    }
}
