// XRTwin's own binary data code, missing from the first commit: the project metadata file, the
// same header as the data-model file followed by one METADATA chunk holding XRTwinProjectMetadata's
// [BinaryField] fields.
using XRTwin.Data;
using XRTwin.Data.Binary;

namespace XRTwin
{
    public static class ProjectMetadataSerializer
    {
        public static void Write(string p_path, XRTwinProjectMetadata p_metadata)
        {
            BinarySerializer.Write(p_path, new[] { BinarySerializer.MetadataChunk(p_metadata) });
        }

        /// <summary>The saved metadata; fields the file does not hold keep their Default() value.</summary>
        public static XRTwinProjectMetadata Read(string p_path)
        {
            XRTwinProjectMetadata l_metadata = XRTwinProjectMetadata.Default();
            BinaryFields.FromChunks(l_metadata, BinaryDeserializer.ReadMetadata(p_path));
            return l_metadata;
        }
    }
}
