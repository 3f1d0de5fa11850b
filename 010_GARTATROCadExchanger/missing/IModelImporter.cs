// GARTATRO.CadEx.ApplicationFramework: what XRTwin's CAD import sets and calls on either model
// importer (CAD Exchanger or FBX).
using System;
using System.Collections.Generic;
using GARTATRO.CadEx.Data;
using GARTATRO.CadEx.Exception;
using UnityEngine;

namespace GARTATRO.CadEx.ApplicationFramework
{
    public interface IModelImporter
    {
        bool IsZup { get; set; }
        MeshQuality MeshQuality { get; set; }
        bool MergeTriangleSets { get; set; }
        bool MergeVertices { get; set; }
        bool UsePolyRepresentation { get; set; }
        bool CreateLODs { get; set; }
        bool ReadProperties { get; set; }
        bool SubprocessMode { get; set; }
        Shader ModelShader { get; set; }
        float ScaleFactor { get; set; }
        /// <summary>Properties of the last import by GameObject instance id (null when not read).</summary>
        Dictionary<int, PropertiesData> Properties { get; }
        /// <summary>File patterns such as "*.stl".</summary>
        string[] SupportedFormats { get; }

        /// <summary>Exactly one of the two reports the end of each import.</summary>
        event Action<ImportResult> ImportSucceed;
        event Action<ExceptionResponse> ImportFailed;

        /// <summary>Adds a handler of progress values from 0 to 100.</summary>
        void TrackProgress(Action<float> p_progressHandler);
        void Import(string p_filepath, ImportData p_data);
        void CancelImport();
    }
}
