// XRTwin's own code, missing from the first commit: the caller of CadExporter. The "Export 3D
// Model" entry of the model, node, rigid-body and group context menus raises their manager's
// EntityExported; this exports the entity (CadExporter asks for the file and picks EvteTix or
// CadEx by its extension), shows the export's progress in the "progress" dialog and a warning
// when it fails.
using System.Linq;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using XRTwin.Data;

namespace XRTwin.Cad
{
    public class EntityExportController : MonoBehaviour
    {
        private const string PROGRESS_CMD = "progress";

        [SerializeField] private XRApplication m_application;

        private CadExporter m_exporter;
        private ProgressDialog m_progress;

        private void OnEnable()
        {
            DataModelManagers l_managers = m_application.DataModel.Managers;
            l_managers.Models.EntityExported += Export;
            l_managers.Nodes.EntityExported += Export;
            l_managers.RigidBodies.EntityExported += Export;
            l_managers.Groups.EntityExported += Export;
        }

        private void OnDisable()
        {
            DataModelManagers l_managers = m_application.DataModel.Managers;
            l_managers.Models.EntityExported -= Export;
            l_managers.Nodes.EntityExported -= Export;
            l_managers.RigidBodies.EntityExported -= Export;
            l_managers.Groups.EntityExported -= Export;
            m_exporter?.Dispose();
            m_exporter = null;
        }

        /// <summary>The exporter is made at the first export, on the main thread its exporters post their events to.</summary>
        private void Export(SceneEntity p_entity)
        {
            if (m_exporter == null)
            {
                m_exporter = new CadExporter(m_application);
                m_exporter.ExportStarted += OnExportStarted;
                m_exporter.ProgressUpdated += OnProgressUpdated;
                m_exporter.ExportSucceed += CloseProgress;
                m_exporter.ExportFailed += OnExportFailed;
            }
            m_exporter.Export(p_entity);
        }

        private void OnExportStarted(CadExporter p_exporter)
        {
            Dialog l_dialog = m_application.WindowManager.CreateDialogWindow(PROGRESS_CMD);
            l_dialog.HeaderText = p_exporter.Header;
            // Cancelling the progress dialog cancels the running export.
            l_dialog.CancelAction = (p_sender, p_args) => p_exporter.CancelAction();
            m_progress = l_dialog.GetDialogContent<ProgressDialog>().First();
            m_progress.Init(p_exporter.Title, "Please Wait ...", 1, 1f, 1f);
            m_progress.Closed += p_content => m_progress = null;
        }

        private void OnProgressUpdated(float p_progress)
        {
            m_progress?.ProgressBarManager.SetProgress(p_progress);
        }

        private void CloseProgress()
        {
            m_progress?.CloseDialog();
        }

        private void OnExportFailed(ResourceError p_error)
        {
            CloseProgress();
            new WarningManager(m_application).OpenWarningDialog(m_application.IconLibrary.FetchDialog("warning").icon, p_error.title, p_error.message, p_error.contents);
        }
    }
}
