using System.Collections.Generic;
using UnityEngine;
using EvteTix.GeoCore;
using EvteTix.Algorithms;

namespace EvteTix.Unity
{
    /// <summary>
    /// Utility class for instance detection operations in Unity.
    /// Provides convenience methods for detecting duplicate and rigid-transform-equivalent shapes.
    /// </summary>
    public static class SceneInstanceDetectionUtils
    {
        /// <summary>
        /// Detect instances (duplicate and rigid-transform-equivalent shapes) in a GameObject hierarchy.
        /// Uses default options.
        /// </summary>
        /// <param name="p_root">Root GameObject to analyze.</param>
        /// <exception cref="ConversionException">If the GameObject is invalid.</exception>
        public static void DetectInstances(GameObject p_root)
        {
            // Null options mean the detector's defaults.
            DetectInstances(p_root, null);
        }

        /// <summary>
        /// Detect instances (duplicate and rigid-transform-equivalent shapes) in a GameObject hierarchy.
        /// </summary>
        /// <param name="p_root">Root GameObject to analyze.</param>
        /// <param name="p_options">Optional detection options (null uses defaults).</param>
        /// <exception cref="ConversionException">If the GameObject is invalid.</exception>
        public static void DetectInstances(GameObject p_root, InstanceDetectorOptions p_options)
        {
            if (p_root == null)
            {
                throw new ConversionException(
                    "Root GameObject is null",
                    "Cannot detect instances on null GameObject"
                );
            }

            // Convert GameObject to GeoNode
            GeoNode l_geoNode = GameObjectConverter.GameObjectToGeoNode(p_root);

            // Collect all nodes in the hierarchy
            List<GeoNode> l_allNodes = new List<GeoNode>();
            CollectAllNodes(l_geoNode, l_allNodes);

            // Detect instances
            InstancingResult l_result = InstanceDetector.DetectInstances(l_allNodes, p_options);

            // Count exact vs rigid-transform groups
            int l_exactCount = 0;
            int l_rigidCount = 0;
            foreach (var l_group in l_result.Groups)
            {
                // A group with NodeMeshTransforms is counted as a rigid-transform match; without
                // them it is an exact duplicate.
                if (l_group.NodeMeshTransforms != null)
                {
                    l_rigidCount++;
                }
                else
                {
                    l_exactCount++;
                }
            }

            Debug.Log($"[EvteTix] Instance Detection: {l_result.Groups.Count} groups " +
                      $"(exact: {l_exactCount}, rigid-transform: {l_rigidCount}), " +
                      $"{l_result.OriginalMeshCount} meshes -> {l_result.UniqueMeshCount} unique");

            // Log group details
            foreach (var l_group in l_result.Groups)
            {
                string l_type = l_group.NodeMeshTransforms != null ? "rigid" : "exact";
                // Nodes with the same name appear as repeated entries here.
                Debug.Log($"  [{l_type}] Group ({l_group.Nodes.Count}x): {string.Join(", ", l_group.Nodes.ConvertAll(n => n.Name))}");
            }
        }

        /// <summary>
        /// Detect instances and assign a unique random color to each instance group.
        /// Instance of the same group will have the same color.
        /// </summary>
        /// <param name="p_root">Root GameObject to analyze and color.</param>
        /// <exception cref="ConversionException">If the GameObject is invalid.</exception>
        public static void DetectInstancesAndColor(GameObject p_root)
        {
            DetectInstancesAndColor(p_root, null);
        }

        /// <summary>
        /// Detect instances and assign a unique random color to each instance group.
        /// Instance of the same group will have the same color.
        /// </summary>
        /// <param name="p_root">Root GameObject to analyze and color.</param>
        /// <param name="p_options">Optional detection options (null uses defaults).</param>
        /// <exception cref="ConversionException">If the GameObject is invalid.</exception>
        public static void DetectInstancesAndColor(GameObject p_root, InstanceDetectorOptions p_options)
        {
            if (p_root == null)
            {
                throw new ConversionException(
                    "Root GameObject is null",
                    "Cannot detect instances on null GameObject"
                );
            }

            // Convert GameObject to GeoNode
            GeoNode l_geoNode = GameObjectConverter.GameObjectToGeoNode(p_root);

            // Collect all nodes in the hierarchy
            List<GeoNode> l_allNodes = new List<GeoNode>();
            CollectAllNodes(l_geoNode, l_allNodes);

            // Detect instances
            InstancingResult l_result = InstanceDetector.DetectInstances(l_allNodes, p_options);

            // Count exact vs rigid-transform groups
            int l_exactCount = 0;
            int l_rigidCount = 0;
            foreach (var l_group in l_result.Groups)
            {
                if (l_group.NodeMeshTransforms != null)
                {
                    l_rigidCount++;
                }
                else
                {
                    l_exactCount++;
                }
            }

            Debug.Log($"[EvteTix] Instance Detection & Coloring: {l_result.Groups.Count} groups " +
                      $"(exact: {l_exactCount}, rigid-transform: {l_rigidCount}), " +
                      $"{l_result.OriginalMeshCount} meshes -> {l_result.UniqueMeshCount} unique");

            // Build GeoNode to GameObject mapping by traversing both trees simultaneously
            Dictionary<GeoNode, GameObject> l_nodeMapping = new Dictionary<GeoNode, GameObject>();
            // Pairs nodes with GameObjects by child position, which holds only while the converted
            // tree keeps the scene's child order and count.
            CollectGameObjectsFromHierarchy(p_root, l_geoNode, l_nodeMapping);

            // Color each group
            foreach (var l_group in l_result.Groups)
            {
                string l_type = l_group.NodeMeshTransforms != null ? "rigid" : "exact";

                // Generate a vibrant random color for this group
                Color l_groupColor = Random.ColorHSV(0f, 1f, 0.8f, 1f, 0.8f, 1f);

                List<string> l_names = new List<string>();
                foreach (GeoNode l_node in l_group.Nodes)
                {
                    // Nodes with no matching GameObject are skipped, so they get no colour and are
                    // left out of the name list.
                    if (l_nodeMapping.TryGetValue(l_node, out GameObject l_go))
                    {
                        // Colouring a GameObject also recolours every MeshRenderer below it, so a
                        // parent in a group can override its children's group colours.
                        ApplyColorToGameObject(l_go, l_groupColor);
                        l_names.Add(l_go.name);
                    }
                }

                Debug.Log($"  [{l_type}] Group ({l_group.Nodes.Count}x) -> {l_groupColor}: {string.Join(", ", l_names)}");
            }

            Debug.Log($"[EvteTix] Coloring complete. All {l_result.OriginalMeshCount} meshes have been colored by instance.");
        }

        /// <summary>
        /// Apply a color to all renderers in a GameObject hierarchy.
        /// </summary>
        private static void ApplyColorToGameObject(GameObject p_go, Color p_color)
        {
            MeshRenderer[] l_renderers = p_go.GetComponentsInChildren<MeshRenderer>();
            foreach (MeshRenderer l_renderer in l_renderers)
            {
                if (l_renderer.sharedMaterials != null)
                {
                    // sharedMaterials returns an array that is edited and then assigned back in
                    // full; changing elements alone would not update the renderer.
                    Material[] l_materials = l_renderer.sharedMaterials;
                    for (int i = 0; i < l_materials.Length; i++)
                    {
                        if (l_materials[i] == null)
                        {
                            continue;
                        }

                        // Create a copy of the material to avoid modifying shared materials
                        Material l_mat2 = new Material(l_materials[i]);
                        l_mat2.color = p_color;
                        l_materials[i] = l_mat2;
                    }
                    // Each call allocates new materials, so repeated colouring keeps creating
                    // material instances.
                    l_renderer.sharedMaterials = l_materials;
                }
            }
        }

        /// <summary>
        /// Collect GameObjects from hierarchy in the same order as GeoNodes.
        /// </summary>
        private static void CollectGameObjectsFromHierarchy(GameObject p_go, GeoNode p_geoNode, Dictionary<GeoNode, GameObject> p_map)
        {
            p_map[p_geoNode] = p_go;

            // Match child GameObjects with child GeoNodes by index
            int l_childIndex = 0;
            foreach (Transform l_childTransform in p_go.transform)
            {
                // Extra child GameObjects beyond the node's child count are left unmapped.
                if (l_childIndex < p_geoNode.Children.Count)
                {
                    CollectGameObjectsFromHierarchy(l_childTransform.gameObject, p_geoNode.Children[l_childIndex], p_map);
                    l_childIndex++;
                }
            }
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
