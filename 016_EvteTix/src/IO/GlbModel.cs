using System.Collections.Generic;

namespace EvteTix.IO;

/// <summary>
/// Represents a glTF GLB model fully loaded into memory.
/// </summary>
internal sealed class GlbModel
{
    /// <summary>Main binary buffer (GLB BIN chunk)</summary>
    public byte[] BinaryBuffer = [];

    /// <summary>Buffer views</summary>
    public List<GlbBufferView> BufferViews = [];

    /// <summary>Accessors</summary>
    public List<GlbAccessor> Accessors = [];

    /// <summary>Images (embedded texture data or URI reference)</summary>
    public List<GlbImage> Images = [];

    /// <summary>Texture samplers</summary>
    public List<GlbSampler> Samplers = [];

    /// <summary>Textures (image + sampler pairs)</summary>
    public List<GlbTexture> Textures = [];

    /// <summary>Materials (PBR metalness-roughness workflow)</summary>
    public List<GlbMaterial> Materials = [];

    /// <summary>Meshes</summary>
    public List<GlbMesh> Meshes = [];

    /// <summary>
    /// Nodes referenced by the scene (with mesh indices and transforms)
    /// </summary>
    public List<int> SceneRoots = [];

    /// <summary>Used extensions (KHR_materials_ior, etc.)</summary>
    public List<string> ExtensionsUsed = [];

    /// <summary>Required extensions</summary>
    public List<string> ExtensionsRequired = [];

    /// <summary>
    /// Fallback buffer byte length for meshopt compressed models.
    /// -1 means no fallback buffer (not compressed).
    /// </summary>
    public int FallbackBufferByteLength = -1;

    /// <summary>Nodes (with mesh indices and transforms)</summary>
    public List<GlbNode> Nodes = [];
}
