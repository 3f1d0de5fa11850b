/*
 * Defines reader state flags and the contract for objects that turn a cadex model into Unity
 * objects. Progress, representation and property options are set through properties, and success,
 * failure or cancellation is reported through events.
 */
using System;
using System.Collections.Generic;
using GARTATRO.CadEx.Data;
using GARTATRO.CadEx.Exception;
using UnityEngine;

namespace GARTATRO.CadExchanger.Reader
{
    public enum ReaderFlag
    {
        DEFAULT = 0,
        READER_READY,
        READER_BYPASSED
    };

    public interface IObjectCreator
    {
        event Action<ImportResult> CreationSucceed;
        event Action<ExceptionResponse> CreationFailed;
        event Action CreationCanceled;

        cadex.ModelData_Model Model { get; set; }
        ProgressObserver Observer { get; set; }
        cadex.Base_ProgressStatus ProgressStatus { get; set; }
        bool UsePolyRepresentation { get; set; }
        bool IsVerbose { get; set; }
        ImportData ImportData { get; set; }
        bool ReadProperties { get; set; }
        /// <summary>
        /// RuntimeCreator keeps this null until its factory completes, and leaves it null when
        /// ReadProperties is false.
        /// </summary>
        Dictionary<int, PropertiesData> Properties { get; }
        void Cancel();
        void Create(string p_name, cadex.Unity_ObjectFactoryParameters p_parameters, cadex.ModelAlgo_BRepMesherParameters p_mesher);
    }
}
