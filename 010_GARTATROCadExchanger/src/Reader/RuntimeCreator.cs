/*
 * Creates Unity objects from a cadex model in two stages. A BackgroundWorker first prepares the
 * model, meshing it through a B-rep filter when the poly validator rejects it, and records each
 * part's visibility. Its completion handler checks cancellation and errors, then starts an
 * asynchronous Unity_ObjectFactory run that fills a GameObject-to-element map. The factory
 * callback reads properties and applies visibility from that map before reporting completion.
 * Drawings take a separate DrawingFactory path.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using GARTATRO.CadEx.Data;
using GARTATRO.CadEx.Exception;
using GARTATRO.CadExchanger.Visitor;
using UnityEngine;

using Exception = System.Exception;

namespace GARTATRO.CadExchanger.Reader
{
    public class RuntimeCreator : ObjectCreator
    {
        /// <summary>
        /// Holds the factory of the current run; cancelling clears it, so a second cancel does
        /// nothing.
        /// </summary>
        private cadex.Unity_ObjectFactory m_factory = null;
        /// <summary>
        /// Filled by CreateAsync and read in OnFactoryCompleted for both properties and visibility.
        /// </summary>
        private Dictionary<GameObject, cadex.ModelData_SceneGraphElement> m_sceneGraphElements = null;
        private Dictionary<cadex.ModelData_Part, bool> m_partVisibilityStates = null;
        private Dictionary<int, PropertiesData> m_properties = null;


        public override Dictionary<int, PropertiesData> Properties
        {
            get { return m_properties; }
        }

        protected override void CancelInternal()
        {
            // While the worker is still preparing, no factory exists and nothing is cancelled
            // here; the preparation stages only react to ProgressStatus.WasCanceled.
            if (ModelState == CreationState.PROCESSING
                && m_factory != null)
            {
                m_factory.ProgressStatus().Unregister(Observer);
                m_factory.ProgressStatus().Cancel();
                m_factory = null;
            }
        }

        protected override void CreateModelInternal(string p_name, cadex.Unity_ObjectFactoryParameters p_parameters, cadex.ModelAlgo_BRepMesherParameters p_mesher)
        {
            // A status that was already cancelled before preparation reports cancellation without
            // starting the worker.
            if (ProgressStatus.WasCanceled())
            {
                Log("ProgressStatus.WasCanceled() catch, canceling import", LogType.Log);
                OnCreationCanceled();
                return;
            }

            BackgroundWorker prepareWorker = new BackgroundWorker();
            // Runs off the calling thread; exceptions thrown here arrive as p_args.Error in the
            // completion handler.
            prepareWorker.DoWork += (p_sender, p_args) =>
            {
                var polyValidator = new PolyValidator();
                Model.Accept(polyValidator);
                // When the validator returns false, the model is meshed, and the filter gets the
                // inverse of UsePolyRepresentation as its second argument.
                if (!polyValidator.Result())
                {
                    var brepFilter = new BRepFilter(p_mesher, !UsePolyRepresentation);
                    // Disposing the scope closes it even if filtering throws.
                    using (brepFilter.ProgressScope = new cadex.Base_ProgressScope(ProgressStatus, -1))
                    {
                        brepFilter.SetProgressRange(Model);
                        Model.ApplyFilter(brepFilter);
                    }
                }

                var visibleVisitor = new VisiblityVisitor();
                Model.Accept(visibleVisitor);
                // The visitor's map is copied into a new dictionary that OnFactoryCompleted reads
                // later.
                m_partVisibilityStates = new Dictionary<cadex.ModelData_Part, bool>((IDictionary<cadex.ModelData_Part, bool>)visibleVisitor.PartVisiblityStates);
            };

            prepareWorker.RunWorkerCompleted += (p_sender, p_args) =>
            {
                // Cancellation is checked before the error, so a cancelled preparation reports
                // cancellation, not failure.
                if (ProgressStatus.WasCanceled())
                {
                    Log("ProgressStatus.WasCanceled() catch, canceling import", LogType.Log);
                    OnCreationCanceled();
                    return;
                }

                if (p_args.Error != null)
                {
                    Log("Exception : [" + p_args.Error.Message + "] caught during model preparation, CreationFailed raise", LogType.Error);
                    // cadex exceptions get a mapped response; any other exception passes on only
                    // its message.
                    var cadExError = p_args.Error as cadex.Base_Exception;
                    OnModelCreationFailed(cadExError != null ? ExceptionHandler.CreateResponse(cadExError) : new ExceptionResponse(p_args.Error.Message));
                    return;
                }

                // A new factory is made for each run and stored so that CancelInternal can reach
                // it.
                m_factory = new cadex.Unity_ObjectFactory();
                m_factory.SetParameters(p_parameters);

                if (Observer != null)
                    m_factory.SetProgressStatusObserver(Observer);

                try
                {
                    m_sceneGraphElements = new Dictionary<GameObject, cadex.ModelData_SceneGraphElement>();
                    // The element map is only filled when properties or visibility need it; since
                    // the visibility map is always set by the worker, this branch is normally
                    // taken.
                    if (ReadProperties || m_partVisibilityStates != null)
                    {
                        m_factory.CreateAsync(Model, p_name, OnFactoryCompleted, m_sceneGraphElements);
                    }
                    else
                    {
                        m_factory.CreateAsync(Model, p_name, OnFactoryCompleted, null);
                    }
                }
                catch (cadex.Base_Exception cadExException)
                {
                    Log("Exception : [" + cadExException.Message + "] caught during Unity_ObjectFactory.CreateAsync call, CreationFailed raise", LogType.Error);
                    OnModelCreationFailed(ExceptionHandler.CreateResponse(cadExException));
                }
            };

            prepareWorker.RunWorkerAsync();
        }

        private void OnFactoryCompleted(GameObject p_object)
        {
            // Properties and visibility are set before completion is reported, so completion
            // handlers can already read Properties.
            m_properties = ReadProperties ? ParseProperties(m_sceneGraphElements) : null;
            ApplyVisibilityState(m_sceneGraphElements, m_partVisibilityStates);
            OnModelCreationCompleted(p_object);
        }

        protected override void CreateDrawingInternal(string p_name, float p_scaleFactor)
        {
            // Drawings skip the preparation worker; DrawingFactory reports success, failure and
            // cancellation through the three callbacks.
            var factory = new DrawingFactory(Model, ProgressStatus, p_scaleFactor);
            factory.CreateAsync(p_name, OnDrawingCreationCompleted, OnDrawingCreationFailed, OnCreationCanceled);
        }
    }
}
