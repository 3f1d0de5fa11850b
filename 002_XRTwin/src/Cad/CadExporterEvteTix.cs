/*
 * Shows an export settings dialog and, once the user accepts it, exports a GameObject to a glTF or
 * GLB file through GlbExportUtils, using options read from that dialog. The export runs
 * asynchronously. ExportCadStarted fires first, ProgressUpdated relays normalized progress, and
 * ExportCadEnded fires once at the end with either success or an error built from the caught
 * exception. During conversion the library calls GetExtensions and GetPhysics for each object,
 * attaching web service json and a joint description taken from that object's scene entity. Cancel
 * signals the token source of the latest export.
 */
using LS.CADExchanger.Runtime;
using EvteTix.GeoCore;
using EvteTix.IO;
using EvteTix.Unity;
using System;
using JetBrains.Annotations;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using XRTwin.Data;
using XRTwin.UI;

namespace XRTwin.Cad
{
    /// <summary>
    /// Exports a GameObject to glTF or GLB through EvteTix after the user confirms settings in a
    /// dialog. ExportCadEnded reports the outcome: true with a null error on success, false with an
    /// error otherwise.
    /// </summary>
    public class CadExporterEvteTix : ICadExporter
    {
        public event Action ExportCadStarted;
        public event Action<bool, ResourceError?> ExportCadEnded;
        public event Action<float> ProgressUpdated;
        /// <summary>
        /// Each filter pairs a label with a pattern, separated by a pipe, and covers the same two
        /// formats as SupportedExtensions.
        /// </summary>
        public string[] FileFilters { get; } = new [] { "GlTF|*.glTF", "GLB|*.glb" };
        public string[] SupportedExtensions { get; } = { ".glTF", ".glb" };

        private readonly XRApplication m_application;
        /// <summary>
        /// Each DoExport call creates a new source, so Cancel acts only on the most recent export.
        /// It is null before the first export, and Cancel then does nothing.
        /// </summary>
        private CancellationTokenSource m_cancellationSource;

        /// <summary>
        /// Key under which GetExtensions stores the json built by WebserviceExtensionBuilder.
        /// </summary>
        private const string WEBSERVICE_EXTENSION = "LS_XRTWIN_WEBSERVICE";

        public CadExporterEvteTix(XRApplication p_application)
        {
            m_application = p_application;
            m_cancellationSource = null;
        }

        /// <summary>
        /// Returns as soon as the dialog is wired. The export itself starts only from the Accepted
        /// handler, which keeps p_gameobject and p_filePath captured until the user confirms.
        /// </summary>
        public void Export(GameObject p_gameobject, string p_filePath)
        {
            var l_dialog = m_application.WindowManager.CreateDialogWindow("exportcad");
            l_dialog.HeaderText = "Export settings";

            var l_cadExporterEvteTixDialog = l_dialog.GetDialogContent<XRTwin.UI.CadExporterEvteTixDialog>().FirstOrDefault();
            l_cadExporterEvteTixDialog.Init();
            l_cadExporterEvteTixDialog.Accepted += (p_dialog)  =>
            {
                DoExport(p_gameobject, p_filePath, l_cadExporterEvteTixDialog);
            };
            // Rejecting the dialog does nothing, so neither ExportCadStarted nor ExportCadEnded
            // fires when the user dismisses it.
            l_cadExporterEvteTixDialog.Rejected += (p_dialog) => { };
        }

        public void Cancel()
        {
            m_cancellationSource?.Cancel();
        }

        /// <summary>
        /// Callers cannot await an async void method, so every outcome is reported through
        /// ExportCadEnded, and exceptions from the export are caught here.
        /// </summary>
        private async void DoExport(GameObject p_gameobject, string p_filePath,
            CadExporterEvteTixDialog p_dialog)
        {
            m_cancellationSource = new CancellationTokenSource();

            ExportCadStarted?.Invoke();
            var l_stopwatch = new Stopwatch();
            l_stopwatch.Start();
            try
            {
                // Progress<T> posts each report to the synchronization context captured at
                // construction, when one exists.
                var l_progress = new Progress<ExportProgress>(p_progress =>
                {
                    ProgressUpdated?.Invoke(p_progress.NormalizedProgress);
                });

                // Only .gltf is matched, and case is ignored: model.GLTF gives GLTF, while .glb or
                // any other extension gives GLB. Quantize is always on, and images are copied or
                // embedded.
                var l_exportOptions = new GlbExportOptions
                {
                    MeshoptCompression = p_dialog.MeshOpt,
                    MeshoptCompressionLevel = p_dialog.MeshOptLevel,
                    Quantize = true,
                    Format =
                        Path.GetExtension(p_filePath).ToLower() == ".gltf" ? ExportFormat.GLTF : ExportFormat.GLB,
                    ImageMode = ImageExportMode.CopyOrEmbed
                };

                var l_glbAlgoOptions = new GlbAlgoOptions
                {
                    Dedup = p_dialog.Dedup,
                    MergeByMaterials = p_dialog.MergeByMaterials,
                    InstanceDetection = p_dialog.InstanceDetection,
                    SceneFlattener = p_dialog.SceneFlattener,
                    SmallMeshRemover = p_dialog.SmallMeshRemover,
                    SmallMeshThreshold = p_dialog.SmallMeshRemoverMinDiag
                };

                // The library calls these providers while converting, and either one may return
                // null for an object that has no matching entity or data.
                var l_context = new GeoConversionContext
                {
                    ExtensionsProvider = GetExtensions,
                    PhysicsProvider = GetPhysics
                };

                // A cancelled token surfaces as an exception from this call. The catch below
                // reports it as a failed export carrying the exception message.
                await GlbExportUtils.ExportToGlbAsync(p_gameobject,
                    p_filePath, l_exportOptions, l_glbAlgoOptions, l_context, l_progress, m_cancellationSource.Token);
            }
            catch (Exception e)
            {
                // Only successful exports reach the timing log below. A failure reports the
                // exception message with empty contents.
                ResourceError l_resourceError = new ResourceError()
                {
                    title = "Export failed",
                    message = e.Message,
                    contents = string.Empty
                };
                ExportCadEnded?.Invoke(false, l_resourceError);
                return;
            }

            l_stopwatch.Stop();
            UnityEngine.Debug.Log($"Exported {p_filePath} in {l_stopwatch.ElapsedMilliseconds}ms");
            ExportCadEnded?.Invoke(true, null);
        }

        /// <summary>
        /// Returns null when the object has no scene entity or its entity has no web service
        /// behaviours. Otherwise returns a single-entry map from WEBSERVICE_EXTENSION to the json.
        /// </summary>
        [CanBeNull]
        private Dictionary<string, string> GetExtensions(GameObject p_object)
        {
            SceneEntity l_entity = this.m_application.DataModel.GetEntityFromObject(p_object);
            if (l_entity == null)
            {
                return null;
            }

            string l_json = WebserviceExtensionBuilder.BuildJson(l_entity);
            if (string.IsNullOrEmpty(l_json))
            {
                return null;
            }

            return new Dictionary<string, string> { { WEBSERVICE_EXTENSION, l_json } };
        }

        /// <summary>
        /// Returns null unless the object's entity has a physics behaviour. Otherwise it describes
        /// one joint whose connected node sits at the rigidbody center, is oriented by the
        /// rigidbody axis and has unit scale and a default definition.
        /// </summary>
        [CanBeNull]
        private GameObjectPhysics GetPhysics(GameObject p_object)
        {
            SceneEntity l_entity = this.m_application.DataModel.GetEntityFromObject(p_object);
            if (l_entity == null)
            {
                return null;
            }

            if (!l_entity.TryGetBehaviour(Feature.PHYSICS, out RigidbodyBehaviour l_rigidbody))
            {
                return null;
            }

            Vector3 l_worldPosition = l_rigidbody.m_center;
            Vector3 l_localJointAxis = l_rigidbody.m_axis;

            // Rotates the X axis onto the joint axis. For axis (0,1,0) that is 90 degrees about Z,
            // giving the quaternion (0, 0, 0.707, 0.707). A zero-length axis has no direction to
            // normalize, so identity is used.
            Quaternion l_rotation = l_localJointAxis.sqrMagnitude > Mathf.Epsilon
                ? Quaternion.FromToRotation(Vector3.right, l_localJointAxis.normalized)
                : Quaternion.identity;

            // Unity and System.Numerics quaternions share the x, y, z, w component order, so the
            // components are copied across directly.
            var connectedNode = new GeoConnectedNodeData
            {
                Translation = l_worldPosition.ToNumerics(),
                Rotation = new System.Numerics.Quaternion(l_rotation.x, l_rotation.y, l_rotation.z, l_rotation.w),
                Scale = System.Numerics.Vector3.One,
            };

            var jointSpec = new GameObjectJointSpec
            {
                ConnectedNode = connectedNode,
                Definition = new GeoPhysicsJointDefinition(),
            };

            return new GameObjectPhysics
            {
                Joint = jointSpec,
            };
        }
    }
}
