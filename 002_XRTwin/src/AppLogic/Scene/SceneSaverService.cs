/*
 * Saves a project by moving the current data and scene files to ".bak" copies, then writing new
 * files. The scene is written through the scene loader, and the data model runs in parallel on a
 * background worker. Each completion path sets its own flag, and the second to finish runs
 * OnSavingEnd, which either deletes the backups and saves the project record or restores both
 * backups and returns to the launcher. SubscribeEvents must be called before a save, since a
 * successful scene write is reported only through the loader's SavingEnded event.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GARTATRO.RuntimeEditor;
using LS.Tasks;
using LS.XRTwin.UI.Configuration;
using UnityEngine;
using RalmeTor.Studio;
using XRTwin.Data;
using XRTwin.UI;

namespace XRTwin.AppLogic.Scene
{
    /// <summary>
    /// Saves a project as two files, the data model and the scene objects, each first moved to a
    /// ".bak" copy, and restores both copies if the scene or the data save fails.
    /// </summary>
    public class SceneSaverService
    {
        private readonly XRApplication m_application;

        private readonly XRTwinProjectManager m_projectManager;

        private readonly SceneLoader m_sceneLoader;

        private readonly CameraCaptureThumbnailController m_thumbnailCamera;

        private readonly string m_progressCmd;

        /// <summary>
        /// The two success flags below are read only after both completion flags are set.
        /// </summary>
        private WarningManager m_warningManager;

        private ProgressDialog m_savingSceneProgress;

        private bool m_hasSavedXrScene;

        private bool m_hasSavedXrdata;

        private bool m_xrSceneSucceeded;

        private bool m_xrDataSucceeded;

        private float m_dataModelProgress;

        /// <summary>
        /// The project id and paths are captured at the start of a save, because OnSavingEnd needs
        /// them after SaveScene has returned.
        /// </summary>
        private string m_currentProjectId;

        private string m_currentScenePath;

        private string m_currentDataPath;

        public bool IsWorking { get; private set; }

        public event Action SceneSaved;

        public SceneSaverService(XRApplication p_application, XRTwinProjectManager p_projectManager, SceneLoader p_sceneLoader, CameraCaptureThumbnailController p_thumbnailCamera, string p_progressCmd)
        {
            m_application = p_application;
            m_projectManager = p_projectManager;
            m_sceneLoader = p_sceneLoader;
            m_thumbnailCamera = p_thumbnailCamera;
            m_progressCmd = p_progressCmd;
            m_warningManager = new WarningManager(m_application);
            m_hasSavedXrScene = false;
            m_hasSavedXrdata = false;
            m_currentScenePath = string.Empty;
            m_currentDataPath = string.Empty;
        }

        public void SubscribeEvents()
        {
            m_sceneLoader.SavingEnded += OnSavingXrsceneEnd;
        }

        public void UnsubscribeEvents()
        {
            m_sceneLoader.SavingEnded -= OnSavingXrsceneEnd;
        }

        /// <summary>
        /// Locks the application for the whole save; the lock is released only in OnSavingEnd, on
        /// either outcome.
        /// </summary>
        public async Task SaveScene(XRTwinProject p_project, bool p_saveDataModel = true)
        {
            m_application.LockApplication(this, value: true);
            IsWorking = true;

            // When the data model is skipped, its flags start true, so the scene completion alone
            // triggers OnSavingEnd.
            m_hasSavedXrdata = !p_saveDataModel;
            m_xrDataSucceeded = !p_saveDataModel;
            m_hasSavedXrScene = false;
            m_currentProjectId = p_project.Guid;
            m_currentScenePath = p_project.ScenePath;
            m_currentDataPath = p_project.DataPath;

            UnityEngine.Debug.Log($"[{GetType().Name}] Saving project {p_project}");
            OnSavingSceneStarted();
            if (p_saveDataModel)
            {
                string l_xrDataPath = m_currentDataPath;
                string l_xrDataBackup = l_xrDataPath + ".bak";
                // The old data file is moved aside before the worker starts, so the backup holds
                // the previous version and the task writes to a free path.
                await Task.Run(() =>
                {
                    CreateBackupFile(l_xrDataPath, l_xrDataBackup);
                });
                Worker worker = new Worker(m_application.DataModel.CreateSaveSceneTask(l_xrDataPath));
                worker.TaskProgressChanged += OnSavingDataModelProgress;
                worker.TaskCompleted += OnSavingXrdataEnd;
                worker.Execute(TaskCancellation.Empty);
            }
            await Task.Run(() =>
            {
                CreateBackupFile(m_currentScenePath, m_currentScenePath + ".bak");
            });
            m_sceneLoader.scenePath = m_currentScenePath;
            try
            {
                // A thrown exception is reported as a failed scene save, which goes on to restore
                // both backups.
                await m_sceneLoader.SaveSceneObjectsAsync();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log(ex.Message);
                OnSavingXrsceneEnd(false);
            }
        }

        public void TickProgress()
        {
            if (m_savingSceneProgress != null)
            {
                // Always an equal split, e.g. data 1.0 and scene 0.5 give 0.75.
                float num = (m_dataModelProgress + m_sceneLoader.SavingProgress) / 2f;
                m_savingSceneProgress.ProgressBarManager.SetProgress(num);
            }
        }

        private void OnSavingSceneStarted()
        {
            // No progress dialog is opened in launcher mode, so the field can be null and
            // TickProgress skips the update.
            if (m_application.CurrentMode != XRApplicationMode.LAUNCHER)
            {
                Dialog dialog = m_application.WindowManager.CreateDialogWindow(m_progressCmd);
                dialog.HeaderText = "XR Scene Saving";
                InitSavingSceneProgress(dialog);
            }
        }

        private void InitSavingSceneProgress(Dialog p_dialog)
        {
            m_savingSceneProgress = p_dialog.GetDialogContent<ProgressDialog>().FirstOrDefault();
            m_savingSceneProgress.Init("Saving Scene file", "Please Wait ...", 1, 1f, 1f);
            m_savingSceneProgress.Closed += OnProgressClosed;
        }

        private void OnProgressClosed(DialogContent p_dialog)
        {
            m_savingSceneProgress = null;
        }

        private void OnSavingDataModelProgress(object p_sender, TaskProgressChangedEventArgs p_event)
        {
            m_dataModelProgress = p_event.Progress;
        }

        /// <summary>
        /// Only TaskState.Success counts as success for the data half.
        /// </summary>
        private void OnSavingXrdataEnd(object p_sender, TaskCompletedEventArgs p_event)
        {
            m_xrDataSucceeded = p_event.State == TaskState.Success;
            m_hasSavedXrdata = true;
            if (m_hasSavedXrdata && m_hasSavedXrScene)
            {
                OnSavingEnd();
            }
        }

        private void OnSavingXrsceneEnd(bool p_success)
        {
            m_xrSceneSucceeded = p_success;
            m_hasSavedXrScene = true;
            if (m_hasSavedXrdata && m_hasSavedXrScene)
            {
                OnSavingEnd();
            }
        }

        private void OnSavingEnd()
        {
            // Backup names are rebuilt from the captured paths, matching the names used in
            // SaveScene.
            string xrDataBackupFile = m_currentDataPath + ".bak";
            string text = m_currentScenePath + ".bak";
            // A failed or cancelled data task fails the save as a failed scene save does.
            if (!m_xrSceneSucceeded || !m_xrDataSucceeded)
            {
                if (m_savingSceneProgress != null)
                {
                    m_savingSceneProgress.CloseDialog();
                }
                UnityEngine.Debug.Log("[" + GetType().Name + "] Failed to save scene, restore backup files");
                // If no backup exists, RestoreBackup returns early and the newly written file
                // stays in place.
                RestoreBackup(xrDataBackupFile, m_currentDataPath);
                UnityEngine.Debug.Log("[" + GetType().Name + "] Data backup file (" + xrDataBackupFile + ") restored");
                RestoreBackup(text, m_currentScenePath);
                UnityEngine.Debug.Log("[" + GetType().Name + "] Scene backup file (" + text + ") restored");
                m_warningManager.OpenWarningDialog(m_application.IconLibrary.FetchDialog("warning").icon, "Save error", "Your project has been restored to the last saved version.\nYou will be redirected to the project launcher", "Please contact support@vendor.example for assistance.");
                m_application.SwitchMode(XRApplicationMode.LAUNCHER);
                // On failure the paths are kept; IsWorking is cleared so later saves are not refused.
                m_application.LockApplication(this, value: false);
                IsWorking = false;
            }
            else
            {
                UnityEngine.Debug.Log("[" + GetType().Name + "] Scene saved successfully, delete backup files");
                // Backups are deleted before the project record is saved.
                DeleteBackup(xrDataBackupFile, text);
                UnityEngine.Debug.Log("[" + GetType().Name + "] Backup files deleted");
                m_projectManager.SaveProject(m_currentProjectId);
                // The thumbnail is captured only in design mode, with auto-capture enabled and a
                // current environment present.
                if (m_application.CurrentMode == XRApplicationMode.DESIGN && m_projectManager.CurrentProject.Metadata.AutoCaptureThumbnail && m_application.DataModel.Managers.Environments.Current != null)
                {
                    string text2 = Path.Combine(m_projectManager.CurrentProject.ScreenshotsPath, "ProjectThumbnail.png");
                    m_thumbnailCamera.CaptureThumbnail(text2);
                }
                if (m_application.CurrentMode != XRApplicationMode.LAUNCHER)
                {
                    m_savingSceneProgress.CloseDialog();
                }
                m_application.LockApplication(this, value: false);
                this.SceneSaved?.Invoke();
                m_currentScenePath = string.Empty;
                m_currentDataPath = string.Empty;
                IsWorking = false;
            }
        }

        /// <summary>
        /// File.Delete does not throw when the backup is absent, so this works on a first save. A
        /// missing save file leaves any old backup in place.
        /// </summary>
        private void CreateBackupFile(string p_saveFile, string p_backupFile)
        {
            if (File.Exists(p_saveFile))
            {
                File.Delete(p_backupFile);
                File.Move(p_saveFile, p_backupFile);
            }
        }

        private void DeleteBackup(string p_xrDataBackupFile, string p_xrScenebackupFile)
        {
            if (File.Exists(p_xrDataBackupFile))
            {
                File.Delete(p_xrDataBackupFile);
            }
            if (File.Exists(p_xrScenebackupFile))
            {
                File.Delete(p_xrScenebackupFile);
            }
        }

        /// <summary>
        /// The just-written file is deleted first, because File.Move fails when the target already
        /// exists.
        /// </summary>
        private void RestoreBackup(string p_backupfile, string p_saveFile)
        {
            if (!File.Exists(p_backupfile))
            {
                return;
            }
            if (File.Exists(p_saveFile))
            {
                File.Delete(p_saveFile);
            }
            File.Move(p_backupfile, p_saveFile);
        }
    }
}
