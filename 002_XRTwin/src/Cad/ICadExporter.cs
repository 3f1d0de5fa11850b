/*
 * Exports a GameObject to a file path and reports start, fractional progress and completion
 * through events; Cancel is offered to stop an export.
 */
using GARTATRO.CadEx.Data;
using System;
using UnityEngine;

namespace XRTwin.Cad {
using Data;
public interface ICadExporter {
    /// <summary>
    /// The error is a nullable struct, so null can mean no error, alongside the success flag.
    /// </summary>
    event Action<bool, ResourceError?>  ExportCadEnded;
    event Action ExportCadStarted;
    event Action<float>                 ProgressUpdated;

    string[]                            FileFilters                             { get; }
    string[]                            SupportedExtensions                     { get; }

    void                                Export                                  (GameObject p_gameobject, string p_filepath);
    void                                Cancel                                  ();
}
}
