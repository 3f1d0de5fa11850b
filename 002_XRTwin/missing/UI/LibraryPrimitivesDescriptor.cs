// XRTwin's primitives library asset, missing from the first commit: the primitive types the
// primitives dialog offers, in the order of the library dialog's items.
using System;
using System.Collections.Generic;
using UnityEngine;
using XRTwin.Data;

namespace XRTwin.UI
{
    [CreateAssetMenu(fileName = "LibraryPrimitivesDescriptor", menuName = "XRTwin/Library Primitives Descriptor")]
    public class LibraryPrimitivesDescriptor : ScriptableObject
    {
        [Serializable]
        public struct PrimitiveInfo
        {
            public ModelManager.PrimitiveType m_primitiveType;
        }

        [SerializeField]
        private List<PrimitiveInfo> m_primitives = new List<PrimitiveInfo>();

        public IEnumerable<PrimitiveInfo> PrimitiveType => m_primitives;
    }
}
