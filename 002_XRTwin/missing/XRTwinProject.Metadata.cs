// XRTwin's own code, missing from the first commit: a project's metadata (name, author, settings),
// kept in the project folder's metadata file (ProjectMetadataSerializer).
using System.IO;

namespace XRTwin
{
    public partial class XRTwinProject
    {
        private XRTwinProjectMetadata m_metadata;

        public string MetadataPath => System.IO.Path.Combine(Path, "project.xrmeta");

        /// <summary>Read from the metadata file on first use; a project without one gets the defaults.</summary>
        public XRTwinProjectMetadata Metadata => m_metadata ?? (m_metadata = File.Exists(MetadataPath) ? ProjectMetadataSerializer.Read(MetadataPath) : XRTwinProjectMetadata.Default());

        public void SaveMetadata()
        {
            ProjectMetadataSerializer.Write(MetadataPath, Metadata);
        }
    }
}
