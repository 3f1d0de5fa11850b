using System;
using System.Collections.Generic;
using UnityEngine;
using EvteTix.GeoCore;
using EvteTix.MassProperties;

namespace EvteTix.Unity
{
    /// <summary>
    /// Utility methods for computing and displaying mass properties on Unity <see cref="GameObject"/> hierarchies.
    /// </summary>
    /// <remarks>
    /// The hierarchy is converted with <see cref="GameObjectConverter.GameObjectToGeoNode"/>; only nodes
    /// that carry mesh data are evaluated.
    /// Solid properties are computed assuming uniform density (default: 1.0).
    /// </remarks>
    public static class MassPropertiesUtils
    {
        /// <summary>
        /// Every mesh gets the same total mass of 1.0 regardless of its size, so inertia values
        /// compare shape only, not real weight.
        /// </summary>
        private const double DefaultMass = 1.0;

        /// <summary>
        /// Computes solid properties of all meshes in the hierarchy and logs them to the Unity Console.
        /// </summary>
        /// <remarks>
        /// Uses default mass = 1.0 (uniform density). Nodes without mesh data are skipped.
        /// Meshes whose computation fails are logged with a warning.
        /// </remarks>
        /// <param name="p_root">Root GameObject of the hierarchy to evaluate.</param>
        /// <exception cref="ConversionException">Root is null.</exception>
        public static void ComputeAndLog(GameObject p_root)
        {
            // This is a Unity null check, so a destroyed GameObject is rejected here as well as a
            // true null reference.
            if (p_root == null)
            {
                throw new ConversionException(
                    "Root GameObject is null",
                    "Cannot compute mass properties on null GameObject");
            }

            // Build GeoNode hierarchy to collect mesh data
            GeoNode rootNode = GameObjectConverter.GameObjectToGeoNode(p_root);
            // Meshes are collected in depth-first pre-order, so a parent's result is logged before
            // its children's.
            List<EvteTix.GeoCore.GeoNode> meshNodes = new List<EvteTix.GeoCore.GeoNode>();
            CollectMeshNodes(rootNode, meshNodes);

            // A hierarchy without meshes only logs a warning; nothing is thrown to the caller.
            if (meshNodes.Count == 0)
            {
                Debug.LogWarning("[EvteTix] Mass Properties: no meshes found in hierarchy.");
                return;
            }

            foreach (EvteTix.GeoCore.GeoNode node in meshNodes)
            {
                try
                {
                    // Each mesh is computed on its own with mass 1.0; results are not combined
                    // into one body for the hierarchy.
                    SolidProperties props = SolidPropertiesComputer.Compute(node.Mesh, DefaultMass);
                    Debug.Log($"[EvteTix] Mass Properties '{node.Name}': " +
                              $"Volume={props.Volume:F6}, " +
                              $"CoM=({props.CenterOfMassX:F4}, {props.CenterOfMassY:F4}, {props.CenterOfMassZ:F4}), " +
                              $"Ixx={props.Ixx:F6}, Iyy={props.Iyy:F6}, Izz={props.Izz:F6}");
                }
                catch (Exception ex)
                {
                    // A failure on one mesh is logged and the loop goes on, so one bad mesh does
                    // not hide results for the rest.
                    Debug.LogWarning($"[EvteTix] Mass Properties '{node.Name}': {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Collects all GeoNodes that have mesh data from the hierarchy.
        /// </summary>
        private static void CollectMeshNodes(EvteTix.GeoCore.GeoNode p_node, List<EvteTix.GeoCore.GeoNode> p_result)
        {
            // Nodes without a mesh are not added, but their children are still visited below, so
            // meshes under empty grouping nodes are found.
            if (p_node.Mesh != null)
            {
                p_result.Add(p_node);
            }

            // The recursion depth equals the hierarchy depth, so a very deep hierarchy uses a
            // matching amount of stack.
            foreach (EvteTix.GeoCore.GeoNode child in p_node.Children)
            {
                CollectMeshNodes(child, p_result);
            }
        }
    }
}
