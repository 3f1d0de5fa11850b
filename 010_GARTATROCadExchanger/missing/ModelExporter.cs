// GARTATRO.CadEx.ApplicationFramework: exports a GameObject's meshes through the CAD Exchanger
// writer: one part per mesh, in world space, scaled and, when asked, turned from Unity's
// left-handed Y-up into right-handed Z-up.
using System;
using GARTATRO.CadEx.Data;
using GARTATRO.CadEx.Exception;
using UnityEngine;

namespace GARTATRO.CadEx.ApplicationFramework
{
    public class ModelExporter
    {
        /// <summary>
        /// One observer serves all exports. Each Export registers it with a new status and
        /// unregisters it before raising the result.
        /// </summary>
        private readonly ProgressObserver m_observer = new ProgressObserver();
        private cadex.Base_ProgressStatus m_status;

        public float ScaleFactor { get; set; } = 1f;
        /// <summary>
        /// This is on by default, so points are written with y and z swapped unless it is turned
        /// off.
        /// </summary>
        public bool AdaptToRightHanded { get; set; } = true;

        public event Action<cadex.ModelData_Model> ExportSucceed;
        public event Action<ExceptionResponse> ExportFailed;

        public void TrackProgress(Action<float> p_progressHandler)
        {
            if (p_progressHandler != null) m_observer.ProgressUpdated += p_progressHandler;
        }

        public void ClearProgress() => m_observer.Reset();

        public void CancelExport() => m_observer.Cancel();

        /// <summary>Writes on the calling thread and ends in ExportSucceed or ExportFailed.</summary>
        public void Export(GameObject p_gameObject, string p_filepath)
        {
            m_status = new cadex.Base_ProgressStatus();
            m_status.Register(m_observer);
            var l_model = CreateModel(p_gameObject);
            var l_writer = new cadex.ModelData_ModelWriter();
            l_writer.SetProgressStatus(m_status);
            bool l_written;
            try
            {
                // The && short-circuits, so an empty model is never passed to the writer and
                // l_written stays false.
                l_written = !l_model.IsEmpty() && l_writer.Write(l_model, new cadex.Base_UTF16String(p_filepath));
            }
            catch (cadex.Base_Exception l_exception)
            {
                // Only cadex.Base_Exception is caught here, and its response is built by
                // ExceptionHandler.
                m_status.Unregister(m_observer);
                ExportFailed?.Invoke(ExceptionHandler.CreateResponse(l_exception));
                return;
            }
            m_status.Unregister(m_observer);
            // A false result is reported as a cancel when the status was canceled, otherwise as an
            // empty model, otherwise as a write error.
            if (l_written) ExportSucceed?.Invoke(l_model);
            else if (m_status.WasCanceled()) ExportFailed?.Invoke(new ExceptionResponse("Export canceled"));
            else ExportFailed?.Invoke(new ExceptionResponse(l_model.IsEmpty() ? $"{p_gameObject.name} has no mesh to export" : $"Can't write file {p_filepath}"));
        }

        private cadex.ModelData_Model CreateModel(GameObject p_gameObject)
        {
            var l_model = new cadex.ModelData_Model();
            // Every MeshFilter under the object, including the object's own, becomes a separate
            // root part named after its GameObject. So the hierarchy is flattened into one level
            // of parts.
            foreach (var l_filter in p_gameObject.GetComponentsInChildren<MeshFilter>())
            {
                var l_mesh = l_filter.sharedMesh;
                if (l_mesh == null) continue;
                var l_matrix = l_filter.transform.localToWorldMatrix;
                // Mesh.vertices returns a copy, so transforming it here leaves the scene mesh
                // unchanged.
                var l_points = l_mesh.vertices;
                for (int i = 0; i < l_points.Length; i++)
                {
                    // Example with an identity transform, ScaleFactor 10 and AdaptToRightHanded
                    // on: the vertex (1, 2, 3) becomes (10, 20, 30), then (10, 30, 20).
                    var p = l_matrix.MultiplyPoint3x4(l_points[i]) * ScaleFactor;
                    l_points[i] = AdaptToRightHanded ? new Vector3(p.x, p.z, p.y) : p;
                }
                // Mesh.triangles holds the indices of all submeshes in one array. With the swap
                // below, a triangle (0, 1, 2) is written as (0, 2, 1).
                var l_indices = l_mesh.triangles;
                // Swapping two axes mirrors the mesh, so the winding is reversed to keep normals out.
                if (AdaptToRightHanded)
                    for (int i = 0; i + 2 < l_indices.Length; i += 3)
                        (l_indices[i + 1], l_indices[i + 2]) = (l_indices[i + 2], l_indices[i + 1]);
                var l_poly = new cadex.ModelData_PolyRepresentation();
                l_poly.Add(new cadex.ModelData_IndexedTriangleSet(l_points, l_indices));
                var l_part = new cadex.ModelData_Part(new cadex.Base_UTF16String(l_filter.name));
                l_part.AddRepresentation(l_poly);
                l_model.AddRoot(l_part);
            }
            return l_model;
        }
    }
}
