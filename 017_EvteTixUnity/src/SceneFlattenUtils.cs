using System.Collections.Generic;
using UnityEngine;
using EvteTix.GeoCore;
using EvteTix.Algorithms;

namespace EvteTix.Unity
{
    /// <summary>
    /// Utility class for scene flattening operations in Unity.
    /// Provides convenience methods for flattening GameObjects.
    /// </summary>
    public static class SceneFlattenUtils
    {
        /// <summary>
        /// Flatten the scene hierarchy to eliminate all non-identity transforms.
        /// Uses unlimited flattening depth.
        /// </summary>
        /// <param name="p_root">Root GameObject to flatten.</param>
        /// <returns>New root GameObject with flattened transforms.</returns>
        /// <exception cref="ConversionException">If the GameObject is invalid.</exception>
        public static GameObject FlattenGameObject(GameObject p_root)
        {
            return FlattenInternal(p_root, null);
        }

        /// <summary>
        /// Flatten the scene hierarchy to a maximum depth.
        /// </summary>
        /// <param name="p_root">Root GameObject to flatten.</param>
        /// <param name="p_level">Maximum flattening depth (first level is 0).</param>
        /// <returns>New root GameObject with flattened transforms.</returns>
        /// <exception cref="ConversionException">If the GameObject is invalid.</exception>
        public static GameObject FlattenGameObject(GameObject p_root, int p_level)
        {
            return FlattenInternal(p_root, p_level);
        }

        /// <summary>
        /// Internal flatten implementation.
        /// </summary>
        private static GameObject FlattenInternal(GameObject p_root, int? p_level)
        {
            if (p_root == null)
            {
                throw new ConversionException(
                    "Root GameObject is null",
                    "Cannot flatten null GameObject"
                );
            }

            // Convert GameObject to GeoNode
            GeoNode l_geoNode = GameObjectConverter.GameObjectToGeoNode(p_root, out Dictionary<GeoMaterial, Material> l_materialMapping);

            // Apply flattening
            if (p_level.HasValue)
            {
                // The depth-limited overload is used only when a level is given; null means
                // unlimited depth.
                SceneFlattener.Flatten(l_geoNode, p_level.Value);
            }
            else
            {
                SceneFlattener.Flatten(l_geoNode);
            }

            // Convert back to Unity
            return GeoNodeConverter.GeoNodeToGameObject(l_geoNode, l_materialMapping);
        }
    }
}
