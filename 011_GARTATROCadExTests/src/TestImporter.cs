/*
 * Imports a CAD file into Unity GameObjects for tests by pairing a file reader with a generic
 * object creator. Import gives the reader and creator one new progress status and registers the
 * shared observer on it. It reads the file and passes a non-empty model to the creator, along with
 * the factory and mesher parameters. The creator reports back through its CreationSucceed and
 * CreationFailed events, which are wired to the private handlers in the constructor. Most
 * properties forward to the factory parameters, the mesher parameters or the creator, so they
 * should be set before Import. On success the model may be reoriented, single-child mesh nodes are
 * folded into their parents, and meshes are merged by material.
 */
using GARTATRO.CadEx.Exception;
using GARTATRO.CadEx.Data;
using System;
using System.Collections.Generic;
using System.IO;
using GARTATRO.CadExchanger;
using GARTATRO.CadExchanger.Reader;
using GARTATRO.Tools;
using UnityEngine;

using Base_ProgressStatus = cadex.Base_ProgressStatus;
using ModelAlgo_BRepMesherParameters = cadex.ModelAlgo_BRepMesherParameters;
using Unity_ObjectFactoryParameters = cadex.Unity_ObjectFactoryParameters;

namespace GARTATRO.CadEx.Tests
{
    /// <summary>
    /// T is created once in the constructor, so one importer always uses the same creator instance
    /// and its event subscriptions.
    /// </summary>
    public class TestImporter<T> where T : IObjectCreator, new()
    {
        /// <summary>
        /// Set to true at the start of Import and cleared by the failure handler, by an empty read
        /// result or by a non-empty creation result.
        /// </summary>
        public bool IsImporting
        {
            get { return this.m_isImporting; }
        }

        public bool UseZUp { get; set; }

        public bool AutomaticOrientation
        {
            get { return this.m_parameters.AdaptToUnityCoordinateSystem(); }
            set { this.m_parameters.SetAdaptToUnityCoordinateSystem(value); }
        }
        public bool UseLeftHand { get; set; }
        public bool UseSimplifier { get; set; }

        public bool IsVerbose
        {
            get { return this.m_creator.IsVerbose; }
            set { this.m_creator.IsVerbose = value; }
        }

        public Shader ModelShader
        {
            get { return this.m_parameters.Shader(); }
            set { this.m_parameters.SetShader(value); }
        }

        public bool ImportInformation
        {
            get { return this.m_parameters.ImportPMI(); }
            set { this.m_parameters.SetImportPMI(value); }
        }

        public float ScaleFactor
        {
            get { return this.m_parameters.ScaleFactor(); }
            set { this.m_parameters.SetScaleFactor(value); }
        }

        public bool MergeVertices
        {
            get { return this.m_parameters.MeshOptimization(); }
            set { this.m_parameters.SetMeshOptimization(value); }
        }

        public bool MergeTriangleSets
        {
            get { return this.m_parameters.MergeTriangleSets(); }
            set { this.m_parameters.SetMergeTriangleSets(value); }
        }

        public bool CreateLODs
        {
            get { return this.m_parameters.ImportLODs(); }
            set { this.m_parameters.SetImportLODs(value); }
        }

        public bool UsePolyRepresentation
        {
            get { return this.m_creator.UsePolyRepresentation; }
            set { this.m_creator.UsePolyRepresentation = value; }
        }

        /// <summary>
        /// Preset values go through the AngularDeflection and ChordalDeflection setters, so they
        /// also overwrite the stored m_angular and m_chordal. CUSTOM only reapplies those stored
        /// values: after LOW, choosing CUSTOM keeps chordal 2.0 until ChordalDeflection is set
        /// again. An unknown value throws, but only after m_quality has already been assigned.
        /// </summary>
        public MeshQuality MeshQuality
        {
            get { return this.m_quality; }
            set
            {
                this.m_quality = value;
                switch (this.m_quality)
                {
                    case MeshQuality.LOW:
                        this.AngularDeflection = 1e8;
                        this.ChordalDeflection = 2.0;
                        break;
                    case MeshQuality.NORMAL:
                        this.AngularDeflection = 1e8;
                        this.ChordalDeflection = 0.5;
                        break;
                    case MeshQuality.HIGH:
                        this.AngularDeflection = 1e8;
                        this.ChordalDeflection = 0.1;
                        break;
                    case MeshQuality.CUSTOM:
                        this.m_mesher.SetAngularDeflection(this.m_angular);
                        this.m_mesher.SetChordalDeflection(this.m_chordal);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// The property is in degrees and the mesher holds radians: setting 20 stores 20π/180 ≈
        /// 0.349 in m_angular and the mesher, and the getter converts it back to 20.
        /// </summary>
        public double AngularDeflection
        {
            get { return 180.0 * this.m_mesher.AngularDeflection() / Math.PI; }
            set
            {
                this.m_angular = Math.PI * value / 180.0;
                this.m_mesher.SetAngularDeflection(this.m_angular);
            }
        }

        /// <summary>
        /// The value is passed on unchanged; the constructor switches relative chordal deflection
        /// off, so this is an absolute value.
        /// </summary>
        public double ChordalDeflection
        {
            get { return this.m_mesher.ChordalDeflection(); }
            set
            {
                this.m_chordal = value;
                this.m_mesher.SetChordalDeflection(value);
            }
        }

        public bool ReadProperties
        {
            get { return this.m_creator.ReadProperties; }
            set { this.m_creator.ReadProperties = value; }
        }

        public TestImporter()
        {
            this.m_status = null;
            this.m_observer = new ProgressObserver();
            this.m_observer.SetAllNotifyingThreads();
            this.m_reader = new FileReader();

            // The creator shares the importer's observer and is asked for model data only, which
            // is the case OnImportSucceed checks with HasData.
            this.m_creator = new T {Observer = this.m_observer, ImportData = ImportData.Model};
            this.m_creator.CreationSucceed += this.OnImportSucceed;
            this.m_creator.CreationFailed += this.OnImportFailed;

            this.m_isImporting = false;

            this.m_parameters = new cadex.Unity_ObjectFactoryParameters();
            this.m_parameters.SetLODsCulledTransitionValue(0.02f);
            this.m_parameters.SetMeshOptimization(true);
            this.m_parameters.SetMergeTriangleSets(false);
            this.m_parameters.SetImportPMI(false);

            this.m_mesher = new cadex.ModelAlgo_BRepMesherParameters();
            // This must precede the deflection defaults so the chordal value below is read as
            // absolute.
            this.m_mesher.SetIsRelativeChordalDeflection(false);
            // Going through the properties also fills m_angular and m_chordal, so a later CUSTOM
            // quality starts from 20 degrees and 0.004.
            this.AngularDeflection = 20.0;
            this.ChordalDeflection = 4.0/1000.0;

            this.UseZUp = false;
            this.UseLeftHand = false;
            // With automatic orientation on, OnImportSucceed skips InitModel, so UseZUp and
            // UseLeftHand have no effect until this is turned off.
            this.AutomaticOrientation = true;
            this.UseSimplifier = false;
        }

        public void TrackProgress(Action<float> p_progressHandler)
        {
            // Handlers accumulate across calls and are never removed here; a null handler is
            // ignored.
            if (p_progressHandler != null) m_observer.ProgressUpdated += p_progressHandler;
        }

        public void ClearProgress()
        {
            this.m_observer.Reset();
        }

        public void CancelImport()
        {
            this.m_observer.Cancel();
        }

        public void ToggleExceptions(bool p_enabled)
        {
            // The switch is passed to the static ExceptionHandler, so it affects every importer,
            // not only this one.
            ExceptionHandler.EnableExceptions(p_enabled);
        }

        /// <summary>
        /// Each call replaces m_status. The observer is unregistered from it when the read model is
        /// empty or when creation succeeds with a non-empty result; the failure handler only clears
        /// the importing flag.
        /// </summary>
        public void Import(string p_filepath)
        {
            this.m_status = new Base_ProgressStatus();
            this.m_status.Register(this.m_observer);

            this.m_reader.ProgressStatus = this.m_status;
            this.m_creator.ProgressStatus = this.m_status;

            this.m_isImporting = true;
            ExceptionResponse exception;
            // A failed read reports through OnImportFailed, but execution continues to the model
            // check below.
            if (!this.m_reader.Read(p_filepath, out exception))
            {
                this.OnImportFailed(exception);
            }

            // An empty model ends the import here and the creator is never called.
            if (this.m_reader.Model.IsEmpty())
            {
                this.m_isImporting = false;
                this.m_status.Unregister(this.m_observer);
            }
            else this.CreateObject();
        }

        private void CreateObject()
        {
            // The created object is named after the file name alone, so "models/gear.step" gives
            // "gear.step".
            var name = Path.GetFileName(this.m_reader.Filepath);

            this.m_creator.Model = this.m_reader.Model;
            this.m_creator.Create(name, this.m_parameters, this.m_mesher);
        }

        /// <summary>
        /// Left-handed mode mirrors the model by negating its local z scale. Z-up rotates it 90
        /// degrees about the x axis.
        /// </summary>
        private void InitModel(GameObject p_model)
        {
            if (UseLeftHand)
            {
                Vector3 scale = p_model.transform.localScale;
                p_model.transform.localScale = new Vector3(scale.x, scale.y, -scale.z);
            }

            if (UseZUp)
            {
                p_model.transform.Rotate(new Vector3(90.0f, 0.0f, 0.0f));
            }
        }

        /// <summary>
        /// Each mesh whose parent has exactly one child and no renderer of its own has its mesh and
        /// materials copied onto that parent, and the mesh node is removed. This turns a wrapper
        /// node plus a triangle-set child into one node.
        /// </summary>
        private void MoveTriangleSetsToParent(MeshFilter[] p_meshes)
        {
            List<GameObject> triangleSetsToDelete = new List<GameObject>(); 
            foreach (MeshFilter mf in p_meshes)
            {
                Transform parent = mf.transform.parent;
                if (parent.childCount == 1 && !parent.GetComponent<MeshRenderer>())
                {
                    MeshRenderer mr = parent.gameObject.AddComponent<MeshRenderer>();
                    MeshFilter newMeshFilter = parent.gameObject.AddComponent<MeshFilter>();
                    newMeshFilter.sharedMesh = mf.sharedMesh;
                    mr.sharedMaterials = mf.GetComponent<MeshRenderer>().sharedMaterials;
                    triangleSetsToDelete.Add(mf.gameObject);
                }
            }
            // Deletion waits until the scan is done. DestroyImmediate removes the nodes at once,
            // so MergeByMaterial sees the flattened hierarchy.
            foreach (var ts in triangleSetsToDelete)
            {
                UnityEngine.Object.DestroyImmediate(ts);
            }
        }

        private void OnImportSucceed(ImportResult p_result)
        {
            // A result with no data is handled as a failure, so IsImporting is still cleared.
            if (p_result.IsEmpty())
            {
                this.OnImportFailed(new ExceptionResponse("Could not create objects"));
            }
            else
            {
                this.m_isImporting = false;

                // Post-processing runs only when model data was produced and the model object
                // exists.
                if (p_result.HasData(ImportData.Model) && p_result.model != null)
                {
                    if (!AutomaticOrientation)
                    {
                        this.InitModel(p_result.model);
                    }
                    
                    var meshes = p_result.model.GetComponentsInChildren<MeshFilter>();
                    this.MoveTriangleSetsToParent(meshes);
                    GameObjectExtensions.MergeByMaterial(p_result.model);
                }
                               
                this.m_status.Unregister(this.m_observer); 
            }
        }

        private void OnImportFailed(ExceptionResponse p_response)
        {
            this.m_isImporting = false;
        }

        /// <summary>
        /// Remembers the last chosen preset for the MeshQuality getter; the presets themselves live
        /// in the mesher.
        /// </summary>
        private MeshQuality m_quality;
        private readonly Unity_ObjectFactoryParameters m_parameters;
        private readonly ModelAlgo_BRepMesherParameters m_mesher;

        private bool m_isImporting;

        /// <summary>
        /// Angle in radians and chordal value as last set through the properties, reapplied by the
        /// CUSTOM quality.
        /// </summary>
        private double m_angular;
        private double m_chordal;

        /// <summary>
        /// Recreated by every Import; null until the first one.
        /// </summary>
        private Base_ProgressStatus m_status;
        private readonly ProgressObserver m_observer;

        private readonly FileReader m_reader;
        private readonly IObjectCreator m_creator;
    }
}
