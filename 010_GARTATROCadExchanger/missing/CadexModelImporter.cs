// GARTATRO.CadEx.ApplicationFramework: the CAD Exchanger model importer XRTwin uses: reads a file
// with FileReader and builds objects with the creator TCreator, after the platform setup TInit.
using System;
using System.Collections.Generic;
using System.IO;
using GARTATRO.CadEx.Data;
using GARTATRO.CadEx.Exception;
using GARTATRO.CadExchanger.Importer;
using GARTATRO.CadExchanger.Reader;
using UnityEngine;

namespace GARTATRO.CadEx.ApplicationFramework
{
    /// <summary>
    /// Most settings below have no field of their own. They read and write straight through to
    /// m_parameters, to m_mesher or to the creator, which both take their type arguments and are
    /// built with new().
    /// </summary>
    public class CadexModelImporter<TCreator, TInit> : IModelImporter
        where TCreator : IObjectCreator, new()
        where TInit : IInitializationStrategy, new()
    {
        private readonly cadex.Unity_ObjectFactoryParameters m_parameters;
        private readonly cadex.ModelAlgo_BRepMesherParameters m_mesher;
        private readonly ProgressObserver m_observer;
        private readonly FileReader m_reader;
        private readonly IObjectCreator m_creator;
        /// <summary>
        /// This status is replaced at every Import and shared by the reader and the creator, so
        /// progress and cancel cover both the read and the creation. OnCreationSucceed and Fail
        /// unregister the observer from whichever status is current.
        /// </summary>
        private cadex.Base_ProgressStatus m_status;
        private MeshQuality m_quality;

        public event Action<ImportResult> ImportSucceed;
        public event Action<ExceptionResponse> ImportFailed;

        public CadexModelImporter()
        {
            // The initialization strategy runs before the reader, the creator or any cadex
            // parameter object of this instance is constructed.
            new TInit().Initialize();

            m_observer = new ProgressObserver();
            m_observer.SetAllNotifyingThreads();
            m_reader = new FileReader();
            // The creator reports progress through the same observer that TrackProgress handlers
            // are attached to. Its three outcome events are funnelled into ImportSucceed or
            // ImportFailed below.
            m_creator = new TCreator { Observer = m_observer };
            m_creator.CreationSucceed += OnCreationSucceed;
            m_creator.CreationFailed += OnCreationFailed;
            m_creator.CreationCanceled += OnCreationCanceled;

            m_parameters = new cadex.Unity_ObjectFactoryParameters();
            m_parameters.SetLODsCulledTransitionValue(0.02f);
            m_parameters.SetMeshOptimization(true);
            // MergeTriangleSets starts false, and MergeVertices, which is backed by
            // MeshOptimization above, starts true.
            m_parameters.SetMergeTriangleSets(false);
            m_parameters.SetImportPMI(false);

            // Chordal deflection is an absolute distance in model units.
            m_mesher = new cadex.ModelAlgo_BRepMesherParameters();
            m_mesher.SetIsRelativeChordalDeflection(false);
            // This goes through the property setter, so the MEDIUM preset writes a chordal
            // deflection of 0.5 into m_mesher.
            MeshQuality = MeshQuality.MEDIUM;
        }

        public bool IsZup
        {
            // IsZup has no storage of its own: it reads and writes the factory's Unity
            // coordinate-system adaptation flag.
            get => m_parameters.AdaptToUnityCoordinateSystem();
            set => m_parameters.SetAdaptToUnityCoordinateSystem(value);
        }

        /// <summary>
        /// Presets set a chordal deflection (2, 0.5, 0.1 model units) with an angular limit that
        /// never binds; CUSTOM keeps the mesher's current values.
        /// </summary>
        public MeshQuality MeshQuality
        {
            get => m_quality;
            set
            {
                // The quality is stored before the switch, and CUSTOM touches neither deflection.
                // So after HIGH then CUSTOM, the mesher still uses 0.1.
                m_quality = value;
                switch (value)
                {
                    case MeshQuality.LOW: SetDeflections(2.0); break;
                    case MeshQuality.MEDIUM:
                    // MEDIUM and NORMAL share the same 0.5 preset.
                    case MeshQuality.NORMAL: SetDeflections(0.5); break;
                    case MeshQuality.HIGH: SetDeflections(0.1); break;
                    case MeshQuality.CUSTOM: break;
                    default: throw new ArgumentOutOfRangeException(nameof(value));
                }
            }
        }

        private void SetDeflections(double p_chordal)
        {
            // The angle is 1e8 degrees converted to radians, about 1.75e6. It is written again
            // with every preset.
            m_mesher.SetAngularDeflection(Math.PI * 1e8 / 180.0);
            m_mesher.SetChordalDeflection(p_chordal);
        }

        public bool MergeTriangleSets
        {
            get => m_parameters.MergeTriangleSets();
            set => m_parameters.SetMergeTriangleSets(value);
        }

        public bool MergeVertices
        {
            // MergeVertices maps onto the factory's mesh-optimization flag, not onto a separate
            // setting.
            get => m_parameters.MeshOptimization();
            set => m_parameters.SetMeshOptimization(value);
        }

        public bool UsePolyRepresentation
        {
            get => m_creator.UsePolyRepresentation;
            set => m_creator.UsePolyRepresentation = value;
        }

        public bool CreateLODs
        {
            get => m_parameters.ImportLODs();
            set => m_parameters.SetImportLODs(value);
        }

        public bool ReadProperties
        {
            get => m_creator.ReadProperties;
            set => m_creator.ReadProperties = value;
        }

        /// <summary>Kept for the callers; the stand-in SDK reads in this process.</summary>
        public bool SubprocessMode { get; set; }

        public Shader ModelShader
        {
            get => m_parameters.Shader();
            set => m_parameters.SetShader(value);
        }

        public float ScaleFactor
        {
            get => m_parameters.ScaleFactor();
            set => m_parameters.SetScaleFactor(value);
        }

        public Dictionary<int, PropertiesData> Properties => m_creator.Properties;

        public string[] SupportedFormats => ReaderFactory.GetSupportedFormats();

        public void TrackProgress(Action<float> p_progressHandler)
        {
            // Null handlers are ignored. Handlers are only ever added, so passing the same
            // delegate twice reports each update twice.
            if (p_progressHandler != null) m_observer.ProgressUpdated += p_progressHandler;
        }

        /// <summary>
        /// Reads the file on the calling thread, then starts the creation, which ends in
        /// ImportSucceed or ImportFailed (a cancel is reported as a failure).
        /// </summary>
        public void Import(string p_filepath, ImportData p_data)
        {
            // A fresh status is made per import. The registration made here is undone in
            // OnCreationSucceed or in Fail, which the outcomes below reach.
            m_status = new cadex.Base_ProgressStatus();
            m_status.Register(m_observer);
            m_reader.ProgressStatus = m_status;
            m_creator.ProgressStatus = m_status;
            m_creator.ImportData = p_data;

            if (!m_reader.Read(p_filepath, out ExceptionResponse l_response))
            {
                // A failed read is reported as a cancel when the shared status was canceled,
                // otherwise with the reader's own response. Creation is not started.
                Fail(m_status.WasCanceled() ? new ExceptionResponse("Import canceled") : l_response);
                return;
            }

            m_creator.Model = m_reader.Model;
            // The creator gets the reader's model and only the file name, without its directory;
            // for example, "C:/in/part.step" gives "part.step".
            m_creator.Create(Path.GetFileName(p_filepath), m_parameters, m_mesher);
        }

        public void CancelImport()
        {
            // This signals both the observer that the current status is registered with and the
            // creator. A cancel during reading surfaces in Import's WasCanceled check, and one
            // during creation arrives through OnCreationCanceled.
            m_observer.Cancel();
            m_creator.Cancel();
        }

        private void OnCreationSucceed(ImportResult p_result)
        {
            // Unregistering before the event is raised means this import's status no longer feeds
            // progress to the observer once the result is out.
            m_status.Unregister(m_observer);
            ImportSucceed?.Invoke(p_result);
        }

        private void OnCreationFailed(ExceptionResponse p_response) => Fail(p_response);

        /// <summary>
        /// A cancel during creation is reported through ImportFailed with the same fixed message as
        /// a cancel found after reading.
        /// </summary>
        private void OnCreationCanceled() => Fail(new ExceptionResponse("Import canceled"));

        private void Fail(ExceptionResponse p_response)
        {
            m_status.Unregister(m_observer);
            ImportFailed?.Invoke(p_response);
        }
    }
}
