/*
 * Puts two CAD import engines, CadEx and EvteTix, behind one interface: it picks the engine by
 * file extension and forwards both engines' events through one set of events. FileFullName has to
 * be set, directly or through OpenConfigurationDialog, before ImportModel, because the extension
 * decides which engine runs, and the setter also tells CadEx the extension so it can update its
 * alternative-importer support. File filters and formats join both engines' lists. Properties and
 * mesh quality always come from CadEx.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using GARTATRO.CadEx.Data;
using UnityEngine;

namespace XRTwin
{
    public class CadImporter
    {
        public event Action ImportCadStarted;
        public event Action<bool, string, string, GARTATRO.CadEx.Data.ImportResult> ImportEnded;
        public event Action<bool, string, string, GARTATRO.CadEx.Data.ImportResult> ImportFailed;
        public event Action<float> ProgressUpdated;

        public string FileFullName
        {
            get { return m_fileInfo.FullName; }
            set
            {
                m_fileInfo = new FileInfo(value);
                // CadEx is told about every new extension, even when EvteTix will do the import.
                m_cadexImporter.UpdateAlternativeImporterSupport(FileExtention);
            }
        }
        /// <summary>
        /// FileInfo.Extension keeps the dot, so "Part.STEP" gives ".step".
        /// </summary>
        public string FileExtention => m_fileInfo.Extension.ToLower();
        public bool CanUseAlternativeImporter => m_cadexImporter.CanUseAlternativeImporter;
        public Dictionary<int, PropertiesData> Properties => m_cadexImporter.Properties;

        public string[] Filter => GetAllFilters();
        public string[] SupportedFormats => GetAllFormats();
        /// <summary>
        /// Reads the engine chosen by the last ImportModel; m_currentImporter is null until then.
        /// </summary>
        public bool HasPropertiesData => m_currentImporter.HasPropertiesData;

        private readonly Cad.CadImporterCadEx m_cadexImporter;
        private readonly Cad.CadImporterEvteTix m_evtetixImporter;
        /// <summary>
        /// Set only by ImportModel; CancelImport and HasPropertiesData act on it.
        /// </summary>
        private Cad.ICadImporter m_currentImporter;

        private FileInfo m_fileInfo;


        public CadImporter(
            GameObject p_parent, Shader p_standardShader, Shader p_transparentShader,
            XRApplication p_application, string p_cadCmd)
        {
            m_cadexImporter = new Cad.CadImporterCadEx(p_standardShader, p_transparentShader, p_application, p_cadCmd);
            m_evtetixImporter = new Cad.CadImporterEvteTix(p_standardShader, p_transparentShader);
            m_currentImporter = null;

            // Both engines feed the same handlers, so subscribers cannot tell which engine raised
            // an event.
            SubscribeEvent();
        }

        public void ImportModel()
        {
            // The engine is picked again on every import, so a new file can switch engines.
            m_currentImporter = PickImporter(FileExtention);
            if (m_currentImporter != null)
                m_currentImporter.Import(FileFullName);
            else
                Debug.LogError($"[CadImporter] Could not find adequate importer for {FileFullName} file");
        }

        public void OpenConfigurationDialog(string p_fileFullName, Action p_onAccepted, Action p_onRejected)
        {
            this.FileFullName = p_fileFullName;
            // The dialog uses a locally picked engine and does not change m_currentImporter.
            Cad.ICadImporter importer = PickImporter(FileExtention);

            if (importer == null)
            {
                Debug.LogError($"[CadImporter] Could not find adequate importer for {FileFullName} file, skipping configuration");
                // An unsupported extension is reported through the rejection callback, so the
                // caller's flow still ends.
                p_onRejected?.Invoke();
                return;

            }

            importer.OpenConfigurationDialog(p_fileFullName, p_onAccepted, p_onRejected);
        }

        private Cad.ICadImporter PickImporter(string p_extension)
        {
            // The EvteTix engine is tried first; the CadEx one is used only for extensions it does
            // not handle.
            if (m_evtetixImporter.CanHandleExt(p_extension)) return m_evtetixImporter;
            if (m_cadexImporter.CanHandleExt(p_extension)) return m_cadexImporter;
            return null;
        }

        /// <summary>
        /// Cancels whichever engine the last ImportModel started.
        /// </summary>
        public void CancelImport()
        {
            m_currentImporter.Cancel();
        }

        public string[] GetMeshQualityList()
        {
            return m_cadexImporter.GetMeshQualityList();
        }

        public int GetMeshQuality()
        {
            return m_cadexImporter.GetMeshQuality();
        }

        private string[] GetAllFilters()
        {
            // CadEx filters come first, followed by EvteTix ones.
            return m_cadexImporter.FileFilters.Concat(m_evtetixImporter.FileFilters).ToArray();
        }

        private string[] GetAllFormats()
        {
            return m_cadexImporter.SupportedFormats.Concat(m_evtetixImporter.SupportedFormats).ToArray();
        }

        private void SubscribeEvent()
        {
            m_cadexImporter.ImportCadStarted += OnImportCadStarted;
            m_cadexImporter.ImportEnded += OnImportEnded;
            m_cadexImporter.ImportFailed += OnImportFailed;
            m_cadexImporter.ProgressUpdated += OnProgressUpdated;

            m_evtetixImporter.ImportCadStarted += OnImportCadStarted;
            m_evtetixImporter.ImportEnded += OnImportEnded;
            m_evtetixImporter.ImportFailed += OnImportFailed;
            m_evtetixImporter.ProgressUpdated += OnProgressUpdated;
        }

        private void OnImportCadStarted()
        {
            ImportCadStarted?.Invoke();
        }

        /// <summary>
        /// ImportEnded and ImportFailed have the same signature, including the success flag, and
        /// are passed on unchanged.
        /// </summary>
        private void OnImportEnded(bool p_success, string p_message, string p_details, ImportResult p_result)
        {
            ImportEnded?.Invoke(p_success, p_message, p_details, p_result);
        }

        private void OnImportFailed(bool p_success, string p_message, string p_details, ImportResult p_result)
        {
            ImportFailed?.Invoke(p_success, p_message, p_details, p_result);
        }

        private void OnProgressUpdated(float p_progress)
        {
            ProgressUpdated?.Invoke(p_progress);
        }
    }
}
