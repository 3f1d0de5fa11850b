/*
 * Loads a project by starting the scene-object load and, when the data file holds a data model, a
 * background data-model load at the same time. Each completion handler sets its own flag, and
 * whichever of the two finishes second runs the shared finalization. When there is no data model,
 * or the caller asks for a legacy scene, only the scene load is awaited, and its objects are
 * parsed into the data model by hand. Finalization adds a default player if none exists, adjusts
 * media transforms for older project versions, closes the progress dialog, raises SceneLoaded and
 * switches to the target mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GARTATRO.RuntimeEditor;
using LS.Tasks;
using LS.XRTwin.UI;
using LS.XRTwin.UI.Configuration;
using UnityEngine;
using RalmeTor.Assembly;
using RalmeTor.Core.Collision;
using RalmeTor.Studio;
using XRTwin.Data;
using XRTwin.UI;
using static XRTwin.UI.EnvironmentLibrary;
using XRTwin.UI.MeshLibrary;
using XRTwin.Utilities;
using Environment = XRTwin.UI.EnvironmentLibrary.Environment;

namespace XRTwin.AppLogic.Scene
{
    public class SceneLoaderService
    {
        /// <summary>
        /// The flag tells handlers whether the load took the legacy path, in which the data model
        /// is built from scene objects and not read from a data file.
        /// </summary>
        public delegate void SceneEventHandler(bool p_isLegacyScene);

        private readonly XRApplication m_application;

        private readonly SceneLoader m_sceneLoader;

        private readonly List<PluginSerializer> m_plugins;

        /// <summary>
        /// Used in place of m_plugins when the application runs as a network client.
        /// </summary>
        private readonly List<PluginSerializer> m_noPhysicsPlugins;

        private readonly string m_progressCmd;

        /// <summary>
        /// Identifier of the environment created for legacy scenes, which carry no environment data
        /// of their own.
        /// </summary>
        private readonly ushort m_defaultEnvironmentIdentifier;

        /// <summary>
        /// Root searched by CleanScenario for assembly steps and the fallback scenario.
        /// </summary>
        private readonly GameObject m_sceneObjectGo;

        private readonly XdeCollisionRuleSet m_collisions;

        private ProgressDialog m_loadingSceneProgress;

        private XRApplicationMode m_targetMode;

        private Version m_projectVersion;

        /// <summary>
        /// The two flags below are reset at each LoadScene; finalization runs only once both are
        /// set, or once the scene flag alone is set in legacy mode.
        /// </summary>
        private bool m_hasLoadedXrScene;

        private bool m_hasLoadedXrdata;

        /// <summary>
        /// Set from the caller, and also forced true during LoadScene when the data file is missing
        /// or holds no data model.
        /// </summary>
        private bool m_loadLegacyScene;

        /// <summary>
        /// Kept from the data-model worker until FinalizeSceneLoad, because both FinalizeLoad and
        /// CheckForVersionUpdate read it.
        /// </summary>
        private DeserializerTask m_deserializerTask;

        private float m_dataModelProgress;

        public bool IsWorking { get; private set; }

        public event SceneEventHandler SceneLoading;

        public event SceneEventHandler SceneLoaded;

        public SceneLoaderService(XRApplication p_application, SceneLoader p_sceneLoader, List<PluginSerializer> p_plugins, List<PluginSerializer> p_noPhysicsPlugins, string p_progressCmd, ushort p_defaultEnvironmentIdentifier, GameObject p_sceneObjectGo, XdeCollisionRuleSet p_collisions)
        {
            m_application = p_application;
            m_sceneLoader = p_sceneLoader;
            m_plugins = p_plugins;
            m_noPhysicsPlugins = p_noPhysicsPlugins;
            m_progressCmd = p_progressCmd;
            m_defaultEnvironmentIdentifier = p_defaultEnvironmentIdentifier;
            m_sceneObjectGo = p_sceneObjectGo;
            m_collisions = p_collisions;
            m_hasLoadedXrScene = false;
            m_hasLoadedXrdata = false;
            m_loadLegacyScene = false;
        }

        /// <summary>
        /// Resets every per-load flag, then starts the scene load. For non-legacy loads it also
        /// starts the data-model load, so the two run in parallel.
        /// </summary>
        public void LoadScene(string p_scenePath, string p_dataPath, Version p_sceneVersion, XRApplicationMode p_targetMode = XRApplicationMode.DESIGN, bool p_isLegacyScene = false)
        {
            IsWorking = true;
            m_targetMode = p_targetMode;
            m_projectVersion = p_sceneVersion;
            m_hasLoadedXrScene = false;
            m_hasLoadedXrdata = false;
            m_loadLegacyScene = p_isLegacyScene;
            UnityEngine.Debug.Log($"[{GetType().Name}] Loading of scenePath:\"{p_scenePath}\" and dataPath:\"{p_dataPath}\" started, target mode {p_targetMode}. (IsLegacyScene = {p_isLegacyScene})");
            this.SceneLoading?.Invoke(m_loadLegacyScene);
            InitLoadingProgressDialog();
            // Subscribed on each call and removed again in FinalizeSceneLoad, so a second load
            // does not run the handler twice.
            m_sceneLoader.PostLoadingEnded += OnLoadingXrsceneEnded;
            if (m_application.CurrentNetworkMode == NetworkMode.CLIENT)
            {
                m_sceneLoader.pluginSerializers = m_noPhysicsPlugins;
            }
            else
            {
                m_sceneLoader.pluginSerializers = m_plugins;
            }
            m_sceneLoader.scenePath = p_scenePath;
            m_sceneLoader.LoadSceneObjects();
            if (!m_loadLegacyScene)
            {
                m_dataModelProgress = 0f;
                // A missing file and a file without a data model are treated alike: the load falls
                // back to the legacy path.
                if (File.Exists(p_dataPath) && BinaryDeserializer.HasDatamodel(p_dataPath))
                {
                    Worker worker = new Worker(m_application.DataModel.CreateLoadSceneTask(p_dataPath));
                    worker.TaskProgressChanged += OnLoadingDataModelProgress;
                    worker.TaskCompleted += OnLoadingDataModelEnded;
                    worker.Execute(TaskCancellation.Empty);
                }
                else
                {
                    // Set after LoadSceneObjects has started, so OnLoadingXrsceneEnded sees it
                    // once the scene load ends.
                    m_loadLegacyScene = true;
                }
            }
        }

        public void TickProgress()
        {
            // Outside legacy mode the two loads are weighted equally, e.g. scene 0.6 and data 0.2
            // give a bar at 0.4.
            float num = m_loadLegacyScene ? m_sceneLoader.LoadingProgress : ((m_sceneLoader.LoadingProgress + m_dataModelProgress) / 2f);
            m_loadingSceneProgress.ProgressBarManager.SetProgress(num);
        }

        private void InitLoadingProgressDialog()
        {
            Dialog dialog = m_application.WindowManager.CreateDialogWindow(m_progressCmd);
            dialog.HeaderText = "Open XR project";
            // First throws if the dialog has no ProgressDialog content.
            m_loadingSceneProgress = dialog.GetDialogContent<ProgressDialog>().First();
            m_loadingSceneProgress.Init("Loading Scene file", "Please Wait ...", 1, 1f, 1f);
            m_loadingSceneProgress.Closed += OnProgressClosed;
        }

        private void OnProgressClosed(DialogContent p_content)
        {
            // Clearing the field tells AddPlayerIfNoneExist that the dialog is gone and the
            // warning can show at once.
            m_loadingSceneProgress = null;
        }

        private void OnLoadingDataModelProgress(object p_sender, TaskProgressChangedEventArgs p_event)
        {
            m_dataModelProgress = p_event.Progress;
        }

        private void OnLoadingXrsceneEnded()
        {
            m_hasLoadedXrScene = true;
            UnityEngine.Debug.Log("[" + GetType().Name + "] XRScene " + m_sceneLoader.scenePath + " loaded");
            // In legacy mode there is no data load to wait for, so the end of the scene load alone
            // finishes the whole load.
            if (m_loadLegacyScene)
            {
                OnLoadLegacySceneEnd();
            }
            else if (m_hasLoadedXrdata && m_hasLoadedXrScene)
            {
                OnLoadSceneEnd();
            }
        }

        private void OnLoadingDataModelEnded(object p_sender, TaskCompletedEventArgs p_args)
        {
            m_hasLoadedXrdata = true;
            // The worker's task is kept so its path can be logged and its results handed to
            // FinalizeLoad.
            m_deserializerTask = (p_sender as Worker).Task as DeserializerTask;
            UnityEngine.Debug.Log("[" + GetType().Name + "] XRData " + m_deserializerTask?.Path + " loaded");
            if (m_hasLoadedXrdata && m_hasLoadedXrScene)
            {
                OnLoadSceneEnd();
            }
        }

        private void OnLoadLegacySceneEnd()
        {
            LoadLegacyScene();
            FinalizeSceneLoad(m_loadLegacyScene);
        }

        private void LoadLegacyScene()
        {
            List<GameObject> list = new List<GameObject>();
            // Unity delays Destroy to the end of the frame, so removing environment objects here
            // does not disturb the loop over children.
            foreach (Transform item in m_sceneLoader.sceneObjects.transform)
            {
                if (item.GetComponent<EnvironmentSingleton>() != null)
                {
                    UnityEngine.Object.Destroy(item.gameObject);
                }
                else
                {
                    list.Add(item.gameObject);
                }
            }
            // Colliders are not created per object here; one pass over all entities adds them at
            // the end of this method.
            m_application.DataModel.ParseObjects(list, createCollider: false);
            CleanScenario();
            // The environment operation is opened before creation and closed after
            // ScenePartProvider has run on the new current environment.
            Environment l_defaultEnvironment = m_application.EnvironmentLibrary.Environments.FirstOrDefault((Environment p_env) => p_env.identifier == m_defaultEnvironmentIdentifier);
            m_application.DataModel.Managers.Environments.BeginOperation(EntityOperation.CREATION);
            m_application.DataModel.Managers.Environments.CreateEnvironment(l_defaultEnvironment.identifier);
            m_application.DataModel.Managers.Environments.ScenePartProvider?.Invoke(m_application.DataModel.Managers.Environments.Current);
            m_application.DataModel.Managers.Environments.EndOperation();
            InteractionUtils.CreateMeshCollider(m_application.DataModel.Entities);
        }

        private void CleanScenario()
        {
            XdeAsbStep[] componentsInChildren = m_sceneObjectGo.GetComponentsInChildren<XdeAsbStep>();
            XdeAsbScenario componentInChildren = m_sceneObjectGo.GetComponentInChildren<XdeAsbScenario>();
            // Scenario components are also steps, so they are filtered out and only plain steps
            // are reparented.
            XdeAsbStep[] array = componentsInChildren.Where((XdeAsbStep p_step) => !(p_step is XdeAsbScenario)).ToArray();
            foreach (XdeAsbStep xdeAsbStep in array)
            {
                XdeAsbScenario scenario = ScenarioManager.GetScenario(xdeAsbStep);
                if (scenario == null)
                {
                    // A step with no scenario of its own goes under the first scenario found below
                    // the scene root.
                    scenario = componentInChildren;
                }
                if (xdeAsbStep.transform.parent != scenario.transform)
                {
                    xdeAsbStep.transform.SetParent(scenario.transform);
                }
                SceneEntity entityFromObject = m_application.DataModel.GetEntityFromObject(xdeAsbStep.gameObject);
                // The entity is found by the step's GameObject, so this must run after
                // ParseObjects has registered the objects.
                entityFromObject.ClearScenePart(false);
                m_application.DataModel.Managers.Nodes.CleanEntity(entityFromObject);
            }
        }

        private void OnLoadSceneEnd()
        {
            m_application.DataModel.FinalizeLoad(m_deserializerTask);
            FinalizeSceneLoad(m_loadLegacyScene);
        }

        private void FinalizeSceneLoad(bool p_isLegacyScene)
        {
            // The default-player warning is shown only for loads that read a data model, never for
            // legacy scenes.
            AddPlayerIfNoneExist(!p_isLegacyScene);
            CheckForVersionUpdate();
            // Runs after AddPlayerIfNoneExist, so a warning queued on the dialog's Closed event
            // fires here.
            m_loadingSceneProgress.CloseDialog();
            m_collisions.IntegrateRule(m_collisions.rules[0]);
            m_sceneLoader.PostLoadingEnded -= OnLoadingXrsceneEnded;
            UnityEngine.Debug.Log("[" + GetType().Name + "] Loading ended");
            // Listeners get SceneLoaded before the mode switch, and m_deserializerTask is cleared
            // only after CheckForVersionUpdate has used it.
            this.SceneLoaded?.Invoke(p_isLegacyScene);
            m_application.SwitchMode(m_targetMode);
            m_deserializerTask = null;
            IsWorking = false;
        }

        private void AddPlayerIfNoneExist(bool p_notify)
        {
            if (!m_application.DataModel.Managers.Players.Entities.Any())
            {
                m_application.DataModel.Managers.Players.BeginOperation(EntityOperation.CREATION);
                m_application.DataModel.Managers.Players.CreateDefaultPlayer();
                m_application.DataModel.Managers.Players.EndOperation();
                if (p_notify)
                {
                    // While the progress dialog is open, the warning waits for it to close, so the
                    // two dialogs do not show at the same time.
                    if (m_loadingSceneProgress != null)
                    {
                        m_loadingSceneProgress.Closed += NotifyDefaultPlayerAdded;
                    }
                    else
                    {
                        NotifyDefaultPlayerAdded();
                    }
                }
            }
        }

        private void CheckForVersionUpdate()
        {
            // Legacy loads have no deserializer task, so only projects whose data model was read
            // from file are adjusted.
            if (m_projectVersion == null || m_deserializerTask == null)
            {
                return;
            }
            // Only entities read from a project older than 26.2.0 are changed.
            if (m_projectVersion < new Version(26, 2, 0))
            {
                VideoEntity[] array = m_deserializerTask.DeserializedEntities.OfType<VideoEntity>().ToArray();
                ImageEntity[] array2 = m_deserializerTask.DeserializedEntities.OfType<ImageEntity>().ToArray();
                Quaternion quaternion = Quaternion.Euler(90f, 180f, 0f);
                // The video compensation is rotation Euler(90, 180, 0) with scale (0.1778, 1,
                // 0.1), since 16/9 × 0.1 ≈ 0.1778; its inverse is applied to each video.
                Vector3 vector = new Vector3(16f / 9f * 0.1f, 1f, 0.1f);
                Matrix4x4 matrix4x = Matrix4x4.TRS(Vector3.zero, quaternion, vector);
                Matrix4x4 p_compensation = matrix4x.inverse;
                VideoEntity[] array3 = array;
                foreach (VideoEntity videoEntity in array3)
                {
                    ApplyMediaPrefabMigration(videoEntity.ScenePart.transform, p_compensation);
                }
                ImageEntity[] array4 = array2;
                foreach (ImageEntity imageEntity in array4)
                {
                    Texture texture = imageEntity.ScenePart.GetComponent<MediaPlayer>().ScreenMeshRenderer.material.GetTexture("_EmissionMap");
                    // Images use their texture's aspect ratio in place of 16/9, e.g. a 1000×500
                    // texture gives x = 0.1 × 2 = 0.2.
                    Vector3 vector2 = new Vector3(0.1f * (float)texture.width / (float)texture.height, 1f, 0.1f);
                    Matrix4x4 matrix2 = Matrix4x4.TRS(Vector3.zero, quaternion, vector2);
                    Matrix4x4 p_compensation2 = matrix2.inverse;
                    ApplyMediaPrefabMigration(imageEntity.ScenePart.transform, p_compensation2);
                }
            }
        }

        private static void ApplyMediaPrefabMigration(Transform p_root, Matrix4x4 p_compensation)
        {
            // The compensation is multiplied on the right, so it acts in the entity's local space
            // before its own rotation and scale.
            Matrix4x4 matrix = Matrix4x4.TRS(Vector3.zero, p_root.localRotation, p_root.localScale) * p_compensation;
            p_root.localRotation = matrix.rotation;
            // The scale is read back as the length of each basis column of the combined matrix.
            p_root.localScale = new Vector3(matrix.GetColumn(0).magnitude, matrix.GetColumn(1).magnitude, matrix.GetColumn(2).magnitude);
        }

        private void NotifyDefaultPlayerAdded(DialogContent p_dialogContent = null)
        {
            Dialog dialog = m_application.WindowManager.CreateDialogWindow("warning");
            dialog.HeaderText = "Player";
            WarningDialog warningDialog = dialog.GetDialogContent<WarningDialog>().FirstOrDefault();
            // Without WarningDialog content, the empty window is closed and nothing is shown.
            if (warningDialog == null)
            {
                dialog.Close();
                return;
            }
            warningDialog.Init(m_application.IconLibrary.FetchDialog("warning").icon, "Continue", "", "User was not found. A default one has been created.");
            if (m_loadingSceneProgress != null)
            {
                // Detaches itself, so a handler queued on the Closed event runs only once.
                m_loadingSceneProgress.Closed -= NotifyDefaultPlayerAdded;
            }
        }
    }
}
