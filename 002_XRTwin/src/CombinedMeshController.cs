/*
 * Connects the scene data model to mesh merging: OnEnable installs Combine and Uncombine as the
 * grouping and uncombine callbacks of the data managers, and Execute handles the "optimize" and
 * "combineselection" menu commands. Combining runs as a coroutine that moves the entity's scene
 * part under a new container, steps the library's progressive combine while feeding a progress
 * dialog, then wraps the result in a new group entity with the COMBINED feature that stores old
 * entity ids against combined part ids. Uncombining reads that behaviour back through
 * DistributeScenePart and can re-physicalize rigidbody groups. InitDialog caches the combinable
 * groups in m_lastSoughtCombinables, which OptimizeSceneCoroutine later merges one after another
 * under one shared progress dialog held in m_progressDialog.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using GARTATRO.RuntimeEditor;
using GARTATRO.Tools;
using LS.XRSuite.UI;
using UnityEngine;
using UnityEngine.UI;
using Battlehub.RTCommon;
using XRTwin.AppLogic;
using XRTwin.ApplicationModel;
using XRTwin.Data;
using XRTwin.Networking.Client;
using XRTwin.Networking.Events;
using XRTwin.Networking.Services;
using XRTwin.Physics;
using XRTwin.Physics.UI;
using cysario.unity.combinedmesh;
using cysario.unity.combinedmesh.utilities;
using ILogger = XRTwin.Logging.ILogger;
using Logger = XRTwin.Logging.Logger;
using Models = XRTwin.ApplicationModel.Models;

namespace XRTwin
{
    /// <summary>
    /// Handle optimization menu behavior.
    /// </summary>
    public class CombinedMeshController : MonoBehaviour, ICommandHandler
    {
        /// <summary>
        /// Hierarchy and inspector configurations given to every merged entity, both right after
        /// combining and when combined entities are deserialized.
        /// </summary>
        [SerializeField] private HierarchyConfiguration m_combinedHierarchyConfig;
        [SerializeField] private InspectorConfiguration m_combinedInspectorConfig;
        [SerializeField] private XRApplication m_application;
        [SerializeField] private PhysicsController m_physicsController;
        [SerializeField] private ToolsController m_toolsController;
        /// <summary>
        /// Turned off without notification by CancelToggle, both when the optimize dialog is
        /// cancelled and when scene optimization finishes.
        /// </summary>
        [SerializeField] private XRToggle m_toolCombinesMesh;

        private const string PROGRESS_POPUP_TYPE = "progress";
        private const string OPTIMIZE_POPUP_TYPE = "optimize";
        private const string OPTIMIZE_CMD = "optimize";
        private const string COMBINE_SELECTION_CMD = "combineselection";
        /// <summary>
        /// Minimum change in reported progress before the combine and uncombine loops yield a
        /// frame; for example, a move from 0.300 to 0.305 keeps working in the same frame, while
        /// 0.300 to 0.312 yields.
        /// </summary>
        private const float PROGRESS_THRESHOLD = 0.01f;

        /// <summary>
        /// Physics and actuator copies exist only while UncombineCoroutine converts a rigidbody
        /// group; both are set back to null at the end of that step.
        /// </summary>
        private RigidbodyBehaviour m_rigidbodyCopy;
        private ActuatorBehaviour m_actuatorCopy;
        /// <summary>
        /// Holds one triangle converter per entity id, filled lazily by GetTriangleConverter.
        /// </summary>
        private CombinedTriangleConverterService m_converterService;
        private WarningManager m_warningManager;

        private ProgressDialog m_progressDialog;
        private OptimizeDialog m_optimizeDialog;

        /// <summary>
        /// Groups found by the last InitDialog; OptimizeSceneCoroutine merges exactly this list, so
        /// the OK action acts on what the dialog counted.
        /// </summary>
        private List<SceneEntity> m_lastSoughtCombinables;

        /// <summary>
        /// A new array is built on each access.
        /// </summary>
        public string[] Commands => new[] { OPTIMIZE_CMD, COMBINE_SELECTION_CMD };

        public OptimizedCombinedMeshTriangleConverter GetTriangleConverter(SceneEntity p_entity)
        {
            // The converter is created on first request for an entity id; later calls with the
            // same id return the existing one.
            int l_entityId = p_entity.Id;
            if (!m_converterService.HasConverter(l_entityId))
            {
                m_converterService.CreateConverter(p_entity);
            }

            return m_converterService[p_entity.Id];
        }

        /// <summary>
        /// Register handler and create converter system.
        /// </summary>
        private void Awake()
        {
            // Runs once per component lifetime, whereas the manager callbacks below are set and
            // cleared on every enable and disable.
            m_application.RegisterHandler(this);
            m_lastSoughtCombinables = new List<SceneEntity>();
            m_converterService = new CombinedTriangleConverterService();
        }

        /// <summary>
        /// Register the combine/uncombine entity function to the respective manager.
        /// Register UI call for merge UI.
        /// Invalidate ui when data is modified (important for XRScriptingWindow, XRHierarchy, XRInspectorComplex).
        /// </summary>
        private void OnEnable()
        {
            // Managers call Combine when they group a model or node hierarchy; CanCombine is the
            // test they use to decide whether grouping is allowed.
            m_application.DataModel.Managers.Models.GroupHierarchy = Combine;
            m_application.DataModel.Managers.Nodes.GroupHierarchy = Combine;

            m_application.DataModel.Managers.Models.CanGroup = CombinedMeshUtils.CanCombine;
            m_application.DataModel.Managers.Nodes.CanGroup = CombinedMeshUtils.CanCombine;

            // Uncombining is wired for groups and rigid bodies only.
            m_application.DataModel.Managers.Groups.UncombineEntity = Uncombine;
            m_application.DataModel.Managers.RigidBodies.UncombineEntity = Uncombine;

            m_application.DataModel.EndDataDeserialization += OnEndDataDeserialization;
            
            // A new WarningManager is created each time the component is enabled; the coroutines
            // use it for their warning dialogs.
            m_warningManager = new WarningManager(m_application);
        }

        /// <summary>
        /// Clears the grouping and uncombine callbacks and detaches the deserialization handler set
        /// in OnEnable.
        /// </summary>
        private void OnDisable()
        {
            m_application.DataModel.Managers.Models.GroupHierarchy = null;
            m_application.DataModel.Managers.Nodes.GroupHierarchy = null;
            m_application.DataModel.Managers.Groups.UncombineEntity = null;
            m_application.DataModel.Managers.RigidBodies.UncombineEntity = null;

            m_application.DataModel.EndDataDeserialization -= OnEndDataDeserialization;
        }

        /// <summary>
        /// Validate custom command
        /// </summary>
        /// <param name="p_args"></param>
        /// <returns></returns>
        public bool Validate(MenuItemValidationArgs p_args)
        {
            // Only the combine-selection command is gated; every other command is always reported
            // valid.
            if (p_args.Command != COMBINE_SELECTION_CMD) return true;
            // Requires exactly one selected entity that CanCombine accepts; with zero or several
            // selected entities this returns false.
            return m_application.DataModel.Selection.Entities.Count() == 1 
                   && CombinedMeshUtils.CanCombine(m_application.DataModel.Selection.Entities.First());
        }

        /// <summary>
        /// Handle custom command execution
        /// </summary>
        /// <param name="p_cmd"></param>
        public void Execute(string p_cmd)
        {
            // Commands other than the two listed are ignored.
            switch (p_cmd)
            {
                case OPTIMIZE_CMD:
                    InitDialog();
                    break;
                case COMBINE_SELECTION_CMD:
                    // First() takes the single entity Validate required; on an empty selection
                    // First() throws.
                    Combine(m_application.DataModel.Selection.Entities.First());
                    break;
            }
        }

        /// <summary>
        /// Turn off toggle if user press cancel on popup
        /// </summary>
        private void CancelToggle()
        {
            // SetOnWithoutNotify turns the toggle off without raising its change event.
            m_toolCombinesMesh.SetOnWithoutNotify(false);
        }

        /// <summary>
        /// Create dialog and assign button behaviors.
        /// Finds mergeable entities then decides to enable dialog or to not.
        /// Dialog informs if scene is optimized or not.
        /// </summary>
        private void InitDialog()
        {
            Dialog l_dialog = m_application.WindowManager.CreateDialogWindow(OPTIMIZE_POPUP_TYPE);
            l_dialog.HeaderText = "Optimize";
            // OK merges the cached list from this dialog; Cancel only resets the toggle.
            l_dialog.OkAction = (_, _) => OptimizeScene();
            l_dialog.CancelAction = (_, _) => CancelToggle();

            m_optimizeDialog = l_dialog.GetDialogContent<OptimizeDialog>().FirstOrDefault();
            // The search root is the parent of the first root entity; with no root entities, or a
            // root without a parent, l_root is null and the dialog reports nothing to merge.
            Entity l_root = m_application.DataModel.RootEntities.FirstOrDefault()?.Parent;

            string l_mainText;
            string l_descriptionText;

            if (l_root != null)
            {
                // The cache is replaced every time the dialog opens, so the OK action always uses
                // the latest search.
                m_lastSoughtCombinables = new List<SceneEntity>(CombinedMeshUtils.SeekCombinable(l_root).Cast<SceneEntity>());
                int l_count = m_lastSoughtCombinables.Count;
                List<Entity> l_allObjects = new List<Entity>();
                l_allObjects.AddRange(m_lastSoughtCombinables);

                if (l_count > 0)
                {
                    foreach (SceneEntity l_child in m_lastSoughtCombinables)
                    {
                        // The count covers the groups plus all their descendants, excluding NODE
                        // entities; for example, one NODE group with three non-node children and
                        // one NODE child gives five entries, of which three are counted, showing
                        // "3 static objects found mergeable in 1 group".
                        l_allObjects.AddRange(l_child.GetDeepChildren());
                    }

                    l_mainText =
                        (l_allObjects.Count(x => x.EntityType != EntityType.NODE)) + " static objects found mergeable in " +
                        l_count + " group" + (l_count > 1 ? "s" : "");
                    l_descriptionText =
                        "When you are done preparing your scene, the optimization will analyze \n the hierarchy and merge all static objects. This action can be undone \n by selecting objects and unmerging them manually.";
                }
                else
                {
                    l_mainText = "No mergeable objects found";
                    l_descriptionText = "Your scene is already optimized";
                    // With nothing to merge, OK is disabled so OptimizeScene cannot start on an
                    // empty list.
                    m_optimizeDialog.DisableOkButton();
                }
            }
            else
            {
                l_mainText = "No mergeable objects found";
                l_descriptionText = "Your scene is already optimized";
                m_optimizeDialog.DisableOkButton();
            }

            m_optimizeDialog.SetMainText(l_mainText);
            m_optimizeDialog.SetDescription(l_descriptionText);
        }

        /// <summary>
        /// Combine selected entity and unselect the combined group.
        /// Start combine coroutine.
        /// </summary>
        /// <param name="p_entity"></param>
        private void Combine(SceneEntity p_entity)
        {
            // The source entity is deselected before merging; the new group is passed to
            // UpdateSelectionIfNecessary at the end of the coroutine.
            if (m_application.DataModel.Selection.Entities.Contains(p_entity))
            {
                SceneEntity[] l_selectedEntity = { p_entity };
                m_application.DataModel.Selection.RemoveEntities(l_selectedEntity);    
            }
                    
            // Returns at once; the merge completes over later frames, so the new group exists only
            // after the coroutine ends.
            StartCoroutine(CombineCoroutine(p_entity));
        }

        /// <summary>
        /// Uncombine selected entity.
        /// Start uncombine coroutine.
        /// </summary>
        /// <param name="p_entity"></param>
        private void Uncombine(SceneEntity p_entity)
        {
            StartCoroutine(UncombineCoroutine(p_entity));
        }

        private void OpenProgressDialog(string p_header, string p_action, string p_text, int p_fileCount = 0,
            float p_max = 1f)
        {
            // The dialog content is kept in m_progressDialog, which UpdateProgressDialog and
            // CloseProgressDialog use, so only one progress dialog is tracked at a time and
            // opening another replaces the reference.
            Dialog l_dialog = m_application.WindowManager.CreateDialogWindow(PROGRESS_POPUP_TYPE);
            l_dialog.HeaderText = p_header;

            m_progressDialog = l_dialog.GetDialogContent<ProgressDialog>().FirstOrDefault();
            m_progressDialog.Init(p_action, p_text, p_fileCount, p_max);
        }

        private void UpdateProgressDialog(float p_value)
        {
            m_progressDialog.ProgressBarManager.SetProgress(p_value);
        }

        private void CloseProgressDialog()
        {
            m_progressDialog.CloseDialog();
            // Cleared so a closed dialog is not reused.
            m_progressDialog = null;
        }

        /// <summary>
        /// Coroutine to combine entity using CombinedMeshUtils the asynchronous way.
        /// Unselect combined object in selection.
        /// Invalidate data model on end to update every UI depending on changes.
        /// </summary>
        /// <param name="p_entity"></param>
        /// <returns></returns>
        private IEnumerator CombineCoroutine(SceneEntity p_entity, bool p_manageProgressDialog = true)
        {
            // The size check runs before anything changes, so an oversized entity leaves the scene
            // untouched and opens no progress dialog.
            if (CombinedMeshUtils.IsExceedingSize(p_entity))
            {
                m_warningManager.OpenWarningDialog(m_application.IconLibrary.FetchDialog("warning").icon, "Cannot merge",
                    $"Cannot combine {p_entity.Name}: the selected node exceeds the 2GB limit. Please merge a child node instead.", string.Empty);
                yield break;
            }

            Stopwatch l_stopwatch = new Stopwatch();
            l_stopwatch.Start();
            // When false, the caller owns the dialog; UpdateProgressDialog is still called below,
            // so m_progressDialog must already be open.
            if (p_manageProgressDialog)
            {
                OpenProgressDialog("Combine", "Merging Objects",
                    "We are optimizing your scene to enhance performance.\n The merge process may take a moment, depending on the complexity of your objects.");  
            }

            // The entity and all its descendants; used to map scene parts back to entities and to
            // assign the combined configurations afterwards.
            List<SceneEntity> l_entityToMerge =
                new List<SceneEntity>(p_entity.GetDeepChildren().Cast<SceneEntity>());
            l_entityToMerge.Add(p_entity);

            // Names of the entity's siblings, itself included, so the container's incremental
            // "Group" name does not clash with them.
            HashSet<string> l_childrenNames = p_entity.Parent.Children.Select(p_child => p_child.Name).ToHashSet();

            //Create a parent gameobject to every entity to combine (required)
            GameObject l_containerGameObject =
                new GameObject(Utility.GetIncrementalName("Group", l_childrenNames.ToList()));

            // The container takes the entity's world position and rotation, so the combined result
            // keeps the entity's pivot.
            l_containerGameObject.transform.position = p_entity.ScenePart.transform.position;
            l_containerGameObject.transform.rotation = p_entity.ScenePart.transform.rotation;

            // SetParent keeps world placement by default, so the scene part does not move visually
            // when reparented.
            p_entity.ScenePart.transform.SetParent(l_containerGameObject.transform);

            // Each renderer's mesh is sanitized before the combine library reads it.
            foreach (MeshRenderer l_meshRenderer in l_containerGameObject.GetComponentsInChildren<MeshRenderer>())
            {
                CombinedMeshUtils.SanitizeMesh(l_meshRenderer.GetComponent<MeshFilter>(), l_meshRenderer);
            }

            // The map from scene-part keys to entities is built before the next line clears the
            // root entity's scene part.
            Dictionary<int, SceneEntity> l_partsToEntity = CombinedMeshUtils.BuildScenePartToEntity(l_entityToMerge);
            p_entity.ClearScenePart(true);

#pragma warning disable xr_combinedMesh
            // Each step reports progress; the final item's Result holds the combined mesh and a
            // map from original part key to new part id.
            IEnumerator<cysario.unity.combinedmesh.utilities.Progress<(OptimizedCombinedMesh, Dictionary<int, int>)>> l_progress =
                OptimizedCombinedMesh.CombineAllCoroutine(l_containerGameObject);
#pragma warning restore xr_combinedMesh

            // Progress value at the last yielded frame.
            float l_updateTimer = 0;

            while (l_progress.MoveNext())
            {
                // The bar shows 90% of library progress, so 0.5 from the library displays as 0.45;
                // the remainder is set to 1 after the entity work below.
                UpdateProgressDialog(l_progress.Current.Item1 * .9f);
                // A frame is yielded only after progress moves beyond the threshold since the last
                // yield, so small steps do not each cost a frame.
                if (Mathf.Abs(l_progress.Current.Item1 - l_updateTimer) > PROGRESS_THRESHOLD)
                {
                    l_updateTimer = l_progress.Current.Item1;
                    yield return null;
                }
            }

            // After the loop, Current is the final item, whose Result holds the combined output.
            GameObject l_meshContainer = l_progress.Current.Result.Item1.gameObject;
            l_meshContainer.AddComponent<MeshCollider>();

            if (p_entity.HasRigidbodyInParents())
            {
                // An additional XdeMeshCollider is added only when some parent carries a
                // rigidbody.
                l_meshContainer.AddComponent<RalmeTor.Core.XdeMeshCollider>();
            }

            Dictionary<int, int> l_entityIdChange = new Dictionary<int, int>();

            // Builds old entity id to new part id, skipping keys with no entity; for example, an
            // entry 17→3 where key 17 maps to the entity with id 42 adds 42→3.
            foreach (KeyValuePair<int, int> entry in l_progress.Current?.Result.Item2)
            {
                int l_partId = entry.Value;
                if (!l_partsToEntity.ContainsKey(entry.Key)) continue;
                SceneEntity l_child = l_partsToEntity[entry.Key];
                l_entityIdChange.Add(l_child.Id, l_partId);
            }

            // Begin and EndOperation bracket the whole group creation, including hierarchy
            // insertion and the COMBINED feature.
            m_application.DataModel.Managers.Groups.BeginOperation(EntityOperation.CREATION);
            SceneEntity l_entity =
                m_application.DataModel.Managers.Groups.CreateEntity(
                    l_meshContainer);

            Entity l_parent = p_entity.Parent;
            if (l_parent != null)
            {
                // The group is inserted at the original entity's index and the entity is then
                // moved under it, so the group takes its place in sibling order.
                int l_index = l_parent.GetChildIndex(p_entity);
                l_parent.InsertChild(l_entity, l_index);
            }

            l_entity.AddChildToRoot(p_entity);
            l_entity.RefreshTransformHandler();
            l_entity.AddFeature(Feature.COMBINED);

            l_entity.TryGetBehaviour(Feature.COMBINED, out CombinedBehaviour l_combinedBehaviour);
            // A dictionary enumerates Keys and Values in matching order, so the two lists pair old
            // ids with part ids by index.
            l_combinedBehaviour.SetValues(l_entityIdChange.Keys.ToList(), l_entityIdChange.Values.ToList());
            m_application.DataModel.Managers.Groups.EndOperation();
            m_application.DataModel.Selection.UpdateSelectionIfNecessary(new[] { l_entity });
            
            // The merged entities, root included, receive the combined hierarchy and inspector
            // configurations.
            SetCombinedConfiguration(l_entityToMerge);

            Resources.UnloadUnusedAssets();
            // The bar is completed before closing, including when the optimize loop owns the
            // dialog.
            UpdateProgressDialog(1);
            if (p_manageProgressDialog)
            {
                CloseProgressDialog();
            }

            UnityEngine.Debug.Log(string.Format("CombinedMeshController:: Combined in {0}ms", l_stopwatch.Elapsed));
        }

        /// <summary>
        /// Coroutine to uncombine entity using CombinedMeshUtils the asynchronous way.
        /// </summary>
        /// <param name="p_entity"></param>
        /// <returns></returns>
        private IEnumerator UncombineCoroutine(SceneEntity p_entity, bool p_manageProgressDialog = true)
        {
            Stopwatch l_stopwatch = new Stopwatch();
            l_stopwatch.Start();

            // Checked before any dialog opens, so an entity without the COMBINED feature produces
            // only a warning.
            if (!p_entity.HasFeature(Feature.COMBINED))
            {
                m_warningManager.OpenWarningDialog(m_application.IconLibrary.FetchDialog("warning").icon, 
                    "Failed to unmerge", "Can't unmerge entity that is not GROUP type", string.Empty);
                yield break;
            }

            if (p_manageProgressDialog)
            {
                OpenProgressDialog("Combine", "Unmerging Objects",
                    "We're undoing the merge process to restore individual objects.\n The unmerge process may take some time, depending on the complexity of the merged elements.");
            }

            // The parent and index are recorded before any change so the restored children can be
            // put back at the group's position.
            Entity l_parent = p_entity.Parent;
            int l_entityIndex = l_parent.GetChildIndex(p_entity);
            OptimizedCombinedMesh l_combinedMesh = p_entity.ScenePart.GetComponent<OptimizedCombinedMesh>();

            // Every descendant of the parent, not only of the group, has its configurations
            // registered again with its own manager by entity type.
            foreach (SceneEntity l_child in l_parent.GetDeepChildren().Cast<SceneEntity>().ToList())
            {
                l_child.Manager.RegisterConfigurations(l_child, l_child.EntityType);
            }

            // The final Result maps part ids to the restored GameObjects.
            IEnumerator<cysario.unity.combinedmesh.utilities.Progress<Dictionary<int, GameObject>>> l_progress = l_combinedMesh.UncombineAllCoroutine();
            float l_updateTimer = 0;

            while (l_progress.MoveNext())
            {
                UpdateProgressDialog(l_progress.Current * .9f);
                // Unlike the combine loop, only an increase beyond the threshold yields a frame.
                if (l_progress.Current - l_updateTimer > PROGRESS_THRESHOLD)
                {
                    l_updateTimer = l_progress.Current;
                    yield return null;
                }
            }

            // Collects the managers touched by DistributeScenePart so EndOperation is called once
            // per manager.
            HashSet<IEntityManager> l_updatedManagers = new HashSet<IEntityManager>();
            // The group's first child receives the restored scene parts; CombineCoroutine places
            // the original entity under the group.
            SceneEntity l_scenePartHolder = p_entity.Children.First() as SceneEntity;

            CombinedBehaviour l_behaviour;
            p_entity.TryGetBehaviour(Feature.COMBINED, out l_behaviour);

            CombinedMeshUtils.DistributeScenePart(l_scenePartHolder, l_progress.Current.Result, l_behaviour,
                l_updatedManagers);

            foreach (IEntityManager l_manager in l_updatedManagers)
            {
                l_manager.EndOperation();
            }

            // Rigidbody groups are re-physicalized only when the ADD_RIGIDBODY feature is
            // available; otherwise the holder is reinserted as it is.
            if (p_entity.EntityType == EntityType.RIGIDBODY &&
                m_application.FeatureRegistry.IsFeatureAvailable(FeatureRegistry.Feature.ADD_RIGIDBODY))
            {
                //Convert RigidBodyEntity back to a traditional Entity to insert it in a group
                Data.Behaviour l_rigidBehaviour;
                p_entity.TryGetBehaviour(Feature.PHYSICS, out l_rigidBehaviour);
                m_rigidbodyCopy = new RigidbodyBehaviour(l_rigidBehaviour);

                if (p_entity.HasFeature(Feature.ACTUATOR))
                {
                    Data.Behaviour l_actuatorBehaviour;
                    p_entity.TryGetBehaviour(Feature.ACTUATOR, out l_actuatorBehaviour);
                    // When the group has no actuator, m_actuatorCopy stays null because it is
                    // reset at the end of each conversion.
                    m_actuatorCopy = new ActuatorBehaviour(l_actuatorBehaviour as ActuatorBehaviour);
                }

                if (m_physicsController.PhysicalizeWithData(l_scenePartHolder, m_rigidbodyCopy, out RigidBodyEntity l_converted))
                {
                    if (m_actuatorCopy != null)
                    {
                        m_physicsController.AddActuatorWithData(l_converted, m_actuatorCopy);
                    }

                    // On success the converted rigidbody entity replaces the holder, so it is the
                    // entity reinserted and selected.
                    l_scenePartHolder = l_converted;
                }

                m_rigidbodyCopy = null;
                m_actuatorCopy = null;
            }

            foreach (Entity l_child in p_entity.Children)
            {
                // Each child is moved to the group's parent at the group's recorded index and its
                // transform handler refreshed.
                l_parent.InsertChild(l_child, l_entityIndex);
                l_child.RefreshTransformHandler();
            }

            // A fresh set collects the managers touched by destroying the now-empty group.
            l_updatedManagers = new HashSet<IEntityManager>();
            p_entity.Destroy(l_updatedManagers);

            foreach (IEntityManager l_manager in l_updatedManagers)
            {
                l_manager.EndOperation();
            }

            m_application.DataModel.Selection.ClearSelection();
            // The selection is cleared, then the restored entity is selected.
            m_application.DataModel.Selection.UpdateSelectionIfNecessary(new[] { l_scenePartHolder });

            // Invalidation lets views that depend on the data model refresh after the hierarchy
            // change.
            m_application.DataModel.Invalidate();

            Resources.UnloadUnusedAssets();
            UpdateProgressDialog(1);
            if (p_manageProgressDialog)
            {
                CloseProgressDialog();
            }

            UnityEngine.Debug.Log(string.Format("CombinedMeshController:: Uncombined in {0}ms", l_stopwatch.Elapsed));
        }

        /// <summary>
        /// Start optimize menu coroutine.
        /// </summary>
        private void OptimizeScene()
        {
            StartCoroutine(OptimizeSceneCoroutine());
        }

        /// <summary>
        /// Coroutine to combine entities at a given time step.
        /// </summary>
        /// <returns></returns>
        private IEnumerator OptimizeSceneCoroutine()
        {
            OpenProgressDialog("Combine", "Merging Objects",
                "We are optimizing your scene to enhance performance.\n The merge process may take a moment, depending on the complexity of your objects.",
                m_lastSoughtCombinables.Count);
            int l_count = 1;
            foreach (SceneEntity l_selected in m_lastSoughtCombinables)
            {
                m_progressDialog.ProgressBarManager.SetMessage(l_count.ToString());
                // The bar is reset per group because each CombineCoroutine drives it from 0 to 1.
                m_progressDialog.ProgressBarManager.Reset();
                // Waiting on each coroutine merges groups strictly one after another; an oversized
                // group only shows its warning and the loop continues.
                yield return StartCoroutine(CombineCoroutine(l_selected, false));
                l_count++;
            }

            CloseProgressDialog();
            // The toggle is turned off once every group is merged.
            CancelToggle();
        }

        /// <summary>
        /// Single-entity form used after deserialization; the list form below is used after
        /// combining.
        /// </summary>
        private void SetCombinedConfiguration(Entity p_entity)
        {
            p_entity.HierarchyConfiguration = m_combinedHierarchyConfig;
            p_entity.InspectorConfiguration = m_combinedInspectorConfig;
        }

        private void SetCombinedConfiguration(IEnumerable<Entity> p_entities)
        {
            foreach (Entity l_entity in p_entities)
            {
                l_entity.HierarchyConfiguration = m_combinedHierarchyConfig;
                l_entity.InspectorConfiguration = m_combinedInspectorConfig;
            }
        }

        /// <summary>
        /// Entities loaded as combined get the combined configurations, then the model is
        /// invalidated once for the whole batch.
        /// </summary>
        private void OnEndDataDeserialization(IEnumerable<SceneEntity> p_entities)
        {
            foreach (SceneEntity l_entity in p_entities)
            {
                if (l_entity.IsCombined)
                {
                    SetCombinedConfiguration(l_entity);
                }
            }

            m_application.DataModel.Invalidate();
        }
    }
}
