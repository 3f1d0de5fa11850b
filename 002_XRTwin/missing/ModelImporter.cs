// XRTwin's own code, missing from the first commit: the caller of CadImporter. It places the
// imported model under the scene objects and makes the imported model entities of the data model
// (ModelManager.OnCadLoaded: models for meshes, nodes otherwise).
using System;
using GARTATRO.CadEx.Data;
using UnityEngine;
using XRTwin.Data;

namespace XRTwin
{
    public class ModelImporter
    {
        private readonly XRApplication m_application;

        public CadImporter CadImporter { get; }

        /// <summary>The entity made of the imported model.</summary>
        public event Action<SceneEntity> ModelImported;

        /// <summary>The importer's message and details when an import fails.</summary>
        public event Action<string, string> ImportFailed;

        public ModelImporter(XRApplication p_application, CadImporter p_cadImporter)
        {
            m_application = p_application;
            CadImporter = p_cadImporter;
            CadImporter.ImportEnded += OnImportEnded;
            CadImporter.ImportFailed += OnImportFailed;
        }

        private void OnImportEnded(bool p_success, string p_message, string p_details, ImportResult p_result)
        {
            if (!p_success || p_result.model == null)
            {
                OnImportFailed(p_success, p_message, p_details, p_result);
                return;
            }
            p_result.model.transform.SetParent(m_application.DataModel.Managers.Models.Source, true);
            m_application.DataModel.Managers.Models.OnCadLoaded(p_result.model);
            ModelImported?.Invoke(m_application.DataModel.GetEntityFromObject(p_result.model));
        }

        private void OnImportFailed(bool p_success, string p_message, string p_details, ImportResult p_result)
        {
            Debug.LogWarning($"[ModelImporter] Import of {CadImporter.FileFullName} failed: {p_message} {p_details}");
            ImportFailed?.Invoke(p_message, p_details);
        }
    }
}
