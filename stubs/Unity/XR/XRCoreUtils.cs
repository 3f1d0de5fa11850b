// Stands in for XR Core Utilities' ReadOnlyList<T> (Unity.XR.CoreUtils.Collections) and the
// XR tracking origin of the Input System's UI module (UnityEngine.InputSystem.UI).
using System.Collections;
using System.Collections.Generic;

namespace Unity.XR.CoreUtils.Collections
{
    /// <summary>A read-only view of a list: it follows the list's later changes.</summary>
    public partial class ReadOnlyList<T> : IReadOnlyList<T>
    {
        private readonly List<T> m_list;

        public ReadOnlyList(List<T> list) { m_list = list; }

        public T this[int index] => m_list[index];
        public int Count => m_list.Count;
        public IEnumerator<T> GetEnumerator() => m_list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.UI
{
    public partial class InputSystemUIInputModule
    {
        /// <summary>The transform XR pointer poses are given relative to.</summary>
        public Transform xrTrackingOrigin { get; set; }
    }
}
