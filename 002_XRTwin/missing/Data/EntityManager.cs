// XRTwin's own data-model code, missing from the first commit: the base of every entity manager
// (models, nodes, groups, media, ...): creation from scene objects or saved data, cloning,
// deletion, type changes, batched change events and the copy/paste context menu.
using System;
using System.Collections.Generic;
using System.Linq;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using Object = UnityEngine.Object;

namespace XRTwin.Data
{
    /// <summary>
    /// Holds the entities of type T, builds them from scene objects or saved behaviours, and
    /// reports changes through events. Every public change runs between BeginOperation and
    /// EndOperation. Nested calls only deepen m_operationDepth, and the outermost EndOperation
    /// raises what was collected, so all the entities this manager creates while cloning a subtree
    /// come out in one EntitiesCreated.
    /// </summary>
    public abstract class EntityManager<T> : IEntityManagerInternal, IRootedEntityManager where T : SceneEntity
    {
        /// <summary>What a Copy/Paste context-menu entry acts on.</summary>
        public class CopyDataHolder
        {
            /// <summary>
            /// The entity whose context menu was opened.
            /// </summary>
            public SceneEntity Entity { get; set; }
            /// <summary>
            /// The feature whose behaviour Copy and Paste act on.
            /// </summary>
            public Feature Feature { get; set; }
        }

        /// <summary>
        /// Kept in creation order; removing an entity leaves the order of the others unchanged.
        /// </summary>
        protected readonly List<T> m_entities = new List<T>();

        /// <summary>The creation batch of the open operation; subclasses add to Selected.</summary>
        protected EntityCreationEvent m_creation = new EntityCreationEvent();

        /// <summary>
        /// One list per kind of change. Collect adds an entity to a list only once. Creation is
        /// kept apart in m_creation because it also carries Selected and Attached.
        /// </summary>
        private readonly Dictionary<EntityOperation, List<SceneEntity>> m_batches = new Dictionary<EntityOperation, List<SceneEntity>>();
        /// <summary>
        /// Zero means no operation is open. EndOperation never takes it below zero.
        /// </summary>
        private int m_operationDepth;

        public event EntityCreationHandler EntitiesCreated;
        public event EntityDeletionHandler EntitiesRemoved;
        public event EntityUpdateHandler EntitiesUpdated;
        public event EntityUpdateHandler EntitiesCleaned;
        public event EntityTypeChangedHandler EntitiesTypeChanged;
        public event EntityUpdateDataHandler EntitiesDataUpdated;
        public event EntityNameChangedHandler EntitiesNameChanged;
        public event EntityVisibilityChangedHandler EntitiesVisibilityChanged;
        public event FeatureUpdatedHandler FeaturesUpdated;
        public event EntityGameObjectUpdateHandler EntitiesGameObjectUpdated;
        public event EntityParentChangedHandler EntityReParented;
        public event Action EntitySavedInLibrary;
        public event Action<SceneEntity> EntityExported;

        public Func<Entity, GameObject> ScenePartCreator { get; set; }
        public Action<SceneEntity> ScenePartProvider { get; set; }
        public Action<Entity> ScenePartDestructor { get; set; }
        public XRClipboard Clipboard { get; set; }
        public XRModelConfiguration XrModelConfiguration { get; }
        public string AssetPath { get; set; }
        public Transform Source { get; set; }
        public string IconName { get; }

        /// <summary>The entities this manager holds, in creation order.</summary>
        public IReadOnlyList<T> Entities => m_entities;

        /// <summary>Where entities created without a parent are attached (the data model's root).</summary>
        internal Entity Root { get; set; }

        /// <summary>
        /// Forwards to the internal Root so that code knowing only the interface can set it.
        /// </summary>
        Entity IRootedEntityManager.Root { get => Root; set => Root = value; }

        protected EntityManager(string p_iconName, XRModelConfiguration p_xrModelConfiguration, int props)
        {
            IconName = p_iconName;
            XrModelConfiguration = p_xrModelConfiguration;
        }

        /// <summary>
        /// Called for saved data and for clones; the entity gets a new id.
        /// </summary>
        protected abstract T CreateEntityFromData(List<Behaviour> p_data);
        protected abstract T CreateEntityFromScenePart(GameObject p_scenePart);
        /// <summary>
        /// Keeps p_id; ChangeEntityType uses it so that a converted entity keeps the old id.
        /// </summary>
        protected abstract T CreateEntityForceId(List<Behaviour> p_data, int p_id);

        #region Operations
        public void BeginOperation(EntityOperation p_operation)
        {
            // Only the depth counts. Batches are keyed by the kind Collect receives, not by
            // p_operation.
            m_operationDepth++;
        }

        /// <summary>Drops what the open operations collected, without raising anything.</summary>
        public void CancelOperation()
        {
            // Once the depth is zero, an EndOperation still pending in an enclosing caller raises
            // at once whatever was collected after this point.
            m_operationDepth = 0;
            m_batches.Clear();
            m_creation = new EntityCreationEvent();
        }

        /// <summary>Closing the outermost operation raises one event per kind of change collected.</summary>
        public void EndOperation()
        {
            // Example: depth 2 becomes 1 and the method returns; depth 1 becomes 0 and the events
            // are raised; at depth 0 (an unmatched call) the events are raised and the depth stays
            // 0.
            if (m_operationDepth > 0 && --m_operationDepth > 0)
                return;
            // Snapshot and reset before invoking, so handlers that start new operations collect
            // into fresh batches and not into the ones being raised.
            EntityCreationEvent l_creation = m_creation;
            m_creation = new EntityCreationEvent();
            var l_batches = m_batches.ToDictionary(p_pair => p_pair.Key, p_pair => p_pair.Value);
            m_batches.Clear();

            // The events fire in this fixed order, creation first, whatever order the changes were
            // made in.
            if (l_creation.Entities.Count != 0)
                EntitiesCreated?.Invoke(l_creation);
            Raise(l_batches, EntityOperation.DELETION, p_list => EntitiesRemoved?.Invoke(p_list));
            Raise(l_batches, EntityOperation.UPDATE, p_list => EntitiesUpdated?.Invoke(p_list));
            Raise(l_batches, EntityOperation.UPDATE_GAME_OBJECT, p_list => EntitiesGameObjectUpdated?.Invoke(p_list));
            Raise(l_batches, EntityOperation.CLEANUP, p_list => EntitiesCleaned?.Invoke(p_list));
            Raise(l_batches, EntityOperation.VISIBILITY_CHANGE, p_list => EntitiesVisibilityChanged?.Invoke(p_list));
        }

        private static void Raise(Dictionary<EntityOperation, List<SceneEntity>> p_batches, EntityOperation p_operation, Action<List<SceneEntity>> p_raise)
        {
            // Kinds with nothing collected raise no event.
            if (p_batches.TryGetValue(p_operation, out var l_list) && l_list.Count != 0)
                p_raise(l_list);
        }

        private void Collect(EntityOperation p_operation, SceneEntity p_entity)
        {
            // Wrapping itself in an operation means a call made with none open raises at once. For
            // example, UpdateScenePart alone raises EntitiesGameObjectUpdated with one entity.
            BeginOperation(p_operation);
            if (!m_batches.TryGetValue(p_operation, out var l_list))
                m_batches[p_operation] = l_list = new List<SceneEntity>();
            // An entity changed twice within one operation is reported once.
            if (!l_list.Contains(p_entity))
                l_list.Add(p_entity);
            EndOperation();
        }
        #endregion

        #region Creation
        /// <summary>Registers a new entity: held by this manager, attached under the root when parentless, announced.</summary>
        protected void NotifyEntityCreation(SceneEntity p_entity)
        {
            BeginOperation(EntityOperation.CREATION);
            // The guard keeps the handlers from being subscribed twice when an entity is
            // registered again. A p_entity that is not a T makes the cast throw
            // InvalidCastException.
            if (!m_entities.Contains((T)p_entity))
            {
                m_entities.Add((T)p_entity);
                p_entity.EntityReParented += OnEntityReParented;
                p_entity.NameChanged += OnEntityNameChanged;
            }
            // An entity that already has a parent keeps it, and Root is never attached under
            // itself.
            if (p_entity.Parent == null && Root != null && p_entity != Root)
                Root.AddChildToRoot(p_entity, false);
            m_creation.Entities.Add(p_entity);
            EndOperation();
        }

        /// <summary>Registers a newly built entity and marks it for selection and for attaching to the pointer.</summary>
        protected void FinalizeEntityCreation(SceneEntity p_entity, bool p_shouldBeSelected, bool p_shouldBeAttached)
        {
            BeginOperation(EntityOperation.CREATION);
            // The configurations are set before the entity is announced, so creation handlers see
            // them.
            RegisterConfigurations(p_entity, p_entity.EntityType);
            NotifyEntityCreation(p_entity);
            // Selected and Attached only travel with the creation event; this manager does nothing
            // else with them.
            if (p_shouldBeSelected)
                m_creation.Selected.Add(p_entity);
            if (p_shouldBeAttached)
                m_creation.Attached.Add(p_entity);
            EndOperation();
        }

        /// <summary>Builds an entity with p_create and registers it as FinalizeEntityCreation does.</summary>
        protected T CreateEntity(System.Func<T> p_create, bool p_shouldBeSelected, bool p_shouldBeAttached)
        {
            T l_entity = p_create();
            FinalizeEntityCreation(l_entity, p_shouldBeSelected, p_shouldBeAttached);
            return l_entity;
        }

        private void Attach(SceneEntity p_entity, Entity p_parent)
        {
            // Attached to p_parent first, so NotifyEntityCreation's fallback to Root applies only
            // when p_parent is null and the entity has no parent.
            RegisterConfigurations(p_entity, p_entity.EntityType);
            p_parent?.AddChildToRoot(p_entity, false);
            NotifyEntityCreation(p_entity);
        }

        public SceneEntity CreateEntity(GameObject p_scenePart, Entity p_parent = null)
        {
            BeginOperation(EntityOperation.CREATION);
            T l_entity = CreateEntityFromScenePart(p_scenePart);
            Attach(l_entity, p_parent);
            EndOperation();
            return l_entity;
        }

        /// <summary>Builds the entity from saved behaviours; its scene object comes from ScenePartCreator and takes the saved pose.</summary>
        public SceneEntity CreateEntity(List<Behaviour> p_data, Entity p_parent = null)
        {
            BeginOperation(EntityOperation.CREATION);
            T l_entity = CreateEntityFromData(p_data);
            Attach(l_entity, p_parent);
            // Bound after the entity is attached. With no ScenePartCreator the entity is bound to
            // null.
            l_entity.BindScenePart(ScenePartCreator?.Invoke(l_entity), true);
            EndOperation();
            return l_entity;
        }

        public SceneEntity CreateEntityWithId(List<Behaviour> p_data, int p_id, Entity p_parent = null)
        {
            BeginOperation(EntityOperation.CREATION);
            // The same as creating from data, except that the entity takes p_id.
            T l_entity = CreateEntityForceId(p_data, p_id);
            Attach(l_entity, p_parent);
            l_entity.BindScenePart(ScenePartCreator?.Invoke(l_entity), true);
            EndOperation();
            return l_entity;
        }

        public SceneEntity CreateDefaultEntity(List<Feature> p_data, GameObject p_scenePart, Entity p_parent = null, bool p_select = false)
        {
            BeginOperation(EntityOperation.CREATION);
            T l_entity = CreateEntityFromScenePart(p_scenePart);
            // Only features the new entity lacks are added, so a feature both in p_data and on the
            // object is not added twice.
            foreach (Feature l_feature in p_data.Where(p_feature => !l_entity.HasFeature(p_feature)))
                l_entity.AddFeature(l_feature);
            Attach(l_entity, p_parent);
            if (p_select)
                m_creation.Selected.Add(l_entity);
            EndOperation();
            return l_entity;
        }

        public SceneEntity DuplicateEntity(GameObject p_clonePart, Entity p_parent = null)
        {
            // Goes through the scene-object path; unlike CloneEntity, no children are paired or
            // cloned here.
            return CreateEntity(p_clonePart, p_parent);
        }
        #endregion

        #region Cloning
        protected virtual GameObject CloneScenePart(GameObject p_scenePart)
        {
            // Instantiate copies the whole child hierarchy and places the clone under the
            // original's parent.
            return Object.Instantiate(p_scenePart, p_scenePart.transform.parent);
        }

        /// <summary>Clones the entity, its scene object and its subtree, beside the original.</summary>
        public void CloneEntity(SceneEntity p_entity)
        {
            // An entity without a scene object is not cloned at all.
            if (p_entity.ScenePart == null)
                return;
            GameObject l_clonePart = CloneScenePart(p_entity.ScenePart);
            var l_map = new Dictionary<GameObject, GameObject>();
            // Pairs each source object with its copy so that each child entity can find its cloned
            // object.
            MapClone(p_entity.ScenePart.transform, l_clonePart.transform, l_map);
            CloneEntity(p_entity, l_clonePart, p_entity.Parent, new HashSet<IEntityManager>(), l_map);
        }

        private static void MapClone(Transform p_source, Transform p_clone, Dictionary<GameObject, GameObject> p_map)
        {
            p_map[p_source.gameObject] = p_clone.gameObject;
            // Children are paired by index because Instantiate keeps child order. The loop stops
            // at the shorter child count in case an override of CloneScenePart changes the
            // hierarchy.
            for (int l_i = 0; l_i < p_source.childCount && l_i < p_clone.childCount; l_i++)
                MapClone(p_source.GetChild(l_i), p_clone.GetChild(l_i), p_map);
        }

        public SceneEntity CloneEntity(Entity p_entity, GameObject p_clonePart, Entity p_parent, HashSet<IEntityManager> p_managers, Dictionary<GameObject, GameObject> p_scenePartMap)
        {
            // Each manager that takes part adds itself, and the same set is passed down the
            // subtree.
            p_managers.Add(this);
            BeginOperation(EntityOperation.CREATION);
            // The behaviours are cloned, so editing the clone does not change the original.
            T l_clone = CreateEntityFromData(p_entity.Behaviours.Select(p_behaviour => p_behaviour.Clone()).ToList());
            Attach(l_clone, p_parent);
            l_clone.BindScenePart(p_clonePart);
            // Each child is cloned by its own manager, keeping its type. Children without a scene
            // object, or whose object is not in the map, are left out of the clone.
            foreach (SceneEntity l_child in p_entity.Children.OfType<SceneEntity>())
            {
                if (l_child.ScenePart != null && p_scenePartMap.TryGetValue(l_child.ScenePart, out GameObject l_childClone))
                    l_child.ManagerInternal.CloneEntity(l_child, l_childClone, l_clone, p_managers, p_scenePartMap);
            }
            EndOperation();
            return l_clone;
        }
        #endregion

        #region Deletion and changes
        /// <summary>Deletes the entity and its subtree (each child through its own manager) and their scene objects.</summary>
        public void DestroyEntity(SceneEntity p_entity, HashSet<IEntityManager> p_managers)
        {
            p_managers.Add(this);
            BeginOperation(EntityOperation.DELETION);
            // Children are destroyed first, each through its own Destroy with the same set of
            // managers.
            foreach (Entity l_child in p_entity.Children)
                l_child.Destroy(p_managers);
            m_entities.Remove((T)p_entity);
            Detach(p_entity);
            p_entity.Clear();
            // Collected inside the open DELETION operation, so everything this manager removes
            // here comes out in one EntitiesRemoved.
            Collect(EntityOperation.DELETION, p_entity);
            EndOperation();
        }

        private void Detach(SceneEntity p_entity)
        {
            // Without unsubscribing, a removed entity's renames and reparenting would still raise
            // this manager's events.
            p_entity.EntityReParented -= OnEntityReParented;
            p_entity.NameChanged -= OnEntityNameChanged;
        }

        public virtual void RemoveEntity(Entity p_entity)
        {
            // A fresh set, because this is the start of a deletion.
            DestroyEntity((SceneEntity)p_entity, new HashSet<IEntityManager>());
        }

        /// <summary>Drops the entity from the data while its scene object stays in the scene.</summary>
        public void CleanEntity(SceneEntity p_entity)
        {
            BeginOperation(EntityOperation.CLEANUP);
            m_entities.Remove((T)p_entity);
            Detach(p_entity);
            // Unlike DestroyEntity, the children are left alone; only the link to the parent is
            // cut.
            p_entity.Parent?.RemoveChild(p_entity);
            // Only collected here. The event fires at EndOperation, after ClearScenePart, so
            // handlers see the entity already cleared.
            Collect(EntityOperation.CLEANUP, p_entity);
            p_entity.ClearScenePart(false);
            EndOperation();
        }

        /// <summary>Shows or hides the entity's scene object as its effective visibility says.</summary>
        public void ShowEntity(Entity p_entity, bool p_value)
        {
            OnVisibilityChanged(p_entity, new HashSet<IEntityManager>());
        }

        public void OnVisibilityChanged(Entity p_entity, HashSet<IEntityManager> p_managers)
        {
            p_managers.Add(this);
            if (p_entity is SceneEntity l_entity)
            {
                // IsVisible decides, not the value passed to ShowEntity; entities that are not
                // scene entities are skipped and raise nothing.
                if (l_entity.ScenePart != null)
                    l_entity.ScenePart.SetActive(l_entity.IsVisible);
                Collect(EntityOperation.VISIBILITY_CHANGE, l_entity);
            }
        }

        public void UpdateScenePart(Entity p_entity)
        {
            // An entity that is not a SceneEntity makes the cast throw.
            Collect(EntityOperation.UPDATE_GAME_OBJECT, (SceneEntity)p_entity);
        }

        public void UpdateSceneParts(IEnumerable<Entity> p_entities)
        {
            // One outer operation, so n entities give a single EntitiesGameObjectUpdated with n
            // entries.
            BeginOperation(EntityOperation.UPDATE_GAME_OBJECT);
            foreach (Entity l_entity in p_entities)
                UpdateScenePart(l_entity);
            EndOperation();
        }

        /// <summary>
        /// Makes each entity one of this manager's type: same id, behaviours, scene object, place
        /// and children. Entities already of this manager are skipped.
        /// </summary>
        public List<SceneEntity> ChangeEntityType(IEnumerable<SceneEntity> p_entities)
        {
            var l_converted = new List<SceneEntity>();
            // Iterates a snapshot, since removing entities from their old managers may change the
            // collection passed in.
            foreach (SceneEntity l_old in p_entities.ToList())
            {
                if (l_old.Manager == this)
                    continue;
                // The list is copied but the behaviours are not, so the new entity shares the old
                // one's behaviour objects and keeps its id.
                T l_new = CreateEntityForceId(l_old.Behaviours.ToList(), l_old.Id);
                RegisterConfigurations(l_new, l_new.EntityType);
                GameObject l_part = l_old.ScenePart;
                Entity l_parent = l_old.Parent;
                // The old entity leaves its manager without any creation or deletion event;
                // EntitiesTypeChanged is the only event of the conversion.
                l_old.ManagerInternal?.RemoveFromWithoutNotifyAtTypeChange(l_old);
                foreach (Entity l_child in l_old.Children)
                    l_new.AddChildToRoot(l_child, false);
                // A parentless old entity stays parentless; Root is not used here, unlike
                // NotifyEntityCreation.
                if (l_parent != null)
                    l_parent.ReplaceChild(l_new, l_old);
                // Added directly rather than through NotifyEntityCreation, so no EntitiesCreated
                // is raised.
                m_entities.Add(l_new);
                l_new.EntityReParented += OnEntityReParented;
                l_new.NameChanged += OnEntityNameChanged;
                l_new.BindScenePart(l_part);
                l_converted.Add(l_new);
            }
            // Raised at once, outside the operation batching, and only when something was
            // converted.
            if (l_converted.Count != 0)
                EntitiesTypeChanged?.Invoke(l_converted);
            return l_converted;
        }

        public void RemoveFromWithoutNotifyAtTypeChange(Entity p_entity)
        {
            m_entities.Remove((T)p_entity);
            Detach((SceneEntity)p_entity);
        }

        public void RegisterConfigurations(Entity p_entity, EntityType p_type)
        {
            // Without an XrModelConfiguration every type gets the default configurations.
            p_entity.HierarchyConfiguration = XrModelConfiguration != null ? XrModelConfiguration.GetHierarchyConfiguration(p_type) : HierarchyConfiguration.Default();
            p_entity.InspectorConfiguration = XrModelConfiguration != null ? XrModelConfiguration.GetInspectorConfiguration(p_type) : InspectorConfiguration.Default();
        }

        public void OnEntitiesDataUpdated(SceneEntity p_event)
        {
            EntitiesDataUpdated?.Invoke(p_event);
        }

        protected void OnFeaturesUpdated()
        {
            FeaturesUpdated?.Invoke();
        }

        /// <summary>Raised after RemoveFeature with the feature's index, the entities and the feature.</summary>
        public event Action<int, IEnumerable<Entity>, Feature> ComponentRemoved;

        /// <summary>
        /// Adds the feature to each entity (inspectors and controllers add features through the
        /// manager). Features held several times (DEVICE per device, ACTUATOR per actuator) get one
        /// more each call, as RemoveFeature's index and DeviceController's per-device add expect.
        /// </summary>
        public void AddFeature(IEnumerable<SceneEntity> p_entities, Feature p_feature)
        {
            // Iterates a snapshot of the entities passed in.
            foreach (SceneEntity l_entity in p_entities.ToList())
            {
                l_entity.AddFeature(p_feature);
                // One EntitiesDataUpdated per entity, then a single FeaturesUpdated for the whole
                // call.
                OnEntitiesDataUpdated(l_entity);
            }
            OnFeaturesUpdated();
        }

        /// <summary>Removes the p_index-th feature p_feature from each entity, then raises ComponentRemoved.</summary>
        public void RemoveFeature(int p_index, IEnumerable<SceneEntity> p_entities, Feature p_feature)
        {
            List<SceneEntity> l_entities = p_entities.ToList();
            foreach (SceneEntity l_entity in l_entities)
            {
                l_entity.RemoveFeature(p_feature, p_index);
                OnEntitiesDataUpdated(l_entity);
            }
            // Raised with the entities passed in, even when none of them had the feature.
            ComponentRemoved?.Invoke(p_index, l_entities, p_feature);
            OnFeaturesUpdated();
        }

        /// <summary>Deletes every entity of this manager and its scene object.</summary>
        public void Clear()
        {
            // Cancelling first drops the batches of any open operation, so they are never raised
            // later. Clearing itself raises no event.
            CancelOperation();
            // Iterates a copy, then empties the list in one step afterwards.
            foreach (T l_entity in m_entities.ToArray())
            {
                Detach(l_entity);
                l_entity.Clear();
            }
            m_entities.Clear();
        }

        private void OnEntityReParented(Entity p_entity, Entity p_oldParent, Entity p_newParent)
        {
            EntityReParented?.Invoke(p_entity, p_oldParent, p_newParent);
        }

        private void OnEntityNameChanged(string p_name)
        {
            EntitiesNameChanged?.Invoke(p_name);
        }
        #endregion

        #region Loaders and menus
        /// <summary>
        /// By default a manager accepts any scene object.
        /// </summary>
        public virtual bool CanManageScenePart(GameObject p_scenePart) => true;

        public virtual void RegisterLoader(IResourceLoader p_resourceLoader)
        {
        }

        public virtual void UnregisterLoader(IResourceLoader p_resourceLoader)
        {
        }

        protected void OnEntitySavedInLibrary()
        {
            EntitySavedInLibrary?.Invoke();
        }

        protected void OnEntityExport(SceneEntity p_entity)
        {
            EntityExported?.Invoke(p_entity);
        }

        public virtual void ContextMenuRequest(SceneEntity p_entity, List<IMenuItem> p_menu)
        {
        }

        /// <summary>Copy puts a clone of the feature's behaviour on the clipboard; Paste hands it to PasteValue.</summary>
        public List<IMenuItem> ContextMenuOption(SceneEntity p_entity, Feature p_currentFeature)
        {
            var l_context = new CopyDataHolder { Entity = p_entity, Feature = p_currentFeature };
            // Copy needs only a clipboard. When the entity has no behaviour for the feature,
            // nothing is copied and the previous content stays.
            var l_copy = CreateItem("Copy", l_context, p_item =>
            {
                if (Clipboard != null && p_item.Context.Entity.TryGetBehaviour(p_item.Context.Feature, out Behaviour l_behaviour))
                    Clipboard.Content = l_behaviour.Clone();
            }, () => Clipboard != null);
            // Paste is offered only when the stored behaviour belongs to the same feature as the
            // one this menu is for.
            var l_paste = CreateItem("Paste", l_context, p_item => PasteValue(p_item, Clipboard.Content),
                () => Clipboard?.Content != null && Clipboard.Content.Feature == p_currentFeature);
            return new List<IMenuItem> { l_copy, l_paste };
        }

        private static ContextMenuItem<CopyDataHolder> CreateItem(string p_text, CopyDataHolder p_context, Action<ContextMenuItem<CopyDataHolder>> p_action, Func<bool> p_validate)
        {
            var l_item = new ContextMenuItem<CopyDataHolder> { Context = p_context };
            l_item.Info = new MenuItemInfo { m_path = p_text, m_isVisible = true, m_action = new MenuItemEvent(), m_validate = new MenuItemValidationEvent() };
            // The action receives the item, so Context is read at click time.
            l_item.Info.m_action.AddListener(_ => p_action(l_item));
            // Validation runs each time the menu checks the item, so the state follows the
            // clipboard at that moment.
            l_item.Info.m_validate.AddListener(p_args => p_args.IsValid = p_validate());
            return l_item;
        }

        /// <summary>Copies the stored values into the entity's behaviour of the same feature.</summary>
        protected virtual void PasteValue(ContextMenuItem<CopyDataHolder> p_item, Behaviour p_storedBehaviour)
        {
            if (p_item.Context.Entity.TryGetBehaviour(p_item.Context.Feature, out Behaviour l_behaviour))
            {
                // The values are copied into the existing behaviour rather than replacing it, so
                // anything holding that behaviour sees the pasted values.
                l_behaviour.Copy(p_storedBehaviour);
                OnEntitiesDataUpdated(p_item.Context.Entity);
            }
        }
        #endregion
    }

    /// <summary>A manager that attaches parentless entities under the data model's root.</summary>
    internal interface IRootedEntityManager
    {
        Entity Root { get; set; }
    }

    /// <summary>The behaviour last copied from an entity's context menu.</summary>
    public class XRClipboard
    {
        /// <summary>
        /// Holds a clone made by Copy. Later edits to the source entity do not change it, and since
        /// Paste only copies from it, one copy can be pasted many times.
        /// </summary>
        public Behaviour Content { get; set; }
    }
}
