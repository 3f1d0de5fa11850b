using System;
using System.Collections.Generic;
using GARTATRO.CadEx.Data;
using GARTATRO.CadEx.Exception;
using GARTATRO.CadExchanger.Visitor;
using UnityEngine;

namespace GARTATRO.CadExchanger.Reader
{
    /// <summary>
    /// Serves as a base class for object creator with common properties and methods.
    /// </summary>
    public abstract class ObjectCreator : IObjectCreator
    {
        /// <summary>
        /// Used to manage data level import state.
        /// </summary>
        protected enum CreationState
        {
            SKIPPED = 0,
            PROCESSING = 1,
            COMPLETED = 2,
            FAILED = 3
        };

        /// <summary>
        /// Current state of model data creation.
        /// </summary>
        protected CreationState ModelState => m_modelCreationState;

        /// <summary>
        /// Current state of drawing data creation.
        /// </summary>
        protected CreationState DrawingState => m_drawingCreationState;

        /// <summary>
        /// Internal model state.
        /// </summary>
        private CreationState m_modelCreationState;

        /// <summary>
        /// Internal drawing state.
        /// </summary>
        private CreationState m_drawingCreationState;

        /// <summary>
        /// Internal import result containing finished GameObjects.
        /// </summary>
        private ImportResult m_result;

        /// <summary>
        /// Actual name of imported model.
        /// </summary>
        private string m_name;

        /// <summary>
        /// Context containing conversion parameters.
        /// </summary>
        private cadex.Unity_ObjectFactoryParameters m_factoryParameters;

        /// <summary>
        /// Event raised when creation succeeds.
        /// </summary>
        public event Action<ImportResult> CreationSucceed;

        /// <summary>
        /// Event raised when creation fails.
        /// </summary>
        public event Action<ExceptionResponse> CreationFailed;

        /// <summary>
        /// Event raised when creation is canceled.
        /// </summary>
        public event Action CreationCanceled;

        /// <summary>
        /// Runtime properties of parts forming the model.
        /// It maps the instanceID of parts of model and its properties
        /// </summary>
        public abstract Dictionary<int, PropertiesData> Properties { get; }

        /// <summary>
        /// Model data to convert into GameObjects.
        /// </summary>
        public cadex.ModelData_Model Model { get; set; }

        /// <summary>
        /// Observer notified of conversion progress.
        /// </summary>
        public ProgressObserver Observer { get; set; }

        /// <summary>
        /// Progress status of the conversion.
        /// </summary>
        public cadex.Base_ProgressStatus ProgressStatus { get; set; }

        /// <summary>
        /// Whether poly representation is used instead of B-Rep.
        /// </summary>
        public bool UsePolyRepresentation { get; set; }

        /// <summary>
        /// Whether creation steps are logged.
        /// </summary>
        public bool IsVerbose { get; set; }

        /// <summary>
        /// Kind of data to create.
        /// </summary>
        public ImportData ImportData { get; set; }

        /// <summary>
        /// Whether part properties are read.
        /// </summary>
        public bool ReadProperties { get; set; }

        /// <summary>
        /// Starts with an empty model, so Create fails with "Model is empty" until the caller
        /// assigns Model.
        /// </summary>
        protected ObjectCreator()
        {
            Model = new cadex.ModelData_Model();
            Observer = null;
            ProgressStatus = null;
            UsePolyRepresentation = false;
            IsVerbose = false;
        }

        /// <summary>
        /// Immediately cancels conversion process and destroys result GameObjects.
        /// </summary>
        public void Cancel()
        {
            // m_result is a struct reset by Cleanup, so after success or failure both fields are
            // null and Cancel only destroys objects still being built.
            if (m_result.model != null)
            {
                UnityEngine.Object.Destroy(m_result.model);
            }

            if (m_result.drawing != null)
            {
                UnityEngine.Object.Destroy(m_result.drawing);
            }

            // The concrete creator's cancel runs after the result objects are scheduled for
            // destruction; Object.Destroy takes effect at the end of the frame.
            CancelInternal();
        }

        /// <summary>
        /// Cancel logic of the concrete creator.
        /// </summary>
        protected abstract void CancelInternal();

        /// <summary>
        /// Manages model creation operation.
        /// </summary>
        /// <param name="p_name">Name of the model.</param>
        /// <param name="p_parameters">Context to manage creation process.</param>
        /// <param name="p_mesher">Result of the mesher process.</param>
        public void Create(string p_name, cadex.Unity_ObjectFactoryParameters p_parameters, cadex.ModelAlgo_BRepMesherParameters p_mesher)
        {
            // Fails before any state is set, so on an empty model ModelState and DrawingState keep
            // their values from the previous run.
            if (Model.IsEmpty())
            {
                Log("Model is empty, creation early return with OnCreationFailed raise", LogType.Error);
                OnCreationFailed(new ExceptionResponse("Model is empty"));
                
                return;
            }

            m_name = p_name;
            m_factoryParameters = p_parameters;
            
            // A new result per call; the previous one was already handed to handlers or cleared by
            // Cleanup.
            m_result = new ImportResult(ImportData);

            // ImportData is a flag set; both bits may be set, giving a model then a drawing in
            // sequence.
            bool l_importModel = (ImportData & ImportData.Model) == ImportData.Model;
            bool l_importDrawing = (ImportData & ImportData.Drawing) == ImportData.Drawing;
            m_modelCreationState = l_importModel ? CreationState.PROCESSING : CreationState.SKIPPED;
            m_drawingCreationState = l_importDrawing ? CreationState.PROCESSING : CreationState.SKIPPED;

            Log($"Creation start, ModelState : {m_modelCreationState}; DrawingState : {m_drawingCreationState}", LogType.Log);

            // The model goes first when both are requested; the drawing starts from
            // OnModelCreationCompleted, so the two never run at the same time.
            if (ModelState == CreationState.PROCESSING)
            {
                CreateModelInternal(p_name, p_parameters, p_mesher);
            }
            else if (DrawingState == CreationState.PROCESSING)
            {
                // Takes the scale factor from the stored parameters so the drawing-only path and
                // the chained path use the same value.
                CreateDrawingInternal(p_name, m_factoryParameters.ScaleFactor());
            }
            else
            {
                Log($"ImportData is {ImportData}, no data to create, early return with OnCreationFailed raise", LogType.Error);
                OnCreationFailed(new ExceptionResponse("ImportData given is None"));
            }
        }

        /// <summary>
        /// Model creation logic.
        /// </summary>
        /// <param name="p_name">Name of the model.</param>
        /// <param name="p_parameters">Context to manage creation process.</param>
        /// <param name="p_mesher">Result of the mesher process.</param>
        protected abstract void CreateModelInternal(string p_name, cadex.Unity_ObjectFactoryParameters p_parameters, cadex.ModelAlgo_BRepMesherParameters p_mesher);

        /// <summary>
        /// When model creation is asynchronous, this method should be invoked once completed to manage state.
        /// </summary>
        /// <param name="p_model">Model used by OnCreationSucceed as result.</param>
        protected void OnModelCreationCompleted(GameObject p_model)
        {
            m_result.model = p_model;
            m_modelCreationState = CreationState.COMPLETED;

            // With both parts requested, success is raised only after the drawing completes; a
            // drawing failure then discards the finished model from the result.
            if (DrawingState == CreationState.PROCESSING)
            {
                CreateDrawingInternal(m_name, m_factoryParameters.ScaleFactor());
            }
            else
            {
                OnCreationSucceed(m_result);
            }
        }

        /// <summary>
        /// When model creation fails, this method should be invoked to manage state.
        /// </summary>
        /// <param name="p_response">Arguments of exception.</param>
        protected void OnModelCreationFailed(ExceptionResponse p_response)
        {
            m_result.model = null;
            m_modelCreationState = CreationState.FAILED;
            // A model failure stops the chain, so a pending drawing is never created and its state
            // stays PROCESSING.
            OnCreationFailed(p_response);
        }

        /// <summary>
        /// UI drawing creation logic.
        /// </summary>
        /// <param name="p_name">Name of the model.</param>
        /// <param name="p_scaleFactor">Factor applied to the drawing scale.</param>
        protected abstract void CreateDrawingInternal(string p_name, float p_scaleFactor);

        /// <summary>
        /// When drawing creation is asynchronous, this method should be invoked once completed to manage state.
        /// </summary>
        /// <param name="p_drawing">Drawing used by OnCreationSucceed as result.</param>
        protected void OnDrawingCreationCompleted(GameObject p_drawing)
        {
            m_result.drawing = p_drawing;
            m_drawingCreationState = CreationState.COMPLETED;
            // The result includes the model from an earlier step when both were requested.
            OnCreationSucceed(m_result);
        }

        /// <summary>
        /// When drawing creation fails, this method should be invoked to manage state.
        /// </summary>
        /// <param name="p_response">Arguments of exception.</param>
        protected void OnDrawingCreationFailed(ExceptionResponse p_response)
        {
            m_result.drawing = null;
            m_drawingCreationState = CreationState.FAILED;
            OnCreationFailed(p_response);
        }

        /// <summary>
        /// Invokes OnCreationSucceed linked to current task.
        /// </summary>
        /// <param name="p_result">Result used as OnCreationSucceed arguments.</param>
        private void OnCreationSucceed(ImportResult p_result)
        {
            // Handlers run before Cleanup, so they see the full result; since ImportResult is a
            // value type, the copy they receive survives the reset.
            CreationSucceed?.Invoke(p_result);
            Cleanup();
        }

        /// <summary>
        /// Invokes OnCreationFailed linked to current task.
        /// </summary>
        /// <param name="p_exception">Arguments response of exception.</param>
        protected void OnCreationFailed(ExceptionResponse p_exception)
        {
            CreationFailed?.Invoke(p_exception);
            Cleanup();
        }

        /// <summary>
        /// Cleans up current task when environment destroys sources.
        /// </summary>
        protected void OnCreationCanceled()
        {
            CreationCanceled?.Invoke();
            Cleanup();
        }

        /// <summary>
        /// Resets the name and the result of current task.
        /// </summary>
        private void Cleanup()
        {
            m_name = string.Empty;
            // Resets to the struct default, so both model and drawing references become null.
            m_result = default;
        }

        protected void Log(string p_message, LogType p_type)
        {
            string l_message = $"[{GetType().Name}] {p_message}";
            // Nothing is logged, errors included, unless IsVerbose is set; the message is still
            // formatted either way.
            if (IsVerbose)
            {
                switch (p_type)
                {
                    case LogType.Log: UnityEngine.Debug.Log(l_message); break;
                    case LogType.Warning: UnityEngine.Debug.LogWarning(l_message); break;
                    case LogType.Error: UnityEngine.Debug.LogError(l_message); break;
                }
            }
        }

        /// <summary>
        /// Applies visibility state to generated GameObjects based on reader state.
        /// </summary>
        /// <param name="p_objects">Generated GameObjects.</param>
        /// <param name="p_states">States retrieved through reader.</param>
        protected void ApplyVisibilityState(Dictionary<GameObject, cadex.ModelData_SceneGraphElement> p_objects, Dictionary<cadex.ModelData_Part, bool> p_states)
        {
            if (p_states == null || p_objects == null)
            {
                return;
            }

            // Only parts receive a visibility state; assemblies and instances keep their current
            // active state, and parts missing from p_states are left unchanged.
            foreach ((GameObject l_object, cadex.ModelData_SceneGraphElement l_element) in p_objects)
            {
                if (l_element is cadex.ModelData_Part l_part)
                {
                    if (p_states.TryGetValue(l_part, out bool l_state))
                    {
                        // Deactivating a GameObject also hides its children.
                        l_object.SetActive(l_state);
                    }
                }
            }
        }

        /// <summary>
        /// Keys are Unity instance IDs, which are unique only within the current session and are
        /// not kept between runs.
        /// </summary>
        protected Dictionary<int, PropertiesData> ParseProperties(Dictionary<GameObject, cadex.ModelData_SceneGraphElement> p_elements)
        {
            Dictionary<int, PropertiesData> l_properties = new Dictionary<int, PropertiesData>();
            // One visitor serves all elements; ClaimData must hand back the collected data and
            // reset it, otherwise properties would carry over from one element to the next.
            PropertiesVisitor l_visitor = new PropertiesVisitor();
            foreach ((GameObject l_gameObject, cadex.ModelData_SceneGraphElement l_element) in p_elements)
            {
                cadex.ModelData_PropertyTable l_lutProperties = l_element.Properties();
                if (l_lutProperties == null)
                {
                    continue;
                }

                l_element.Properties().Accept(l_visitor);
                PropertiesData l_dict = l_visitor.ClaimData();
                // Skip elements without properties, they would not be displayed in the UI anyway.
                if (l_dict.Count > 0)
                {
                    // Add throws on a duplicate key, but each GameObject appears only once as a
                    // key in p_elements, so its instance ID is unique here.
                    l_properties.Add(l_gameObject.GetInstanceID(), l_dict);
                }
            }

            return l_properties;
        }
    }
}
