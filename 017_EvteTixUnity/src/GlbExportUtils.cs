using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using EvteTix.GeoCore;
using EvteTix.IO;

namespace EvteTix.Unity
{
    /// <summary>
    /// Unity-side helpers that orchestrate GameObjectConverter and GlbExporter.
    /// </summary>
    public static class GlbExportUtils
    {
        /// <summary>
        /// Convert a GameObject hierarchy to GLB and write it to disk.
        /// </summary>
        public static void ExportToGlb(GameObject p_root, string p_path)
        {
            // The no-option overload runs no algorithms, because every GlbAlgoOptions flag
            // defaults to false.
            ExportToGlb(p_root, p_path, new GlbExportOptions(), new GlbAlgoOptions());
        }

        /// <summary>
        /// Convert a GameObject hierarchy to GLB and write it to disk with custom options and algorithms.
        /// </summary>
        public static void ExportToGlb(GameObject p_root, string p_path, GlbExportOptions p_options, GlbAlgoOptions p_algorithms, GeoConversionContext p_context = null)
        {
            if (p_root == null)
            {
                throw new ConversionException("Root GameObject is null", "Cannot export null GameObject");
            }
            if (string.IsNullOrEmpty(p_path))
            {
                throw new ConversionException("Output path is null or empty", "Provide a valid .glb file path");
            }

            // Component reads happen synchronously here, so this overload must run on the Unity
            // main thread.
            GeoNode l_geoNode = GameObjectConverter.GameObjectToGeoNode(p_root, p_context);

            List<GeoNode> l_roots = new List<GeoNode>();
            l_roots.Add(l_geoNode);
            ExportToGlb(l_roots, p_path, p_options, p_algorithms);
        }

        /// <summary>
        /// Convert multiple root GameObjects to GLB and write them to disk as separate roots in one file.
        /// </summary>
        public static void ExportToGlb(IReadOnlyList<GameObject> p_roots, string p_path)
        {
            ExportToGlb(p_roots, p_path, new GlbExportOptions(), new GlbAlgoOptions());
        }

        /// <summary>
        /// Convert multiple root GameObjects to GLB and write them to disk with custom options and algorithms.
        /// </summary>
        public static void ExportToGlb(IReadOnlyList<GameObject> p_roots, string p_path, GlbExportOptions p_options, GlbAlgoOptions p_algorithms, GeoConversionContext p_context = null)
        {
            if (p_roots == null || p_roots.Count == 0)
            {
                throw new ConversionException("Roots list is null or empty", "Provide at least one root GameObject to export");
            }
            if (string.IsNullOrEmpty(p_path))
            {
                throw new ConversionException("Output path is null or empty", "Provide a valid .glb file path");
            }

            List<GeoNode> l_geoNodes = new List<GeoNode>(p_roots.Count);
            // A null entry is logged and skipped instead of failing the whole export.
            foreach (GameObject l_root in p_roots)
            {
                if (l_root == null)
                {
                    Debug.LogWarning("[EvteTix] Skipped null entry in roots list");
                    continue;
                }
                l_geoNodes.Add(GameObjectConverter.GameObjectToGeoNode(l_root, p_context));
            }

            // Reached only when every entry was null, because the empty-list case is already
            // rejected above.
            if (l_geoNodes.Count == 0)
            {
                throw new ConversionException("No valid GameObjects to export");
            }

            ExportToGlb(l_geoNodes, p_path, p_options, p_algorithms);
        }

        /// <summary>
        /// Async whole-pipeline export. Conversion runs on the main thread in batches;
        /// algorithms and serialization run off the main thread.
        /// </summary>
        public static Task ExportToGlbAsync(GameObject p_root, string p_path, CancellationToken p_cancellationToken = default)
        {
            return ExportToGlbAsync(p_root, p_path, new GlbExportOptions(), new GlbAlgoOptions(), null, null, p_cancellationToken);
        }

        /// <summary>
        /// Async export with a per-stage progress reporter.
        /// </summary>
        public static Task ExportToGlbAsync(GameObject p_root, string p_path, IProgress<ExportProgress> p_progress, CancellationToken p_cancellationToken = default)
        {
            return ExportToGlbAsync(p_root, p_path, new GlbExportOptions(), new GlbAlgoOptions(), null, p_progress, p_cancellationToken);
        }

        /// <summary>
        /// Async export of a GameObject hierarchy to GLB with custom options and algorithms.
        /// </summary>
        public static Task ExportToGlbAsync(GameObject p_root, string p_path, GlbExportOptions p_options, GlbAlgoOptions p_algorithms, GeoConversionContext p_context = null, IProgress<ExportProgress> p_progress = null, CancellationToken p_cancellationToken = default)
        {
            return ExportToGlbAsync(new[] { p_root }, p_path, p_options, p_algorithms, p_context, p_progress, p_cancellationToken);
        }

        /// <summary>
        /// Async export of multiple root GameObjects to GLB. Component reads happen on the main thread via
        /// the async converter; algorithms and serialization move to a worker via Task.Run.
        /// </summary>
        public static Task ExportToGlbAsync(IReadOnlyList<GameObject> p_roots, string p_path, CancellationToken p_cancellationToken = default)
        {
            return ExportToGlbAsync(p_roots, p_path, new GlbExportOptions(), new GlbAlgoOptions(), null, null, p_cancellationToken);
        }

        /// <summary>
        /// Async export of multiple root GameObjects to GLB with custom options and algorithms.
        /// </summary>
        public static async Task ExportToGlbAsync(IReadOnlyList<GameObject> p_roots, string p_path, GlbExportOptions p_options, GlbAlgoOptions p_algorithms, GeoConversionContext p_context = null, IProgress<ExportProgress> p_progress = null, CancellationToken p_cancellationToken = default)
        {
            if (p_roots == null || p_roots.Count == 0)
            {
                throw new ConversionException("Roots list is null or empty", "Provide at least one root GameObject to export");
            }
            if (string.IsNullOrEmpty(p_path))
            {
                throw new ConversionException("Output path is null or empty", "Provide a valid .glb file path");
            }

            // Stage 1: component reads on main thread (batched, frame-budgeted; per-root progress).
            List<Task<GeoNode>> l_geoTasks = new List<Task<GeoNode>>(p_roots.Count);
            // Every conversion task is started before any is awaited, so the roots' batches may
            // interleave and share one progress reporter.
            foreach (GameObject l_root in p_roots)
            {
                if (l_root == null)
                {
                    Debug.LogWarning("[EvteTix] Skipped null entry in roots list");
                    continue;
                }
                // Progress and cancellation are passed on, so per-root progress comes from the
                // converter until the 0.66 report below.
                l_geoTasks.Add(GameObjectConverterAsync.GameObjectToGeoNodeAsync(l_root, p_progress, p_context, p_cancellationToken));
            }

            if (l_geoTasks.Count == 0)
            {
                throw new ConversionException("No valid GameObjects to export");
            }

            List<GeoNode> l_geoNodes = new List<GeoNode>(l_geoTasks.Count);
            foreach (Task<GeoNode> l_task in l_geoTasks)
            {
                // Awaiting in list order keeps the GeoNode order matching the roots order,
                // whatever order the tasks finish in.
                l_geoNodes.Add(await l_task);
            }

            // Marks the end of main-thread conversion; the worker stage reports nothing until it
            // finishes.
            p_progress?.Report(new ExportProgress { NormalizedProgress = 0.66f });

            // Stage 2 + 3: run algorithms and serialize off the main thread.
            await Task.Run(() =>
            {
                // Checked again inside the worker, because the token passed to Task.Run only
                // prevents a task that has not started yet.
                p_cancellationToken.ThrowIfCancellationRequested();
                // This runs on the thread pool, so algorithms and GlbExporter must not touch Unity
                // objects.
                ExportToGlb(l_geoNodes, p_path, p_options, p_algorithms);
            }, p_cancellationToken);

            p_progress?.Report(new ExportProgress { NormalizedProgress = 1f });
        }

        /// <summary>
        /// Export a list of GeoNode roots to GLB without the optimization pipeline.
        /// </summary>
        public static void ExportToGlb(List<GeoNode> p_roots, string p_path)
        {
            ExportToGlb(p_roots, p_path, new GlbExportOptions(), new GlbAlgoOptions());
        }

        /// <summary>
        /// Export a list of GeoNode roots to GLB with custom options, applying the selected
        /// algorithms first.
        /// </summary>
        public static void ExportToGlb(List<GeoNode> p_roots, string p_path, GlbExportOptions p_options, GlbAlgoOptions p_algorithms)
        {
            // Roots are mutated in place by the algorithms, so callers should not reuse this list
            // expecting the original tree.
            if (p_roots == null || p_roots.Count == 0)
            {
                throw new ConversionException("GeoNode roots list is null or empty", "Provide at least one root GeoNode to export");
            }
            if (string.IsNullOrEmpty(p_path))
            {
                throw new ConversionException("Output path is null or empty", "Provide a valid .glb file path");
            }

            // Algorithm exceptions are not wrapped, unlike exporter exceptions below, and
            // p_algorithms must not be null.
            ApplyAlgorithms(p_roots, p_algorithms);

            try
            {
                GlbExporter.Export(p_roots, p_path, p_options);
            }
            catch (ConversionException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new ConversionException("GLB export failed: " + e.Message, e);
            }
        }

        /// <summary>
        /// Run the selected algorithms over the GeoNode tree in a fixed order.
        /// </summary>
        private static void ApplyAlgorithms(List<GeoNode> p_roots, GlbAlgoOptions p_algorithms)
        {
            // Merging runs first, so dedup and instancing see the merged meshes.
            if (p_algorithms.MergeByMaterials)
            {
                // The second argument is passed as a fixed 0.
                EvteTix.Algorithms.MaterialMerger.Merge(p_roots, 0d);
            }
            if (p_algorithms.Dedup)
            {
                EvteTix.Algorithms.Dedup.DeduplicateBuffers(p_roots);
            }
            if (p_algorithms.InstanceDetection)
            {
                // Instancing sees only nodes that have a mesh, collected from the whole tree after
                // merge and dedup.
                List<GeoNode> l_meshNodes = new List<GeoNode>();
                CollectMeshNodesInto(p_roots, l_meshNodes);
                EvteTix.Algorithms.InstanceDetector.ApplyInstancing(
                    EvteTix.Algorithms.InstanceDetector.DetectInstances(l_meshNodes, new EvteTix.Algorithms.InstanceDetectorOptions { UseRigidTransform = true }));
            }
            // Flattening comes after instancing, so instancing works on the original hierarchy.
            if (p_algorithms.SceneFlattener)
            {
                EvteTix.Algorithms.SceneFlattener.Flatten(p_roots);
            }
            if (p_algorithms.SmallMeshRemover)
            {
                // Removal runs last, on the flattened tree when flattening is also enabled.
                EvteTix.Algorithms.SmallMeshRemover.Remove(p_roots, p_algorithms.SmallMeshThreshold);
            }
        }

        /// <summary>
        /// Depth-first, so parents come before their descendants; recursion depth follows tree
        /// depth.
        /// </summary>
        private static void CollectMeshNodesInto(List<GeoNode> nodes, List<GeoNode> result)
        {
            foreach (GeoNode n in nodes)
            {
                if (n.Mesh != null) { result.Add(n); }
                CollectMeshNodesInto(n.Children, result);
            }
        }
    }
}
