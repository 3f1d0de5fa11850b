using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using EvteTix.GeoCore;

namespace EvteTix.Unity
{
    /// <summary>
    /// Converter for Unity GameObject hierarchies and components to GeoCore equivalents.
    /// </summary>
    public static class GameObjectConverter
    {
        /// <summary>
        /// Convert a Unity GameObject hierarchy to a GeoNode tree.
        /// </summary>
        /// <param name="p_root">The root GameObject to convert.</param>
        /// <param name="p_context">Optional conversion context carrying extensions and physics providers.</param>
        /// <returns>The root GeoNode of the converted hierarchy.</returns>
        /// <exception cref="ConversionException">Thrown when validation fails.</exception>
        public static GeoNode GameObjectToGeoNode(GameObject p_root, GeoConversionContext? p_context = null)
        {
            // Discards the material map for callers that only need the node tree.
            return GameObjectToGeoNode(p_root, out var _, p_context);
        }

        /// <summary>
        /// Convert a Unity GameObject hierarchy to a GeoNode tree, also returning a GeoMaterial-to-Unity-Material
        /// reference map for use by the editor exporter.
        /// </summary>
        /// <param name="p_root">The root GameObject to convert.</param>
        /// <param name="p_materialMap">Maps each GeoMaterial to the Unity Material it was derived from.</param>
        /// <param name="p_context">Optional conversion context carrying extensions and physics providers.</param>
        /// <returns>The root GeoNode of the converted hierarchy.</returns>
        /// <exception cref="ConversionException">Thrown when validation fails.</exception>
        public static GeoNode GameObjectToGeoNode(GameObject p_root, out Dictionary<GeoMaterial, Material> p_materialMap, GeoConversionContext? p_context = null)
        {
            // Use identity comparer since GeoMaterial records with Albedo: null compare structurally
            // equal even when ExtraData differs, causing premature reference loss in the editor exporter.
            p_materialMap = new Dictionary<GeoMaterial, Material>(GeoMaterialReferenceComparer.Instance);

            // The map is assigned before the null check so the out parameter is always set, even
            // when this throws.
            if (p_root == null)
            {
                throw new ConversionException("Root GameObject is null", "Cannot convert null GameObject");
            }

            // Validate hierarchy before conversion
            List<GameObject> allGameObjects = new List<GameObject>();
            // Every object in the tree is gathered and validated before any conversion, so a tree
            // that fails validation produces no partial result.
            GatherGameObjectsRecursive(p_root, allGameObjects);

            List<string> diagnostics = new List<string>();
            ValidateGameObjectHierarchy(allGameObjects, diagnostics);

            // Every finding from validation counts as an error, so the whole conversion is refused.
            if (diagnostics.Count > 0)
            {
                throw new ConversionException($"GameObject hierarchy '{p_root.name}' has validation errors", diagnostics);
            }

            try
            {
                return ConvertGameObjectRecursive(p_root, p_materialMap, p_context);
            }
            catch (ConversionException)
            {
                // A ConversionException is rethrown unchanged so its diagnostics are kept; any
                // other exception is wrapped with itself as the inner exception.
                throw;
            }
            catch (Exception ex)
            {
                throw new ConversionException($"Exception during GameObject hierarchy conversion: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Convert a Unity GameObject's MeshFilter to a GeoMesh.
        /// </summary>
        /// <param name="p_gameObject">The GameObject to convert.</param>
        /// <returns>The converted GeoMesh or null if GameObject has no MeshFilter.</returns>
        /// <exception cref="ConversionException">Thrown when validation fails.</exception>
        public static GeoMesh? GameObjectToGeoMesh(GameObject p_gameObject)
        {
            if (p_gameObject == null)
            {
                throw new ConversionException("GameObject is null", "Cannot convert null GameObject");
            }

            // Having no MeshFilter is a normal case and gives null, while a filter without a mesh
            // is an error.
            MeshFilter? meshFilter = p_gameObject.GetComponent<MeshFilter>();
            if (meshFilter == null)
            {
                return null;
            }

            Mesh? mesh = meshFilter.sharedMesh;
            if (mesh == null)
            {
                throw new ConversionException(
                    $"GameObject '{p_gameObject.name}' MeshFilter has no mesh assigned",
                    $"MeshFilter on '{p_gameObject.name}' references a null mesh. Assign a mesh or remove the component."
                );
            }

            return MeshConverter.UnityMeshToGeoMesh(mesh, p_gameObject.name);
        }

        /// <summary>
        /// Convert a Unity GameObject's MeshRenderer to a GeoMaterial.
        /// </summary>
        /// <param name="p_gameObject">The GameObject to convert.</param>
        /// <returns>The converted GeoMaterial or null if GameObject has no MeshRenderer.</returns>
        /// <exception cref="ConversionException">Thrown when validation fails.</exception>
        public static GeoMaterial? GameObjectToGeoMaterial(GameObject p_gameObject)
        {
            if (p_gameObject == null)
            {
                throw new ConversionException("GameObject is null", "Cannot convert null GameObject");
            }

            MeshRenderer? meshRenderer = p_gameObject.GetComponent<MeshRenderer>();
            if (meshRenderer == null)
            {
                return null;
            }

            Material? material = meshRenderer.sharedMaterial;
            if (material == null)
            {
                throw new ConversionException(
                    $"GameObject '{p_gameObject.name}' MeshRenderer has no material assigned",
                    $"MeshRenderer on '{p_gameObject.name}' has null material. Assign a material or remove the renderer."
                );
            }

            // The GameObject name is passed as the material name.
            return MaterialConverter.UnityMaterialToGeoMaterial(material, p_gameObject.name);
        }

        #region Private Helpers

        /// <summary>
        /// Depth-first, parent before children, including inactive objects because Transform
        /// enumeration does not filter them.
        /// </summary>
        private static void GatherGameObjectsRecursive(GameObject p_obj, List<GameObject> p_result)
        {
            p_result.Add(p_obj);
            foreach(Transform child in p_obj.transform)
            {
                GatherGameObjectsRecursive(child.gameObject, p_result);
            }
        }

        /// <summary>
        /// Collects one message per broken rule per object and throws nothing itself; the caller
        /// decides what to do with the messages.
        /// </summary>
        private static void ValidateGameObjectHierarchy(List<GameObject> p_gameObjects, List<string> p_diagnostics)
        {
            foreach (GameObject go in p_gameObjects)
            {
                MeshFilter? meshFilter = go.GetComponent<MeshFilter>();
                MeshRenderer? meshRenderer = go.GetComponent<MeshRenderer>();

                if (meshFilter != null && meshFilter.sharedMesh == null)
                {
                    p_diagnostics.Add($"GameObject '{go.name}' has MeshFilter but no mesh assigned");
                }

                if (meshRenderer != null && meshRenderer.sharedMaterial == null)
                {
                    p_diagnostics.Add($"GameObject '{go.name}' has MeshRenderer but no material assigned");
                }

                if (meshFilter != null && meshRenderer == null)
                {
                    UnityEngine.Debug.LogWarning($"[EvteTix] GameObject '{go.name}' has MeshFilter but no MeshRenderer (mesh will be converted but not rendered in editor)");
                }

                if (meshRenderer != null && meshFilter == null)
                {
                    p_diagnostics.Add($"GameObject '{go.name}' has MeshRenderer but no MeshFilter (material will be lost)");
                }
            }
        }

        /// <summary>
        /// Converts one object and then its children in Transform order, so the child order in the
        /// output matches the hierarchy.
        /// </summary>
        private static GeoNode ConvertGameObjectRecursive(GameObject p_gameObject, Dictionary<GeoMaterial, Material>? p_materialMap = null, GeoConversionContext? p_context = null)
        {
            // Extract transform from GameObject
            Vector3 position = p_gameObject.transform.localPosition;
            Quaternion rotation = p_gameObject.transform.localRotation;
            Vector3 scale = p_gameObject.transform.localScale;

            GeoNode node = new GeoNode
            {
                Name = p_gameObject.name,
                Translation = new System.Numerics.Vector3(position.x, position.y, position.z),
                Rotation = new System.Numerics.Quaternion(rotation.x, rotation.y, rotation.z, rotation.w),
                Scale = new System.Numerics.Vector3(scale.x, scale.y, scale.z),
                Id = p_gameObject.GetInstanceID(),
            };

            // Conversion context: extension data providers + physics
            if (p_context != null)
            {
                // Extensions are kept only when non-empty, so a node with no extension data keeps
                // its default Extensions value.
                Dictionary<string, string>? extensions = p_context.InvokeExtensions(p_gameObject);
                if (extensions != null && extensions.Count > 0)
                {
                    node.Extensions = extensions;
                }

                p_context.ApplyPhysics(node, p_context.InvokePhysics(p_gameObject));
            }

            // Convert mesh if present (per‑submesh materials)
            GeoMesh? geoMesh = GameObjectToGeoMesh(p_gameObject);
            if (geoMesh != null && geoMesh.Primitives.Count > 0)
            {
                // Assign a material to each primitive based on the GameObject's
                // sub‑mesh materials.
                // Skipped submeshes (empty or not triangles) have no primitive, so materials are
                // matched by submesh index.
                Mesh l_mesh = p_gameObject.GetComponent<MeshFilter>().sharedMesh;
                GeoMaterial[] perSubmeshMaterials =
                    GetGeoMaterialsPerSubmesh(p_gameObject, l_mesh.subMeshCount, p_materialMap);
                // A renderer may have fewer or more materials than the mesh has submeshes;
                // primitives beyond the material count keep their default material.
                int l_primitive = 0;
                for (int i = 0; i < l_mesh.subMeshCount && l_primitive < geoMesh.Primitives.Count; i++)
                {
                    if (l_mesh.GetTopology(i) != MeshTopology.Triangles || l_mesh.GetIndexCount(i) == 0)
                        continue;
                    // Slots whose material was missing or failed to convert stay null and leave
                    // the primitive's material unchanged.
                    if (i < perSubmeshMaterials.Length && perSubmeshMaterials[i] != null)
                    {
                        geoMesh.Primitives[l_primitive].Material = perSubmeshMaterials[i];
                    }
                    l_primitive++;
                }

                node.Mesh = geoMesh;
            }

            // Recursively convert children
            foreach (Transform child in p_gameObject.transform)
            {
                GeoNode childNode = ConvertGameObjectRecursive(child.gameObject, p_materialMap, p_context);
                node.Children.Add(childNode);
            }

            return node;
        }

        /// <summary>
        /// Gathers all <see cref="GeoMaterial"/> objects for the sub‑mesh slots of a
        /// GameObject's <see cref="MeshRenderer"/>, indexed by sub‑mesh rather than by
        /// primitive. Each converted material is also registered in <paramref name="p_materialMap"/>
        /// for the round‑trip Editor export path.
        /// </summary>
        /// <param name="p_gameObject">The GameObject that owns the MeshRenderer.</param>
        /// <param name="p_submeshCount">The number of submeshes of the mesh.</param>
        /// <param name="p_materialMap">
        /// The Dictionary to register each converted <see cref="GeoMaterial"/> into.  May be null,
        /// in which case the map is simply not updated.
        /// </param>
        /// <returns>
        /// An array of <see cref="GeoMaterial"/> matching the submesh indices, or an empty array
        /// if the GameObject has no MeshRenderer.
        /// </returns>
        private static GeoMaterial[] GetGeoMaterialsPerSubmesh(GameObject p_gameObject, int p_submeshCount, Dictionary<GeoMaterial, Material>? p_materialMap)
        {
            MeshRenderer? meshRenderer = p_gameObject.GetComponent<MeshRenderer>();
            if (meshRenderer == null)
            {
                return Array.Empty<GeoMaterial>();
            }

            Material[] unityMaterials = meshRenderer.sharedMaterials;
            // Extra renderer materials beyond the submesh count are ignored, for example 3
            // materials on 2 submeshes gives an array of 2.
            int count = Math.Min(p_submeshCount, unityMaterials.Length);
            GeoMaterial[] result = new GeoMaterial[count];

            for (int i = 0; i < count; i++)
            {
                Material? unityMaterial = unityMaterials[i];

                if (unityMaterial == null)
                {
                    UnityEngine.Debug.LogWarning($"[EvteTix] GameObject '{p_gameObject.name}' submesh {i} has no material assigned");
                    // A missing material leaves a null slot and a warning rather than failing the
                    // whole conversion.
                    continue;
                }

                try
                {
                    GeoMaterial geoMaterial = MaterialConverter.UnityMaterialToGeoMaterial(unityMaterial, $"{p_gameObject.name}_mat{i}");
                    result[i] = geoMaterial;
                    // TryAdd keeps the first Unity material registered for a given GeoMaterial
                    // instance; with the reference comparer each new instance gets its own entry.
                    p_materialMap?.TryAdd(geoMaterial, unityMaterial);
                }
                catch (ConversionException ex)
                {
                    UnityEngine.Debug.LogWarning($"[EvteTix] GameObject '{p_gameObject.name}' submesh {i} material conversion failed: {ex.Message}");
                }
            }

            return result;
        }

        #endregion
    }
}
