// XRTwin's own binary data code, missing from the first commit: the tasks SceneSaverService and
// SceneLoaderService run on a Worker to save and read the data-model file, and the DataModel calls
// that make them and build the read entities (DataModel.CreateSaveSceneTask, CreateLoadSceneTask,
// FinalizeLoad).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using LS.Tasks;
using UnityEngine;
using XRTwin.Data.Binary;

namespace XRTwin.Data
{
    /// <summary>Writes the chunks taken from the data model when the task was made.</summary>
    public class SerializerTask : TaskBase
    {
        private readonly List<DataChunk> m_chunks;

        public string Path { get; }

        public SerializerTask(string p_path, List<DataChunk> p_chunks)
        {
            Path = p_path;
            m_chunks = p_chunks;
        }

        public override void Execute(ITaskCancellation p_cancel)
        {
            OnTaskStarted();
            BinarySerializer.Write(Path, m_chunks);
            OnTaskProgressChanged(1f);
            OnTaskCompleted(TaskState.Success);
        }
    }

    /// <summary>Reads a data-model file; the entities are built on the main thread by DataModel.FinalizeLoad.</summary>
    public class DeserializerTask : TaskBase
    {
        public string Path { get; }

        /// <summary>The root entities read, null until read.</summary>
        public List<EntityData> Data { get; private set; }

        /// <summary>Every entity FinalizeLoad built from the file.</summary>
        public List<SceneEntity> DeserializedEntities { get; } = new List<SceneEntity>();

        public DeserializerTask(string p_path)
        {
            Path = p_path;
        }

        public override void Execute(ITaskCancellation p_cancel)
        {
            OnTaskStarted();
            Data = BinaryDeserializer.ReadEntities(Path);
            OnTaskProgressChanged(1f);
            OnTaskCompleted(TaskState.Success);
        }
    }

    public static class DataModelSerialization
    {
        public static SerializerTask CreateSaveSceneTask(this DataModel p_model, string p_path)
        {
            UseProjectAssets(p_model, p_path);
            return new SerializerTask(p_path, p_model.RootEntities.Select(BinarySerializer.EntityChunk).ToList());
        }

        public static DeserializerTask CreateLoadSceneTask(this DataModel p_model, string p_path)
        {
            UseProjectAssets(p_model, p_path);
            return new DeserializerTask(p_path);
        }

        /// <summary>
        /// The project saved or opened keeps its media files in the Assets folder beside its data
        /// file (XRTwinProject.AssetsPath): the managers re-root media paths there.
        /// </summary>
        private static void UseProjectAssets(DataModel p_model, string p_path)
        {
            string l_assets = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(p_path)), "Assets");
            foreach (IEntityManager l_manager in p_model.Managers.All)
                l_manager.AssetPath = l_assets;
        }

        /// <summary>
        /// Builds the read entities with their saved ids through their managers; new ids continue
        /// after the highest. Each entity is bound to the scene object the scene file loaded for
        /// it (the one SceneSerializer.oldUidToNewGO maps the uid it saved to, else the child of its
        /// parent's object, or of the managers' Source for a root entity, that bears its name),
        /// else to the one its manager's ScenePartCreator makes. A media entity's object is made
        /// again from its file by its manager's creator (the scene file keeps no player): the
        /// loaded copy goes once its children's objects have moved. A task that read nothing
        /// (failed) builds nothing.
        /// </summary>
        public static void FinalizeLoad(this DataModel p_model, DeserializerTask p_task)
        {
            if (p_task?.Data == null)
                return;
            Dictionary<EntityType, IEntityManagerInternal> l_managers = ManagersByType(p_model);
            var l_creators = new Dictionary<IEntityManager, Func<Entity, GameObject>>();
            var l_bound = new HashSet<GameObject>();
            var l_uids = new Dictionary<int, int>();
            var l_copies = new List<GameObject>();
            foreach (EntityData l_data in p_task.Data)
                SavedUids(l_data, l_uids);
            foreach (IEntityManager l_manager in l_managers.Values)
            {
                l_manager.BeginOperation(EntityOperation.MULTI_CREATION);
                Func<Entity, GameObject> l_creator = l_creators[l_manager] = l_manager.ScenePartCreator;
                Transform l_source = l_manager.Source;
                l_manager.ScenePartCreator = p_entity =>
                {
                    GameObject l_loaded = LoadedScenePart(p_entity, l_source, l_bound, l_uids);
                    if (l_loaded == null || l_creator == null || !p_entity.HasFeature(Feature.MEDIA))
                        return l_loaded ?? l_creator?.Invoke(p_entity);
                    l_copies.Add(l_loaded);
                    return l_creator(p_entity);
                };
            }
            try
            {
                foreach (EntityData l_data in p_task.Data)
                    Build(l_managers, l_data, null, p_task.DeserializedEntities);
            }
            finally
            {
                foreach (IEntityManager l_manager in l_managers.Values)
                    l_manager.ScenePartCreator = l_creators[l_manager];
                l_copies.ForEach(UnityEngine.Object.Destroy);
            }
            foreach (IEntityManager l_manager in l_managers.Values)
                l_manager.EndOperation();
            if (p_task.DeserializedEntities.Count != 0)
                EntityGenerator.Instance.Reset(p_task.DeserializedEntities.Max(p_entity => p_entity.Id) + 1);
            p_model.OnEndDataDeserialization(p_task.DeserializedEntities);
        }

        /// <summary>The uid each read entity saved for its object (IdentityBehaviour.scenePart: its instance id then), by entity id.</summary>
        private static void SavedUids(EntityData p_data, Dictionary<int, int> p_uids)
        {
            IdentityBehaviour l_identity = p_data.Behaviours.OfType<IdentityBehaviour>().FirstOrDefault();
            if (l_identity != null)
                p_uids[p_data.Id] = l_identity.scenePart;
            foreach (EntityData l_child in p_data.Children)
                SavedUids(l_child, p_uids);
        }

        private static GameObject LoadedScenePart(Entity p_entity, Transform p_source, HashSet<GameObject> p_bound, Dictionary<int, int> p_uids)
        {
            if (p_uids.TryGetValue(p_entity.Id, out int l_uid) && RalmeTor.Studio.SceneSerializer.oldUidToNewGO.TryGetValue(l_uid, out GameObject l_saved) && l_saved != null && p_bound.Add(l_saved))
                return l_saved;
            Transform l_parent = (p_entity.Parent as SceneEntity)?.ScenePart?.transform ?? p_source;
            if (l_parent == null)
                return null;
            foreach (Transform l_child in l_parent)
            {
                if (l_child.name == p_entity.Name && p_bound.Add(l_child.gameObject))
                    return l_child.gameObject;
            }
            return null;
        }

        private static void Build(Dictionary<EntityType, IEntityManagerInternal> p_managers, EntityData p_data, Entity p_parent, List<SceneEntity> p_built)
        {
            if (!p_managers.TryGetValue(p_data.Type, out IEntityManagerInternal l_manager))
            {
                UnityEngine.Debug.LogWarning($"[DataModel] No manager for the saved {p_data.Type} entity {p_data.Id}; it is left out with its children.");
                return;
            }
            SceneEntity l_entity;
            if (l_manager is EnvironmentEntityManager l_environments)
            {
                // The environments' own restore, which makes the read environment Current.
                l_entity = l_environments.CreateEnvironment(p_data.Behaviours, p_data.Id);
                l_entity.BindScenePart(l_environments.ScenePartCreator?.Invoke(l_entity), true);
            }
            else
                l_entity = l_manager.CreateEntityWithId(p_data.Behaviours, p_data.Id, p_parent);
            p_built.Add(l_entity);
            foreach (EntityData l_child in p_data.Children)
                Build(p_managers, l_child, l_entity, p_built);
        }

        /// <summary>Each manager by the EntityType of the entities it makes (EntityManager&lt;T&gt;'s T).</summary>
        private static Dictionary<EntityType, IEntityManagerInternal> ManagersByType(DataModel p_model)
        {
            var l_result = new Dictionary<EntityType, IEntityManagerInternal>();
            foreach (IEntityManagerInternal l_manager in p_model.Managers.All.OfType<IEntityManagerInternal>())
            {
                Type l_type = l_manager.GetType();
                while (l_type != null && !(l_type.IsGenericType && l_type.GetGenericTypeDefinition() == typeof(EntityManager<>)))
                    l_type = l_type.BaseType;
                if (l_type == null)
                    continue;
                // EntityType is a constant per entity class; an unbuilt instance tells it.
                var l_sample = (Entity)FormatterServices.GetUninitializedObject(l_type.GetGenericArguments()[0]);
                l_result[l_sample.EntityType] = l_manager;
            }
            return l_result;
        }
    }
}
