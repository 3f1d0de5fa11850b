/*
 * Loads a file into a destination after an optional configuration step, and reports progress,
 * messages, start, end, file load and failure through events. It describes itself with a filter,
 * formats, a header, a title and a file type, and exposes a cancel action.
 */
using UnityEngine;

namespace XRTwin.Data {
public interface IResourceLoader {
    /// <summary>
    /// These lifecycle events pass the loader itself, so one handler can serve several loaders.
    /// </summary>
    event System.Action<IResourceLoader> ConfigurationDone;
    // called when user cancelled in main configuration dialog
    event System.Action<IResourceLoader> ConfigurationAborted;
    event System.Action<IResourceLoader> ImportStarted;
    event System.Action<IResourceLoader> ImportEnded;
    event System.Action<IResourceLoader> FileLoaded;
    event System.Action<ResourceError> ImportFailed;
    event System.Action<float> ProgressUpdated;
    event System.Action<string> MessageUpdated;

    string[]     Filter                                      { get; }
    string[]     SupportedFormats                            { get; }
    string       Header                                      { get; }
    string       Title                                       { get; }
    string       FileType                                    { get; }
    bool         IsConfigurationRequired                     { get; }
    System.Action CancelAction                                { get; }

    void         Configure                                   (string p_file);
    void         Load                                        (string p_file, string p_destination);

}

/// <summary>
/// A struct, so an unset error has a null title, message and contents.
/// </summary>
public struct ResourceError {
    public string                   title;
    public string                   message;
    public string                   contents;
}

}
