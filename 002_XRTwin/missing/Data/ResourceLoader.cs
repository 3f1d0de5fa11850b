// XRTwin's own data-model code, missing from the first commit: the base of the file loaders
// (image, audio, ...) that copy an imported file into the project's assets on a background worker
// and announce it to the entity managers registered on them.
using System;
using System.ComponentModel;
using System.IO;

namespace XRTwin.Data
{
    public abstract class ResourceLoader : IResourceLoader
    {
        private BackgroundWorker m_worker;
        private Action m_load;

        public event Action<IResourceLoader> ConfigurationDone;
        public event Action<IResourceLoader> ConfigurationAborted;
        public event Action<IResourceLoader> ImportStarted;
        public event Action<IResourceLoader> ImportEnded;
        public event Action<IResourceLoader> FileLoaded;
        public event Action<ResourceError> ImportFailed;
        public event Action<float> ProgressUpdated;
        public event Action<string> MessageUpdated;

        public abstract string[] Filter { get; }
        public abstract string[] SupportedFormats { get; }
        public string Header { get; }
        public string Title { get; }
        public string FileType { get; }
        public virtual bool IsConfigurationRequired => false;
        public Action CancelAction => CleanUp;

        /// <summary>The file chosen by the user.</summary>
        public string SourceFilePath { get; private set; }

        /// <summary>The assets folder the file is copied into.</summary>
        public string DestinationPath { get; private set; }

        protected ResourceLoader(string p_fileType, string p_title)
        {
            FileType = p_fileType;
            Header = p_fileType;
            Title = p_title;
        }

        /// <summary>p_load runs on the worker for each Load; the loader announces the file when it ends.</summary>
        protected void InitializeBackgroundWorker(Action p_load)
        {
            m_load = p_load;
        }

        protected abstract void DoLoad();

        public void Configure(string p_file)
        {
            SourceFilePath = p_file;
            ConfigurationDone?.Invoke(this);
        }

        /// <summary>Copies p_file into p_destination on the worker, then raises FileLoaded and ImportEnded (ImportFailed on error).</summary>
        public void Load(string p_file, string p_destination)
        {
            SourceFilePath = p_file;
            DestinationPath = p_destination;
            m_worker = new BackgroundWorker();
            m_worker.DoWork += (p_sender, p_args) => (m_load ?? DoLoad)();
            m_worker.RunWorkerCompleted += OnLoadCompleted;
            ImportStarted?.Invoke(this);
            MessageUpdated?.Invoke(Title);
            m_worker.RunWorkerAsync();
        }

        private void OnLoadCompleted(object p_sender, RunWorkerCompletedEventArgs p_args)
        {
            if (p_args.Error != null)
            {
                ImportFailed?.Invoke(new ResourceError { title = Title, message = p_args.Error.Message, contents = SourceFilePath });
                ImportEnded?.Invoke(this);
                return;
            }
            ProgressUpdated?.Invoke(1f);
            FileLoaded?.Invoke(this);
            ImportEnded?.Invoke(this);
        }

        /// <summary>The imported file's name inside the assets folder.</summary>
        protected string GetImportedFilePath()
        {
            return Path.GetFileName(SourceFilePath);
        }

        /// <summary>Copies the source file to p_path, replacing a file of that name.</summary>
        protected void CopyFileIntoAsset(string p_path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(p_path));
            if (!string.Equals(Path.GetFullPath(SourceFilePath), Path.GetFullPath(p_path), StringComparison.OrdinalIgnoreCase))
                File.Copy(SourceFilePath, p_path, true);
        }

        /// <summary>Forgets the last file and worker once the managers have used them.</summary>
        public virtual void CleanUp()
        {
            m_worker?.Dispose();
            m_worker = null;
        }
    }

    public class ImageLoader : ResourceLoader
    {
        public override string[] Filter => new string[] { "Image (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg" };

        public override string[] SupportedFormats => new string[] { "*.png", "*.jpg", "*.jpeg" };

        public string ImportedFilePath { get; private set; }

        public ImageLoader() : base("Image", "Loading Image file")
        {
            InitializeBackgroundWorker(DoLoad);
        }

        protected override void DoLoad()
        {
            ImportedFilePath = GetImportedFilePath();
            CopyFileIntoAsset(Path.Combine(DestinationPath, ImportedFilePath));
        }
    }

    public class VideoLoader : ResourceLoader
    {
        public override string[] Filter => new string[] { "Video (*.mp4;*.webm;*.mov)|*.mp4;*.webm;*.mov" };

        public override string[] SupportedFormats => new string[] { "*.mp4", "*.webm", "*.mov" };

        public string ImportedFilePath { get; private set; }

        public VideoLoader() : base("Video", "Loading Video file")
        {
            InitializeBackgroundWorker(DoLoad);
        }

        protected override void DoLoad()
        {
            ImportedFilePath = GetImportedFilePath();
            CopyFileIntoAsset(Path.Combine(DestinationPath, ImportedFilePath));
        }
    }
}
