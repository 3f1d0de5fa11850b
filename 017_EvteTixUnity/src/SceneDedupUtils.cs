using System.Collections.Generic;
using EvteTix.Algorithms;
using EvteTix.GeoCore;
using UnityEngine;

namespace EvteTix.Unity
{
    /// <summary>
    /// Utility class for buffer deduplication operations in Unity.
    /// Provides convenience methods for deduplicating shared buffers across a scene hierarchy.
    /// </summary>
    public static class SceneDedupUtils
    {
        /// <summary>
        /// Deduplicate shared buffers across a GameObject hierarchy.
        /// Finds identical buffers and replaces duplicates to share references (memory optimization).
        /// </summary>
        /// <param name="p_root">Root GameObject to deduplicate.</param>
        /// <param name="p_dedupResult">Output parameter: deduplication statistics.</param>
        /// <returns>New root GameObject with deduplicated buffers.</returns>
        /// <exception cref="ConversionException">If the GameObject is invalid.</exception>
        public static GameObject DeduplicateGameObject(GameObject p_root, out DedupResult p_dedupResult)
        {
            // Set before the null check so the out parameter is assigned even when an exception is
            // thrown.
            p_dedupResult = null;

            if (p_root == null)
            {
                throw new ConversionException(
                    "Root GameObject is null",
                    "Cannot deduplicate null GameObject"
                );
            }

            // Convert GameObject to GeoNode
            GeoNode l_geoNode = GameObjectConverter.GameObjectToGeoNode(p_root, out Dictionary<GeoMaterial, Material> l_materialMapping);

            // Collect all nodes in the hierarchy
            List<GeoNode> l_allNodes = new List<GeoNode>();
            // The root is included so its own mesh takes part in deduplication.
            CollectAllNodes(l_geoNode, l_allNodes);

            // Deduplicate
            p_dedupResult = Dedup.DeduplicateBuffers(l_allNodes);

            Debug.Log($"[EvteTix] Dedup: Positions {p_dedupResult.OriginalPositionCount} -> {p_dedupResult.UniquePositionCount}, " +
                      $"Normals {p_dedupResult.OriginalNormalCount} -> {p_dedupResult.UniqueNormalCount}, " +
                      $"TexCoords0 {p_dedupResult.OriginalTexCoords0Count} -> {p_dedupResult.UniqueTexCoords0Count}, " +
                      $"Tangents {p_dedupResult.OriginalTangentCount} -> {p_dedupResult.UniqueTangentCount}, " +
                      $"Indices {p_dedupResult.OriginalIndexCount} -> {p_dedupResult.UniqueIndexCount}, " +
                      $"Estimated memory saved: {p_dedupResult.EstimatedMemorySavedBytes} bytes");

            // Convert back to Unity
            return GeoNodeConverter.GeoNodeToGameObject(l_geoNode, l_materialMapping);
        }

        /// <summary>
        /// Collect all nodes in the hierarchy (including root).
        /// </summary>
        private static void CollectAllNodes(GeoNode p_node, List<GeoNode> p_result)
        {
            p_result.Add(p_node);
            foreach (GeoNode l_child in p_node.Children)
            {
                CollectAllNodes(l_child, p_result);
            }
        }
    }
}
