// XRTwin's own data-model code, missing from the first commit: the data model the application
// holds (XRApplication.DataModel): its entity managers (with the one clipboard their context
// menus copy to and paste from), the entity tree under one root, lookups
// by scene object and by id, the selection and the hierarchy filter.
using System;
using System.Collections.Generic;
using System.Linq;
using GARTATRO.RuntimeEditor;
using UnityEngine;

namespace XRTwin.Data
{
    /// <summary>One manager per entity kind.</summary>
    public partial class DataModelManagers
    {
        public ModelManager Models { get; }
        public NodeManager Nodes { get; }
        public GroupEntityManager Groups { get; }
        public ImageEntityManager Images { get; }
        public AudioEntityManager Audios { get; }
        public VideoEntityManager Videos { get; }
        public EnvironmentEntityManager Environments { get; }
        public ScenarioEntityManager Scenario { get; }

        /// <summary>Every manager, in creation order.</summary>
        public List<IEntityManager> All { get; } = new List<IEntityManager>();

        /// <summary>
        /// Only the data model creates managers. A new manager must be added to All, because the
        /// DataModel constructor gives the root, the clipboard and the event handlers only to the
        /// managers listed there.
        /// </summary>
        internal DataModelManagers(XRModelConfiguration p_configuration)
        {
            // All keeps this order, which is the order DataModel.Clear clears them in and
            // SetEntitySource gives them their source.
            All.Add(Models = new ModelManager("Model", p_configuration));
            All.Add(Nodes = new NodeManager("Node", p_configuration));
            All.Add(Groups = new GroupEntityManager("Group", p_configuration));
            All.Add(Images = new ImageEntityManager("Image", p_configuration));
            All.Add(Audios = new AudioEntityManager("Audio", p_configuration));
            All.Add(Videos = new VideoEntityManager("Video", p_configuration));
            All.Add(Environments = new EnvironmentEntityManager("Environment", p_configuration));
            All.Add(Scenario = new ScenarioEntityManager("Scenario", p_configuration));
            // The model manager is handed the node manager, which is why the link is made only
            // after both exist.
            Models.NodeManager = Nodes;
            CreateOtherManagers(p_configuration);
        }

        /// <summary>Managers whose entity types are built with the parts they need (physics, players, point clouds).</summary>
        partial void CreateOtherManagers(XRModelConfiguration p_configuration);
    }

    public partial class DataModel : IItemModel<SceneEntity>
    {
        /// <summary>
        /// The root is the hidden parent of every top-level entity; GetParent reports it as null,
        /// so it never appears in the hierarchy.
        /// </summary>
        private readonly SceneEntity m_root;
        /// <summary>
        /// The id lookup is kept in step by the manager events below rather than by walking the
        /// tree, so Entities follows the dictionary's order, not tree order.
        /// </summary>
        private readonly Dictionary<int, SceneEntity> m_entitiesById = new Dictionary<int, SceneEntity>();

        public DataModelManagers Managers { get; }
        public EntitySelection Selection { get; } = new EntitySelection();
        public XRFilterModel Filter { get; } = new XRFilterModel();

        /// <summary>Entities by the instance id of their scene object.</summary>
        public Dictionary<int, SceneEntity> SceneParts { get; } = new Dictionary<int, SceneEntity>();

        public IEnumerable<SceneEntity> Entities => m_entitiesById.Values;
        /// <summary>
        /// Gives only the SceneEntity children of the root; RootData gives every child.
        /// </summary>
        public IEnumerable<SceneEntity> RootEntities => m_root.Children.OfType<SceneEntity>();
        public IEnumerable<Entity> RootData => m_root.Children;

        public event Action<IEnumerable<Entity>> EntitiesCreated;
        public event Action<Entity> DataUpdated;
        public event Action<IEnumerable<SceneEntity>> EndDataDeserialization;
        /// <summary>
        /// Raised through Invalidate whenever the tree, the lookups or the filter change, so the
        /// hierarchy can refresh.
        /// </summary>
        public event Action Changed;

        public DataModel(XRModelConfiguration p_configuration)
        {
            // The root is owned here and created by no manager, so it never enters the id lookup.
            m_root = new SceneEntity { Name = "root" };
            Managers = new DataModelManagers(p_configuration);
            // One clipboard is shared by every manager, so an entity copied through one manager's
            // context menu can be pasted through another's.
            var l_clipboard = new XRClipboard();
            // Every manager must implement IRootedEntityManager, or the cast below throws
            // InvalidCastException.
            foreach (IEntityManager l_manager in Managers.All)
            {
                ((IRootedEntityManager)l_manager).Root = m_root;
                l_manager.Clipboard = l_clipboard;
                l_manager.EntitiesCreated += OnEntitiesCreated;
                l_manager.EntitiesRemoved += OnEntitiesRemoved;
                // Cleaned entities leave the lookups and the selection exactly as removed ones do.
                l_manager.EntitiesCleaned += OnEntitiesRemoved;
                l_manager.EntitiesTypeChanged += OnEntitiesTypeChanged;
                l_manager.EntitiesGameObjectUpdated += OnEntitiesGameObjectUpdated;
                // Data changes are only forwarded: they alter neither the lookups nor the tree, so
                // no Invalidate.
                l_manager.EntitiesDataUpdated += p_entity => DataUpdated?.Invoke(p_entity);
                // A reparent keeps ids and scene objects, so only the view needs refreshing.
                l_manager.EntityReParented += (p_entity, p_old, p_new) => Invalidate();
            }
            // Changing the filter switches GetChildren between the tree and a flat list.
            Filter.Changed += Invalidate;
        }

        public SceneEntity GetEntityFromObject(GameObject p_object)
        {
            // Unity's != treats a destroyed object as null, so a destroyed object yields null
            // before its instance id is asked for.
            return p_object != null && SceneParts.TryGetValue(p_object.GetInstanceID(), out SceneEntity l_entity) ? l_entity : null;
        }

        public SceneEntity GetEntityById(int p_id)
        {
            return m_entitiesById.TryGetValue(p_id, out SceneEntity l_entity) ? l_entity : null;
        }

        /// <summary>
        /// Scene objects of the entities created from now on are placed under p_source, which is
        /// also the root's scene part: entities moved to the top of the tree take their objects there.
        /// </summary>
        public void SetEntitySource(Transform p_source)
        {
            foreach (IEntityManager l_manager in Managers.All)
                l_manager.Source = p_source;
            // p_source must be non-null, because its gameObject is read directly.
            m_root.AttachScenePart(p_source.gameObject);
        }

        /// <summary>
        /// Makes entities of a scene object and its subtree: a model for each object with a mesh
        /// renderer, a node otherwise. With p_createCollider, each mesh gets a mesh collider.
        /// </summary>
        public Entity ParseObject(GameObject p_object, bool p_createCollider = true)
        {
            // Both managers run a multi-creation operation around the whole walk, ended in the
            // reverse of the order they began.
            Managers.Models.BeginOperation(EntityOperation.MULTI_CREATION);
            Managers.Nodes.BeginOperation(EntityOperation.MULTI_CREATION);
            Entity l_entity = Parse(p_object, null, p_createCollider);
            Managers.Nodes.EndOperation();
            Managers.Models.EndOperation();
            return l_entity;
        }

        public List<Entity> ParseObjects(IEnumerable<GameObject> p_objects, bool createCollider = true)
        {
            Managers.Models.BeginOperation(EntityOperation.MULTI_CREATION);
            Managers.Nodes.BeginOperation(EntityOperation.MULTI_CREATION);
            List<Entity> l_entities = p_objects.Select(p_object => (Entity)Parse(p_object, null, createCollider)).ToList();
            Managers.Nodes.EndOperation();
            Managers.Models.EndOperation();
            return l_entities;
        }

        private SceneEntity Parse(GameObject p_object, Entity p_parent, bool p_createCollider)
        {
            // A model when CanManageScenePart accepts the object, otherwise a node. An object
            // accepted as a model with one plain child gives a model with a node child.
            IEntityManager l_manager = Managers.Models.CanManageScenePart(p_object) ? Managers.Models : Managers.Nodes;
            // A collider is added only for models and only when none exists; with no MeshFilter
            // its sharedMesh is left null.
            if (p_createCollider && l_manager == Managers.Models && p_object.GetComponent<MeshCollider>() == null)
            {
                MeshFilter l_filter = p_object.GetComponent<MeshFilter>();
                p_object.AddComponent<MeshCollider>().sharedMesh = l_filter != null ? l_filter.sharedMesh : null;
            }
            // The parent entity is created before its children so each child can be attached to
            // it; the walk is depth-first, in transform order.
            SceneEntity l_entity = l_manager.CreateEntity(p_object, p_parent);
            foreach (Transform l_child in p_object.transform)
                Parse(l_child.gameObject, l_entity, p_createCollider);
            return l_entity;
        }

        /// <summary>Gives entities back the type their scene object calls for: model with a mesh renderer, node otherwise.</summary>
        public void RestoreEntityType(IEnumerable<SceneEntity> p_entities)
        {
            // The entities are copied first, because ChangeEntityType replaces entities and the
            // selection is rebuilt, so a live list such as Selection.Entities would change under
            // the loop.
            foreach (SceneEntity l_entity in p_entities.ToList())
            {
                // Entities without a scene object become nodes.
                IEntityManager l_manager = l_entity.ScenePart != null && Managers.Models.CanManageScenePart(l_entity.ScenePart) ? Managers.Models : Managers.Nodes;
                l_manager.ChangeEntityType(new[] { l_entity });
            }
        }

        public void DestroyEntity(SceneEntity p_entity)
        {
            p_entity.Destroy(new HashSet<IEntityManager>());
        }

        public void OnEndDataDeserialization(IEnumerable<SceneEntity> p_entities)
        {
            EndDataDeserialization?.Invoke(p_entities);
        }

        /// <summary>Empties the model: selection, every manager's entities and scene objects; ids restart at 1.</summary>
        public void Clear()
        {
            // The selection is emptied first, so no selected entity outlives its manager's clear.
            Selection.ClearSelection();
            foreach (IEntityManager l_manager in Managers.All)
                l_manager.Clear();
            // The root's scene part (the scene objects) outlives the entities.
            GameObject l_source = m_root.ScenePart;
            // The root's scene object is detached and then reattached after its children are
            // cleared, so later entities still land under the same source.
            m_root.ClearScenePart(false);
            m_root.Clear();
            m_root.AttachScenePart(l_source);
            m_entitiesById.Clear();
            SceneParts.Clear();
            EntityGenerator.Instance.Reset();
            Invalidate();
        }

        #region Keeping the lookups
        /// <summary>
        /// Any older instance-id key that points at this entity is dropped first, because its scene
        /// object may have changed. Entity 7 moving from an object with instance id 100 to one with
        /// 200 loses key 100 and gains 200. The scan covers every mapped object.
        /// </summary>
        private void Map(SceneEntity p_entity)
        {
            m_entitiesById[p_entity.Id] = p_entity;
            foreach (int l_key in SceneParts.Where(p_pair => p_pair.Value == p_entity).Select(p_pair => p_pair.Key).ToList())
                SceneParts.Remove(l_key);
            if (p_entity.ScenePart != null)
                SceneParts[p_entity.ScenePart.GetInstanceID()] = p_entity;
        }

        private void Unmap(SceneEntity p_entity)
        {
            // The id entry is removed only while it still points at this entity, so a replacement
            // that has already taken the id after a type change keeps it.
            if (GetEntityById(p_entity.Id) == p_entity)
                m_entitiesById.Remove(p_entity.Id);
            foreach (int l_key in SceneParts.Where(p_pair => p_pair.Value == p_entity).Select(p_pair => p_pair.Key).ToList())
                SceneParts.Remove(l_key);
        }

        private void OnEntitiesCreated(EntityCreationEvent p_event)
        {
            foreach (SceneEntity l_entity in p_event.Entities)
                Map(l_entity);
            if (p_event.Selected.Count != 0)
            {
                // Without AdditionMode the new selected entities replace the selection; with it
                // they are added. The selection is untouched when none are marked selected.
                if (!p_event.AdditionMode)
                    Selection.ClearSelection();
                Selection.AddEntities(p_event.Selected);
            }
            EntitiesCreated?.Invoke(p_event.Entities);
            Invalidate();
        }

        private void OnEntitiesRemoved(IEnumerable<SceneEntity> p_entities)
        {
            foreach (SceneEntity l_entity in p_entities)
                Unmap(l_entity);
            // Removed entities leave the selection too, which raises SelectionChanged only if any
            // of them were selected.
            Selection.RemoveEntities(p_entities);
            Invalidate();
        }

        /// <summary>The new entities take the old ones' ids, so lookups and selection follow them.</summary>
        private void OnEntitiesTypeChanged(IEnumerable<SceneEntity> p_entities)
        {
            var l_replaced = new List<SceneEntity>();
            foreach (SceneEntity l_entity in p_entities)
            {
                // The id lookup still holds the entity being replaced until this loop unmaps it.
                SceneEntity l_old = GetEntityById(l_entity.Id);
                if (l_old != null && l_old != l_entity)
                {
                    Unmap(l_old);
                    if (Selection.Entities.Contains(l_old))
                        l_replaced.Add(l_old);
                }
                Map(l_entity);
            }
            if (l_replaced.Count != 0)
            {
                // The selection is rebuilt in the same order, with each replaced entity swapped
                // for its successor: [A (id 3), B (id 5)] with A replaced by A' becomes [A', B].
                Selection.UpdateSelectionIfNecessary(Selection.Entities.Select(p_entity => l_replaced.Contains(p_entity) ? GetEntityById(p_entity.Id) : p_entity).ToArray());
            }
            Invalidate();
        }

        private void OnEntitiesGameObjectUpdated(IEnumerable<SceneEntity> p_entities)
        {
            // A new scene object changes only the instance-id key and leaves the tree as it was,
            // so no Invalidate.
            foreach (SceneEntity l_entity in p_entities)
                Map(l_entity);
        }
        #endregion

        #region Item model (the hierarchy)
        /// <summary>With the filter active, the roots are every matching entity, as a flat list.</summary>
        public IEnumerable<SceneEntity> GetChildren(SceneEntity p_parent)
        {
            // Filtered entities are leaves: any non-null parent has no children, so the view shows
            // one level sorted by id.
            if (Filter.IsActive)
                return p_parent == null ? Entities.Where(Filter.IsMatching).OrderBy(p_entity => p_entity.Id).ToList() : new List<SceneEntity>();
            return (p_parent ?? m_root).Children.OfType<SceneEntity>();
        }

        public SceneEntity GetParent(SceneEntity p_item)
        {
            // Top-level entities report null, so the hidden root never shows as a parent.
            return p_item.Parent == m_root ? null : p_item.Parent as SceneEntity;
        }

        /// <summary>
        /// These three helpers take a null parent as the root and raise no Changed.
        /// </summary>
        public void AddChildWithoutNotify(SceneEntity p_child, SceneEntity p_parent)
        {
            (p_parent ?? m_root).AddChildToRoot(p_child, false);
        }

        public void InsertChildWithoutNotify(SceneEntity p_child, SceneEntity p_parent, int p_index)
        {
            (p_parent ?? m_root).InsertChild(p_child, p_index);
        }

        public void RemoveChildWithoutNotify(SceneEntity p_child, SceneEntity p_parent)
        {
            (p_parent ?? m_root).RemoveChild(p_child);
        }

        public void Invalidate()
        {
            Changed?.Invoke();
        }
        #endregion
    }

    /// <summary>The selected entities, in selection order.</summary>
    public class EntitySelection
    {
        /// <summary>
        /// Kept in the order entities were selected; AddEntities never adds a duplicate.
        /// </summary>
        private readonly List<SceneEntity> m_entities = new List<SceneEntity>();

        public event Action SelectionChanged;

        /// <summary>Setting it makes the selection exactly the given entities.</summary>
        public List<SceneEntity> Entities
        {
            // The getter hands out the live list, and changing it directly raises no
            // SelectionChanged.
            get => m_entities;
            set => UpdateSelectionIfNecessary(value.ToArray());
        }

        /// <summary>
        /// Entities without a scene object are left out.
        /// </summary>
        public IEnumerable<GameObject> GameObjects => m_entities.Where(p_entity => p_entity.ScenePart != null).Select(p_entity => p_entity.ScenePart);

        public void AddEntities(IEnumerable<SceneEntity> p_entities)
        {
            int l_count = m_entities.Count;
            foreach (SceneEntity l_entity in p_entities)
            {
                // Nulls, entities already selected, and entities whose hierarchy configuration
                // forbids selection are skipped.
                if (l_entity != null && !m_entities.Contains(l_entity) && l_entity.HierarchyConfiguration.canSelect)
                    m_entities.Add(l_entity);
            }
            // At most one SelectionChanged per call, and only when something was added.
            if (m_entities.Count != l_count)
                SelectionChanged?.Invoke();
        }

        public void RemoveEntities(IEnumerable<SceneEntity> p_entities)
        {
            // For each selected entity, Contains searches p_entities.
            if (m_entities.RemoveAll(p_entities.Contains) != 0)
                SelectionChanged?.Invoke();
        }

        public void ClearSelection()
        {
            // An already empty selection raises nothing.
            if (m_entities.Count == 0)
                return;
            m_entities.Clear();
            SelectionChanged?.Invoke();
        }

        /// <summary>Makes the selection exactly p_entities, raising SelectionChanged only when it differs.</summary>
        public void UpdateSelectionIfNecessary(SceneEntity[] p_entities)
        {
            // The comparison is order-sensitive: the same entities in another order count as a
            // change and are stored in the new order.
            if (m_entities.SequenceEqual(p_entities))
                return;
            m_entities.Clear();
            // Nulls are dropped, and only the first of any duplicates is kept.
            m_entities.AddRange(p_entities.Where(p_entity => p_entity != null).Distinct());
            SelectionChanged?.Invoke();
        }

        /// <summary>The selected entities none of whose ancestors is selected.</summary>
        public IEnumerable<SceneEntity> HighestSelectedEntities()
        {
            // With a group and its child both selected, only the group remains. The list is built
            // now, so later selection changes don't alter it.
            return m_entities.Where(p_entity => !p_entity.GetAllParents().Any(p_parent => p_parent is SceneEntity l_parent && m_entities.Contains(l_parent))).ToList();
        }
    }

    /// <summary>
    /// The hierarchy filter: a search text matched against entity names (case ignored) and the
    /// entity kinds shown. Active as soon as either is set.
    /// </summary>
    public class XRFilterModel
    {
        /// <summary>
        /// An empty set means every kind is shown.
        /// </summary>
        private readonly HashSet<EntityFilter> m_options = new HashSet<EntityFilter>();
        private string m_searchText = string.Empty;

        public event Action Changed;

        public bool IsActive => m_options.Count != 0 || !string.IsNullOrEmpty(m_searchText);

        public string SearchText
        {
            get => m_searchText;
            set
            {
                // Null becomes empty, and Changed is raised even when the text is the same.
                m_searchText = value ?? string.Empty;
                Changed?.Invoke();
            }
        }

        public void AddOption(EntityFilter p_option)
        {
            // Changed is raised only when the set actually changes.
            if (m_options.Add(p_option))
                Changed?.Invoke();
        }

        public void RemoveOption(EntityFilter p_option)
        {
            if (m_options.Remove(p_option))
                Changed?.Invoke();
        }

        public bool IsMatching(SceneEntity p_entity)
        {
            // The search is a substring match that ignores case, and an entity with no name never
            // matches a non-empty search.
            if (m_searchText.Length != 0 && (p_entity.Name ?? string.Empty).IndexOf(m_searchText, StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            // Both tests must pass, and several types share one kind: IMAGE, VIDEO and SOUND all
            // count as MEDIA. So a filter with MEDIA and the search "lamp" shows a video named
            // "Lamp demo" but not a model named "lamp".
            return m_options.Count == 0 || m_options.Contains(ToFilter(p_entity.EntityType));
        }

        private static EntityFilter ToFilter(EntityType p_type)
        {
            switch (p_type)
            {
                case EntityType.MODEL: return EntityFilter.MODEL;
                case EntityType.ROBOT: return EntityFilter.ROBOT;
                case EntityType.POINTCLOUD: return EntityFilter.POINTCLOUD;
                case EntityType.VIRTUAL_CAMERA: return EntityFilter.CAMERA;
                case EntityType.IMAGE:
                case EntityType.VIDEO:
                case EntityType.SOUND: return EntityFilter.MEDIA;
                case EntityType.PLAYER: return EntityFilter.USER;
                case EntityType.RIGIDBODY: return EntityFilter.RIGIDBODY;
                // Every type not listed above counts as NODE.
                default: return EntityFilter.NODE;
            }
        }
    }
}
