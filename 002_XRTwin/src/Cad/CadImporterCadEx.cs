/*
 * Imports CAD and mesh files into Unity through one of two importers, a CadexModelImporter or an
 * FbxModelImporter, and republishes their progress and results as events on the context that built
 * the instance. A caller sets the file through OpenConfigurationDialog or FileFullName, which also
 * decides whether the FBX importer can read that extension; values accepted in the dialog are
 * copied into one shared CadexSettings. Import picks the importer, pushes those settings onto it
 * and starts it, remembering it as the current importer for Cancel and for reading properties.
 * Success and failure callbacks are posted back, store the result or error, post-process the
 * loaded meshes and raise ImportEnded or ImportFailed.
 */
using System;
using System.ComponentModel;
using AsyncOperation = System.ComponentModel.AsyncOperation;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using cadex;
using GARTATRO.CadEx;
using GARTATRO.CadEx.ApplicationFramework;
using GARTATRO.CadEx.Data;
using GARTATRO.CadEx.Exception;
using GARTATRO.CadExchanger.Importer;
using GARTATRO.CadExchanger.Reader;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.DesignSystem.Runtime;
using GARTATRO.RuntimeEditor.Window.Utilities;
using System.Linq;
using CadEx = GARTATRO.CadEx;
using Exception = GARTATRO.CadEx.Exception;
using XRTwin.Utilities;
using XRTwin.UI;
using Task = System.Threading.Tasks.Task;

namespace XRTwin.Cad
{
    public class CadImporterCadEx : ICadImporter
    {
        public bool                                                                                     RequireConfiguration => true;
        public string[]                                                                                 SupportedFormats     { get; }
        /// <summary>
        /// Setting the path rebuilds m_fileInfo and re-evaluates CanUseAlternativeImporter for the
        /// new extension.
        /// </summary>
        public string                                                                                   FileFullName         { get => m_fileInfo?.FullName;
                                                                                                                               set
                                                                                                                               {
                                                                                                                                   m_fileInfo = new FileInfo(value);
                                                                                                                                   UpdateAlternativeImporterSupport(FileExtention);
                                                                                                                               } }
        public bool                                                                                     CanUseAlternativeImporter => m_canUseAlternativeImporter;
        /// <summary>
        /// Lower-cased and with its leading dot, e.g. "Part.STEP" gives ".step"; empty when no file
        /// has been set.
        /// </summary>
        public string                                                                                   FileExtention        => m_fileInfo?.Extension.ToLower() ?? string.Empty;
        public CadexSettings                                                                            Settings             => m_settings;
        /// <summary>
        /// Reports the setting, not whether Properties has been filled by an import.
        /// </summary>
        public bool                                                                                     HasPropertiesData    => m_settings.ReadProperties;
        /// <summary>
        /// Taken from the current importer only after a successful import.
        /// </summary>
        public Dictionary<int, PropertiesData>                                                          Properties           { get; private set; }
        public string[]                                                                                 FileFilters          { get; } =
            { "CAD files (CATIA, DWG, PTC Creo, Siemens NX, Solid Edge, Solidworks, 3DXML, IAM, IPT)| *.cgr;*.CATPart;*.CATProduct;*.dwg;*.prt;*.asm;*.prt.*;*.asm.*;*.par;*.psm;*.sldprt;*.sldasm;*.3dxml;*.iam;*.ipt;",
              "Mesh files (3D PDF, 3DS, 3MF, Collada, DXF, FBX, IFC, IGES, JT, OBJ, PLY, PRC, Rhino, STEP, STL, U3D, VRML, X3D)|*.pdf;*.3ds;*.3mf;*.3dm;*.sat;*.sab;*.brep;*.xml;*.cdx;*.dae;*.dxf;*.fbx;*.ifc;*.igs;*.iges;*.jt;*.obj;*.x_t;*.x_b;*.xmt_txt;*.xmp_bin;*.xmp_txt;*.xmp_bin;*.stp;*.step;*.stl;*.wrl;*.x3d;*.u3d;*.rvt;*.prc;*.ply;" };

        public event Action                                                                             ImportCadStarted;
        /// <summary>
        /// Raised after a successful import with the success flag, the held error message and
        /// details, and the import result.
        /// </summary>
        public event Action<bool, string, string, GARTATRO.CadEx.Data.ImportResult>                           ImportEnded;
        public event Action<bool, string, string, GARTATRO.CadEx.Data.ImportResult>                           ImportFailed;
        public event Action<float>                                                                      ProgressUpdated;

        /// <summary>
        /// Both importers get the same defaults and the same callbacks; Import chooses which one
        /// runs.
        /// </summary>
        readonly CadexModelImporter<RuntimeCreator, RuntimeInitializer> m_mainCadImporter;
        readonly FbxModelImporter                                       m_alternativeCadImporter;

        /// <summary>
        /// Indexed by CadexSettings.Quality, so 0, 1 and 2 mean LOW, MEDIUM and HIGH.
        /// </summary>
        readonly MeshQuality[]                                          m_qualities;

        /// <summary>
        /// Importer running the current import; set by Import and cleared in its success or failure
        /// callback, so Cancel and the Properties read rely on it only in between.
        /// </summary>
        IModelImporter                                                  m_currentImporter;


        bool                                                            m_importSuccessFlag;
        /// <summary>
        /// Recomputed whenever FileFullName is set.
        /// </summary>
        bool                                                            m_canUseAlternativeImporter;
        readonly AsyncOperation                                         m_operation;

        readonly Shader                                                 m_standardShader;
        readonly Shader                                                 m_transparentShader;
        readonly XRApplication                                          m_application;

        /// <summary>
        /// Passed to the window manager to create the settings dialog.
        /// </summary>
        readonly String                                                 m_cadCmd;

        CadexSettings                                                   m_settings;

        FileInfo                                                        m_fileInfo;
        ImportResult                                                    m_cadImportResult;
        /// <summary>
        /// Starts as an empty response so the notification methods can read Message and
        /// AdditionalInfos before any failure; only failures replace it.
        /// </summary>
        Exception.ExceptionResponse                                     m_exceptionHolder;

        public CadImporterCadEx(Shader p_standardShader, Shader p_transparentShader, XRApplication p_application, string p_cadCmd)
        {
            // Shaders are stored before InitModelImporter, which assigns m_standardShader to both
            // importers.
            m_standardShader              = p_standardShader;
            m_transparentShader           = p_transparentShader;
            m_application                 = p_application;
            m_cadCmd                      = p_cadCmd;
            m_exceptionHolder             = new Exception.ExceptionResponse(string.Empty);

            // Created before the importers are wired because their progress callbacks post through
            // it; it binds to the constructing thread's SynchronizationContext.
            m_operation                   = AsyncOperationManager.CreateOperation(null);

            m_mainCadImporter             = new CadexModelImporter<RuntimeCreator, RuntimeInitializer>();
            m_alternativeCadImporter      = new FbxModelImporter();
            InitModelImporter(m_mainCadImporter);
            InitModelImporter(m_alternativeCadImporter);

            // Built after InitModelImporter so the settings start from the values it just set,
            // such as Z-up and merged triangle sets, with the alternative loader switched on.
            m_settings                    = BuildExchangeSettingsFrom(m_mainCadImporter);
            m_qualities                   = new MeshQuality[]{ MeshQuality.LOW, MeshQuality.MEDIUM, MeshQuality.HIGH };
            SupportedFormats              = ReaderFactory.GetSupportedFormats();
        }

        /// <summary>
        /// Only the argument is lower-cased before it is looked up in ReaderFactory's extension
        /// list.
        /// </summary>
        public bool CanHandleExt(string p_ext) => ReaderFactory.GetSupportedExtensions().Contains(p_ext.ToLower());

        public void OpenConfigurationDialog(string p_fileFullName, Action p_onAccepted, Action p_onRejected)
        {
            // Set first so the dialog's Init sees the file's extension and whether the alternative
            // importer applies.
            FileFullName = p_fileFullName;

            var l_dialog                  = m_application.WindowManager.CreateDialogWindow(m_cadCmd);
            l_dialog.HeaderText           = "Import settings";
            var l_importDialog            = l_dialog.GetDialogContent<CadImporterCadexDialog>().FirstOrDefault();
            l_importDialog.Init(this);

            // Dialog values are copied into m_settings before the caller's callback runs, so an
            // Import started from p_onAccepted uses them.
            l_importDialog.Accepted       += (p_dialog) =>
            {
                ApplySettingsFromDialog(l_importDialog);
                p_onAccepted?.Invoke();
            };

            l_importDialog.Rejected       += (p_dialog) =>
            {
                p_onRejected?.Invoke();
            };
        }

        public void Import(string p_filepath)
        {
            // Reset so that a success from an earlier import is not reported for this one.
            m_importSuccessFlag     = false;

            // Posted rather than raised directly, so listeners get it on the captured context.
            m_operation.Post((p_state) =>
            {
                ImportCadStarted?.Invoke();
            }, EventArgs.Empty);

            // DWG files are read as an assembly; every other extension is read as mesh data.
            ImportData l_importData  = ImportData.MESH;
            if (Path.GetExtension(p_filepath).EndsWith(".dwg"))
            {
                l_importData         = ImportData.ASSEMBLY;
            }

            IModelImporter l_importer = m_mainCadImporter;
            // The FBX importer is used only when the settings ask for it and the current file's
            // extension is one it supports; otherwise the main importer runs.
            if (m_settings.UseAlternativeLoader && m_canUseAlternativeImporter)
            {
                l_importer             = m_alternativeCadImporter;
            }

            m_currentImporter          = l_importer;

            // Settings are applied just before each import, so dialog changes take effect on the
            // next Import.
            ApplySettings(l_importer);
            l_importer.Import(p_filepath, l_importData);
        }

        void ApplySettingsFromDialog(CadImporterCadexDialog p_dialog)
        {
            // MergeVertices and ReadProperties are not in the dialog and keep their current
            // values.
            m_settings.Quality                   = p_dialog.Quality;
            m_settings.ScaleFactor               = p_dialog.ScaleFactor;
            m_settings.UseAlternativeLoader      = p_dialog.UseAlternativeLoader;
            m_settings.IsZUp                     = p_dialog.IsZUp;
            m_settings.MergeTriangleSets         = p_dialog.MergeTriangleSets;
            m_settings.UsePolyRepresentation     = p_dialog.UsePolyRepresentation;
        }

        public void UpdateAlternativeImporterSupport(string p_extension)
        {
            // Uses a substring test on each lower-cased format string, so an extension matches any
            // entry that contains it.
            m_canUseAlternativeImporter = m_alternativeCadImporter.SupportedFormats.Any(x => x.ToLower().Contains(p_extension));
        }

        public void Cancel()
        {
            m_currentImporter.CancelImport();
        }

        public string[] GetMeshQualityList()
        {
            return m_qualities.Select((MeshQuality p_quality) =>
                                      {
                                          string l_value = p_quality.ToString();
                                          // Turns an enum name into title case, e.g. MEDIUM
                                          // becomes "Medium".
                                          return l_value[0] + l_value.Substring(1).ToLower();
                                      }).ToArray();
        }

        /// <summary>
        /// Position of the main importer's quality in m_qualities, e.g. 1 for MEDIUM after
        /// construction, or -1 if it is none of the three.
        /// </summary>
        public int GetMeshQuality() => Array.IndexOf(m_qualities, m_mainCadImporter.MeshQuality);

        CadexSettings BuildExchangeSettingsFrom(IModelImporter p_importer)
        {
            return new CadexSettings {
                UseAlternativeLoader     = true,
                ScaleFactor              = p_importer.ScaleFactor,
                IsZUp                    = p_importer.IsZup,
                MergeVertices            = p_importer.MergeVertices,
                MergeTriangleSets        = p_importer.MergeTriangleSets,
                UsePolyRepresentation    = p_importer.UsePolyRepresentation,
                ReadProperties           = p_importer.ReadProperties
            };
        }

        void InitModelImporter(IModelImporter p_importer)
        {
            p_importer.IsZup                 = true;
            p_importer.MeshQuality           = MeshQuality.MEDIUM;
            p_importer.MergeTriangleSets     = true;
            p_importer.UsePolyRepresentation = false;
            p_importer.CreateLODs            = false;
            p_importer.ReadProperties        = true;
            p_importer.SubprocessMode        = true;
            p_importer.ModelShader           = m_standardShader;

            p_importer.TrackProgress((float p_progress) =>
            {
                // Importer percent becomes a 0–1 fraction, e.g. 80 becomes 0.8.
                OnProgressUpdated(p_progress / 100f);
            });

            p_importer.ImportSucceed += OnImportSucced;
            p_importer.ImportFailed  += OnImportFail;

        }

        void ApplySettings(IModelImporter p_importer)
        {
            p_importer.ScaleFactor           = m_settings.ScaleFactor;
            p_importer.IsZup                 = m_settings.IsZUp;
            p_importer.MergeVertices         = m_settings.MergeVertices;
            p_importer.MergeTriangleSets     = m_settings.MergeTriangleSets;
            p_importer.UsePolyRepresentation = m_settings.UsePolyRepresentation;
            p_importer.ReadProperties        = m_settings.ReadProperties;
            // m_settings.Quality must be 0, 1 or 2; any other value throws here.
            p_importer.MeshQuality           = m_qualities[m_settings.Quality];
        }

        void OnImportSucced(ImportResult p_result)
        {
            // Runs on the captured context; the result is stored before PostLoadModel uses it, and
            // Properties is read before m_currentImporter is cleared.
            m_operation.Post((p_state) =>
            {
                m_importSuccessFlag     = true;
                m_cadImportResult       = p_result;
                Properties              = m_currentImporter.Properties;

                PostLoadModel();
                NotifyImportEnded();

                m_currentImporter       = null;

            }, EventArgs.Empty);
        }

        void OnImportFail(Exception.ExceptionResponse p_response)
        {
            m_operation.Post((p_state) =>
            {
                m_importSuccessFlag = false;
                // Kept so the notification can report the failure's message and details.
                m_exceptionHolder   = p_response;
                NotifyImportFailed();

                m_currentImporter   = null;

            }, EventArgs.Empty);
        }

        void NotifyImportEnded()
        {
            m_operation.Post((p_state) =>
            {
                // The message and details come from m_exceptionHolder, which only failures
                // overwrite.
                ImportEnded?.Invoke(m_importSuccessFlag, m_exceptionHolder.Message, m_exceptionHolder.AdditionalInfos, m_cadImportResult);

            }, EventArgs.Empty);
        }

        void NotifyImportFailed()
        {
            m_operation.Post((p_state) =>
            {
                ImportFailed?.Invoke(m_importSuccessFlag, m_exceptionHolder.Message, m_exceptionHolder.AdditionalInfos, m_cadImportResult);

            }, EventArgs.Empty);
        }

        void OnProgressUpdated(float p_value)
        {
            m_operation.Post((p_state) =>
            {
                ProgressUpdated?.Invoke(p_value);

            }, EventArgs.Empty);
        }

        void PostLoadModel()
        {
            // Only results that carry mesh data get colliders and shader changes.
            if (m_cadImportResult.HasData(CadEx.Data.ImportData.MESH))
            {
                // Adds a mesh collider for the MeshFilters found across the whole model hierarchy.
                InteractionUtils.CreateMeshCollider(m_cadImportResult.model.GetComponentsInChildren<MeshFilter>());

                var l_renderers      = m_cadImportResult.model.GetComponentsInChildren<MeshRenderer>();
                foreach (var l_mr in l_renderers)
                {
                    // sharedMaterials are the material assets themselves, so a shader change
                    // applies to every renderer using that material, and a material met again is
                    // simply set again.
                    var l_materials  = l_mr.sharedMaterials;
                    foreach (var l_material in l_materials)
                    {
                        // A material whose colour alpha is below 1, e.g. 0.5, switches to the
                        // transparent shader; fully opaque ones are left unchanged.
                        if (l_material.color.a < 1)
                        {
                            l_material.shader = m_transparentShader;
                        }
                    }
                }
            }
        }
    }
}
