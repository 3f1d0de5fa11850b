using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using UnityEngine;

using EvteTix.GeoCore;

namespace EvteTix.Unity
{
    /// <summary>
    /// Async GameObject hierarchy conversion with progress reporting and cancellation support.
    /// </summary>
    public static class GameObjectConverterAsync
    {
        // ──────────────────────────────────────────────────────────────────────────
        // Unity-independent intermediate data structures.
        //   Filled on the main thread with all Unity API results that
        //   GameObjectConverter.GameObjectToGeoNode would have read during synchronous conversion.
        // ──────────────────────────────────────────────────────────────────────────

        private class CapturedGameObject
        {
            /// <summary>
            /// Holds a copy of everything read through the Unity API so the background build needs
            /// no Unity objects.
            /// </summary>
            public string Name = "";
            public int InstanceId;
            public System.Numerics.Vector3 LocalPosition;
            public System.Numerics.Quaternion LocalRotation;
            public System.Numerics.Vector3 LocalScale;
            public CapturedMeshData? MeshData;
            public CapturedMaterialData[]? Materials;
            public Dictionary<string, string>? Extensions;
            public GameObjectPhysics? Physics;
            public List<CapturedGameObject> Children = new List<CapturedGameObject>();
        }

        /// <summary>
        /// The mesh arrays as captured on the main thread, with one index array for each submesh.
        /// </summary>
        private class CapturedMeshData
        {
            public string MeshName = "";
            public int VertexCount;
            public Vector3[] Positions = Array.Empty<Vector3>();
            public Vector3[]? Normals;
            public Vector2[]? Uv;
            public Vector4[]? Tangents;
            public int[][] SubMeshIndices = Array.Empty<int[]>();
            public int SubMeshCount;
        }

        /// <summary>
        /// Keeps each converted material together with the Unity material it came from, for the
        /// material map.
        /// </summary>
        private sealed class CapturedMaterialData
        {
            public GeoMaterial? GeoMaterial;
            public Material? UnityMaterial;
        }

        // ──────────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Convert a Unity GameObject hierarchy to a GeoNode tree asynchronously.
        /// </summary>
        /// <param name="p_root">The root GameObject to convert.</param>
        /// <param name="p_cancellationToken">Cancellation token for cancelling the operation.</param>
        /// <returns>Task that completes with the root GeoNode, or throws if cancelled.</returns>
        /// <exception cref="ConversionException">Thrown when validation fails.</exception>
        public static System.Threading.Tasks.Task<GeoNode> GameObjectToGeoNodeAsync(
            GameObject p_root,
            CancellationToken p_cancellationToken = default)
        {
            // Passes no progress and no context, and discards the material map.
            return GameObjectToGeoNodeAsync(p_root, out var _, null, null, p_cancellationToken);
        }

        /// <summary>
        /// Convert a Unity GameObject hierarchy to a GeoNode tree asynchronously with progress reporting.
        /// </summary>
        /// <param name="p_root">The root GameObject to convert.</param>
        /// <param name="p_progress">Progress reporter for conversion progress (0-1).</param>
        /// <param name="p_cancellationToken">Cancellation token for cancelling the operation.</param>
        /// <returns>Task that completes with the root GeoNode, or throws if cancelled.</returns>
        /// <exception cref="ConversionException">Thrown when validation fails.</exception>
        public static System.Threading.Tasks.Task<GeoNode> GameObjectToGeoNodeAsync(
            GameObject p_root,
            IProgress<ExportProgress>? p_progress,
            CancellationToken p_cancellationToken = default)
        {
            return GameObjectToGeoNodeAsync(p_root, out var _, p_progress, null, p_cancellationToken);
        }

        /// <summary>
        /// Convert a Unity GameObject hierarchy to a GeoNode tree asynchronously with progress
        /// reporting and a conversion context for extension data and physics.
        /// </summary>
        public static System.Threading.Tasks.Task<GeoNode> GameObjectToGeoNodeAsync(
            GameObject p_root,
            IProgress<ExportProgress>? p_progress,
            GeoConversionContext? p_context,
            CancellationToken p_cancellationToken = default)
        {
            return GameObjectToGeoNodeAsync(p_root, out var _, p_progress, p_context, p_cancellationToken);
        }

        /// <summary>
        /// Convert a Unity GameObject hierarchy to a GeoNode tree asynchronously, with a material map and context.
        /// </summary>
        /// <param name="p_root">The root GameObject to convert.</param>
        /// <param name="p_materialMap">Maps each GeoMaterial to the Unity Material it was derived from.</param>
        /// <param name="p_progress">Optional progress reporter.</param>
        /// <param name="p_context">Optional conversion context.</param>
        /// <param name="p_cancellationToken">Cancellation token for cancelling the operation.</param>
        /// <returns>Task that completes with the root GeoNode, or throws if cancelled.</returns>
        /// <exception cref="ConversionException">Thrown when validation fails.</exception>
        public static System.Threading.Tasks.Task<GeoNode> GameObjectToGeoNodeAsync(
            GameObject p_root,
            out Dictionary<GeoMaterial, Material> p_materialMap,
            IProgress<ExportProgress>? p_progress = null,
            GeoConversionContext? p_context = null,
            CancellationToken p_cancellationToken = default)
        {
            // Null is checked before the out map is assigned; the out parameter is never read when
            // this throws.
            if (p_root == null)
            {
                throw new ConversionException("Root GameObject is null", "Cannot convert null GameObject");
            }

            // Use identity comparer since GeoMaterial records with Albedo: null compare structurally
            // equal even when ExtraData differs, causing premature reference loss in the editor exporter.
            Dictionary<GeoMaterial, Material> l_materialMap = new Dictionary<GeoMaterial, Material>(GeoMaterialReferenceComparer.Instance);
            // The map is handed out now but filled by the background task, so it is only complete
            // once the returned task has finished.
            p_materialMap = l_materialMap;

            // Phase 1: Capture Unity data on main thread (cannot access UnityEngine from background thread)
            p_progress?.Report(new ExportProgress { NormalizedProgress = 0f });
            // Capture, validation and the node count run on the calling thread before the task
            // starts, so validation errors are thrown right away rather than through the task.
            CapturedGameObject l_capturedRoot = CaptureGameObjectRecursive(p_root, p_context);
            p_progress?.Report(new ExportProgress { NormalizedProgress = 0.33f });

            // Phase 2: Validate on main thread
            List<string> diagnostics = new List<string>();
            ValidateCapturedHierarchy(l_capturedRoot, diagnostics);

            if (diagnostics.Count > 0)
            {
                throw new ConversionException($"GameObject hierarchy '{p_root.name}' has validation errors", diagnostics);
            }

            // The count is taken before the background build so progress can be reported as a
            // fraction of all nodes.
            int l_totalNodes = CountNodes(l_capturedRoot);

            // Phase 3: Build GeoNode tree on background thread (no Unity API access)
            return Task.Run(() =>
            {
                // Cancellation can happen before the task body starts, in which case Task.Run's
                // token already cancels the task.
                p_cancellationToken.ThrowIfCancellationRequested();
                p_progress?.Report(new ExportProgress { NormalizedProgress = 0.33f });

                try
                {
                    int l_processed = 0;
                    GeoNode result = BuildGeoNodeRecursive(
                        l_capturedRoot,
                        l_materialMap,
                        p_context,
                        p_progress,
                        l_totalNodes,
                        ref l_processed,
                        p_cancellationToken);
                    // Progress ends at 0.66 after a successful build; anything above that is left
                    // to later stages of the caller.
                    p_progress?.Report(new ExportProgress { NormalizedProgress = 0.66f });
                    return result;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown as is so the task ends up cancelled rather than
                    // failed.
                    throw;
                }
                catch (ConversionException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new ConversionException($"Exception during async GameObject hierarchy conversion: {ex.Message}", ex);
                }
            }, p_cancellationToken);
        }

        #region Private Helpers

        /// <summary>
        /// Counts the node and all its descendants; a node with no children counts as 1.
        /// </summary>
        private static int CountNodes(CapturedGameObject p_node)
        {
            int l_count = 1;
            foreach (var l_child in p_node.Children)
            {
                l_count += CountNodes(l_child);
            }
            return l_count;
        }

        /// <summary>
        /// Reads all Unity API data for a GameObject tree into plain C# structures.
        /// Must be called on the main thread.
        /// </summary>
        private static CapturedGameObject CaptureGameObjectRecursive(
            GameObject p_go,
            GeoConversionContext? p_context)
        {
            // Uses the local transform, so each node's values are relative to its parent.
            Transform l_t = p_go.transform;
            Vector3 l_pos = l_t.localPosition;
            Quaternion l_rot = l_t.localRotation;
            Vector3 l_scale = l_t.localScale;

            var l_captured = new CapturedGameObject
            {
                Name = p_go.name,
                InstanceId = p_go.GetInstanceID(),
                LocalPosition = new System.Numerics.Vector3(l_pos.x, l_pos.y, l_pos.z),
                LocalRotation = new System.Numerics.Quaternion(l_rot.x, l_rot.y, l_rot.z, l_rot.w),
                LocalScale = new System.Numerics.Vector3(l_scale.x, l_scale.y, l_scale.z),
            };

            if (p_context != null)
            {
                Dictionary<string, string>? l_ext = p_context.InvokeExtensions(p_go);
                if (l_ext != null && l_ext.Count > 0)
                {
                    l_captured.Extensions = l_ext;
                }

                l_captured.Physics = p_context.InvokePhysics(p_go);
            }

            // Capture mesh (only when the MeshFilter has a mesh assigned)
            MeshFilter? l_meshFilter = p_go.GetComponent<MeshFilter>();
            // A filter without a mesh is captured as no mesh, so validation reports it as a
            // renderer without a mesh instead of a filter with no mesh.
            if (l_meshFilter != null && l_meshFilter.sharedMesh != null)
            {
                Mesh l_mesh = l_meshFilter.sharedMesh;
                var l_meshData = new CapturedMeshData
                {
                    MeshName = p_go.name,
                    VertexCount = l_mesh.vertexCount,
                    Positions = l_mesh.vertices,
                    Normals = l_mesh.normals,
                    Uv = l_mesh.uv,
                    Tangents = l_mesh.tangents,
                    SubMeshCount = l_mesh.subMeshCount,
                    SubMeshIndices = new int[l_mesh.subMeshCount][],
                };
                // GetIndices is called per submesh here because the background build cannot call
                // it.
                for (int i = 0; i < l_mesh.subMeshCount; i++)
                {
                    // Only triangle submeshes can be converted; others are captured empty and skipped.
                    l_meshData.SubMeshIndices[i] = l_mesh.GetTopology(i) == MeshTopology.Triangles ? l_mesh.GetIndices(i) : Array.Empty<int>();
                }
                l_captured.MeshData = l_meshData;
            }

            // Capture materials (reading sharedMaterials and calling UnityMaterialToGeoMaterial
            // must happen on the main thread because UnityMaterialToGeoMaterial reads
            // Unity Material properties)
            MeshRenderer? l_meshRenderer = p_go.GetComponent<MeshRenderer>();
            if (l_meshRenderer != null)
            {
                Material[] l_unityMaterials = l_meshRenderer.sharedMaterials;
                // The array matches the renderer slot count; slots that are null or fail to
                // convert stay null.
                l_captured.Materials = new CapturedMaterialData[l_unityMaterials.Length];

                for (int i = 0; i < l_unityMaterials.Length; i++)
                {
                    Material? l_unityMat = l_unityMaterials[i];

                    if (l_unityMat == null)
                    {
                        Debug.LogWarning($"[EvteTix] GameObject '{p_go.name}' submesh {i} has no material assigned");
                        continue;
                    }

                    try
                    {
                        // Conversion must happen here (main thread) while we can still read Unity material properties
                        GeoMaterial l_geoMaterial = MaterialConverter.UnityMaterialToGeoMaterial(
                            l_unityMat, $"{p_go.name}_mat{i}");
                        l_captured.Materials[i] = new CapturedMaterialData
                        {
                            GeoMaterial = l_geoMaterial,
                            UnityMaterial = l_unityMat,
                        };
                    }
                    catch (ConversionException ex)
                    {
                        Debug.LogWarning($"[EvteTix] GameObject '{p_go.name}' submesh {i} material conversion failed: {ex.Message}");
                    }
                }
            }

            // Recurse into children (this also enumerates children on the main thread)
            foreach (Transform child in p_go.transform)
            {
                // Children are captured in Transform order, which fixes the output child order.
                l_captured.Children.Add(CaptureGameObjectRecursive(child.gameObject, p_context));
            }

            return l_captured;
        }

        /// <summary>
        /// Validates the captured hierarchy using rules similar to
        /// <see cref="GameObjectConverter.GameObjectToGeoNode(GameObject, GeoConversionContext?)"/>.
        /// </summary>
        private static void ValidateCapturedHierarchy(
            CapturedGameObject p_captured,
            List<string> p_errors)
        {
            // Materials count as present whenever a renderer exists, even if every slot is null,
            // so a null material slot is never reported as an error here.
            bool l_hasMesh = p_captured.MeshData != null;
            bool l_hasMaterial = p_captured.Materials != null;

            // Empty positions are reported with the same text as the synchronous check for a
            // missing mesh.
            if (l_hasMesh && p_captured.MeshData!.Positions.Length == 0)
            {
                p_errors.Add($"GameObject '{p_captured.Name}' has MeshFilter but no mesh assigned");
            }

            if (l_hasMesh && !l_hasMaterial)
            {
                Debug.LogWarning($"[EvteTix] GameObject '{p_captured.Name}' has MeshFilter but no MeshRenderer (mesh will be converted but not rendered in editor)");
            }

            if (!l_hasMesh && l_hasMaterial)
            {
                p_errors.Add($"GameObject '{p_captured.Name}' has MeshRenderer but no MeshFilter (material will be lost)");
            }

            foreach (var l_child in p_captured.Children)
            {
                ValidateCapturedHierarchy(l_child, p_errors);
            }
        }

        /// <summary>
        /// Builds a <see cref="GeoNode"/> tree using pre-captured Unity data.
        /// Runs on a background thread, without Unity API access.
        /// </summary>
        private static GeoNode BuildGeoNodeRecursive(
            CapturedGameObject p_captured,
            Dictionary<GeoMaterial, Material> p_materialMap,
            GeoConversionContext? p_context,
            IProgress<ExportProgress>? p_progress,
            int p_totalNodes,
            ref int p_processed,
            CancellationToken p_ct)
        {
            // Checked once per node, so cancellation takes effect between nodes rather than
            // mid-mesh.
            p_ct.ThrowIfCancellationRequested();

            GeoNode node = new GeoNode
            {
                Name = p_captured.Name,
                Id = p_captured.InstanceId,
                Translation = p_captured.LocalPosition,
                Rotation = p_captured.LocalRotation,
                Scale = p_captured.LocalScale,
                Extensions = p_captured.Extensions,
            };

            // Physics is applied only when a context was given, matching the capture step.
            if (p_context != null)
            {
                p_context.ApplyPhysics(node, p_captured.Physics);
            }

            // Build mesh from pre-captured Unity data (no Unity API needed)
            if (p_captured.MeshData != null)
            {
                GeoMesh? geoMesh = BuildGeoMesh(p_captured.MeshData);
                if (geoMesh != null && geoMesh.Primitives.Count > 0)
                {
                    GeoMaterial[] perSubmeshMaterials =
                        GetMaterialsForSubmeshes(p_captured, p_captured.MeshData.SubMeshCount, p_materialMap);
                    // Primitives beyond the available materials keep their default material.
                    int l_primitive = 0;
                    for (int i = 0; i < p_captured.MeshData.SubMeshCount && l_primitive < geoMesh.Primitives.Count; i++)
                    {
                        int[] l_subIndices = p_captured.MeshData.SubMeshIndices[i];
                        if (l_subIndices == null || l_subIndices.Length == 0)
                            continue;
                        if (i < perSubmeshMaterials.Length && perSubmeshMaterials[i] != null)
                        {
                            geoMesh.Primitives[l_primitive].Material = perSubmeshMaterials[i];
                        }
                        l_primitive++;
                    }
                    node.Mesh = geoMesh;
                }
            }

            // Progress is reported in pre-order, parent before children, and spans 0.33 to 0.66;
            // with 4 nodes the second one reports 0.33 + 0.5 × 0.33 ≈ 0.495.
            p_processed++;
            if (p_progress != null && p_totalNodes > 0)
            {
                const float l_convertedStart = 0.33f;
                const float l_convertedRange = 0.33f;
                float l_progress = l_convertedStart + ((float)p_processed / p_totalNodes) * l_convertedRange;
                p_progress.Report(new ExportProgress { NormalizedProgress = l_progress });
            }

            // Recurse into children using pre-captured child lists
            foreach (var l_childCaptured in p_captured.Children)
            {
                GeoNode childNode = BuildGeoNodeRecursive(
                    l_childCaptured, p_materialMap, p_context,
                    p_progress, p_totalNodes, ref p_processed, p_ct);
                node.Children.Add(childNode);
            }

            return node;
        }

        /// <summary>
        /// Builds a <see cref="GeoMesh"/> from pre-captured Unity mesh data
        /// using <see cref="MeshConverter.CompactSubmesh"/>.
        /// </summary>
        private static GeoMesh? BuildGeoMesh(CapturedMeshData p_data)
        {
            var l_geoMesh = new GeoMesh();

            // Empty submeshes are skipped, so primitive indices no longer line up with submesh
            // indices once one is skipped; the caller maps materials back by submesh index.
            for (int i = 0; i < p_data.SubMeshCount; i++)
            {
                int[] l_subIndices = p_data.SubMeshIndices[i];
                if (l_subIndices == null || l_subIndices.Length == 0)
                    continue;

                l_geoMesh.Primitives.Add(MeshConverter.CompactSubmesh(
                    l_subIndices,
                    p_data.Positions,
                    p_data.Normals,
                    p_data.Uv,
                    p_data.Tangents,
                    p_data.MeshName,
                    i));
            }

            // Returns null rather than an empty mesh when no submesh has indices.
            return l_geoMesh.Primitives.Count > 0 ? l_geoMesh : null;
        }

        /// <summary>
        /// Maps pre-captured submesh materials to the built <see cref="GeoMaterial"/> objects,
        /// also registering each in the shared conversion map.
        /// </summary>
        private static GeoMaterial[] GetMaterialsForSubmeshes(
            CapturedGameObject p_captured,
            int p_submeshCount,
            Dictionary<GeoMaterial, Material> p_materialMap)
        {
            if (p_captured.Materials == null)
                return Array.Empty<GeoMaterial>();

            // Extra material slots beyond the submesh count are dropped.
            int l_count = Math.Min(p_submeshCount, p_captured.Materials.Length);
            GeoMaterial[] l_result = new GeoMaterial[l_count];

            for (int i = 0; i < l_count; i++)
            {
                var l_capturedMat = p_captured.Materials[i];
                // Null entries are slots whose material was missing or failed conversion; a
                // non-null entry always has both materials set.
                if (l_capturedMat != null)
                {
                    l_result[i] = l_capturedMat.GeoMaterial!;
                    // The lock guards against concurrent writes to the shared map.
                    lock (p_materialMap)
                    {
                        p_materialMap.TryAdd(l_capturedMat.GeoMaterial!, l_capturedMat.UnityMaterial!);
                    }
                }
            }

            return l_result;
        }

        #endregion
    }
}
