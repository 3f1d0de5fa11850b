/*
 * Rebuilds GameObject hierarchies from several GeoNode roots without blocking Unity for long: an
 * explicit stack drives a depth-first walk that creates one GameObject per pop and yields whenever
 * the per-frame time budget is spent. Mesh and material caches are shared by every root in one
 * call, with materials keyed by reference identity. Progress covers only the upper half of the
 * range, 0.5 to 1.0, and cancellation destroys the roots created so far before throwing.
 * CreateGameObject and AttachMesh follow the synchronous converter, apart from a simpler name
 * fallback and a material cache that is always present.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;
using EvteTix.GeoCore;

namespace EvteTix.Unity
{
    /// <summary>
    /// Async, frame-budgeted conversion of GeoNode structures back to Unity GameObjects.
    /// </summary>
    public static class GeoNodeConverterAsync
    {
        // Cap the time spent on Unity object creation per frame so the editor stays responsive.
        private const double k_frameBudgetMs = 8.0;

        // Throttle progress reporting to ~20Hz.
        private const double k_progressIntervalMs = 50.0;

        /// <summary>
        /// Convert GeoNode roots back to Unity GameObjects (with meshes and materials) on the
        /// main thread, yielding between frame-budgeted batches so importers don't freeze.
        /// </summary>
        public static Task<List<GameObject>> GeoNodesToGameObjectsAsync(List<GeoNode> p_roots, IProgress<ImportProgress> p_progress = null, CancellationToken p_cancellationToken = default)
        {
            return GeoNodesToGameObjectsAsync(p_roots, null, p_progress, p_cancellationToken);
        }

        /// <summary>
        /// Convert GeoNode roots back to Unity GameObjects. Pass a delegate via p_shaderSelector
        /// to force a specific shader for every material, e.g. Shader.Find("Unlit/Texture").
        /// </summary>
        public static async Task<List<GameObject>> GeoNodesToGameObjectsAsync(List<GeoNode> p_roots, Func<GeoMaterial, Shader> p_shaderSelector, IProgress<ImportProgress> p_progress = null, CancellationToken p_cancellationToken = default)
        {
            // A list holding only nulls passes this check and is rejected after the walk instead.
            if (p_roots == null || p_roots.Count == 0)
            {
                throw new ConversionException("GeoNode roots list is null or empty", "Provide at least one root GeoNode to convert");
            }

            // Counted up front so progress can be a fraction; CountNodes skips null roots exactly
            // as the stack seeding does, so l_processed ends equal to this total.
            int l_totalNodes = CountNodes(p_roots);

            List<GameObject> l_gameObjects = new List<GameObject>(p_roots.Count);
            // With the reference comparer, two GeoMaterial instances with identical contents still
            // get separate Unity materials.
            Dictionary<GeoMaterial, Material> l_materialCache = new Dictionary<GeoMaterial, Material>(GeoMaterialReferenceComparer.Instance);
            Dictionary<GeoMesh, Mesh> l_meshCache = new Dictionary<GeoMesh, Mesh>();

            Stopwatch l_frameClock = Stopwatch.StartNew();
            Stopwatch l_progressClock = Stopwatch.StartNew();
            int l_processed = 0;

            // Stack of (node, parent transform, isRoot) for depth-first creation.
            // isRoot flags roots that should be added to l_gameObjects for matching scene instantiation.
            Stack<(GeoNode node, Transform parent, bool isRoot)> l_stack = new Stack<(GeoNode, Transform, bool)>();
            // Roots are pushed last to first so the first root pops first and l_gameObjects keeps
            // input order, minus skipped nulls.
            for (int i = p_roots.Count - 1; i >= 0; i--)
            {
                if (p_roots[i] == null)
                {
                    Debug.LogWarning("[EvteTix] Skipped null entry in GeoNode roots list");
                    continue;
                }
                l_stack.Push((p_roots[i], null, true));
            }

            while (l_stack.Count > 0)
            {
                // Checked once per node before the pop, so cancellation takes effect between
                // GameObjects, never partway through one.
                if (p_cancellationToken.IsCancellationRequested)
                {
                    // Destroying a root also removes its children, and every root is added to the
                    // list as soon as it is created, so this reaches every object built so far;
                    // Unity carries out Destroy later in the frame, not immediately.
                    foreach (GameObject l_created in l_gameObjects)
                    {
                        UnityEngine.Object.Destroy(l_created);
                    }
                    p_cancellationToken.ThrowIfCancellationRequested();
                }

                (GeoNode l_node, Transform l_parent, bool l_isRoot) = l_stack.Pop();

                // The parent transform always exists here because a node is only pushed after its
                // parent has been created.
                GameObject l_go = CreateGameObject(l_node, l_parent, l_materialCache, l_meshCache, p_shaderSelector);
                if (l_isRoot)
                {
                    l_gameObjects.Add(l_go);
                }

                l_processed++;

                // Push children in reverse so they pop in original order.
                for (int i = l_node.Children.Count - 1; i >= 0; i--)
                {
                    l_stack.Push((l_node.Children[i], l_go.transform, false));
                }

                // At most one report per 50 ms, so fast conversions may report only the final 1.0.
                if (p_progress != null && l_progressClock.Elapsed.TotalMilliseconds >= k_progressIntervalMs)
                {
                    // Example: 40 of 200 nodes processed gives 0.2, reported as 0.5 + 0.1 = 0.6.
                    float l_normalized = l_totalNodes > 0 ? (float)l_processed / (float)l_totalNodes : 0f;
                    p_progress.Report(new ImportProgress { NormalizedProgress = 0.5f + l_normalized * 0.5f });
                    l_progressClock.Restart();
                }

                // The clock measures time since the last yield, checked only after a whole node; a
                // single node whose mesh takes longer than 8 ms still finishes before yielding.
                if (l_frameClock.Elapsed.TotalMilliseconds >= k_frameBudgetMs)
                {
                    // Task.Yield hands control back to the caller and resumes the loop later on
                    // the captured context.
                    await Task.Yield();
                    l_frameClock.Restart();
                }
            }

            // Reached only when every root entry was null, since each non-null root adds one
            // GameObject.
            if (l_gameObjects.Count == 0)
            {
                throw new ConversionException("No valid GeoNodes to convert");
            }

            // The final report ignores the throttle, so a listener always sees completion.
            p_progress?.Report(new ImportProgress { NormalizedProgress = 1.0f });

            return l_gameObjects;
        }

        private static GameObject CreateGameObject(GeoNode p_node, Transform p_parent, Dictionary<GeoMaterial, Material> p_materialCache, Dictionary<GeoMesh, Mesh> p_meshCache, Func<GeoMaterial, Shader> p_shaderSelector)
        {
            // Only the GeoMaterial name is used as a fallback, unlike the synchronous converter,
            // which first looks for an already converted Unity material.
            string l_goName = p_node.Name ?? string.Empty;
            if (string.IsNullOrEmpty(l_goName))
            {
                if (p_node.Mesh?.Material != null)
                {
                    l_goName = p_node.Mesh.Material.Name ?? string.Empty;
                }
            }

            GameObject l_go = new GameObject(l_goName);

            if (p_parent != null)
            {
                l_go.transform.SetParent(p_parent, false);
            }

            l_go.transform.localPosition = new Vector3(p_node.Translation.X, p_node.Translation.Y, p_node.Translation.Z);
            l_go.transform.localRotation = new Quaternion(p_node.Rotation.X, p_node.Rotation.Y, p_node.Rotation.Z, p_node.Rotation.W);
            l_go.transform.localScale = new Vector3(p_node.Scale.X, p_node.Scale.Y, p_node.Scale.Z);

            if (p_node.Mesh != null)
            {
                AttachMesh(l_go, p_node.Mesh, p_materialCache, p_meshCache, p_shaderSelector);
            }

            return l_go;
        }

        private static void AttachMesh(GameObject p_go, GeoMesh p_geoMesh, Dictionary<GeoMaterial, Material> p_materialCache, Dictionary<GeoMesh, Mesh> p_meshCache, Func<GeoMaterial, Shader> p_shaderSelector)
        {
            Mesh l_unityMesh;
            try
            {
                // Only successful conversions are cached, so each node sharing a failing GeoMesh
                // retries it and logs its own warning.
                if (!p_meshCache.TryGetValue(p_geoMesh, out l_unityMesh))
                {
                    l_unityMesh = MeshConverter.GeoMeshToUnityMesh(p_geoMesh, p_go.name);
                    p_meshCache[p_geoMesh] = l_unityMesh;
                }
            }
            catch (ConversionException e)
            {
                Debug.LogWarning("[EvteTix] Skipping mesh on '" + p_go.name + "': " + e.Message);
                return;
            }

            MeshFilter l_filter = p_go.AddComponent<MeshFilter>();
            l_filter.sharedMesh = l_unityMesh;

            MeshRenderer l_renderer = p_go.AddComponent<MeshRenderer>();

            Material[] l_materials = new Material[p_geoMesh.Primitives.Count];
            for (int b = 0; b < p_geoMesh.Primitives.Count; b++)
            {
                GeoMaterial l_geoMaterial = p_geoMesh.Primitives[b].Material;
                if (l_geoMaterial == null) { continue; }

                Material l_unityMaterial;
                // A hit may return a material converted for an earlier node or root in this call,
                // with whatever shader the selector gave it then.
                if (p_materialCache.TryGetValue(l_geoMaterial, out l_unityMaterial))
                {
                    l_materials[b] = l_unityMaterial;
                    continue;
                }

                try
                {
                    Material l_newMaterial = MaterialConverter.GeoMaterialToUnityMaterial(l_geoMaterial, "");
                    if (p_shaderSelector != null)
                    {
                        l_newMaterial.shader = p_shaderSelector(l_geoMaterial);
                    }
                    // Only successful conversions are cached; a failing material is attempted
                    // again by every primitive that uses it.
                    p_materialCache[l_geoMaterial] = l_newMaterial;
                    l_materials[b] = l_newMaterial;
                }
                catch (ConversionException e)
                {
                    Debug.LogWarning("[EvteTix] Skipping material on '" + p_go.name + "' primitive " + b + ": " + e.Message);
                }
            }
            // Slots left null by missing or failed materials are assigned as null.
            l_renderer.sharedMaterials = l_materials;
        }

        private static int CountNodes(List<GeoNode> p_roots)
        {
            int l_total = 0;
            foreach (GeoNode l_root in p_roots)
            {
                if (l_root == null) { continue; }
                l_total += CountNodesRecursive(l_root);
            }
            return l_total;
        }

        /// <summary>
        /// Counts a node plus all descendants recursively, so recursion depth equals tree depth;
        /// children are not null-checked, matching the walk.
        /// </summary>
        private static int CountNodesRecursive(GeoNode p_node)
        {
            int l_count = 1;
            foreach (GeoNode l_child in p_node.Children)
            {
                l_count += CountNodesRecursive(l_child);
            }
            return l_count;
        }
    }
}
