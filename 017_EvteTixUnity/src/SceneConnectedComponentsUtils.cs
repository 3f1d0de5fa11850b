using System.Collections.Generic;
using EvteTix.ConnectedComponents;
using EvteTix.GeoCore;
using UnityEngine;

namespace EvteTix.Unity
{
    /// <summary>
    /// Utility class for connected component splitting operations in Unity.
    /// Provides convenience methods for splitting scenes into disconnected mesh islands.
    /// </summary>
    public static class SceneConnectedComponentsUtils
    {
        /// <summary>
        /// Split a GameObject hierarchy into its connected components.
        /// Each disconnected mesh island becomes a separate child GameObject.
        /// </summary>
        /// <param name="p_root">Root GameObject to split.</param>
        /// <param name="p_componentCount">Total number of connected components found across all nodes.</param>
        /// <returns>New root GameObject with split components as children.</returns>
        /// <exception cref="ConversionException">If the GameObject is invalid.</exception>
        public static GameObject SplitConnectedComponents(GameObject p_root, out int p_componentCount)
        {
            if (p_root == null)
            {
                throw new ConversionException(
                    "Root GameObject is null",
                    "Cannot split connected components on null GameObject"
                );
            }

            // Convert GameObject to GeoNode
            GeoNode l_geoNode = GameObjectConverter.GameObjectToGeoNode(p_root, out Dictionary<GeoMaterial, Material> l_materialMapping);

            // Split connected components
            p_componentCount = 0;
            // Children are split first, so child nodes added for this node's components are never
            // themselves split again.
            SplitNode(l_geoNode, ref p_componentCount);

            Debug.Log($"[EvteTix] Connected Components: extracted {p_componentCount} components");

            // Convert back to Unity
            return GeoNodeConverter.GeoNodeToGameObject(l_geoNode, l_materialMapping);
        }

        /// <summary>
        /// Process a GeoNode for connected component splitting.
        /// </summary>
        private static void SplitNode(GeoNode p_node, ref int p_componentCount)
        {
            // Process children first
            foreach (GeoNode l_child in p_node.Children)
            {
                SplitNode(l_child, ref p_componentCount);
            }

            // Process this node if it has a mesh
            if (p_node.Mesh != null)
            {
                IReadOnlyList<GeoMesh> l_components = MeshSplitter.ExtractMerged(p_node.Mesh);

                // A single component leaves the node unchanged; a mesh with no components is also
                // kept as is and adds zero to the count.
                if (l_components.Count > 1)
                {
                    // Multiple components: restructure into child nodes
                    p_node.Mesh = null; // No longer merged

                    // Every component child gets the same name, so names do not tell components
                    // apart.
                    string l_baseName = p_node.Name ?? "Component";

                    foreach (GeoMesh l_component in l_components)
                    {
                        GeoNode l_childNode = new GeoNode
                        {
                            Name = l_baseName + "_component",
                            Mesh = l_component
                        };
                        p_node.Children.Add(l_childNode);
                        p_componentCount++;
                    }
                }
                else
                {
                    // Only one component (or none), keep as single mesh
                    p_componentCount += l_components.Count;
                }
            }
        }
    }
}
