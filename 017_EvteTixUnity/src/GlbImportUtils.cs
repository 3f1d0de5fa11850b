using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using EvteTix.GeoCore;
using EvteTix.IO;

namespace EvteTix.Unity
{
    /// <summary>
    /// Provides methods to import GLB (.glb) files into Unity as <see cref="GameObject"/> hierarchies.
    /// </summary>
    /// <remarks>
    /// Supports two import flows:
    /// <list type="bullet">
    ///   <item><description>GLB -> <see cref="GeoNode"/> -> <see cref="GameObject"/></description></item>
    ///   <item><description>Direct <see cref="GeoNode"/> list -> <see cref="GameObject"/> conversion</description></item>
    /// </list>
    /// Use <see cref="ImportFromGlb(string)"/> for single-file import or <see cref="ImportRootsFromGlb(string)"/>
    /// for multi-root import. Use <see cref="ImportToGeoNodes(string)"/> for intermediate GeoNode access.
    /// </remarks>
    public static class GlbImportUtils
    {
        #region Import Methods

        /// <summary>
        /// Imports a GLB file and returns a single <see cref="GameObject"/>.
        /// </summary>
        /// <remarks>
        /// Uses default import options. When the file has multiple
        /// root nodes, they are returned as a combined hierarchy.
        /// </remarks>
        /// <param name="p_path">Path to the GLB file.</param>
        /// <returns>The root <see cref="GameObject"/>, or a combined group if multiple roots exist.</returns>
        public static GameObject ImportFromGlb(string p_path)
        {
            // Each call builds a fresh ImportOptions, so callers never share one options instance
            // through this overload.
            return ImportFromGlb(p_path, new ImportOptions());
        }

        /// <summary>
        /// Imports a GLB file with custom options and returns a single <see cref="GameObject"/>.
        /// </summary>
        /// <param name="p_path">Path to the GLB file.</param>
        /// <param name="p_options">Import configuration options.</param>
        /// <returns>The root <see cref="GameObject"/>, or a combined group if multiple roots exist.</returns>
        public static GameObject ImportFromGlb(string p_path, ImportOptions p_options)
        {
            // A null shader selector is passed on, which leaves shader choice to the converter's
            // default handling.
            return ImportFromGlb(p_path, p_options, null);
        }

        /// <summary>
        /// Imports a GLB file with custom options and shader selection, returning a single <see cref="GameObject"/>.
        /// </summary>
        /// <remarks>
        /// When the file contains multiple root nodes, they are combined under a single parent named
        /// after the file. Use <see cref="ImportRootsFromGlb(string,ImportOptions,Func{GeoMaterial,Shader})"/>
        /// to get individual roots.
        /// </remarks>
        /// <param name="p_path">Path to the GLB file.</param>
        /// <param name="p_options">Import configuration options.</param>
        /// <param name="p_shaderSelector">
        /// Optional shader selector per <see cref="GeoMaterial"/> for shader override.
        /// Receives the material being converted and determines which shader to apply when
        /// creating or reusing the corresponding Unity <see cref="Material"/>.
        /// </param>
        /// <returns>The root <see cref="GameObject"/>, or a combined group if multiple roots exist.</returns>
        public static GameObject ImportFromGlb(
            string p_path,
            ImportOptions p_options,
            Func<GeoMaterial, Shader> p_shaderSelector)
        {
            List<GameObject> roots = ImportRootsFromGlb(p_path, p_options, p_shaderSelector);

            // A single root is returned as is, with no wrapper object, so the result's name and
            // transform come straight from the file.
            if (roots.Count == 1)
            {
                return roots[0];
            }

            // Combine multiple roots under a single parent
            GameObject group = new GameObject(Path.GetFileNameWithoutExtension(p_path));
            // Every root is reparented under the group, so a caller that destroys the group also
            // destroys all imported roots.
            foreach (GameObject root in roots)
            {
                // Passing false keeps each root's local transform values unchanged; the group sits
                // at the origin, so nothing moves visibly at creation.
                root.transform.SetParent(group.transform, false);
            }
            return group;
        }

        /// <summary>
        /// Imports a GLB file and returns all root <see cref="GameObject"/>s from the intermediate GeoNode structure.
        /// </summary>
        /// <param name="p_path">Path to the GLB file.</param>
        /// <returns>List of root GameObjects in their original order.</returns>
        public static List<GameObject> ImportRootsFromGlb(string p_path)
        {
            // Same default-options pattern as the single-object overload: a new ImportOptions per
            // call.
            return ImportRootsFromGlb(p_path, new ImportOptions());
        }

        /// <summary>
        /// Imports a GLB file with custom options and returns all root <see cref="GameObject"/>s.
        /// </summary>
        /// <param name="p_path">Path to the GLB file.</param>
        /// <param name="p_options">Import configuration options.</param>
        /// <returns>List of root GameObjects in their original order.</returns>
        public static List<GameObject> ImportRootsFromGlb(string p_path, ImportOptions p_options)
        {
            return ImportRootsFromGlb(p_path, p_options, null);
        }

        /// <summary>
        /// Imports a GLB file with custom options and shader selection, returning all root <see cref="GameObject"/>s.
        /// </summary>
        /// <param name="p_path">Path to the GLB file.</param>
        /// <param name="p_options">Import configuration options.</param>
        /// <param name="p_shaderSelector">
        /// Optional shader selector per <see cref="GeoMaterial"/> for shader override.
        /// Receives the material being converted and determines which shader to apply when
        /// creating or reusing the corresponding Unity <see cref="Material"/>.
        /// </param>
        /// <returns>List of root GameObjects in their original order.</returns>
        /// <exception cref="ConversionException">Path is null or empty.</exception>
        public static List<GameObject> ImportRootsFromGlb(
            string p_path,
            ImportOptions p_options,
            Func<GeoMaterial, Shader> p_shaderSelector)
        {
            // This check runs before ImportToGeoNodes, which checks again; a null path therefore
            // fails here before any options check happens.
            if (string.IsNullOrEmpty(p_path))
            {
                throw new ConversionException(
                    "Input path is null or empty",
                    "Provide a valid .glb file path");
            }

            // All file parsing finishes before any GameObject is created, so a parse failure
            // leaves no partial objects in the scene.
            List<GeoNode> geoNodes = ImportToGeoNodes(p_path, p_options);
            // The shader selector is only used at this stage; the GeoNode import never sees it.
            return GeoNodesToGameObjects(geoNodes, p_shaderSelector);
        }

        /// <summary>
        /// Imports a GLB file and returns the raw <see cref="GeoNode"/> roots without converting to Unity.
        /// </summary>
        /// <param name="p_path">Path to the GLB file.</param>
        /// <returns>List of root-level GeoNodes.</returns>
        public static List<GeoNode> ImportToGeoNodes(string p_path)
        {
            return ImportToGeoNodes(p_path, new ImportOptions());
        }

        /// <summary>
        /// Imports a GLB file with custom options and returns the raw <see cref="GeoNode"/> roots.
        /// </summary>
        /// <param name="p_path">Path to the GLB file.</param>
        /// <param name="p_options">Import configuration options.</param>
        /// <returns>List of root-level GeoNodes.</returns>
        /// <exception cref="ConversionException">Path is null/empty, options null, or import fails.</exception>
        public static List<GeoNode> ImportToGeoNodes(string p_path, ImportOptions p_options)
        {
            // Path is checked before options, so with both invalid the caller gets the path error.
            if (string.IsNullOrEmpty(p_path))
            {
                throw new ConversionException(
                    "Input path is null or empty",
                    "Provide a valid .glb file path");
            }

            if (p_options == null)
            {
                throw new ConversionException("ImportOptions is null", "Provide valid import options");
            }

            try
            {
                // Callers of this method only ever see ConversionException from the import:
                // existing ones pass through, and any other exception is wrapped below.
                return GlbImporter.Import(p_path, p_options);
            }
            catch (ConversionException)
            {
                // Rethrowing with a bare throw keeps the original stack trace and avoids wrapping
                // a ConversionException twice.
                throw;
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception, so its type and stack
                // stay available for diagnosis.
                throw new ConversionException($"GLB import failed: {ex.Message}", ex);
            }
        }

        #endregion

        #region GeoNode Conversion

        /// <summary>
        /// Converts a list of <see cref="GeoNode"/> roots to <see cref="GameObject"/>s with material caching.
        /// </summary>
        /// <remarks>
        /// Creates a shared material cache across all roots for material deduplication.
        /// </remarks>
        /// <param name="p_roots">List of root GeoNodes to convert.</param>
        /// <returns>List of root GameObjects in their original order.</returns>
        public static List<GameObject> GeoNodesToGameObjects(List<GeoNode> p_roots)
        {
            // Passes no shader selector, so every material uses the converter's default shader
            // choice.
            return GeoNodesToGameObjects(p_roots, null);
        }

        /// <summary>
        /// Converts a list of <see cref="GeoNode"/> roots to <see cref="GameObject"/>s with material caching and shader override.
        /// </summary>
        /// <remarks>
        /// Creates a shared material cache across all roots for material deduplication.
        /// Null entries are skipped with a warning.
        /// </remarks>
        /// <param name="p_roots">List of root GeoNodes to convert.</param>
        /// <param name="p_shaderSelector">
        /// Optional shader selector per <see cref="GeoMaterial"/> for shader override.
        /// </param>
        /// <returns>List of root GameObjects in their original order.</returns>
        /// <exception cref="ConversionException">Roots list is null or empty, or no valid nodes found.</exception>
        public static List<GameObject> GeoNodesToGameObjects(
            List<GeoNode> p_roots,
            Func<GeoMaterial, Shader> p_shaderSelector)
        {
            // Null and empty are rejected the same way; an empty list never produces an empty
            // result.
            if (p_roots == null || p_roots.Count == 0)
            {
                throw new ConversionException(
                    "GeoNode roots list is null or empty",
                    "Provide at least one root GeoNode to convert");
            }

            // Capacity is the input count; null entries skipped below can leave the result shorter
            // than the input.
            List<GameObject> results = new List<GameObject>(p_roots.Count);

            // Create shared material cache across all roots
            Dictionary<GeoMaterial, Material> materialCache = GeoNodeConverter.CreateMaterialMap();

            // One material cache serves every root, so a GeoMaterial referenced from two roots
            // maps to one Unity Material. Destroying that Material affects objects under both
            // roots.
            foreach (GeoNode root in p_roots)
            {
                if (root == null)
                {
                    // A null root is logged and skipped rather than thrown, so one bad entry does
                    // not abort converting the others.
                    Debug.LogWarning("[EvteTix] Skipped null entry in GeoNode roots list");
                    continue;
                }

                GameObject go = GeoNodeConverter.GeoNodeToGameObject(root, materialCache, p_shaderSelector);
                results.Add(go);
            }

            // Reached only when every entry was null; the list was non-empty, so this separates
            // "all null" from "nothing given".
            if (results.Count == 0)
            {
                throw new ConversionException("No valid GeoNodes to convert", (System.Collections.Generic.IReadOnlyList<string>)null);
            }

            return results;
        }

        #endregion

        #region Async Variants

        /// <summary>
        /// Asynchronously imports a GLB file and returns a single <see cref="GameObject"/>.
        /// </summary>
        /// <param name="p_path">Path to the GLB file.</param>
        /// <param name="p_cancellationToken">Optional token to cancel the operation.</param>
        /// <returns>The root <see cref="GameObject"/>, or a combined group if multiple roots exist.</returns>
        public static Task<GameObject> ImportFromGlbAsync(
            string p_path,
            CancellationToken p_cancellationToken = default)
        {
            // Options, shader selector and progress all take defaults; only the token is passed
            // through.
            return ImportFromGlbAsync(p_path, new ImportOptions(), null, null, p_cancellationToken);
        }

        /// <summary>
        /// Asynchronously imports a GLB file with progress reporting and returns a single <see cref="GameObject"/>.
        /// </summary>
        /// <param name="p_path">Path to the GLB file.</param>
        /// <param name="p_progress">Optional progress reporter.</param>
        /// <param name="p_cancellationToken">Optional token to cancel the operation.</param>
        /// <returns>The root <see cref="GameObject"/>, or a combined group if multiple roots exist.</returns>
        public static Task<GameObject> ImportFromGlbAsync(
            string p_path,
            IProgress<ImportProgress> p_progress,
            CancellationToken p_cancellationToken = default)
        {
            return ImportFromGlbAsync(p_path, new ImportOptions(), null, p_progress, p_cancellationToken);
        }

        /// <summary>
        /// Asynchronously imports a GLB file with custom options and optional progress reporting.
        /// </summary>
        /// <param name="p_path">Path to the GLB file.</param>
        /// <param name="p_options">Import configuration options.</param>
        /// <param name="p_progress">Optional progress reporter.</param>
        /// <param name="p_cancellationToken">Optional token to cancel the operation.</param>
        /// <returns>The root <see cref="GameObject"/>, or a combined group if multiple roots exist.</returns>
        public static Task<GameObject> ImportFromGlbAsync(
            string p_path,
            ImportOptions p_options,
            IProgress<ImportProgress> p_progress = null,
            CancellationToken p_cancellationToken = default)
        {
            return ImportFromGlbAsync(p_path, p_options, null, p_progress, p_cancellationToken);
        }

        /// <summary>
        /// Asynchronously imports a GLB file with custom options, shader selection, and optional progress reporting.
        /// </summary>
        /// <param name="p_path">Path to the GLB file.</param>
        /// <param name="p_options">Import configuration options.</param>
        /// <param name="p_shaderSelector">Optional shader selector per <see cref="GeoMaterial"/> for shader override.</param>
        /// <param name="p_progress">Optional progress reporter.</param>
        /// <param name="p_cancellationToken">Optional token to cancel the operation.</param>
        /// <returns>The root <see cref="GameObject"/>, or a combined group if multiple roots exist.</returns>
        public static async Task<GameObject> ImportFromGlbAsync(
            string p_path,
            ImportOptions p_options,
            Func<GeoMaterial, Shader> p_shaderSelector,
            IProgress<ImportProgress> p_progress = null,
            CancellationToken p_cancellationToken = default)
        {
            // Unlike the synchronous path, this goes through the async converter, which also gets
            // the progress reporter and the token.
            List<GameObject> roots = await ImportRootsFromGlbAsync(p_path, p_options, p_shaderSelector, p_progress, p_cancellationToken);

            // This grouping mirrors the synchronous overload. It runs after the await, so it
            // relies on being resumed on a thread where creating GameObjects is allowed.
            if (roots.Count == 1)
            {
                return roots[0];
            }

            // Combine multiple roots under a single parent
            GameObject group = new GameObject(Path.GetFileNameWithoutExtension(p_path));
            foreach (GameObject root in roots)
            {
                // Local transforms are kept, matching the synchronous combine step.
                root.transform.SetParent(group.transform, false);
            }
            return group;
        }

        /// <summary>
        /// Asynchronously imports a GLB file and returns all root <see cref="GameObject"/>s.
        /// </summary>
        /// <param name="p_path">Path to the GLB file.</param>
        /// <param name="p_cancellationToken">Optional token to cancel the operation.</param>
        /// <returns>List of root GameObjects in their original order.</returns>
        public static Task<List<GameObject>> ImportRootsFromGlbAsync(
            string p_path,
            CancellationToken p_cancellationToken = default)
        {
            // A fresh ImportOptions is created per call, so the options null check further down
            // never fires from this overload.
            return ImportRootsFromGlbAsync(p_path, new ImportOptions(), null, null, p_cancellationToken);
        }

        /// <summary>
        /// Asynchronously imports a GLB file with custom options and returns all root <see cref="GameObject"/>s.
        /// </summary>
        /// <param name="p_path">Path to the GLB file.</param>
        /// <param name="p_options">Import configuration options.</param>
        /// <param name="p_progress">Optional progress reporter.</param>
        /// <param name="p_cancellationToken">Optional token to cancel the operation.</param>
        /// <returns>List of root GameObjects in their original order.</returns>
        public static Task<List<GameObject>> ImportRootsFromGlbAsync(
            string p_path,
            ImportOptions p_options,
            IProgress<ImportProgress> p_progress = null,
            CancellationToken p_cancellationToken = default)
        {
            // Passes a null shader selector to the full overload.
            return ImportRootsFromGlbAsync(p_path, p_options, null, p_progress, p_cancellationToken);
        }

        /// <summary>
        /// Asynchronously imports a GLB file with custom options, shader selection, and optional progress reporting.
        /// </summary>
        /// <param name="p_path">Path to the GLB file.</param>
        /// <param name="p_options">Import configuration options.</param>
        /// <param name="p_shaderSelector">Optional shader selector per <see cref="GeoMaterial"/> for shader override.</param>
        /// <param name="p_progress">Optional progress reporter.</param>
        /// <param name="p_cancellationToken">Optional token to cancel the operation.</param>
        /// <returns>List of root GameObjects in their original order.</returns>
        public static async Task<List<GameObject>> ImportRootsFromGlbAsync(
            string p_path,
            ImportOptions p_options,
            Func<GeoMaterial, Shader> p_shaderSelector = null,
            IProgress<ImportProgress> p_progress = null,
            CancellationToken p_cancellationToken = default)
        {
            // Only the path is checked here; a null options value is caught one level down by
            // ImportToGeoNodesAsync.
            if (string.IsNullOrEmpty(p_path))
            {
                throw new ConversionException(
                    "Input path is null or empty",
                    "Provide a valid .glb file path");
            }

            // The GeoNode stage reports 0 and 0.5; the converter gets the same reporter and is
            // expected to cover the remaining range.
            List<GeoNode> geoNodes = await ImportToGeoNodesAsync(p_path, p_options, p_progress, p_cancellationToken);
            // The same token reaches both stages, so cancellation can stop either the parse or the
            // conversion.
            return await GeoNodeConverterAsync.GeoNodesToGameObjectsAsync(geoNodes, p_shaderSelector, p_progress, p_cancellationToken);
        }

        /// <summary>
        /// Asynchronously imports a GLB file and returns raw <see cref="GeoNode"/> roots.
        /// </summary>
        /// <param name="p_path">Path to the GLB file.</param>
        /// <param name="p_cancellationToken">Optional token to cancel the operation.</param>
        /// <returns>List of root-level GeoNodes.</returns>
        public static Task<List<GeoNode>> ImportToGeoNodesAsync(
            string p_path,
            CancellationToken p_cancellationToken = default)
        {
            return ImportToGeoNodesAsync(p_path, new ImportOptions(), null, p_cancellationToken);
        }

        /// <summary>
        /// Asynchronously imports a GLB file with custom options and returns raw <see cref="GeoNode"/> roots.
        /// </summary>
        /// <param name="p_path">Path to the GLB file.</param>
        /// <param name="p_options">Import configuration options.</param>
        /// <param name="p_progress">Optional progress reporter.</param>
        /// <param name="p_cancellationToken">Optional token to cancel the operation.</param>
        /// <returns>List of root-level GeoNodes.</returns>
        /// <exception cref="ConversionException">Path is null/empty, options null, or import fails.</exception>
        public static async Task<List<GeoNode>> ImportToGeoNodesAsync(
            string p_path,
            ImportOptions p_options,
            IProgress<ImportProgress> p_progress = null,
            CancellationToken p_cancellationToken = default)
        {
            // The checks run before any await, so invalid arguments fail before any background
            // work starts.
            if (string.IsNullOrEmpty(p_path))
            {
                throw new ConversionException(
                    "Input path is null or empty",
                    "Provide a valid .glb file path");
            }

            if (p_options == null)
            {
                throw new ConversionException("ImportOptions is null", "Provide valid import options");
            }

            // Progress 0 is reported on the calling thread before the background work, so a
            // reporter sees the start even if parsing fails at once.
            p_progress?.Report(new ImportProgress { NormalizedProgress = 0f });

            // Parsing runs on a thread-pool thread. Because the lambda only builds GeoNodes and
            // touches no Unity objects, it can run off the main thread.
            List<GeoNode> geoNodes = await Task.Run(() =>
            {
                // The token is checked only once, before parsing starts; once GlbImporter.Import
                // is running, cancellation does not interrupt it. Passing the token to Task.Run
                // also keeps the task from starting if it is already cancelled.
                p_cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    return GlbImporter.Import(p_path, p_options);
                }
                catch (ConversionException)
                {
                    // OperationCanceledException is not a ConversionException, but it is thrown
                    // before this try block, so it reaches the caller unwrapped as a cancellation.
                    throw;
                }
                catch (Exception ex)
                {
                    // Same wrapping as the synchronous path, so the sync and async callers see the
                    // same exception type for a failed import.
                    throw new ConversionException($"GLB import failed: {ex.Message}", ex);
                }
            }, p_cancellationToken);

            // Half of the total range is credited to parsing alone. For example, a reporter
            // showing percent would read 50 here, no matter how long each stage actually took.
            p_progress?.Report(new ImportProgress { NormalizedProgress = 0.5f });
            return geoNodes;
        }

        #endregion
    }
}
