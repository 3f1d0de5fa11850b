/*
 * Builds a Unity GameObject hierarchy from a GeoNode tree in one synchronous, depth-first pass.
 * The public overloads funnel into the three-argument entry point, which owns a per-call mesh
 * cache, while the material map can come from the caller and outlive the call. ConvertRecursive
 * creates each GameObject, copies its local transform and hands mesh nodes to AttachMesh, which
 * converts each mesh once per cache key and fills one material slot per primitive. Mesh and
 * material failures are logged and skipped, while any other exception aborts the whole conversion
 * as a ConversionException.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using EvteTix.GeoCore;

namespace EvteTix.Unity
{
    /// <summary>
    /// Converts GeoNode structures back to Unity GameObjects with mesh and material components
    /// </summary>
    public static class GeoNodeConverter
    {
        /// <summary>
        /// Convert a GeoNode root and its children to a Unity GameObject hierarchy
        /// </summary>
        public static GameObject GeoNodeToGameObject(GeoNode p_geoNode)
        {
            // A fresh map per call means no materials are shared with any other conversion.
            Dictionary<GeoMaterial, Material> l_materialMap = CreateMaterialMap();
            return GeoNodeToGameObject(p_geoNode, l_materialMap);
        }

        /// <summary>
        /// Create an empty per-call GeoMaterial -> Material cache that can be reused
        /// across several conversions.
        /// </summary>
        public static Dictionary<GeoMaterial, Material> CreateMaterialMap()
        {
            return new Dictionary<GeoMaterial, Material>();
        }

        /// <summary>
        /// Convert a GeoNode root and its children to a Unity GameObject hierarchy, using a
        /// caller-supplied material cache. Materials not already in the map are created on demand
        /// and added back, so callers can reuse the same map afterwards.
        /// </summary>
        public static GameObject GeoNodeToGameObject(GeoNode p_geoNode, Dictionary<GeoMaterial, Material> p_materialMap)
        {
            return GeoNodeToGameObject(p_geoNode, p_materialMap, null);
        }

        /// <summary>
        /// Convert a GeoNode root and its children to a Unity GameObject hierarchy. Pass a
        /// delegate via p_shaderSelector to force a specific shader for every material,
        /// e.g. Shader.Find("Unlit/Texture").
        /// </summary>
        public static GameObject GeoNodeToGameObject(GeoNode p_geoNode, Dictionary<GeoMaterial, Material> p_materialMap, Func<GeoMaterial, Shader> p_shaderSelector)
        {
            if (p_geoNode == null)
            {
                throw new ConversionException("GeoNode is null", "Cannot convert null GeoNode to GameObject");
            }

            // The mesh cache lives only for this call, so a GeoMesh referenced by several nodes in
            // this tree yields one shared Unity Mesh, but separate calls convert it again.
            Dictionary<GeoMesh, Mesh> l_meshCache = new Dictionary<GeoMesh, Mesh>();

            try
            {
                return ConvertRecursive(p_geoNode, null, p_materialMap, l_meshCache, p_shaderSelector);
            }
            catch (ConversionException)
            {
                // ConversionExceptions pass through unchanged so their messages are not wrapped
                // twice.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure, such as a null entry in a Children list reaching p_node.Name,
                // is wrapped with the original kept as the inner exception.
                throw new ConversionException("Exception during GeoNode to GameObject conversion: " + e.Message, e);
            }
        }

        /// <summary>
        /// Recursion depth equals tree depth, and children are visited in list order, so sibling
        /// order in Unity matches Children.
        /// </summary>
        private static GameObject ConvertRecursive(GeoNode p_node, Transform p_parent, Dictionary<GeoMaterial, Material> p_materialMap, Dictionary<GeoMesh, Mesh> p_meshCache, Func<GeoMaterial, Shader> p_shaderSelector)
        {
            string l_goName = p_node.Name;
            if (string.IsNullOrEmpty(l_goName))
            {
                // Unnamed nodes borrow a material name: a Unity material already in the map wins,
                // then the GeoMaterial's own name, else the name stays empty. Because AttachMesh
                // runs afterwards, the map only holds materials converted for earlier nodes or by
                // earlier calls sharing the map.
                if (p_node.Mesh?.Material != null)
                {
                    GeoMaterial l_geoMaterial = p_node.Mesh.Material;
                    Material l_unityMaterial;
                    if (p_materialMap != null && p_materialMap.TryGetValue(l_geoMaterial, out l_unityMaterial) && l_unityMaterial != null)
                    {
                        l_goName = l_unityMaterial.name;
                    }
                    else if (!string.IsNullOrEmpty(l_geoMaterial.Name))
                    {
                        l_goName = l_geoMaterial.Name;
                    }
                }
            }

            GameObject l_go = new GameObject(l_goName ?? string.Empty);

            // worldPositionStays is false so the translation, rotation and scale copied next are
            // taken as local to the parent.
            if (p_parent != null)
            {
                l_go.transform.SetParent(p_parent, false);
            }

            l_go.transform.localPosition = new Vector3(p_node.Translation.X, p_node.Translation.Y, p_node.Translation.Z);
            // Components are copied straight into Unity's (x, y, z, w) order with no
            // normalization.
            l_go.transform.localRotation = new Quaternion(p_node.Rotation.X, p_node.Rotation.Y, p_node.Rotation.Z, p_node.Rotation.W);
            l_go.transform.localScale = new Vector3(p_node.Scale.X, p_node.Scale.Y, p_node.Scale.Z);

            if (p_node.Mesh != null)
            {
                AttachMesh(l_go, p_node.Mesh, p_materialMap, p_meshCache, p_shaderSelector);
            }

            foreach (GeoNode l_child in p_node.Children)
            {
                ConvertRecursive(l_child, l_go.transform, p_materialMap, p_meshCache, p_shaderSelector);
            }

            return l_go;
        }

        private static void AttachMesh(GameObject p_go, GeoMesh p_geoMesh, Dictionary<GeoMaterial, Material> p_materialMap, Dictionary<GeoMesh, Mesh> p_meshCache, Func<GeoMaterial, Shader> p_shaderSelector)
        {
            Mesh l_unityMesh;
            try
            {
                if (!p_meshCache.TryGetValue(p_geoMesh, out l_unityMesh))
                {
                    l_unityMesh = MeshConverter.GeoMeshToUnityMesh(p_geoMesh, p_go.name);
                    p_meshCache[p_geoMesh] = l_unityMesh;
                }
            }
            catch (ConversionException e)
            {
                // A failed mesh leaves the GameObject without MeshFilter or MeshRenderer, and
                // nothing is cached, so another node sharing this GeoMesh tries the conversion
                // again.
                Debug.LogWarning("[EvteTix] Skipping mesh on '" + p_go.name + "': " + e.Message);
                return;
            }

            MeshFilter l_filter = p_go.AddComponent<MeshFilter>();
            l_filter.sharedMesh = l_unityMesh;

            MeshRenderer l_renderer = p_go.AddComponent<MeshRenderer>();

            // One slot per primitive keeps slot b aligned with submesh b; a slot stays null when
            // its primitive has no material or the conversion fails.
            Material[] l_materials = new Material[p_geoMesh.Primitives.Count];
            for (int b = 0; b < p_geoMesh.Primitives.Count; b++)
            {
                GeoMaterial l_geoMaterial = p_geoMesh.Primitives[b].Material;
                if (l_geoMaterial == null) { continue; }

                Material l_cached;
                // With a null map nothing is cached, so a material shared by several primitives is
                // converted anew for each of them.
                if (p_materialMap != null && p_materialMap.TryGetValue(l_geoMaterial, out l_cached))
                {
                    l_materials[b] = l_cached;
                    continue;
                }

                try
                {
                    Material l_unityMaterial = MaterialConverter.GeoMaterialToUnityMaterial(l_geoMaterial, "");
                    // The selector only touches newly created materials; cache hits keep the
                    // shader chosen when they were first made, even by an earlier call with
                    // another selector.
                    if (p_shaderSelector != null)
                    {
                        l_unityMaterial.shader = p_shaderSelector(l_geoMaterial);
                    }
                    if (p_materialMap != null)
                    {
                        p_materialMap[l_geoMaterial] = l_unityMaterial;
                    }
                    l_materials[b] = l_unityMaterial;
                }
                catch (ConversionException e)
                {
                    Debug.LogWarning("[EvteTix] Skipping material on '" + p_go.name + "' primitive " + b + ": " + e.Message);
                }
            }
            l_renderer.sharedMaterials = l_materials;
        }
    }
}
