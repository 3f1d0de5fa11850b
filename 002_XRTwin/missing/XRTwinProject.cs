using System.IO;
using System.Linq;

namespace XRTwin
{
    /// <summary>
    /// One XRTwin project: a folder named by the project's Guid under the projects root, holding
    /// the scene (.xrscene) and its data (.xrdata), and the Screenshots, Assets and Replays
    /// folders. Its metadata is joined in XRTwinProject.Metadata.cs.
    /// </summary>
    public partial class XRTwinProject
    {
        public XRTwinProject(string p_rootDirectory, string p_guid)
        {
            Guid = p_guid;
            Path = System.IO.Path.Combine(p_rootDirectory, p_guid);
        }

        public string Guid { get; }
        public string Path { get; }
        public string ScenePath => System.IO.Path.Combine(Path, "scene.xrscene");
        public string DataPath => System.IO.Path.Combine(Path, "scene.xrdata");
        public string ScreenshotsPath => System.IO.Path.Combine(Path, "Screenshots");
        public string AssetsPath => System.IO.Path.Combine(Path, "Assets");
        public string ReplaysPath => System.IO.Path.Combine(Path, "Replays");

        private System.Version m_version;

        /// <summary>
        /// The file version the project was last saved with: the data file's header (null for an
        /// unversioned file), BinarySerializer.FileVersion for a project not saved yet.
        /// </summary>
        public System.Version Version
        {
            get
            {
                if (m_version == null && File.Exists(DataPath))
                    using (var l_explorer = new XRTwin.Data.Binary.BinaryExplorer(DataPath, p_loadWindow: false))
                        return l_explorer.SceneVersion;
                return m_version ?? XRTwin.Data.Binary.BinarySerializer.FileVersion;
            }
            set => m_version = value;
        }

        /// <summary>Bytes taken by every file of the project.</summary>
        public long ProjectSize => Directory.Exists(Path)
            ? new DirectoryInfo(Path).GetFiles("*", SearchOption.AllDirectories).Sum(p_file => p_file.Length)
            : 0;
    }
}
