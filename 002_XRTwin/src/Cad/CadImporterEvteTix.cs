/*
 * Imports glTF and GLB files into the Unity scene through the EvteTix loader and reports the
 * outcome through events. Import creates a fresh cancellation source, raises ImportCadStarted,
 * awaits the asynchronous load, adds mesh colliders to the result, and then raises either
 * ImportEnded with the model or ImportFailed with a message. While loading, the loader calls
 * GetShaderFromMaterial to choose a shader for each material, and its progress reports are
 * forwarded as ProgressUpdated. Cancel acts on the source created by the most recent Import call.
 */
using GARTATRO.CadEx.Data;
using GARTATRO.CadEx.FileReader;
using EvteTix.Unity;
using EvteTix.GeoCore;
using EvteTix.IO;
using EvteTix.PMAT;
using EvteTix.Utils;
using System;
using System.Linq;
using System.Threading;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using XRTwin.Utilities;
using Cysharp.Threading.Tasks;
using Battlehub.RTEditor;
using TMPro;
using UnityEngine.UI;
using Task = System.Threading.Tasks.Task;

namespace XRTwin.Cad
{
    public class CadImporterEvteTix : ICadImporter
    {
        readonly Shader m_standardShader;
        readonly Shader m_transparentShader;

        CancellationTokenSource m_cancellationSource;

        // Supported extension (with .)
        static readonly string[] SUPPORTED_EXTENSIONS = new[] { ".gltf", ".glb" };

        /// <inheritdoc />
        public string[] SupportedFormats
        {
            // Turns each extension into a wildcard pattern, for example ".glb" becomes "*.glb".
            get { return SUPPORTED_EXTENSIONS.Select(p_ext => "*" + p_ext).ToArray(); }
        }

        /// <inheritdoc />
        public string[] FileFilters { get; } = new string[]
        {
                "GlTF|*.glTF;", "GLB|*.glb;"
        };

        /// <inheritdoc />
        public bool RequireConfiguration
        {
            // No options are needed, which is why OpenConfigurationDialog accepts straight away.
            get { return false; }
        }

        /// <inheritdoc />
        public bool HasPropertiesData
        {
            get { return false; }
        }

        /// <summary>
        /// CadImporterEvteTix constructor.
        /// </summary>
        /// <param name="p_standardShader">Shader for standard Unity materials.</param>
        /// <param name="p_transparentShader">Shader for transparent Unity materials.</param>
        public CadImporterEvteTix(Shader p_standardShader, Shader p_transparentShader)
        {
            m_standardShader = p_standardShader;
            m_transparentShader = p_transparentShader;
        }

        /// <inheritdoc />
        public bool CanHandleExt(string p_ext)
        {
            // The extension is lowercased before the lookup, so ".GLB" matches, but it must
            // include the leading dot: "glb" alone does not match.
            return SUPPORTED_EXTENSIONS.Contains(p_ext.ToLower());
        }

        /// <inheritdoc />
        public void OpenConfigurationDialog(string p_fileFullName, Action p_onAccepted, Action p_onRejected)
        {
            // No dialog is shown; the accept callback runs at once so the caller can go on to
            // Import.
            p_onAccepted?.Invoke();
        }

        /// <inheritdoc />
        public event Action ImportCadStarted;

        /// <inheritdoc />
        public async void Import(string p_filepath)
        {
            // Each call replaces the previous source, so Cancel only affects the latest import.
            m_cancellationSource = new CancellationTokenSource();

            // Call events
            ImportCadStarted?.Invoke();

            // Progress<T> captures the current synchronization context when it is created, so
            // OnImportProgress runs on the calling thread, normally Unity's main thread.
            var progress = new Progress<ImportProgress>(OnImportProgress);

            GameObject resultModel = null;
            try
            {
                // GetShaderFromMaterial is passed as the loader's shader selector; the token lets
                // Cancel stop the load.
                resultModel = await GlbImportUtils.ImportFromGlbAsync(p_filepath, new ImportOptions(), GetShaderFromMaterial, progress, m_cancellationSource.Token);

                // Colliders are added to every child mesh so the imported model can take part in
                // scene interaction.
                InteractionUtils.CreateMeshCollider(resultModel.GetComponentsInChildren<MeshFilter>());
            }
            catch(ConversionException)
            {
                // The conversion failure is caught first because it is more specific and gets its
                // own fixed message.
                ImportFailed?.Invoke(false, "Conversion exception", "Failed to read file", new ImportResult(ImportData.Zero));
                return;
            }
            catch (Exception e)
            {
                // Any other error, including a cancellation, ends up here with the exception's own
                // message.
                ImportFailed?.Invoke(false, e.Message, string.Empty, new ImportResult(ImportData.Zero));
                return;
            }

            if (resultModel != null)
            {
                var importResult = new ImportResult(ImportData.Model);
                importResult.model = resultModel;

                ImportEnded?.Invoke(true, string.Empty, string.Empty, importResult);
            }
            else
            {
                ImportFailed?.Invoke(false, "Unknown error", "Import generated no objects", new ImportResult(ImportData.Zero));
            }
        }

        /// <inheritdoc />
        public event Action<bool, string, string, ImportResult> ImportEnded;

        /// <inheritdoc />
        public event Action<bool, string, string, ImportResult> ImportFailed;


        /// <inheritdoc />
        public event Action<float> ProgressUpdated;

        /// <inheritdoc />
        public void Cancel()
        {
            m_cancellationSource.Cancel();
        }

        #region Private methods

        /// <summary>
        /// Chooses the shader from the alpha of the base colour: W = 0.5 gives the transparent
        /// shader, and W = 1 gives the standard one.
        /// </summary>
        private Shader GetShaderFromMaterial(GeoMaterial p_geoMat)
        {
            if (p_geoMat.BaseColorFactor.W < 1)
            {
                return m_transparentShader;
            }

            return m_standardShader;
        }

        /// <summary>
        /// Progress event handler.
        /// </summary>
        /// <param name="p_progress">Current progress of the import.</param>
        private void OnImportProgress(ImportProgress p_progress)
        {
            ProgressUpdated?.Invoke(p_progress.NormalizedProgress);
        }
        #endregion
    }
}
