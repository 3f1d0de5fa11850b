// XRTwin's own code, missing from the first commit: the scene controller that owns the file
// loaders (image, video, audio, point cloud) while a project is open and joins each to the
// entity manager that turns its loaded file into an entity; it also gives the media managers the
// scene objects of media entities made from saved data. Its "import" command (design mode)
// asks for a file and hands it to the loader of its extension, or else to CadImporter, whose
// model ModelImporter places; the progress dialog follows the import and a failure ends in a
// warning.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using XRTwin.Pcl.UI;

namespace XRTwin.Data
{
    public class ResourceController : MonoBehaviour, ICommandHandler
    {
        private const string IMPORT_CMD = "import";
        private const string PROGRESS_CMD = "progress";
        /// <summary>The window of CadImporterCadEx's import settings dialog.</summary>
        private const string CAD_IMPORT_CMD = "cadimport";

        [SerializeField] private XRApplication m_application;
        [SerializeField] private PointCloudController m_pointCloudController;
        [SerializeField] private Shader m_standardShader;
        [SerializeField] private Shader m_transparentShader;

        private readonly List<KeyValuePair<IResourceLoader, IEntityManager>> m_bindings = new List<KeyValuePair<IResourceLoader, IEntityManager>>();
        private ModelImporter m_modelImporter;
        private ProgressDialog m_progress;
        private string m_file;
        private string m_destination;

        public string[] Commands => new[] { IMPORT_CMD };

        private void OnEnable() => m_application.RegisterHandler(this);

        /// <summary>A media entity made from saved data (an opened project, a session's copy) gets its scene object from its file, as an imported one does.</summary>
        private void Start()
        {
            DataModelManagers l_managers = m_application.DataModel.Managers;
            l_managers.Images.ScenePartCreator = p_entity => l_managers.Images.CreateImagePlayer(((ImageEntity)p_entity).Path);
            l_managers.Videos.ScenePartCreator = p_entity => l_managers.Videos.CreateVideoPlayer(((VideoEntity)p_entity).Path);
            l_managers.Audios.ScenePartCreator = p_entity => l_managers.Audios.CreateAudioPlayer(((AudioEntity)p_entity).Path);
        }

        private void OnDisable() => m_application.UnregisterHandler(this);

        /// <summary>Importing is for design mode.</summary>
        public bool Validate(MenuItemValidationArgs p_args) =>
            m_application.ApplicationModeMachine.CurrentState.Mode == XRApplicationMode.DESIGN;

        public void Execute(string p_cmd)
        {
            if (p_cmd == IMPORT_CMD && BrowseFile(out string l_file))
                Import(l_file);
        }

        /// <summary>Entering design (launcher to design): one loader per media manager, registered on it.</summary>
        public void InitializeLoaders()
        {
            UnsubscribeEvent();
            DataModelManagers l_managers = m_application.DataModel.Managers;
            Bind(new ImageLoader(), l_managers.Images);
            Bind(new VideoLoader(), l_managers.Videos);
            Bind(new AudioLoader(), l_managers.Audios);
            // The point cloud manager does not listen to loaders: PointCloudController makes the entity.
            var l_pointClouds = new PointCloudLoader();
            Bind(l_pointClouds, l_managers.PointClouds);
            l_pointClouds.FileLoaded += m_pointCloudController.OnPointcloudLoaded;
        }

        /// <summary>Leaving design for the launcher: the managers stop listening to the loaders.</summary>
        public void UnsubscribeEvent()
        {
            foreach (KeyValuePair<IResourceLoader, IEntityManager> l_binding in m_bindings)
            {
                l_binding.Value.UnregisterLoader(l_binding.Key);
                Subscribe(l_binding.Key, false);
            }
            m_bindings.Clear();
        }

        /// <summary>
        /// What "import" does with the chosen file: the loader listing its extension copies it
        /// into the project's assets (the folder the managers read from), configured first when it
        /// asks to be; any other file is a CAD or mesh file for CadImporter, after its settings
        /// dialog.
        /// </summary>
        public void Import(string p_file)
        {
            string l_format = "*" + Path.GetExtension(p_file).ToLower();
            KeyValuePair<IResourceLoader, IEntityManager> l_binding = m_bindings.FirstOrDefault(p_binding => p_binding.Key.SupportedFormats.Contains(l_format));
            if (l_binding.Key == null)
            {
                CadImporter l_cadImporter = ModelImporter.CadImporter;
                l_cadImporter.OpenConfigurationDialog(p_file, l_cadImporter.ImportModel, null);
                return;
            }
            m_file = p_file;
            m_destination = l_binding.Value.AssetPath;
            if (l_binding.Key.IsConfigurationRequired)
                l_binding.Key.Configure(p_file);
            else
                l_binding.Key.Load(m_file, m_destination);
        }

        /// <summary>The importer is made at the first import, on the main thread its importers post their events to.</summary>
        private ModelImporter ModelImporter
        {
            get
            {
                if (m_modelImporter == null)
                {
                    m_modelImporter = new ModelImporter(m_application, new CadImporter(gameObject, m_standardShader, m_transparentShader, m_application, CAD_IMPORT_CMD));
                    CadImporter l_cadImporter = m_modelImporter.CadImporter;
                    l_cadImporter.ImportCadStarted += () => OpenProgress("CadImporter", "Importing 3D model", l_cadImporter.CancelImport);
                    l_cadImporter.ProgressUpdated += OnProgressUpdated;
                    m_modelImporter.ModelImported += p_entity => CloseProgress();
                    m_modelImporter.ImportFailed += (p_message, p_details) => OnImportFailed(new ResourceError { title = "Import failed", message = p_message, contents = p_details });
                }
                return m_modelImporter;
            }
        }

        private void Bind(IResourceLoader p_loader, IEntityManager p_manager)
        {
            p_manager.RegisterLoader(p_loader);
            Subscribe(p_loader, true);
            m_bindings.Add(new KeyValuePair<IResourceLoader, IEntityManager>(p_loader, p_manager));
        }

        private void Subscribe(IResourceLoader p_loader, bool p_subscribe)
        {
            if (p_subscribe)
            {
                p_loader.ConfigurationDone += OnConfigurationDone;
                p_loader.ImportStarted += OnImportStarted;
                p_loader.ProgressUpdated += OnProgressUpdated;
                p_loader.MessageUpdated += OnMessageUpdated;
                p_loader.ImportEnded += OnImportEnded;
                p_loader.ImportFailed += OnImportFailed;
            }
            else
            {
                p_loader.ConfigurationDone -= OnConfigurationDone;
                p_loader.ImportStarted -= OnImportStarted;
                p_loader.ProgressUpdated -= OnProgressUpdated;
                p_loader.MessageUpdated -= OnMessageUpdated;
                p_loader.ImportEnded -= OnImportEnded;
                p_loader.ImportFailed -= OnImportFailed;
            }
        }

        private void OnConfigurationDone(IResourceLoader p_loader) => p_loader.Load(m_file, m_destination);

        private void OnImportStarted(IResourceLoader p_loader) => OpenProgress(p_loader.Header, p_loader.Title, p_loader.CancelAction);

        private void OnImportEnded(IResourceLoader p_loader) => CloseProgress();

        private void OnProgressUpdated(float p_progress) => m_progress?.ProgressBarManager.SetProgress(p_progress);

        private void OnMessageUpdated(string p_message) => m_progress?.ProgressBarManager.SetMessage(p_message);

        private void OnImportFailed(ResourceError p_error)
        {
            CloseProgress();
            new WarningManager(m_application).OpenWarningDialog(m_application.IconLibrary.FetchDialog("warning").icon, p_error.title, p_error.message, p_error.contents);
        }

        private void OpenProgress(string p_header, string p_title, System.Action p_cancel)
        {
            Dialog l_dialog = m_application.WindowManager.CreateDialogWindow(PROGRESS_CMD);
            l_dialog.HeaderText = p_header;
            // Cancelling the progress dialog cancels the running import.
            l_dialog.CancelAction = (p_sender, p_args) => p_cancel();
            m_progress = l_dialog.GetDialogContent<ProgressDialog>().First();
            m_progress.Init(p_title, "Please Wait ...", 1, 1f, 1f);
            m_progress.Closed += p_content => m_progress = null;
        }

        private void CloseProgress()
        {
            m_progress?.CloseDialog();
        }

        /// <summary>The file to import, among the loaders' and CadImporter's formats.</summary>
        private bool BrowseFile(out string p_filePath)
        {
            OpenFileDialog l_openFileDialog = new OpenFileDialog
            {
                AutoUpgradeEnabled = false,
                RestoreDirectory = true,
                CheckFileExists = false,
                Title = "Import",
                Filter = string.Join("|", m_bindings.SelectMany(p_binding => p_binding.Key.Filter).Concat(ModelImporter.CadImporter.Filter))
            };
            if (l_openFileDialog.ShowDialog() == DialogResult.OK)
            {
                p_filePath = l_openFileDialog.FileName;
                return true;
            }
            p_filePath = string.Empty;
            return false;
        }
    }
}
