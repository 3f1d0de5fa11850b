/*
 * Imports a CAD file by path and reports start, progress, success and failure through events. An
 * importer declares its file filters and formats, whether it handles a given extension, and
 * whether a configuration dialog must run first. That dialog reports its outcome through the
 * accepted or the rejected callback.
 */
using GARTATRO.CadEx.Data;
using System;
using UnityEngine;

namespace XRTwin.Cad {
public interface ICadImporter {
    event Action<bool, string, string, ImportResult>       ImportEnded;
    /// <summary>
    /// Has the same signature as ImportEnded, so one method can be attached to both.
    /// </summary>
    event Action<bool, string, string, ImportResult>       ImportFailed;
    event Action ImportCadStarted;
    event Action<float>                                     ProgressUpdated;

    string[]                                                FileFilters                             { get; }
    string[]                                                SupportedFormats                        { get; }
    bool                                                    RequireConfiguration                    { get; }
    bool                                                    HasPropertiesData                       { get; }

    bool                                                    CanHandleExt                            (string p_ext);
    void                                                    OpenConfigurationDialog                 (string p_fileFullName, Action p_onAccepted, Action p_onRejected);
    void                                                    Import                                  (string p_filepath);
    void                                                    Cancel                                  ();
}
}
