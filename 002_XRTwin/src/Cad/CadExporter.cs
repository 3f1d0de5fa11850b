/*
 * Lets the user save a scene entity's object to a 3D file. Export shows a save dialog, and the
 * extension of the chosen file decides which of two exporters writes it. Both exporters stay
 * subscribed for this object's whole lifetime. Their start, progress and end notifications are
 * re-raised as this class's own events, so listeners don't need to know which one ran. The
 * exporter in use is kept in m_currentExporter from the start of an export until its end
 * notification, and CancelAction forwards to it. Dispose detaches the handlers from both
 * exporters.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using UnityEngine;
using XdeStudio;
using Application = UnityEngine.Application;

namespace XRTwin.Cad
{
    public class CadExporter
    {
        private readonly CadExporterCadEx m_cadexExporter;
        private readonly CadExporterEvteTix m_evtetixExporter;
        
        /// <summary>
        /// Set just before Export is called on the chosen exporter. It is cleared to null when an
        /// export ends or the extension is unsupported, so it points at an exporter only between
        /// that choice and the end notification.
        /// </summary>
        private ICadExporter m_currentExporter;

        public event Action<CadExporter> ExportStarted;
        public event Action ExportSucceed;
        public event Action<Data.ResourceError> ExportFailed;
        public event Action<float> ProgressUpdated;

        public string Header { get; private set; }
        public string Title { get; private set; }

        /// <summary>
        /// Bound once in the constructor. DoCancel reads m_currentExporter when it is invoked, so
        /// the same delegate cancels whichever exporter is running at that moment.
        /// </summary>
        public Action CancelAction { get; }

        public CadExporter(XRApplication p_application)
        {
            m_cadexExporter = new CadExporterCadEx();
            m_evtetixExporter = new CadExporterEvteTix(p_application);

            CancelAction = DoCancel;
            
            m_currentExporter = null;
            // Both exporters are hooked to the same handlers, so whichever one runs raises the
            // same forwarded events.
            SubscribeEvent();
        }

        public void Dispose()
        {
            UnsubscribeEvent();
        }
       
        /// <summary>
        /// Nothing is exported unless the dialog returns OK. The entity's name is offered as the
        /// default file name, and the chosen path, with its extension, decides the exporter.
        /// </summary>
        public void Export(Data.SceneEntity p_selected)
        {
            var saveDialog = new SaveFileDialog();
            saveDialog.Title = "Export 3D file";
            saveDialog.FileName = p_selected.Name;
            saveDialog.Filter = this.GetAllFilters();
            saveDialog.FilterIndex = 13;
            if (saveDialog.ShowDialog() == DialogResult.OK) {
                ExportInFile(p_selected.ScenePart, saveDialog.FileName);
            }
        }

        private void ExportInFile(GameObject p_gameObject, string p_filepath)
        {
            // GetExtension keeps the leading dot, so "part.glb" gives ".glb", and that exact
            // string is what the SupportedExtensions lists are searched for.
            var extension = System.IO.Path.GetExtension(p_filepath);
            // EvteTix is checked first, so an extension both exporters support always goes to
            // EvteTix. Header and Title are set before the export so ExportStarted listeners can
            // read them.
            if (m_evtetixExporter.SupportedExtensions.Contains(extension))
            {
                Header = "GLTF Exporter";
                Title = "Exporting and optimizing your GLTF/GLB model";
                Debug.Log($"[CadExporter] Chose EvteTix exporter for {extension} file");
                m_currentExporter = m_evtetixExporter;
            }
            else if (m_cadexExporter.SupportedExtensions.Contains(extension))
            {
                Header = "CadExporter";
                Title = "Exporting 3D model";
                Debug.Log($"[CadExporter] Chose Cadex exporter for {extension} file");
                m_currentExporter = m_cadexExporter;
            }
            else
            {
                Debug.LogError($"[CadExporter] Unknown export format {extension}");
                m_currentExporter = null;
                return;
            }
            m_currentExporter.Export(p_gameObject, p_filepath);
        }

        private void DoCancel()
        {
            m_currentExporter.Cancel();
        }

        private string GetAllFilters()
        {
            // The Cadex filters come first and the EvteTix ones follow, joined by '|' into the
            // single string that SaveFileDialog takes.
            return string.Join("|", m_cadexExporter.FileFilters) + "|" + string.Join("|", m_evtetixExporter.FileFilters);
        }
        
        private void SubscribeEvent()
        {
            m_cadexExporter.ExportCadStarted += OnExportCadStarted;
            m_cadexExporter.ExportCadEnded += OnExportCadEnded;
            m_cadexExporter.ProgressUpdated += UpdateProgress;

            m_evtetixExporter.ExportCadStarted += OnExportCadStarted;
            m_evtetixExporter.ExportCadEnded += OnExportCadEnded;
            m_evtetixExporter.ProgressUpdated += UpdateProgress;
        }
        
        private void UnsubscribeEvent()
        {
            m_cadexExporter.ExportCadStarted -= OnExportCadStarted;
            m_cadexExporter.ExportCadEnded -= OnExportCadEnded;
            m_cadexExporter.ProgressUpdated -= UpdateProgress;
 
            m_evtetixExporter.ExportCadStarted -= OnExportCadStarted;
            m_evtetixExporter.ExportCadEnded -= OnExportCadEnded;
            m_evtetixExporter.ProgressUpdated -= UpdateProgress;
        }
        
        private void OnExportCadStarted()
        {
            this.ExportStarted?.Invoke(this);
        }

        private void UpdateProgress(float p_progress)
        {
            this.ProgressUpdated?.Invoke(p_progress);
        }
        
        /// <summary>
        /// A failure reported without an error gets a generic ResourceError, so ExportFailed
        /// listeners never receive null. Clearing the current exporter ends the export in both
        /// cases.
        /// </summary>
        private void OnExportCadEnded(bool p_success, Data.ResourceError? p_error)
        {
            if (p_success) this.ExportSucceed?.Invoke();
            else this.ExportFailed?.Invoke(p_error ?? new Data.ResourceError() {title = "Export failed", message = "Unknown error", contents = string.Empty});
            m_currentExporter = null;
        }
    }
}
