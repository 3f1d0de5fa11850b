using System.Collections.Generic;
using EvteTix.Algorithms;
using EvteTix.GeoCore;
using UnityEngine;

namespace EvteTix.Unity
{
    /// <summary>
    /// Utility class for material merge operations in Unity.
    /// Provides convenience methods for merging similar materials.
    /// </summary>
    public static class SceneMaterialMergeUtils
    {
        /// <summary>
        /// CIEDE2000 delta-E of 1, about the smallest base-colour difference the eye can tell.
        /// </summary>
        private const double PERCEPTUAL_TOLERANCE = 1.0;

        /// <summary>
        /// Merge materials that are visually similar (within perceptual tolerance).
        /// </summary>
        /// <param name="p_root">Root GameObject to merge materials on.</param>
        /// <param name="p_result">Output parameter: merge details and statistics.</param>
        /// <returns>New root GameObject with merged materials.</returns>
        /// <exception cref="ConversionException">If the GameObject is invalid.</exception>
        public static GameObject MergeMaterials(GameObject p_root, out MaterialMergeResult p_result)
        {
            if (p_root == null)
            {
                throw new ConversionException(
                    "Root GameObject is null",
                    "Cannot merge materials on null GameObject"
                );
            }

            // Convert GameObject to GeoNode
            GeoNode l_geoNode = GameObjectConverter.GameObjectToGeoNode(p_root, out Dictionary<GeoMaterial, Material> l_materialMapping);

            // Collect all nodes in the hierarchy
            List<GeoNode> l_allNodes = new List<GeoNode>();
            CollectAllNodes(l_geoNode, l_allNodes);

            // Merge similar materials
            p_result = MaterialMerger.Merge(l_allNodes, PERCEPTUAL_TOLERANCE);

            Debug.Log($"[EvteTix] Merge Materials: {p_result.MaterialCountBefore} -> {p_result.MaterialCountAfter} materials");

            // Convert back to Unity
            return GeoNodeConverter.GeoNodeToGameObject(l_geoNode, l_materialMapping);
        }

        /// <summary>
        /// Collect all nodes in the hierarchy (including root).
        /// </summary>
        private static void CollectAllNodes(GeoNode p_node, List<GeoNode> p_result)
        {
            // The root is included so its own materials are considered in the merge.
            p_result.Add(p_node);
            foreach (GeoNode l_child in p_node.Children)
            {
                CollectAllNodes(l_child, p_result);
            }
        }
    }
}
