using System.Numerics;
using EvteTix.MeshOptimization;

namespace EvteTix.IO
{
    /// <summary>
    /// Options for GLB/glTF binary export.
    /// </summary>
    public sealed class GlbExportOptions
    {
        /// <summary>
        /// Export format: GLB (binary) or GLTF (JSON + external buffer).
        /// </summary>
        public ExportFormat Format { get; init; }

        /// <summary>
        /// How to handle image data during export.
        /// <see cref="ImageExportMode.Embed"/> — images are embedded as binary chunks in GLB.
        /// <see cref="ImageExportMode.External"/> — images are referenced by URI (GLTF only).
        /// <see cref="ImageExportMode.DataUri"/> — images are encoded as base64 data URIs in the JSON.
        /// </summary>
        public ImageExportMode ImageMode { get; init; }

        /// <summary>
        /// Apply KHR_mesh_quantization to compress vertex positions and texture coordinates.
        /// </summary>
        public bool Quantize { get; init; } = true;

        /// <summary>
        /// Apply EXT_meshopt_compression to compress all buffer views.
        /// </summary>
        public bool MeshoptCompression { get; init; }
        /// <summary>
        /// Compression level for meshopt. Higher = smaller file, slower compression.
        /// </summary>
        public int MeshoptCompressionLevel { get; init; } = 2;
    }
}
