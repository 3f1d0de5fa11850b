/*
 * Plain records for a glTF document that refer to each other by integer position. A node points at
 * a mesh, a primitive at accessors and a material, a material at textures, a texture at an image
 * and a sampler, and accessors and images at buffer views. Because every link is an index, a
 * record's slot must stay fixed once another record refers to it. -1 in any index field means no
 * link. The two public enums choose the container and where images go.
 */
using System.Collections.Generic;

namespace EvteTix.IO
{
    /// <summary>Export container: binary .glb or .gltf JSON with a .bin beside it. 002 spells them upper case.</summary>
    public enum ExportFormat
    {
        Glb = 0,
        Gltf = 1,
        /// <summary>
        /// The aliases share the values 0 and 1, so a comparison matches either spelling, and a
        /// switch cannot list both as separate cases.
        /// </summary>
        GLB = Glb,
        GLTF = Gltf
    }

    /// <summary>
    /// How images are written. A GLB always embeds them; a .gltf writes them as files under
    /// textures/ unless DataUri is chosen. CopyOrEmbed (002's name) is that default.
    /// </summary>
    public enum ImageExportMode
    {
        Embed = 0,
        External = 1,
        DataUri = 2,
        /// <summary>
        /// CopyOrEmbed has the value of Embed, so any test for Embed also matches it.
        /// </summary>
        CopyOrEmbed = Embed
    }

    // The glTF document model written by GlbWriter. Index fields use -1 for "none".

    internal struct GlbNode
    {
        public string? Name;
        public int MeshIndex;
        public int[] Children;
        /// <summary>
        /// Each transform part is optional, and null leaves it out. As glTF defines them,
        /// translation and scale hold three floats and rotation holds a quaternion as four floats
        /// in x, y, z, w order.
        /// </summary>
        public float[]? Translation;
        public float[]? Rotation;
        public float[]? Scale;
        public Dictionary<string, string>? Extensions;
        public GlbGpuInstancingExtension? GpuInstancing;
    }

    internal struct GlbMesh
    {
        public string? Name;
        public List<GlbMeshPrimitive> Primitives;
    }

    internal struct GlbMeshPrimitive
    {
        /// <summary>
        /// Each field is an index into the accessor list, or -1 when the attribute is absent. An
        /// IndicesAccessor of -1 makes the primitive non-indexed.
        /// </summary>
        public int PositionAccessor;
        public int NormalAccessor;
        public int TexCoord0Accessor;
        public int TexCoord1Accessor;
        public int TangentAccessor;
        public int Color0Accessor;
        public int IndicesAccessor;
        public int MaterialIndex;
    }

    internal struct GlbMaterial
    {
        public string? Name;
        /// <summary>
        /// BaseColorFactor holds four linear RGBA values and EmissiveFactor holds three linear RGB
        /// values.
        /// </summary>
        public float[] BaseColorFactor;
        public float MetallicFactor;
        public float RoughnessFactor;
        /// <summary>
        /// Each texture index points into the texture list, or is -1 for none. Its TexCoord partner
        /// picks the TEXCOORD set, so 1 selects the set held by TexCoord1Accessor.
        /// </summary>
        public int BaseColorTextureIndex;
        public int BaseColorTextureTexCoord;
        public int MetallicRoughnessTextureIndex;
        public int MetallicRoughnessTextureTexCoord;
        public int NormalTextureIndex;
        public float NormalScale;
        public int NormalTextureTexCoord;
        public int OcclusionTextureIndex;
        public int OcclusionTextureTexCoord;
        public int EmissiveTextureIndex;
        public int EmissiveTextureTexCoord;
        public float[] EmissiveFactor;
        /// <summary>0 opaque, 1 mask, 2 blend (GeoAlphaMode values).</summary>
        public int AlphaMode;
        /// <summary>
        /// AlphaCutoff only matters when AlphaMode is 1 (mask).
        /// </summary>
        public float AlphaCutoff;
        public bool DoubleSided;
        /// <summary>
        /// A null extension means the material carries no such extension.
        /// </summary>
        public GlbIorExtension? Ior;
        public GlbAnisotropyExtension? Anisotropy;
        public GlbIridescenceExtension? Iridescence;
    }

    internal struct GlbTexture
    {
        public int ImageIndex;
        public int SamplerIndex;
    }

    internal struct GlbSampler
    {
        public int MagFilter;
        public int MinFilter;
        public int WrapS;
        public int WrapT;
    }

    internal struct GlbImage
    {
        /// <summary>
        /// An image is stored either in a buffer view or at Uri. glTF requires MimeType when the
        /// image comes from a buffer view.
        /// </summary>
        public int BufferViewIndex;
        public string? Uri;
        public string? MimeType;
    }

    internal struct GlbAccessor
    {
        public int BufferViewIndex;
        /// <summary>
        /// ByteOffset is relative to the buffer view. Count counts elements, not components, so a
        /// VEC3 float accessor with Count 10 spans 120 bytes.
        /// </summary>
        public int ByteOffset;
        public int Count;
        public int ComponentType;
        public string Type;
        /// <summary>
        /// glTF requires Min and Max on POSITION accessors. Null leaves them out.
        /// </summary>
        public float[]? Min;
        public float[]? Max;
        public bool Normalized;
    }

    internal struct GlbBufferView
    {
        public int BufferIndex;
        public int ByteOffset;
        public int ByteLength;
        public int ByteStride;
        public int Target;
        public GlbMeshoptExtension? MeshoptExtension;
    }

    internal struct GlbIorExtension
    {
        public float Ior;
    }

    internal struct GlbAnisotropyExtension
    {
        public float AnisotropyStrength;
        public float AnisotropyRotation;
        public int AnisotropyTextureIndex;
        public int AnisotropyTextureTexCoord;
    }

    internal struct GlbIridescenceExtension
    {
        public float IridescenceFactor;
        public float IridescenceIor;
        public float IridescenceThicknessMinimum;
        public float IridescenceThicknessMaximum;
        public int IridescenceTextureIndex;
        public int IridescenceTextureTexCoord;
        public int IridescenceThicknessTextureIndex;
        public int IridescenceThicknessTextureTexCoord;
    }

    /// <summary>EXT_meshopt_compression on a buffer view.</summary>
    internal struct GlbMeshoptExtension
    {
        /// <summary>
        /// Buffer, ByteOffset and ByteLength locate the compressed bytes. Count elements of
        /// ByteStride bytes describe the decoded data that the enclosing view exposes.
        /// </summary>
        public int Buffer;
        public int ByteOffset;
        public int ByteLength;
        public int ByteStride;
        public int Count;
        public string Mode;
        public string? Filter;
    }

    /// <summary>EXT_mesh_gpu_instancing accessors of a node (-1 = stream absent).</summary>
    internal struct GlbGpuInstancingExtension
    {
        /// <summary>
        /// Each present stream holds one entry per instance, and all present streams must have the
        /// same count.
        /// </summary>
        public int TranslationAccessor;
        public int RotationAccessor;
        public int ScaleAccessor;
    }
}
