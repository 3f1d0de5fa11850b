using System.Collections.Generic;
using System.Runtime.InteropServices;
using EvteTix.ImageProcessing;

namespace EvteTix.GeoCore;

/// <summary>
/// Estimates GPU VRAM consumption for a set of GeoNode trees by summing:
/// - Vertex data (all populated float attribute buffers × stride)
/// - Index data (uint16 or uint32 indices)
/// - Texture pixel data (decoded from embedded image bytes × 4/3 mip overhead)
/// </summary>
public static class VramEstimator
{
    /// <summary>
    /// Returns total estimated VRAM bytes across all nodes and their transitive children.
    /// Shared textures (same GeoTexture instance) are counted once.
    /// </summary>
    /// <param name="nodes">Root geometry nodes to estimate.</param>
    /// <returns>Estimated texture, vertex and index bytes as a <see cref="VramEstimate"/>.</returns>
    public static VramEstimate Estimate(List<GeoNode> nodes)
    {
        // Reference equality means only the same GeoTexture instance is deduplicated. Two equal
        // but separate instances are both counted.
        var l_seenTextures = new HashSet<GeoTexture>(ReferenceEqualityComparer.Instance);
        long l_textureBytes = 0;
        long l_vertexBytes  = 0;
        long l_indexBytes   = 0;

        AccumulateNodes(nodes, l_seenTextures, ref l_textureBytes, ref l_vertexBytes, ref l_indexBytes);

        return new VramEstimate(l_textureBytes, l_vertexBytes, l_indexBytes);
    }

    private static void AccumulateNodes(
        List<GeoNode> nodes,
        HashSet<GeoTexture> seenTextures,
        ref long textureBytes,
        ref long vertexBytes,
        ref long indexBytes)
    {
        foreach (var l_node in nodes)
        {
            if (l_node.Mesh != null)
                AccumulateMesh(l_node.Mesh, seenTextures, ref textureBytes, ref vertexBytes, ref indexBytes);

            // Children are walked recursively, so the recursion depth follows the tree depth.
            if (l_node.Children.Count > 0)
                AccumulateNodes(l_node.Children, seenTextures, ref textureBytes, ref vertexBytes, ref indexBytes);
        }
    }

    private static void AccumulateMesh(
        GeoMesh mesh,
        HashSet<GeoTexture> seenTextures,
        ref long textureBytes,
        ref long vertexBytes,
        ref long indexBytes)
    {
        // Each attribute Count is multiplied by 4 bytes. For example, a Count of 300 adds 1200
        // bytes.
        int l_floatSize = Marshal.SizeOf<float>(); // 4 bytes

        foreach (var l_prim in mesh.Primitives)
        {
            // Vertex buffer sizes: each attribute count × 4 bytes per float
            if (l_prim.Positions  != null) vertexBytes += (long)l_prim.Positions.Count  * l_floatSize;
            if (l_prim.Normals    != null) vertexBytes += (long)l_prim.Normals.Count    * l_floatSize;
            if (l_prim.TexCoords0 != null) vertexBytes += (long)l_prim.TexCoords0.Count * l_floatSize;
            if (l_prim.Tangents   != null) vertexBytes += (long)l_prim.Tangents.Count   * l_floatSize;
            if (l_prim.Colors0    != null) vertexBytes += (long)l_prim.Colors0.Count    * l_floatSize;

            // Index buffer: uint16 for ≤65535 vertices, otherwise uint32
            if (l_prim.Indices != null)
            {
                // 65535 is the largest value a uint16 index can hold. For example, 70000 vertices
                // need 4 bytes per index.
                int l_bytesPerIndex = l_prim.VertexCount < 65536 ? 2 : 4;
                indexBytes += (long)l_prim.Indices.Length * l_bytesPerIndex;
            }

            // Texture sizes: walk material slots
            if (l_prim.Material != null)
                AccumulateMaterial(l_prim.Material, seenTextures, ref textureBytes);
        }
    }

    private static void AccumulateMaterial(
        GeoMaterial material,
        HashSet<GeoTexture> seenTextures,
        ref long textureBytes)
    {
        AccumulateTexture(material.BaseColorTexture,         seenTextures, ref textureBytes);
        AccumulateTexture(material.MetallicRoughnessTexture, seenTextures, ref textureBytes);
        AccumulateTexture(material.NormalTexture,            seenTextures, ref textureBytes);
        AccumulateTexture(material.EmissiveTexture,          seenTextures, ref textureBytes);

        if (material.Anisotropy != null)
            AccumulateTexture(material.Anisotropy.AnisotropyTexture, seenTextures, ref textureBytes);

        if (material.Iridescence != null)
        {
            AccumulateTexture(material.Iridescence.IridescenceTexture,        seenTextures, ref textureBytes);
            AccumulateTexture(material.Iridescence.IridescenceThicknessTexture, seenTextures, ref textureBytes);
        }
    }

    private static void AccumulateTexture(
        GeoTexture? texture,
        HashSet<GeoTexture> seenTextures,
        ref long textureBytes)
    {
        // Textures without embedded bytes are not counted, and they are not added to the seen set
        // either.
        if (texture == null || texture.ImageData == null) return;
        // The texture is marked as seen before decoding, so an undecodable texture is skipped on
        // every later encounter as well.
        if (!seenTextures.Add(texture)) return; // Already counted (shared reference)

        // Read image dimensions without full pixel decoding.
        ImageInfo? l_info = ImageDecoder.GetInfo(texture.ImageData);
        // Images whose header cannot be read add nothing to the total.
        if (!l_info.HasValue) return;

        // Width × Height × 4 bytes (RGBA32) + mip chain (~33% overhead)
        long base_ = (long)l_info.Value.Width * (long)l_info.Value.Height * 4L;
        // The full mip chain adds about one third. For example, 4,194,304 × 4 / 3 = 5,592,405
        // bytes after integer division.
        textureBytes += base_ * 4L / 3L; // mip chain overhead
    }
}
