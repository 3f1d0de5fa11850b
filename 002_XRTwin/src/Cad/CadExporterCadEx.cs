/*
 * Wraps a ModelExporter so a Unity GameObject can be written to a CAD or mesh file, and turns its
 * callbacks into this class's start, progress and end events. Export clears the last error, raises
 * ExportCadStarted and hands the object and path to the exporter. The exporter's success, failure
 * and progress callbacks are each posted through one AsyncOperation captured at construction, so
 * handlers run on the synchronization context that created the instance. On completion the outcome
 * and any error response are stored, progress is cleared, and ExportCadEnded is raised with a
 * ResourceError when the export failed.
 */
using System;
using System.ComponentModel;
using AsyncOperation = System.ComponentModel.AsyncOperation;
using UnityEngine;
using cadex;
using GARTATRO.CadEx.ApplicationFramework;
using GARTATRO.CadEx.Data;
using GARTATRO.CadEx.Exception;
using GARTATRO.CadExchanger;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.DesignSystem.Runtime;
using GARTATRO.RuntimeEditor.Window.Utilities;
using XRTwin.Data;
using CadEx = GARTATRO.CadEx;
using Exception = GARTATRO.CadEx.Exception;

namespace XRTwin.Cad
{
    public class CadExporterCadEx : ICadExporter
    {
        readonly ModelExporter m_cadExporter;

        /// <summary>
        /// Error from the latest failed export; set to null at the start of each Export, so a
        /// failure that carries no response is reported as "Unknown error".
        /// </summary>
        Exception.ExceptionResponse m_exceptionResponse;
        /// <summary>
        /// Written inside the posted success or failure callback just before NotifyEndExport reads
        /// it.
        /// </summary>
        bool m_exportSuccessFlag;
        /// <summary>
        /// Binds to the SynchronizationContext current at construction; every callback and event in
        /// this class is posted through it.
        /// </summary>
        readonly AsyncOperation m_operation;

        public CadexSettings Settings { get; set; }
        /// <summary>
        /// Each entry is "label|pattern;pattern", the file-dialog filter form; SupportedExtensions
        /// lists the same extensions with their dots.
        /// </summary>
        public string[] FileFilters { get; } = { "3D PDF|*.pdf",
                                                "ACIS|*.sat;*.sab",
                                                "Collada|*.dae",
                                                "DXF|*.dxf",
                                                "FBX|*.fbx",
                                                "IFC|*.ifc",
                                                "IGES|*.igs;*.iges",
                                                "JT|*.jt",
                                                "OBJ|*.obj",
                                                "PARASOLID|*.x_t;*.x_b;*.xmt_txt;*.xmp_bin;*.xmp_bin",
                                                "RHINO|*.3dm",
                                                "STEP|*.stp;*.step",
                                                "STL|*.stl",
                                                "U3D|*.u3d",
                                                "USD|*.usd;*.usda;*.usdc;*.usdz",
                                                "VRML|*.wrl",
                                                "X3D|*.x3d" };

        public string[] SupportedExtensions { get; } = { ".pdf",
                                                         ".sat", ".sab",
                                                         ".dae",
                                                         ".dxf",
                                                         ".fbx",
                                                         ".ifc",
                                                         ".igs", ".iges",
                                                         ".jt",
                                                         ".obj",
                                                         ".x_t", ".x_b", ".xmt_txt", ".xmp_bin", ".xmp_bin",
                                                         ".3dm",
                                                         ".stp", ".step",
                                                         ".stl",
                                                         ".u3d",
                                                         ".usd", ".usda", ".usdc", ".usdz",
                                                         ".wrl",
                                                         ".x3d" };


        public event Action ExportCadStarted;
        public event Action<bool, ResourceError?> ExportCadEnded;
        public event Action<float> ProgressUpdated;

        //--------------------------------------------------
        public CadExporterCadEx()
        {
            // CreateOperation(null) captures the current SynchronizationContext, so the instance
            // must be built on the thread that should receive the events.
            m_operation = AsyncOperationManager.CreateOperation(null);
            m_cadExporter = new ModelExporter();
            Settings = new CadexSettings();
            // Settings start from the exporter's own defaults; IsLeftHanded is the inverse of
            // AdaptToRightHanded, so adapting to right-handed reads as false.
            Settings.ScaleFactor = m_cadExporter.ScaleFactor;
            Settings.IsLeftHanded = !m_cadExporter.AdaptToRightHanded;

            // The exported model is not used; only the outcome is recorded, on the captured
            // context.
            m_cadExporter.ExportSucceed += (ModelData_Model p_model) =>
            {
                m_operation.Post((p_state) =>
                {
                    m_exportSuccessFlag = true;
                    NotifyEndExport();

                }, EventArgs.Empty);

            };

            m_cadExporter.ExportFailed += (ExceptionResponse p_error) =>
            {
                m_operation.Post((p_state) =>
                {
                    m_exportSuccessFlag = false;
                    m_exceptionResponse = p_error;
                    NotifyEndExport();

                }, EventArgs.Empty);

            };

            // The exporter reports percent; dividing by 100 gives a 0–1 fraction, e.g. 45 becomes
            // 0.45.
            m_cadExporter.TrackProgress((float p_progress) =>
            {
                OnProgressUpdated(p_progress / 100f);
            });
        }

        //--------------------------------------------------
        public void Export(GameObject p_gameobject, string p_filepath)
        {
            // Cleared so that an error from an earlier export cannot show up in this export's
            // result.
            m_exceptionResponse = null;
            ExportCadStarted?.Invoke();
            m_cadExporter.Export(p_gameobject, p_filepath);
        }

        //--------------------------------------------------
        public void Cancel()
        {
            m_cadExporter.CancelExport();
        }

        void NotifyEndExport()
        {
            // Progress tracking is reset before the result is reported.
            m_cadExporter.ClearProgress();

            ResourceError? l_error = null;
            if (!m_exportSuccessFlag)
            {
                // Built only on failure; the message and details fall back to "Unknown error" and
                // an empty string when no response was stored.
                l_error = new ResourceError()
                {
                    title = "CAD Export failed",
                    message = m_exceptionResponse != null ? m_exceptionResponse.Message : "Unknown error",
                    contents = m_exceptionResponse != null ? m_exceptionResponse.AdditionalInfos : string.Empty
                };
            }

            // The error is computed now, but the event is posted again, so listeners receive it on
            // a later turn of the context, after this callback has returned.
            m_operation.Post((p_state) =>
            {
                ExportCadEnded?.Invoke(m_exportSuccessFlag, l_error);

            }, EventArgs.Empty);
        }


        void OnProgressUpdated(float p_value)
        {
            m_operation.Post((p_state) =>
            {
                ProgressUpdated?.Invoke(p_value);

            }, EventArgs.Empty);
        }
    }
}
