/*
 * Defines the base node of an entity tree. Each entity holds an ordered child list, a parent link,
 * and two paired lists: features and the behaviour objects created for them. Reparenting methods
 * detach a child from its old parent, set the new link through SetParent (which can raise
 * EntityReParented) and place the child in m_children; AddChild and AddChildToRoot then call the
 * subclass's ReparentScenePart. Visibility, depth, path and the combined flag are computed on
 * demand by walking up the parent chain. Deep-child and ancestor lists are gathered recursively.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace XRTwin.Data
{
    public abstract class Entity : IEntityBase
    {
        private readonly int m_id;
        /// <summary>
        /// Ordered list that GetChildIndex, AddChild and InsertChild positions refer to. It must
        /// stay in step with each child's m_parent, which SetParent alone does not update.
        /// </summary>
        protected readonly List<Entity> m_children;
        private protected readonly IEntityManagerInternal m_manager;
        
        /// <summary>
        /// Unique identifier of the entity.
        /// </summary>
        public int Id => m_id;

        public abstract string Name { get; set; }

        /// <summary>
        /// Holds the behaviour created for each feature. AddFeature, RemoveFeature and CopyFeature
        /// keep it paired with m_featureType, though a feature whose CreateBehaviour returns null
        /// has no entry here.
        /// </summary>
        protected readonly List<Behaviour> m_behaviour;

        private Entity m_parent;

        private readonly List<Feature> m_featureType;

        public string Icon { get; set; }

        /// <summary>
        /// The parentless top entity contributes "root" instead of its own name, so a child named
        /// Cube under it gives root/Cube.
        /// </summary>
        public string Path => Parent == null ? "root" : $"{Parent.Path}/{Name}";
        public HierarchyConfiguration HierarchyConfiguration { get; set; }

        public InspectorConfiguration InspectorConfiguration { get; set; }

        public event Action<bool> VisibilityChanged;

        public event Action<string> NameChanged;
        public event EntityParentChangedHandler EntityReParented;

        public virtual EntityType EntityType => EntityType.NODE;

        public List<Behaviour> Behaviours => m_behaviour;

        public List<Feature> FeaturesTypes => m_featureType;

        public Entity Parent => m_parent;

        public bool HasParent => Parent != null;

        /// <summary>
        /// True for the parentless top entity and also for its direct children, so both get Depth
        /// 0.
        /// </summary>
        public bool IsRoot => Parent == null || Parent.Parent == null;

        /// <summary>
        /// Example: A has no parent, B is under A and C is under B. B is root, so its depth is 0,
        /// and C gives 1 + 0 = 1.
        /// </summary>
        public int Depth => IsRoot ? 0 : 1 + Parent.Depth;

        /// <summary>
        /// True when any ancestor has the COMBINED feature; this entity's own features are not
        /// checked.
        /// </summary>
        public bool IsCombined => Parent != null && (Parent.HasFeature(Feature.COMBINED) || Parent.IsCombined);

        /// <summary>
        /// Returns a new array, so changing it does not alter m_children, whereas Behaviours and
        /// FeaturesTypes expose the live lists.
        /// </summary>
        public Entity[] Children => m_children.ToArray();
        public bool HasChildren => m_children.Count != 0;

        public IEntityManager Manager => m_manager;

        internal IEntityManagerInternal ManagerInternal => m_manager;

        public bool IsVisible
        {
            get
            {
                TryGetBehaviour(Feature.IDENTITY, out IdentityBehaviour identityBehaviour);
                // Visible only when this entity's own flag is set and every ancestor is visible;
                // for a parentless entity, the missing parent counts as visible.
                return identityBehaviour.isSelfVisible ? Parent?.IsVisible ?? true : false;
            }
            set
            {
                TryGetBehaviour(Feature.IDENTITY, out IdentityBehaviour identityBehaviour);
                identityBehaviour.isSelfVisible = value;
                // Only this entity's own flag changes. Descendants keep their flags but report
                // hidden through the getter while this one is off.
                Manager.ShowEntity(this, value);
            }
        }

        protected Entity()
        {
            // Builds a detached entity with id 0 and no manager, and leaves Icon unset.
            m_id = 0;
            m_children = new List<Entity>();
            m_manager = null;
            m_behaviour = new List<Behaviour>();
            m_featureType = new List<Feature>();
            SetParent(null, false);
        }

        private protected Entity(IEntityManagerInternal p_manager)
        {
            // Takes a fresh id from EntityGenerator, while the next constructor accepts a
            // caller-supplied id.
            m_id = EntityGenerator.Instance.GetId();
            m_children = new List<Entity>();
            m_manager = p_manager;
            m_behaviour = new List<Behaviour>();
            m_featureType = new List<Feature>();
            SetParent(null, false);
            Icon = p_manager.IconName;
        }

        private protected Entity(IEntityManagerInternal p_manager, int p_id)
        {
            m_id = p_id;
            m_children = new List<Entity>();
            m_manager = p_manager;
            m_behaviour = new List<Behaviour>();
            m_featureType = new List<Feature>();
            SetParent(null, false);
            Icon = p_manager.IconName;
        }

        /// <summary>
        /// Changes only the parent link, not any child list. It raises EntityReParented with this
        /// entity, the old parent and the new one only when p_notify is true, which is why
        /// constructors and silent detaches pass false.
        /// </summary>
        internal void SetParent(Entity p_parent, bool p_notify = true)
        {
            var l_oldParent = m_parent;
            m_parent = p_parent;

            if (p_notify && EntityReParented != null)
            {
                EntityReParented(this, l_oldParent, p_parent);
            }
        }

        /// <summary>
        /// Check if an entity has a rigidbody parent.
        /// </summary>
        public bool HasRigidbodyInParents()
        {
            if (Parent == null)
            {
                return false;
            }

            // Walks up one ancestor at a time and stops at the first one whose type is RIGIDBODY;
            // this entity's own type is not checked.
            return Parent.EntityType == EntityType.RIGIDBODY ? true : Parent.HasRigidbodyInParents();
        }

        /// <summary>
        /// Get the index of a child in an entity.
        /// </summary>
        /// <param name="p_child">Child desired.</param>
        /// <returns>Position of the child in the object.</returns>
        public int GetChildIndex(Entity p_child)
        {
            // Returns -1 when p_child is not a direct child.
            return m_children.IndexOf(p_child);
        }

        /// <summary>
        /// Replace the child with another one.
        /// </summary>
        /// <param name="p_newChild">New child.</param>
        /// <param name="p_oldEntity">Previous child</param>
        public virtual void ReplaceChild(Entity p_newChild, Entity p_oldEntity)
        {
            if (p_newChild.HasParent)
            {
                p_newChild.Parent.RemoveChild(p_newChild);
            }

            p_newChild.SetParent(this);
            // p_oldEntity must be a direct child, otherwise FindIndex gives -1 and Insert throws
            // after p_newChild has already been reparented. Inserting before removal puts the new
            // child at the old one's position, and no ReparentScenePart call is made here.
            m_children.Insert(m_children.FindIndex(p_entity => p_entity == p_oldEntity), p_newChild);

            // The replaced child is detached without an EntityReParented event.
            p_oldEntity.SetParent(null, false);
            m_children.Remove(p_oldEntity);
        }

        /// <summary>
        /// Add a child to the root of the scene.
        /// </summary>
        /// <param name="p_child">Entity desired.</param>
        public void AddChildToRoot(Entity p_child, bool p_notify = true)
        {
            if (p_child.HasParent)
            {
                // The old parent is left silently; only the SetParent below can notify, depending
                // on p_notify.
                p_child.Parent.RemoveChild(p_child, false);
            }

            p_child.SetParent(this, p_notify);
            m_children.Add(p_child);
            // Runs after the child lists are updated, so the subclass sees the final hierarchy
            // when it moves the scene part.
            ReparentScenePart(p_child);
        }

        /// <summary>
        /// Add a child to this entity.
        /// </summary>
        /// <param name="p_child">New child to add.</param>
        /// <param name="p_index">Index of the child.</param>
        public void AddChild(Entity p_child, int p_index, bool p_notify = true)
        {
            if (p_child.HasParent)
            {
                p_child.Parent.RemoveChild(p_child, false);
            }

            p_child.SetParent(this, p_notify);
            // An index past the end appends: with 3 children, index 5 puts the child at position
            // 3. Index 3 lands there too via Insert, and a negative index throws.
            if (m_children.Count < p_index)
            {
                m_children.Add(p_child);
            }
            else
            {
                m_children.Insert(p_index, p_child);
            }

            ReparentScenePart(p_child);
        }

        /// <summary>
        /// Remove a child from the entity
        /// </summary>
        /// <param name="p_child">Child desired.</param>
        public virtual void RemoveChild(Entity p_child, bool p_resetTransform = false)
        {
            // Detaches without an event and clears p_child's parent link even when p_child is not
            // in this list.
            p_child.SetParent(null, false);
            m_children.Remove(p_child);
        }

        /// <summary>
        /// Insert a child inside a child list at a specified position.
        /// </summary>
        /// <param name="p_child">Child to insert.</param>
        /// <param name="p_index">Insertion index.</param>
        public virtual void InsertChild(Entity p_child, int p_index)
        {
            if (p_child.HasParent)
            {
                p_child.Parent.RemoveChild(p_child, false);
            }

            // Unlike AddChild, this always notifies, has no fallback for an index past the end
            // (Insert throws) and does not call ReparentScenePart.
            p_child.SetParent(this);
            m_children.Insert(p_index, p_child);
        }

        /// <summary>
        /// Clear the children list of the Entity.
        /// </summary>
        public virtual void Clear()
        {
            // Detaches this entity from its own parent as well as dropping its children.
            if (HasParent)
            {
                Parent.RemoveChild(this);
            }

            foreach (var l_entity in m_children)
            {
                // Children are detached silently and keep their own subtrees.
                l_entity.SetParent(null, false);
            }

            m_children.Clear();
        }

        /// <summary>
        /// Get all the entities childs of the entity.
        /// </summary>
        public Entity[] GetDeepChildren()
        {
            var l_childrenList = new List<Entity>();
            foreach (var l_entity in m_children)
            {
                // FetchChildren adds entities in post-order. For A with child B holding C,
                // A.GetDeepChildren() returns [C, B], leaving A out.
                l_entity.FetchChildren(l_childrenList);
            }

            return l_childrenList.ToArray();
        }

        /// <summary>
        /// Get all the parent of the current entity recursively.
        /// </summary>
        public Entity[] GetAllParents()
        {
            if (Parent == null)
            {
                return new Entity[] { };
            }

            var l_childrenList = new List<Entity>();
            // FetchParents adds the topmost ancestor first. For C under B under A,
            // C.GetAllParents() returns [A, B].
            Parent.FetchParents(l_childrenList);

            return l_childrenList.ToArray();
        }

        /// <summary>
        /// Find if the child is in children of the entity.
        /// </summary>
        public bool IsDescendant(Entity p_child)
        {
            // Searches depth-first through every generation below this entity, and returns false
            // when asked about this entity itself.
            return m_children.Contains(p_child) ||
                m_children.Any(p_directChild => p_directChild.IsDescendant(p_child));
        }

        protected virtual void FetchChildren(List<Entity> p_entities)
        {
            foreach (var l_entity in m_children)
            {
                l_entity.FetchChildren(p_entities);
            }

            p_entities.Add(this);
        }

        protected virtual void FetchParents(List<Entity> p_entities)
        {
            if (Parent != null)
            {
                Parent.FetchParents(p_entities);
            }

            p_entities.Add(this);
        }

        public bool HasFeature(Feature p_feature)
        {
            return m_featureType.Contains(p_feature);
        }

        public bool TryGetBehaviour<T>(Feature p_feature, out T p_behaviour) where T : Behaviour
        {
            // Takes the first behaviour with this feature. The result is false both when none
            // exists and when it is not of type T.
            var l_behaviour = m_behaviour.Find(p_candidate => p_candidate.Feature == p_feature);

            p_behaviour = l_behaviour as T;

            return p_behaviour != null;
        }

        public void AddFeature(Feature p_feature)
        {
            // The feature is added even if it is already present, so subclasses check HasFeature
            // first. When CreateBehaviour returns null, only the feature is recorded.
            m_featureType.Add(p_feature);

            var l_behaviour = Behaviour.CreateBehaviour(p_feature, EntityType);

            if (l_behaviour != null)
            {
                m_behaviour.Add(l_behaviour);
            }
        }

        public void RemoveFeature(Feature p_feature, int p_index = 0)
        {
            // Removes the first matching behaviour and the first occurrence of the feature; a
            // feature that is not present is ignored.
            if (TryGetBehaviour(p_feature, out Behaviour l_behaviour))
            {
                m_behaviour.Remove(l_behaviour);
            }

            m_featureType.Remove(p_feature);
        }

        public void CopyFeature(List<Behaviour> p_features, bool p_updateFeature = true)
        {
            foreach (var l_feature in p_features)
            {
                // An existing behaviour for the same feature receives the incoming values through
                // Copy. Otherwise the incoming behaviour object itself is added, so the same
                // instance stays in p_features too.
                var l_behaviourFound = m_behaviour.Find(p_behaviour => p_behaviour.Feature == l_feature.Feature);

                if (l_behaviourFound != null)
                {
                    l_behaviourFound.Copy(l_feature);

                    continue;
                }

                m_behaviour.Add(l_feature);
                m_featureType.Add(l_feature.Feature);
            }
        }

        /// <summary>
        /// Called by AddChild and AddChildToRoot after the child lists are updated.
        /// </summary>
        public abstract void ReparentScenePart(Entity p_child);

        public abstract void Clone();

        public abstract void Destroy(HashSet<IEntityManager> p_managers);

        public abstract void Clean();

        public abstract void RefreshTransformHandler();

        protected virtual void OnNameChanged(string p_name)
        {
            // Lets subclasses raise NameChanged; nothing happens when there are no subscribers.
            NameChanged?.Invoke(p_name);
        }

        public void SetVisibility(bool p_value)
        {
            this.IsVisible = p_value;
        }

        public void ToggleVisibility()
        {
            // Reads the combined visibility. On a child of a hidden parent it reads false, so the
            // call sets the child's own flag to true.
            this.IsVisible = !IsVisible;
        }
    }
}
