/*
 * Asset, created from the editor's create menu, that pairs kinematics part types with animator
 * controllers. It exposes the pairs read-only through PartType.
 */
using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Studio;

namespace XRTwin.UI.Inspector
{
    [CreateAssetMenu(fileName = "Library", menuName = "LS/PartType Item", order = 1)]
    public class LibraryPartTypeDescriptor : GARTATRO.XRSuite.UI.Library
    {
        [SerializeField] private List<PartTypeItems> m_partType;
        public IEnumerable<PartTypeItems> PartType => m_partType;


        /// <summary>
        /// Serializable so Unity stores each entry inside the asset.
        /// </summary>
        [System.Serializable]
        public struct PartTypeItems
        {
            public KinematicsManager.PartType m_partType;
            public RuntimeAnimatorController m_controller;
        }
    }
}
