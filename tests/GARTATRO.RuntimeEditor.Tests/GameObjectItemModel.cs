/*
 * Serves a GameObject hierarchy to IItemModel consumers. A null parent stands for the root level,
 * kept in the order of m_roots; deeper levels are each transform's own ordered children. The
 * WithoutNotify mutators only move objects, and Changed is raised only through Invalidate, so a
 * caller makes its moves first and then invalidates once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GARTATRO.RuntimeEditor.Tests
{
    /// <summary>The GameObject hierarchy under the given roots, as an item model.</summary>
    public class GameObjectItemModel : IItemModel<GameObject>
    {
        /// <summary>
        /// The root order comes from this list and not from the scene; it is copied from the
        /// constructor argument, so later changes to the caller's collection have no effect.
        /// </summary>
        private readonly List<GameObject> m_roots;

        public GameObjectItemModel(IEnumerable<GameObject> p_roots)
        {
            m_roots = p_roots.ToList();
        }

        public event Action Changed;

        public IEnumerable<GameObject> GetChildren(GameObject p_parent)
        {
            if (p_parent == null)
                return m_roots.ToList();
            // Gives the children in sibling-index order, as a snapshot list.
            return Enumerable.Range(0, p_parent.transform.childCount).Select(i => p_parent.transform.GetChild(i).gameObject).ToList();
        }

        public GameObject GetParent(GameObject p_item)
        {
            Transform parent = p_item.transform.parent;
            return parent != null ? parent.gameObject : null;
        }

        public void AddChildWithoutNotify(GameObject p_child, GameObject p_parent)
        {
            if (p_parent == null)
            {
                // With worldPositionStays set to true, the object keeps its world pose when
                // detached.
                p_child.transform.SetParent(null, true);
                // Guards against listing the same root twice.
                if (!m_roots.Contains(p_child))
                    m_roots.Add(p_child);
            }
            else
            {
                p_child.transform.SetParent(p_parent.transform, true);
                p_child.transform.SetAsLastSibling();
            }
        }

        public void InsertChildWithoutNotify(GameObject p_child, GameObject p_parent, int p_index)
        {
            if (p_parent == null)
            {
                p_child.transform.SetParent(null, true);
                // The child is removed first, so moving a root within the list cannot duplicate
                // it. The index is then clamped: index 5 with two remaining roots inserts at 2,
                // the end.
                m_roots.Remove(p_child);
                m_roots.Insert(Mathf.Clamp(p_index, 0, m_roots.Count), p_child);
            }
            else
            {
                p_child.transform.SetParent(p_parent.transform, true);
                // The index goes to Unity unclamped here, unlike the root branch.
                p_child.transform.SetSiblingIndex(p_index);
            }
        }

        public void RemoveChildWithoutNotify(GameObject p_child, GameObject p_parent)
        {
            if (p_parent == null)
                m_roots.Remove(p_child);
            else if (p_child.transform.parent == p_parent.transform)
                p_child.transform.SetParent(null, true);
        }

        public void Invalidate() => Changed?.Invoke();
    }
}
