/*
 * Converts one or more scene-graph roots into a glTF model and writes it either as a single binary
 * GLB or as a glTF file. Export collects each distinct mesh and texture by reference and packs
 * every primitive's vertex attributes into one buffer, grouped by attribute kind. It then either
 * registers plain buffer views over that buffer or meshopt-encodes each attribute stream into a
 * compressed buffer, while reserving a fallback layout for the decoded data. Images are appended
 * after the geometry, then materials, accessors and meshes are registered. Leaf nodes that share a
 * mesh are collapsed into GPU instancing on one anchor node, whose instance transforms are
 * appended to the end of the binary buffer. Finally the node tree is rebuilt depth first, empty
 * nodes are dropped, and the model goes to GlbWriter; offsets from BuildBinaryBuffer feed every
 * later step, so the order of these steps matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using EvteTix.GeoCore;
using EvteTix.GeoCore.Attributes;
using EvteTix.MeshOptimization;

namespace EvteTix.IO;

public static class GlbExporter
{
    /// <summary>
    /// Highest vertex count for which a primitive's indices go to the 16-bit stream; with at most
    /// 65535 vertices the largest valid index is 65534, which fits in a ushort.
    /// </summary>
    private const int MaxVertexCountForUInt16Indices = 65535;

    /// <summary>
    /// Convenience overload that wraps the single root in a list and uses default options.
    /// </summary>
    public static void Export(GeoNode root, string path)
    {
        if (root == null) throw new System.ArgumentNullException(nameof(root));
        if (path == null) throw new System.ArgumentNullException(nameof(path));
        Export(new List<GeoNode> { root }, path, new GlbExportOptions());
    }

    public static void Export(GeoNode root, string path, GlbExportOptions options)
    {
        if (root == null) throw new System.ArgumentNullException(nameof(root));
        if (path == null) throw new System.ArgumentNullException(nameof(path));
        if (options == null) throw new System.ArgumentNullException(nameof(options));
        Export(new List<GeoNode> { root }, path, options);
    }

    /// <summary>
    /// Passes straight through; the main overload performs the null and empty checks on the list.
    /// </summary>
    public static void Export(List<GeoNode> roots, string path)
    {
        Export(roots, path, new GlbExportOptions());
    }

    /// <summary>
    /// Runs the export in a fixed order: gather meshes and textures, pack geometry, compress or
    /// register buffer views, embed images, register materials and meshes, detect instancing, build
    /// nodes, write. Each step relies on offsets or indices produced by an earlier one.
    /// </summary>
    public static void Export(List<GeoNode> roots, string path, GlbExportOptions options)
    {
        if (roots == null) throw new System.ArgumentNullException(nameof(roots));
        if (path == null) throw new System.ArgumentNullException(nameof(path));
        if (options == null) throw new System.ArgumentNullException(nameof(options));
        // An empty roots list throws before any work is done.
        if (roots.Count == 0) throw new System.ArgumentException("Roots list must not be empty.", nameof(roots));

        // Holds each mesh reached from any root once, in depth-first discovery order; a mesh's
        // position here is also its index into the per-mesh layout array built by
        // BuildBinaryBuffer. Name is left null by the collector.
        var entries = new List<(GeoMesh Mesh, string? Name)>();
        // Reference equality means two distinct GeoMesh objects with equal content are exported
        // separately, while one object shared by several nodes is exported once.
        var seen = new HashSet<GeoMesh>(ReferenceEqualityComparer.Instance);
        foreach (var root in roots)
            CollectUniqueMeshes(root, entries, seen);

        // Textures are deduplicated by reference across every material of every collected
        // primitive, including the anisotropy and iridescence textures, so each source texture
        // becomes one glTF image and one glTF texture.
        var textureHashSet = new HashSet<GeoTexture>(ReferenceEqualityComparer.Instance);
        foreach (var entry in entries)
        {
            foreach (var p in entry.Mesh.Primitives)
            {
                if (p.Material == null) continue;
                var m = p.Material;
                if (m.BaseColorTexture != null) textureHashSet.Add(m.BaseColorTexture);
                if (m.MetallicRoughnessTexture != null) textureHashSet.Add(m.MetallicRoughnessTexture);
                if (m.NormalTexture != null) textureHashSet.Add(m.NormalTexture);
                if (m.OcclusionTexture != null) textureHashSet.Add(m.OcclusionTexture);
                if (m.EmissiveTexture != null) textureHashSet.Add(m.EmissiveTexture);
                
                // Optional material blocks are read with null-conditional access; a missing block
                // simply contributes no texture.
                if (m.Anisotropy?.AnisotropyTexture != null) textureHashSet.Add(m.Anisotropy.AnisotropyTexture);
                
                if (m.Iridescence?.IridescenceTexture != null) textureHashSet.Add(m.Iridescence.IridescenceTexture);
                if (m.Iridescence?.IridescenceThicknessTexture != null) textureHashSet.Add(m.Iridescence.IridescenceThicknessTexture);
            }
        }
        // This list fixes the texture order used both for image byte offsets in EmbedImages and
        // for registration in RegisterImagesAndTextures, so both calls must receive the same list.
        var textureList = textureHashSet.ToList();

        var model = new GlbModel();

        // With meshopt compression, indices are not split, so every index lands in the 32-bit
        // stream, which is the only index stream the compression path encodes.
        BuildBinaryBuffer(entries, splitIndices: !options.MeshoptCompression,
            out byte[] rawBuffer, out MeshBufferInfo[][] infos,
            out int posSize, out int normSize, out int texSize, out int tex1Size,
            out int tanSize, out int colorSize,
            out int idx16Size, out int idx32Size,
            out int posOff, out int normOff, out int texOff, out int tex1Off,
            out int tanOff, out int colorOff,
            out int idx16Off, out int idx32Off);

        Dictionary<GeoMesh, int> meshIndexMap;

        // Compressed path: buffer 0 holds the encoded streams followed by images and any
        // instancing data, while the meshopt buffer views also describe where decoded data sits in
        // buffer 1, whose size is FallbackBufferByteLength.
        if (options.MeshoptCompression)
        {
            CompressAndRegisterSharedBVs(
                model, rawBuffer, infos, entries,
                posSize, normSize, texSize, tex1Size, tanSize, colorSize, idx32Size,
                posOff, normOff, texOff, tex1Off, tanOff, colorOff, idx32Off,
                options,
                out byte[] compressedMeshBuffer,
                out int fallbackByteLength,
                out int posBvIdx, out int normBvIdx, out int texBvIdx, out int tex1BvIdx,
                out int tanBvIdx, out int colorBvIdx, out int idxBvIdx);

            // Images follow the compressed geometry, so image offsets are relative to the
            // compressed buffer, not to the raw one.
            model.BinaryBuffer = EmbedImages(compressedMeshBuffer, textureList, out int[] imageOffsets);
            var texIndexMap = RegisterImagesAndTextures(model, textureList, imageOffsets);

            // Listed as both used and required, since buffer 0 holds geometry only in encoded
            // form.
            model.ExtensionsUsed.Add("EXT_meshopt_compression");
            model.ExtensionsRequired.Add("EXT_meshopt_compression");
            model.FallbackBufferByteLength = fallbackByteLength;

            // Quantized normals and tangents are stored as normalized signed 16-bit components,
            // which plain glTF does not allow for those attributes, hence this extension.
            if (options.Quantize)
            {
                model.ExtensionsUsed.Add("KHR_mesh_quantization");
                model.ExtensionsRequired.Add("KHR_mesh_quantization");
            }

            // No 16-bit index view exists on this path, so -1 and offset 0 are passed, and every
            // primitive's indices resolve to the single 32-bit index view.
            meshIndexMap = RegisterMeshes(
                model, entries, infos, texIndexMap,
                posBvIdx, normBvIdx, texBvIdx, tex1BvIdx, tanBvIdx, colorBvIdx,
                -1, idxBvIdx,
                posOff, normOff, texOff, tex1Off, tanOff, colorOff,
                0, idx32Off,
                options.Quantize);
        }
        else
        {
            // Uncompressed path: images follow the raw geometry in one buffer, and each attribute
            // kind gets one shared buffer view spanning all primitives.
            model.BinaryBuffer = EmbedImages(rawBuffer, textureList, out int[] imageOffsets);
            var texIndexMap = RegisterImagesAndTextures(model, textureList, imageOffsets);

            // Strides match the packed element sizes (12 bytes for float VEC3, 8 for VEC2, 16 for
            // VEC4); 34962 and 34963 are the glTF ARRAY_BUFFER and ELEMENT_ARRAY_BUFFER targets. A
            // stream with no bytes gets -1 and no view.
            int posBvIdx = posSize  > 0 ? AddBufferView(model, posOff,  posSize,  12, 34962) : -1;
            int normBvIdx = normSize > 0 ? AddBufferView(model, normOff, normSize, 12, 34962) : -1;
            int texBvIdx = texSize  > 0 ? AddBufferView(model, texOff,  texSize,   8, 34962) : -1;
            int tex1BvIdx = tex1Size > 0 ? AddBufferView(model, tex1Off, tex1Size,  8, 34962) : -1;
            int tanBvIdx = tanSize  > 0 ? AddBufferView(model, tanOff,  tanSize,  16, 34962) : -1;
            // Color stride is 0 because the stream may mix three- and four-component colors, so no
            // single stride fits; index views carry no stride either.
            int colorBvIdx = colorSize > 0 ? AddBufferView(model, colorOff, colorSize, 0, 34962) : -1;
            int idx16BvIdx = idx16Size > 0 ? AddBufferView(model, idx16Off, idx16Size,  0, 34963) : -1;
            int idx32BvIdx = idx32Size > 0 ? AddBufferView(model, idx32Off, idx32Size,  0, 34963) : -1;

            meshIndexMap = RegisterMeshes(
                model, entries, infos, texIndexMap,
                posBvIdx, normBvIdx, texBvIdx, tex1BvIdx, tanBvIdx, colorBvIdx, idx16BvIdx, idx32BvIdx,
                posOff, normOff, texOff, tex1Off, tanOff, colorOff, idx16Off, idx32Off,
                false);
        }

        // Maps every node under every root to its parent by reference, with roots mapped to null;
        // it also serves as the full node list for instancing detection.
        var parentMap = new Dictionary<GeoNode, GeoNode?>(ReferenceEqualityComparer.Instance);
        BuildParentMap(roots, parentMap);

        // World matrices for all nodes, used only to express instanced copies relative to their
        // anchor.
        var worldMatrixMap = new Dictionary<GeoNode, Matrix4x4>(ReferenceEqualityComparer.Instance);
        BuildWorldTransformMap(roots, worldMatrixMap);

        // Absorbed nodes are the non-anchor members of each instancing group; they are skipped
        // when building nodes because the anchor's instancing extension reproduces them.
        var (instancingGroups, absorbedNodes) = DetectInstancingGroups(parentMap);

        var anchorExtensions = new Dictionary<GeoNode, GlbGpuInstancingExtension>(ReferenceEqualityComparer.Instance);
        // Instance data is appended after the images, so this must run after BinaryBuffer has been
        // assigned on either path.
        if (instancingGroups.Count > 0)
        {
            anchorExtensions = AppendInstancingToBuffer(model, instancingGroups, worldMatrixMap);
            model.ExtensionsUsed.Add("EXT_mesh_gpu_instancing");
        }

        var nodeIndexMap = new Dictionary<GeoNode, int>();
        var sceneRootIndices = new List<int>();

        // A root absorbed into another node's instancing group is left out of the scene, and a
        // root whose whole subtree is empty returns -1 and is dropped too.
        foreach (var root in roots)
        {
            if (absorbedNodes.Contains(root)) continue;
            int rootNodeIdx = BuildNodeHierarchy(model, root, meshIndexMap, nodeIndexMap, absorbedNodes, anchorExtensions);
            if (rootNodeIdx >= 0)
                sceneRootIndices.Add(rootNodeIdx);
        }

        model.SceneRoots.AddRange(sceneRootIndices);
        // ImageMode is passed only for the glTF form; GLB output gets just the model and the path.
        if (options.Format == ExportFormat.Gltf)
            GlbWriter.WriteGltf(model, path, options.ImageMode);
        else
            GlbWriter.Write(model, path);
    }

    /// <summary>
    /// Depth-first pre-order walk; seen.Add returns false for a mesh already collected, and meshes
    /// with zero vertices are never added, so nodes pointing at them later get no mesh index.
    /// </summary>
    private static void CollectUniqueMeshes(
        GeoNode node,
        List<(GeoMesh Mesh, string? Name)> entries,
        HashSet<GeoMesh> seen)
    {
        if (node.Mesh != null && node.Mesh.VertexCount > 0 && seen.Add(node.Mesh))
            entries.Add((node.Mesh, null));
        foreach (var child in node.Children)
            CollectUniqueMeshes(child, entries, seen);
    }

    /// <summary>
    /// Appends a buffer view and returns its index, which is simply its position in
    /// model.BufferViews.
    /// </summary>
    private static int AddBufferView(GlbModel model, int offset, int length, int stride, int target)
    {
        model.BufferViews.Add(new GlbBufferView
        {
            ByteOffset = offset, ByteLength = length, ByteStride = stride, Target = target
        });
        return model.BufferViews.Count - 1;
    }

    /// <summary>
    /// The accessor's byteOffset is relative to the start of its buffer view, not to the buffer;
    /// returns the accessor's position in model.Accessors.
    /// </summary>
    private static int AddAccessor(GlbModel model, int bvIdx, int byteOffset,
        int count, int componentType, string type,
        float[]? min = null, float[]? max = null, bool normalized = false)
    {
        model.Accessors.Add(new GlbAccessor
        {
            BufferViewIndex = bvIdx, ByteOffset = byteOffset, Count = count,
            ComponentType = componentType, Type = type, Min = min, Max = max,
            Normalized = normalized
        });
        return model.Accessors.Count - 1;
    }

    /// <summary>
    /// Builds one glTF material; each extension block is attached only when the matching source
    /// block is present, and its name is added to ExtensionsUsed at most once across all materials.
    /// Missing textures become -1 through GetTexIdx.
    /// </summary>
    private static int AddMaterial(GlbModel model, GeoMaterial geo,
        Dictionary<GeoTexture, int> texIndexMap)
    {
        GlbIorExtension? iorExt = null;
        if (geo.Ior != null)
        {
            iorExt = new GlbIorExtension { Ior = geo.Ior.Ior };
            if (!model.ExtensionsUsed.Contains("KHR_materials_ior"))
                model.ExtensionsUsed.Add("KHR_materials_ior");
        }

        GlbAnisotropyExtension? anisoExt = null;
        if (geo.Anisotropy != null)
        {
            anisoExt = new GlbAnisotropyExtension
            {
                AnisotropyStrength = geo.Anisotropy.AnisotropyStrength,
                AnisotropyRotation = geo.Anisotropy.AnisotropyRotation,
                AnisotropyTextureIndex = GetTexIdx(geo.Anisotropy.AnisotropyTexture, texIndexMap),
                AnisotropyTextureTexCoord = geo.Anisotropy.AnisotropyTextureTexCoord
            };
            if (!model.ExtensionsUsed.Contains("KHR_materials_anisotropy"))
                model.ExtensionsUsed.Add("KHR_materials_anisotropy");
        }

        GlbIridescenceExtension? iridExt = null;
        if (geo.Iridescence != null)
        {
            iridExt = new GlbIridescenceExtension
            {
                IridescenceFactor = geo.Iridescence.IridescenceFactor,
                IridescenceIor = geo.Iridescence.IridescenceIor,
                IridescenceThicknessMinimum = geo.Iridescence.IridescenceThicknessMinimum,
                IridescenceThicknessMaximum = geo.Iridescence.IridescenceThicknessMaximum,
                IridescenceTextureIndex = GetTexIdx(geo.Iridescence.IridescenceTexture, texIndexMap),
                IridescenceTextureTexCoord = geo.Iridescence.IridescenceTextureTexCoord,
                IridescenceThicknessTextureIndex = GetTexIdx(geo.Iridescence.IridescenceThicknessTexture, texIndexMap),
                IridescenceThicknessTextureTexCoord = geo.Iridescence.IridescenceThicknessTextureTexCoord
            };
            if (!model.ExtensionsUsed.Contains("KHR_materials_iridescence"))
                model.ExtensionsUsed.Add("KHR_materials_iridescence");
        }

        // Vector factors are flattened to float arrays (four for base color, three for emissive)
        // and AlphaMode is stored as its integer value.
        model.Materials.Add(new GlbMaterial
        {
            Name = geo.Name,
            BaseColorFactor = [geo.BaseColorFactor.X, geo.BaseColorFactor.Y, geo.BaseColorFactor.Z, geo.BaseColorFactor.W],
            MetallicFactor = geo.MetallicFactor,
            RoughnessFactor = geo.RoughnessFactor,
            BaseColorTextureIndex = GetTexIdx(geo.BaseColorTexture, texIndexMap),
            BaseColorTextureTexCoord = geo.BaseColorTextureTexCoord,
            MetallicRoughnessTextureIndex = GetTexIdx(geo.MetallicRoughnessTexture, texIndexMap),
            MetallicRoughnessTextureTexCoord = geo.MetallicRoughnessTextureTexCoord,
            NormalTextureIndex = GetTexIdx(geo.NormalTexture, texIndexMap),
            NormalScale = geo.NormalScale,
            NormalTextureTexCoord = geo.NormalTextureTexCoord,
            OcclusionTextureIndex = GetTexIdx(geo.OcclusionTexture, texIndexMap),
            OcclusionTextureTexCoord = geo.OcclusionTextureTexCoord,
            EmissiveTextureIndex = GetTexIdx(geo.EmissiveTexture, texIndexMap),
            EmissiveTextureTexCoord = geo.EmissiveTextureTexCoord,
            EmissiveFactor = [geo.EmissiveFactor.X, geo.EmissiveFactor.Y, geo.EmissiveFactor.Z],
            AlphaMode = (int)geo.AlphaMode,
            AlphaCutoff = geo.AlphaCutoff,
            DoubleSided = geo.DoubleSided,
            Ior = iorExt,
            Anisotropy = anisoExt,
            Iridescence = iridExt
        });
        return model.Materials.Count - 1;
    }

    /// <summary>
    /// Returns -1 both for no texture and for a texture absent from the map, so callers treat the
    /// two cases alike as untextured.
    /// </summary>
    private static int GetTexIdx(GeoTexture? tex, Dictionary<GeoTexture, int> texIndexMap)
    {
        if (tex == null) return -1;
        return texIndexMap.TryGetValue(tex, out int idx) ? idx : -1;
    }

    // --- Geometry ---

    private struct MeshBufferInfo
    {
        /// <summary>
        /// Byte offsets are absolute positions in the raw packed buffer; RegisterMeshes subtracts
        /// each stream's base offset to get view-relative accessor offsets. Counts are element
        /// counts, and a count of 0 means the stream was not written for that primitive.
        /// </summary>
        public int PositionByteOffset, PositionCount;
        public int NormalByteOffset,   NormalCount;
        public int TexCoordByteOffset, TexCoordCount;
        public int TexCoord1ByteOffset, TexCoord1Count;
        public int TangentByteOffset, TangentCount;
        public int Color0ByteOffset, Color0Count;
        /// <summary>
        /// The color attribute's arity; 3 selects a VEC3 accessor, anything else VEC4.
        /// </summary>
        public int Color0ComponentCount;
        public int IndexByteOffset,    IndexCount;
        /// <summary>
        /// True when the primitive's indices were written to the 16-bit stream.
        /// </summary>
        public bool IsIndex16;
    }

    /// <summary>
    /// Appends image data to the mesh buffer, returning the combined buffer and per-texture byte offsets.
    /// Images must follow all geometry data so that the regular buffer region remains contiguous for
    /// meshopt compression.
    /// </summary>
    private static byte[] EmbedImages(byte[] meshBuffer, List<GeoTexture> textureList, out int[] imageOffsets)
    {
        // Example: a 1000-byte mesh buffer with two textures of 300 and 0 bytes gives offsets 1000
        // and -1 and a 1300-byte result. Images are packed back to back with no padding between
        // them.
        imageOffsets = new int[textureList.Count];
        int imageRegionStart = meshBuffer.Length;
        int totalImageBytes  = 0;

        for (int i = 0; i < textureList.Count; i++)
        {
            var tex = textureList[i];
            if (tex.ImageData != null && tex.ImageData.Length > 0)
            {
                imageOffsets[i]  = imageRegionStart + totalImageBytes;
                totalImageBytes += tex.ImageData.Length;
            }
            else
            {
                imageOffsets[i] = -1;
            }
        }

        // With no image bytes at all, the input array itself is returned rather than a copy.
        if (totalImageBytes == 0)
            return meshBuffer;

        var buf = new byte[meshBuffer.Length + totalImageBytes];
        meshBuffer.CopyTo(buf, 0);
        for (int i = 0; i < textureList.Count; i++)
            if (imageOffsets[i] >= 0 && textureList[i].ImageData != null)
                textureList[i].ImageData!.CopyTo(buf, imageOffsets[i]);

        return buf;
    }

    /// <summary>
    /// Registers BufferViews, GlbImages, Samplers and GlbTextures for each unique texture.
    /// Returns a map from GeoTexture → GlbTexture index (in model.Textures).
    /// </summary>
    private static Dictionary<GeoTexture, int> RegisterImagesAndTextures(
        GlbModel model,
        List<GeoTexture> textureList,
        int[] imageOffsets)
    {
        // Keyed by reference, matching how the texture list was deduplicated.
        var texIndexMap = new Dictionary<GeoTexture, int>(ReferenceEqualityComparer.Instance);

        for (int i = 0; i < textureList.Count; i++)
        {
            var geoTex = textureList[i];
            int imageBvIndex = -1;

            // A texture without embedded bytes gets an image with buffer view -1, leaving Uri and
            // MimeType as its only description.
            if (imageOffsets[i] >= 0 && geoTex.ImageData != null && geoTex.ImageData.Length > 0)
                imageBvIndex = AddBufferView(model, imageOffsets[i], geoTex.ImageData.Length, 0, 0);

            model.Images.Add(new GlbImage { BufferViewIndex = imageBvIndex, Uri = geoTex.Uri, MimeType = geoTex.MimeType });
            int imageIndex = model.Images.Count - 1;

            int samplerIndex = -1;
            // One sampler is added per texture that has one, without sharing between textures with
            // identical settings; textures without a sampler get -1.
            if (geoTex.Sampler != null)
            {
                model.Samplers.Add(new GlbSampler
                {
                    MagFilter = (int)geoTex.Sampler.MagFilter,
                    MinFilter = (int)geoTex.Sampler.MinFilter,
                    WrapS     = (int)geoTex.Sampler.WrapS,
                    WrapT     = (int)geoTex.Sampler.WrapT
                });
                samplerIndex = model.Samplers.Count - 1;
            }

            model.Textures.Add(new GlbTexture { ImageIndex = imageIndex, SamplerIndex = samplerIndex });
            texIndexMap[geoTex] = model.Textures.Count - 1;
        }

        return texIndexMap;
    }


    /// <summary>
    /// For each attribute stream present, optionally applies a quantizing filter, encodes the whole
    /// stream as one vertex buffer at the configured level, writes it into ms at a 4-byte aligned
    /// offset, and registers a buffer view whose extension points into the compressed bytes.
    /// fallbackCursor accumulates padded decoded sizes, giving each view its own region in the
    /// fallback buffer.
    /// </summary>
    private static void CompressAndRegisterSharedBVs(
        GlbModel model,
        byte[] rawBuffer,
        MeshBufferInfo[][] infos,
        List<(GeoMesh Mesh, string? Name)> entries,
        int posSize, int normSize, int texSize, int tex1Size, int tanSize, int colorSize, int idxSize,
        int posOff, int normOff, int texOff, int tex1Off, int tanOff, int colorOff, int idxOff,
        GlbExportOptions options,
        out byte[] compressedBuffer,
        out int fallbackByteLength,
        out int posBvIdx, out int normBvIdx, out int texBvIdx, out int tex1BvIdx,
        out int tanBvIdx, out int colorBvIdx, out int idxBvIdx)
    {
        using var ms = new MemoryStream();
        int fallbackCursor = 0;

        posBvIdx = -1; normBvIdx = -1; texBvIdx = -1; tex1BvIdx = -1;
        tanBvIdx = -1; colorBvIdx = -1; idxBvIdx = -1;

        // Per-stream element totals over all primitives; each stream is encoded as one vertex
        // buffer of that many elements.
        int totalPosCount = 0, totalNormCount = 0, totalTexCount = 0, totalTex1Count = 0;
        int totalTanCount = 0, totalColorCount = 0, totalIdxCount = 0;
        int maxVertexCount = 0;

        foreach (var meshInfo in infos)
            foreach (var prim in meshInfo)
            {
                totalPosCount   += prim.PositionCount;
                totalNormCount  += prim.NormalCount;
                totalTexCount   += prim.TexCoordCount;
                totalTex1Count  += prim.TexCoord1Count;
                totalTanCount   += prim.TangentCount;
                totalColorCount += prim.Color0Count;
                totalIdxCount   += prim.IndexCount;
            }

        // The largest per-primitive vertex count bounds the index encoder; indices are copied
        // without rebasing, so each valid index stays below its own primitive's vertex count and
        // therefore below this maximum.
        foreach (var entry in entries)
            foreach (var prim in entry.Mesh.Primitives)
                if (prim.VertexCount > maxVertexCount) maxVertexCount = prim.VertexCount;

        int level = options.MeshoptCompressionLevel;
        var doQuantize = options.Quantize;

        if (posSize > 0)
        {
            byte[] stagingPos;
            if (doQuantize)
            {
                // The floats are copied out of the raw buffer so the filter works on its own
                // array; the filtered output keeps a 12-byte stride, so the decoded view length
                // stays posSize.
                var posFloats = MemoryMarshal.Cast<byte, float>(rawBuffer.AsSpan(posOff, posSize)).ToArray();
                stagingPos = MeshEncoder.EncodeFilterExp(posFloats, totalPosCount, 12, 14, 1);
            }
            else
            {
                // Without quantization the raw float bytes are encoded as they are; the range
                // slice makes a copy.
                stagingPos = rawBuffer[posOff .. (posOff + posSize)];
            }

            var compPos = MeshEncoder.EncodeVertexBufferLevel(stagingPos, totalPosCount, 12, level);
            int off     = WriteAligned(ms, compPos);
            posBvIdx    = AddMeshoptBufferView(model, posSize, 12, 34962, off, compPos.Length, totalPosCount,
                                               "ATTRIBUTES", ref fallbackCursor, filter: doQuantize ? "EXPONENTIAL" : null);
        }

        if (normSize > 0)
        {
            byte[] stagingNorm;
            int normStride;
            int normExtStride;
            if (doQuantize)
            {
                var normRaw = MemoryMarshal.Cast<byte, float>(rawBuffer.AsSpan(normOff, normSize)).ToArray();
                // The three-float normals are laid out as four floats with a zero fourth
                // component, the same shape as tangents, before the octahedral filter.
                var padded = new float[totalNormCount * 4];   
                for (int i = 0; i < totalNormCount; i++)
                {
                    padded[i * 4 + 0] = normRaw[i * 3 + 0];
                    padded[i * 4 + 1] = normRaw[i * 3 + 1];
                    padded[i * 4 + 2] = normRaw[i * 3 + 2];
                    padded[i * 4 + 3] = 0f;
                }
                // After the octahedral filter each normal takes 8 bytes instead of 12, so the
                // decoded view is totalNormCount * 8 bytes; for example, 1000 normals shrink from
                // 12000 to 8000 bytes.
                stagingNorm  = MeshEncoder.EncodeFilterOct(padded, totalNormCount, 8, 8);
                normStride   = 8;
                normExtStride = totalNormCount * 8;
            }
            else
            {
                stagingNorm  = rawBuffer[normOff .. (normOff + normSize)];
                normStride   = 12;
                normExtStride = normSize;
            }

            var compNorm = MeshEncoder.EncodeVertexBufferLevel(stagingNorm, totalNormCount, normStride, level);
            int off      = WriteAligned(ms, compNorm);
            normBvIdx    = AddMeshoptBufferView(model, normExtStride, normStride, 34962, off, compNorm.Length, totalNormCount,
                                                "ATTRIBUTES", ref fallbackCursor, filter: doQuantize ? "OCTAHEDRAL" : null);
        }

        if (texSize > 0)
        {
            byte[] stagingTex;
            if (doQuantize)
            {
                var texFloats = MemoryMarshal.Cast<byte, float>(rawBuffer.AsSpan(texOff, texSize)).ToArray();
                // Texture coordinates also use the exponential filter and keep their 8-byte
                // stride.
                stagingTex = MeshEncoder.EncodeFilterExp(texFloats, totalTexCount, 8, 12, 0);
            }
            else
            {
                stagingTex = rawBuffer[texOff .. (texOff + texSize)];
            }

            var compTex = MeshEncoder.EncodeVertexBufferLevel(stagingTex, totalTexCount, 8, level);
            int off     = WriteAligned(ms, compTex);
            texBvIdx    = AddMeshoptBufferView(model, texSize, 8, 34962, off, compTex.Length, totalTexCount,
                                               "ATTRIBUTES", ref fallbackCursor, filter: doQuantize ? "EXPONENTIAL" : null);
        }

        if (tex1Size > 0)
        {
            byte[] stagingTex1;
            if (doQuantize)
            {
                var tex1Floats = MemoryMarshal.Cast<byte, float>(rawBuffer.AsSpan(tex1Off, tex1Size)).ToArray();
                stagingTex1 = MeshEncoder.EncodeFilterExp(tex1Floats, totalTex1Count, 8, 12, 0);
            }
            else
            {
                stagingTex1 = rawBuffer[tex1Off .. (tex1Off + tex1Size)];
            }

            var compTex1 = MeshEncoder.EncodeVertexBufferLevel(stagingTex1, totalTex1Count, 8, level);
            int off      = WriteAligned(ms, compTex1);
            tex1BvIdx    = AddMeshoptBufferView(model, tex1Size, 8, 34962, off, compTex1.Length, totalTex1Count,
                                                "ATTRIBUTES", ref fallbackCursor, filter: doQuantize ? "EXPONENTIAL" : null);
        }

        if (tanSize > 0)
        {
            byte[] stagingTan;
            int tanStride;
            int tanExtStride;
            if (doQuantize)
            {
                var tanFloats = MemoryMarshal.Cast<byte, float>(rawBuffer.AsSpan(tanOff, tanSize)).ToArray();
                // Tangents already have four floats, so they go into the octahedral filter
                // directly and shrink from 16 to 8 bytes per element.
                stagingTan    = MeshEncoder.EncodeFilterOct(tanFloats, totalTanCount, 8, 8);
                tanStride     = 8;
                tanExtStride  = totalTanCount * 8;
            }
            else
            {
                stagingTan   = rawBuffer[tanOff .. (tanOff + tanSize)];
                tanStride    = 16;
                tanExtStride = tanSize;
            }

            var compTan = MeshEncoder.EncodeVertexBufferLevel(stagingTan, totalTanCount, tanStride, level);
            int off     = WriteAligned(ms, compTan);
            tanBvIdx    = AddMeshoptBufferView(model, tanExtStride, tanStride, 34962, off, compTan.Length, totalTanCount,
                                               "ATTRIBUTES", ref fallbackCursor, filter: doQuantize ? "OCTAHEDRAL" : null);
        }

        if (colorSize > 0)
        {
            var staging = rawBuffer[colorOff .. (colorOff + colorSize)];
            int compSz = 0;
            bool mixedColorArity = false;
            // The first primitive that has colors sets the stride for the whole color stream; if
            // later primitives use another arity, the stream is encoded as single 4-byte floats.
            foreach (var meshInfo in infos)
            {
                foreach (var prim in meshInfo)
                    if (prim.Color0Count > 0)
                    {
                        // Element size in bytes: 12 for RGB and 16 for RGBA float colors.
                        int primSz = prim.Color0ComponentCount * 4;
                        if (compSz == 0) compSz = primSz;
                        else if (primSz != compSz) mixedColorArity = true;
                    }
            }

            if (compSz > 0)
            {
                // Example: 10 RGB colors (120 bytes) plus 5 RGBA colors (80 bytes) give colorSize
                // 200, so the stream is encoded as 50 elements of 4 bytes and the parent view gets
                // stride 0; 15 RGB colors alone would give stride 12 and count 15.
                int colorStride = mixedColorArity ? 4 : compSz;
                int colorCount  = mixedColorArity ? colorSize / 4 : totalColorCount;
                var compColor = MeshEncoder.EncodeVertexBufferLevel(staging, colorCount, colorStride, level);
                int off       = WriteAligned(ms, compColor);
                // extByteStride carries the encoding stride separately because the parent view's
                // stride is 0 in the mixed case.
                colorBvIdx    = AddMeshoptBufferView(model, colorSize, mixedColorArity ? 0 : compSz, 34962, off, compColor.Length, colorCount,
                                                     "ATTRIBUTES", ref fallbackCursor, extByteStride: colorStride);
            }
        }

        if (idxSize > 0)
        {
            // Reads the 32-bit index stream as uint values without copying it.
            var idxU32  = MemoryMarshal.Cast<byte, uint>(rawBuffer.AsSpan(idxOff, idxSize));
            var encoded = MeshEncoder.EncodeIndexBuffer(idxU32, maxVertexCount);
            int off     = WriteAligned(ms, encoded);
            // extByteStride 4 matches 32-bit indices, and the count is the total number of indices
            // across all primitives.
            idxBvIdx    = AddMeshoptBufferView(model, idxSize, 0, 34963, off, encoded.Length, totalIdxCount,
                                               "TRIANGLES", ref fallbackCursor, extByteStride: 4);
        }

        compressedBuffer = ms.ToArray();
        fallbackByteLength = fallbackCursor;
    }

    /// <summary>
    /// Pads the stream with zero bytes up to the next multiple of 4, writes data and returns where
    /// it starts; at position 5 it writes three zero bytes and returns 8, and an aligned position
    /// adds nothing.
    /// </summary>
    private static int WriteAligned(MemoryStream ms, ReadOnlySpan<byte> data)
    {
        int pos     = (int)ms.Position;
        int aligned = (pos + 3) & ~3;
        for (int i = pos; i < aligned; i++) ms.WriteByte(0);

        int offset = (int)ms.Position;
        ms.Write(data);
        return offset;
    }

    /// <summary>
    /// The view's own ByteOffset and ByteLength place the decoded data in buffer 1, while the
    /// extension locates the encoded bytes in buffer 0. Each view reserves its decoded size rounded
    /// up to 4, so decompSize 18 reserves 20 bytes and the next view starts 20 bytes later.
    /// </summary>
    private static int AddMeshoptBufferView(
        GlbModel model,
        int decompSize,
        int parentStride,
        int target,
        int compOff,
        int compLen,
        int count,
        string mode,
        ref int fallbackCursor,
        int extByteStride = -1,
        string? filter = null)
    {
        // An extByteStride of -1 means the encoding stride equals parentStride; callers pass it
        // explicitly when the view declares stride 0.
        int extStride  = extByteStride >= 0 ? extByteStride : parentStride;
        int fallbackOff = fallbackCursor;
        fallbackCursor += (decompSize + 3) & ~3;

        model.BufferViews.Add(new GlbBufferView
        {
            BufferIndex = 1, ByteOffset = fallbackOff, ByteLength = decompSize,
            ByteStride = parentStride, Target = target,
            MeshoptExtension = new GlbMeshoptExtension
            {
                Buffer = 0, ByteOffset = compOff, ByteLength = compLen,
                ByteStride = extStride, Count = count, Mode = mode, Filter = filter
            }
        });
        return model.BufferViews.Count - 1;
    }


    /// <summary>
    /// Creates one glTF mesh per entry, with one accessor per present attribute pointing into the
    /// shared per-attribute views. infos[ei][pi] must describe entries[ei].Mesh.Primitives[pi],
    /// which holds because BuildBinaryBuffer walks the same lists in the same order.
    /// </summary>
    private static Dictionary<GeoMesh, int> RegisterMeshes(
        GlbModel model,
        List<(GeoMesh Mesh, string? Name)> entries,
        MeshBufferInfo[][] infos,
        Dictionary<GeoTexture, int> texIndexMap,
        int posBvIdx, int normBvIdx, int texBvIdx, int tex1BvIdx, int tanBvIdx, int colorBvIdx,
        int idx16BvIdx, int idx32BvIdx,
        int posOff, int normOff, int texOff, int tex1Off,
        int tanOff, int colorOff,
        int idx16Off, int idx32Off,
        bool quantize = false)
    {
        var meshIndexMap = new Dictionary<GeoMesh, int>(ReferenceEqualityComparer.Instance);
        // A material shared by reference across primitives or meshes is emitted once, on its first
        // use.
        var materialMap  = new Dictionary<GeoMaterial, int>(ReferenceEqualityComparer.Instance);

        for (int ei = 0; ei < entries.Count; ei++)
        {
            var (geoMesh, name) = entries[ei];
            var meshInfo  = infos[ei];
            var glbPrims  = new List<GlbMeshPrimitive>(meshInfo.Length);

            for (int pi = 0; pi < meshInfo.Length; pi++)
            {
                var info = meshInfo[pi];
                var prim = geoMesh.Primitives[pi];

                int posAcc = -1, normAcc = -1, texAcc = -1, tex1Acc = -1, tanAcc = -1, colorAcc = -1, idxAcc = -1;

                if (info.PositionCount > 0)
                {
                    // glTF requires min and max on position accessors; they are computed from the
                    // source attribute, not from the packed bytes.
                    prim.Positions!.ComputeVec3MinMax(out var min, out var max);
                    // PositionByteOffset is absolute in the raw buffer, so subtracting posOff
                    // gives the offset inside the single position view; positions keep their
                    // 12-byte layout when compressed, so the same difference holds on both paths.
                    posAcc = AddAccessor(model, posBvIdx, info.PositionByteOffset - posOff,
                        info.PositionCount, 5126, "VEC3", min, max);
                }
                if (info.NormalCount > 0)
                {
                    if (quantize)
                    {
                        // Quantized normals shrink from 12 to 8 bytes, so the raw offset is turned
                        // into an element index and rescaled: 120 bytes past normOff is element
                        // 10, which maps to 80. Type 5122 is signed short, read as normalized.
                        int svOffset = ((info.NormalByteOffset - normOff) / 12) * 8;
                        normAcc = AddAccessor(model, normBvIdx, svOffset, info.NormalCount, 5122, "VEC3", normalized: true);
                    }
                    else
                    {
                        normAcc = AddAccessor(model, normBvIdx, info.NormalByteOffset - normOff,
                            info.NormalCount, 5126, "VEC3");
                    }
                }
                // Texture coordinates stay float accessors even when quantized, since the
                // exponential filter keeps the 8-byte float layout.
                if (info.TexCoordCount > 0)
                    texAcc = AddAccessor(model, texBvIdx, info.TexCoordByteOffset - texOff,
                        info.TexCoordCount, 5126, "VEC2");
                if (info.TexCoord1Count > 0)
                    tex1Acc = AddAccessor(model, tex1BvIdx, info.TexCoord1ByteOffset - tex1Off,
                        info.TexCoord1Count, 5126, "VEC2");
                if (info.TangentCount > 0)
                {
                    if (quantize)
                    {
                        // Same remapping for tangents, from 16 to 8 bytes per element: raw offset
                        // 160 (element 10) maps to 80.
                        int svOffset = ((info.TangentByteOffset - tanOff) / 16) * 8;
                        tanAcc = AddAccessor(model, tanBvIdx, svOffset, info.TangentCount, 5122, "VEC4", normalized: true);
                    }
                    else
                    {
                        tanAcc = AddAccessor(model, tanBvIdx, info.TangentByteOffset - tanOff,
                            info.TangentCount, 5126, "VEC4");
                    }
                }
                if (info.Color0Count > 0)
                {
                    // The accessor type follows each primitive's own color arity, while the
                    // component type is always float (5126).
                    string colorType = info.Color0ComponentCount == 3 ? "VEC3" : "VEC4";
                    colorAcc = AddAccessor(model, colorBvIdx, info.Color0ByteOffset - colorOff,
                        info.Color0Count, 5126, colorType);
                }
                if (info.IndexCount > 0)
                {
                    // Falls back to the 32-bit view when no 16-bit view exists; 5123 and 5125 are
                    // the glTF unsigned short and unsigned int component types.
                    bool useU16      = info.IsIndex16 && idx16BvIdx >= 0;
                    int  idxBvIdx    = useU16 ? idx16BvIdx : idx32BvIdx;
                    int  idxBase     = useU16 ? idx16Off   : idx32Off;
                    int  idxCompType = useU16 ? 5123 : 5125;
                    idxAcc = AddAccessor(model, idxBvIdx, info.IndexByteOffset - idxBase,
                        info.IndexCount, idxCompType, "SCALAR");
                }

                int materialIndex = -1;
                if (prim.Material != null)
                {
                    if (!materialMap.TryGetValue(prim.Material, out materialIndex))
                    {
                        materialIndex = AddMaterial(model, prim.Material, texIndexMap);
                        materialMap[prim.Material] = materialIndex;
                    }
                }

                glbPrims.Add(new GlbMeshPrimitive
                {
                    PositionAccessor  = posAcc,
                    NormalAccessor    = normAcc,
                    TexCoord0Accessor = texAcc,
                    TexCoord1Accessor = tex1Acc,
                    TangentAccessor   = tanAcc,
                    Color0Accessor    = colorAcc,
                    IndicesAccessor   = idxAcc,
                    MaterialIndex     = materialIndex
                });
            }

            // The name comes from entries, which CollectUniqueMeshes fills with null.
            model.Meshes.Add(new GlbMesh { Name = name, Primitives = glbPrims });
            meshIndexMap[geoMesh] = model.Meshes.Count - 1;
        }

        return meshIndexMap;
    }


    /// <summary>
    /// Builds glTF nodes in post-order, so children are added to model.Nodes before their parent
    /// and a parent's index is greater than its children's. Returns -1 for a node that would carry
    /// nothing, which lets the caller drop it.
    /// </summary>
    private static int BuildNodeHierarchy(
        GlbModel model,
        GeoNode geoNode,
        Dictionary<GeoMesh, int> meshIndexMap,
        Dictionary<GeoNode, int> nodeIndexMap,
        HashSet<GeoNode> absorbedNodes,
        Dictionary<GeoNode, GlbGpuInstancingExtension> anchorExtensions)
    {
        var childIndices = new List<int>();
        foreach (var child in geoNode.Children)
        {
            // Absorbed instances are left out; their placement lives in the anchor's instancing
            // accessors.
            if (absorbedNodes.Contains(child)) continue;
            int childIdx = BuildNodeHierarchy(model, child, meshIndexMap, nodeIndexMap, absorbedNodes, anchorExtensions);
            if (childIdx >= 0)
                childIndices.Add(childIdx);
        }

        int meshIdx = -1;
        // Meshes skipped during collection, such as those with zero vertices, are missing from the
        // map and leave the node without a mesh.
        if (geoNode.Mesh != null && meshIndexMap.TryGetValue(geoNode.Mesh, out int mi))
            meshIdx = mi;

        bool hasInstancing = anchorExtensions.ContainsKey(geoNode);
        bool hasKhrExtensions = geoNode.Extensions != null && geoNode.Extensions.Count > 0;

        // A node is kept if it has a mesh, any kept child, instancing data or extensions;
        // otherwise it returns -1, and an entirely empty branch disappears.
        if (meshIdx < 0 && childIndices.Count == 0 && !hasInstancing && !hasKhrExtensions)
            return -1;

        // Default transform parts are written as null; the comparisons are exact, so any tiny
        // deviation from the default still produces a value.
        bool hasTranslation = geoNode.Translation != Vector3.Zero;
        bool hasRotation    = geoNode.Rotation    != Quaternion.Identity;
        bool hasScale       = geoNode.Scale       != Vector3.One;

        // The node's extension names (the dictionary keys) are registered as used, each name once.
        if (geoNode.Extensions != null)
        {
            foreach (var extUsed in geoNode.Extensions.Keys)
            {
                if (!model.ExtensionsUsed.Contains(extUsed))
                    model.ExtensionsUsed.Add(extUsed);
            }
        }

        anchorExtensions.TryGetValue(geoNode, out var gpuInstancing);

        model.Nodes.Add(new GlbNode
        {
            Name        = geoNode.Name,
            MeshIndex   = meshIdx,
            Children    = childIndices.ToArray(),
            Translation = hasTranslation ? [geoNode.Translation.X, geoNode.Translation.Y, geoNode.Translation.Z] : null,
            Rotation    = hasRotation ? [geoNode.Rotation.X, geoNode.Rotation.Y, geoNode.Rotation.Z, geoNode.Rotation.W] : null,
            Scale       = hasScale ? [geoNode.Scale.X, geoNode.Scale.Y, geoNode.Scale.Z] : null,
            Extensions  = hasKhrExtensions ? geoNode.Extensions : null,
            GpuInstancing = hasInstancing ? gpuInstancing : null
        });
        int nodeIdx                    = model.Nodes.Count - 1;
        nodeIndexMap[geoNode]          = nodeIdx;
        return nodeIdx;
    }

    /// <summary>
    /// True when any texture of the material samples coordinate set 0; BuildBinaryBuffer drops
    /// TEXCOORD_0 from primitives whose material does not, including primitives with no material.
    /// </summary>
    private static bool MaterialUsesTexCoord0(GeoMaterial? p_material)
    {
        if (p_material == null) return false;
        
        if (p_material.BaseColorTexture != null && p_material.BaseColorTextureTexCoord == 0) return true;
        if (p_material.MetallicRoughnessTexture != null && p_material.MetallicRoughnessTextureTexCoord == 0) return true;
        if (p_material.NormalTexture != null && p_material.NormalTextureTexCoord == 0) return true;
        if (p_material.OcclusionTexture != null && p_material.OcclusionTextureTexCoord == 0) return true;
        if (p_material.EmissiveTexture != null && p_material.EmissiveTextureTexCoord == 0) return true;
        
        if (p_material.Anisotropy?.AnisotropyTexture != null && p_material.Anisotropy.AnisotropyTextureTexCoord == 0) return true;
        
        if (p_material.Iridescence?.IridescenceTexture != null && p_material.Iridescence.IridescenceTextureTexCoord == 0) return true;
        if (p_material.Iridescence?.IridescenceThicknessTexture != null && p_material.Iridescence.IridescenceThicknessTextureTexCoord == 0) return true;

        return false;
    }

    /// <summary>
    /// Same test for coordinate set 1, which controls whether TEXCOORD_1 is packed.
    /// </summary>
    private static bool MaterialUsesTexCoord1(GeoMaterial? p_material)
    {
        if (p_material == null) return false;
        
        if (p_material.BaseColorTexture != null && p_material.BaseColorTextureTexCoord == 1) return true;
        if (p_material.MetallicRoughnessTexture != null && p_material.MetallicRoughnessTextureTexCoord == 1) return true;
        if (p_material.NormalTexture != null && p_material.NormalTextureTexCoord == 1) return true;
        if (p_material.OcclusionTexture != null && p_material.OcclusionTextureTexCoord == 1) return true;
        if (p_material.EmissiveTexture != null && p_material.EmissiveTextureTexCoord == 1) return true;
        
        if (p_material.Anisotropy?.AnisotropyTexture != null && p_material.Anisotropy.AnisotropyTextureTexCoord == 1) return true;
        
        if (p_material.Iridescence?.IridescenceTexture != null && p_material.Iridescence.IridescenceTextureTexCoord == 1) return true;
        if (p_material.Iridescence?.IridescenceThicknessTexture != null && p_material.Iridescence.IridescenceThicknessTextureTexCoord == 1) return true;

        return false;
    }

    /// <summary>
    /// Tangents are packed only for materials with a normal texture or an anisotropy block.
    /// </summary>
    private static bool MaterialUsesTangents(GeoMaterial? p_material)
    {
        if (p_material == null) return false;
        return p_material.NormalTexture != null || p_material.Anisotropy != null;
    }

    /// <summary>
    /// Two passes over the same primitives: the first sums each stream's byte size, and the second
    /// lays the streams out back to back and copies each primitive's data at a running per-stream
    /// cursor. The stream order is positions, normals, texcoord 0, texcoord 1, tangents, colors,
    /// 16-bit indices, then 32-bit indices. The inclusion conditions must match in both passes, or
    /// the cursors would run past the computed stream sizes.
    /// </summary>
    private static void BuildBinaryBuffer(
        List<(GeoMesh Mesh, string? Name)> entries,
        bool splitIndices,
        out byte[] buffer,
        out MeshBufferInfo[][] infos,
        out int posSize,   out int normSize,
        out int texSize,   out int tex1Size,
        out int tanSize,   out int colorSize,
        out int idx16Size, out int idx32Size,
        out int posOff, out int normOff, out int texOff, out int tex1Off,
        out int tanOff, out int colorOff,
        out int idx16Off, out int idx32Off)
    {
        posSize = normSize = texSize = tex1Size = tanSize = colorSize = idx16Size = idx32Size = 0;

        foreach (var (mesh, _) in entries)
            foreach (var prim in mesh.Primitives)
            {
                // Positions, normals and texture coordinates are sized from VertexCount, while
                // tangents and colors use their own element counts.
                if (prim.Positions is not null)   posSize += prim.VertexCount * 12;
                if (prim.Normals is not null)     normSize += prim.VertexCount * 12;
                if (prim.TexCoords0 is not null && MaterialUsesTexCoord0(prim.Material)) texSize  += prim.VertexCount * 8;
                if (prim.TexCoords1 is not null && MaterialUsesTexCoord1(prim.Material)) tex1Size += prim.VertexCount * 8;
                if (prim.Tangents is not null     && MaterialUsesTangents(prim.Material)) tanSize  += prim.Tangents.ElementCount * 16;
                if (prim.Colors0 is not null)     colorSize += prim.Colors0.ElementCount * prim.Colors0.Arity * 4;
                if (prim.Indices is not null)
                {
                    // Only in split mode do primitives with at most 65535 vertices get 16-bit
                    // indices; otherwise every index is 32-bit.
                    bool fits16 = splitIndices &&
                                  prim.VertexCount <= MaxVertexCountForUInt16Indices;
                    if (fits16) idx16Size += prim.Indices.Length * 2;
                    else        idx32Size += prim.Indices.Length * 4;
                }
            }

        posOff   = 0;
        // Every stream before the indices is built from floats, so all of them are multiples of 4
        // bytes and stay aligned; only the 16-bit index stream can end on a 2-byte boundary.
        normOff  = posOff   + posSize;
        texOff   = normOff  + normSize;
        tex1Off  = texOff   + texSize;
        tanOff   = tex1Off  + tex1Size;
        colorOff = tanOff   + tanSize;
        idx16Off = colorOff + colorSize;
        // Rounds the 32-bit index stream start up to a multiple of 4: idx16Off 1000 with 6 bytes
        // of 16-bit indices gives 1008 rather than 1006.
        idx32Off = (idx16Off + idx16Size + 3) & ~3;

        int total = idx32Off + idx32Size;
        buffer = total > 0 ? new byte[total] : System.Array.Empty<byte>();

        infos = new MeshBufferInfo[entries.Count][];
        // One write cursor per stream, each starting at its stream's base offset.
        int pw = posOff, nw = normOff, tw = texOff, uw = tex1Off;
        int tw2 = tanOff, cw = colorOff, i16 = idx16Off, i32 = idx32Off;

        for (int ei = 0; ei < entries.Count; ei++)
        {
            var prims    = entries[ei].Mesh.Primitives;
            var meshInfo = new MeshBufferInfo[prims.Count];

            for (int pi = 0; pi < prims.Count; pi++)
            {
                var   prim = prims[pi];
                var   info = new MeshBufferInfo();

                if (prim.Positions is not null)
                {
                    // The vectors are reinterpreted as bytes and copied in their in-memory layout,
                    // three floats per vertex.
                    var src = MemoryMarshal.AsBytes<Vector3>(prim.Positions.AsVector3Span());
                    src.CopyTo(buffer.AsSpan(pw));
                    info.PositionByteOffset = pw; info.PositionCount = prim.VertexCount;
                    pw += src.Length;
                }
                if (prim.Normals is not null)
                {
                    var src = MemoryMarshal.AsBytes<Vector3>(prim.Normals.AsVector3Span());
                    src.CopyTo(buffer.AsSpan(nw));
                    info.NormalByteOffset = nw; info.NormalCount = prim.VertexCount;
                    nw += src.Length;
                }
                if (prim.TexCoords0 is not null && MaterialUsesTexCoord0(prim.Material))
                {
                    var src = MemoryMarshal.AsBytes<Vector2>(prim.TexCoords0.AsVector2Span());
                    src.CopyTo(buffer.AsSpan(tw));
                    info.TexCoordByteOffset = tw; info.TexCoordCount = prim.VertexCount;
                    tw += src.Length;
                }
                if (prim.TexCoords1 is not null && MaterialUsesTexCoord1(prim.Material))
                {
                    var src = MemoryMarshal.AsBytes<Vector2>(prim.TexCoords1.AsVector2Span());
                    src.CopyTo(buffer.AsSpan(uw));
                    info.TexCoord1ByteOffset = uw; info.TexCoord1Count = prim.VertexCount;
                    uw += src.Length;
                }
                if (prim.Tangents is not null && MaterialUsesTangents(prim.Material))
                {
                    var src = MemoryMarshal.AsBytes<float>(prim.Tangents.AsSpan());
                    src.CopyTo(buffer.AsSpan(tw2));
                    info.TangentByteOffset = tw2; info.TangentCount = prim.Tangents.ElementCount;
                    tw2 += src.Length;
                }
                if (prim.Colors0 is not null)
                {
                    var src = MemoryMarshal.AsBytes<float>(prim.Colors0.AsSpan());
                    src.CopyTo(buffer.AsSpan(cw));
                    info.Color0ByteOffset       = cw;
                    info.Color0Count            = prim.Colors0.ElementCount;
                    info.Color0ComponentCount   = prim.Colors0.Arity;
                    cw += src.Length;
                }
                if (prim.Indices is not null)
                {
                    bool fits16 = splitIndices &&
                                  prim.VertexCount <= MaxVertexCountForUInt16Indices;
                    if (fits16)
                    {
                        var dst = MemoryMarshal.Cast<byte, ushort>(buffer.AsSpan(i16, prim.Indices.Length * 2));
                        // Each index is narrowed to ushort; the VertexCount check above keeps
                        // valid indices within range.
                        for (int k = 0; k < prim.Indices.Length; k++) dst[k] = (ushort)prim.Indices[k];
                        info.IndexByteOffset = i16; info.IndexCount = prim.Indices.Length; info.IsIndex16 = true;
                        i16 += prim.Indices.Length * 2;
                    }
                    else
                    {
                        var dst = MemoryMarshal.Cast<byte, uint>(buffer.AsSpan(i32, prim.Indices.Length * 4));
                        for (int k = 0; k < prim.Indices.Length; k++) dst[k] = (uint)prim.Indices[k];
                        info.IndexByteOffset = i32; info.IndexCount = prim.Indices.Length; info.IsIndex16 = false;
                        i32 += prim.Indices.Length * 4;
                    }
                }

                meshInfo[pi] = info;
            }

            infos[ei] = meshInfo;
        }
    }

    /// <summary>
    /// Maps every node reachable from the roots to its parent, with null for roots; a node reached
    /// twice keeps the parent from its last visit.
    /// </summary>
    private static void BuildParentMap(List<GeoNode> p_roots, Dictionary<GeoNode, GeoNode?> p_parentMap)
    {
        foreach (var root in p_roots)
            BuildParentMapRec(root, null, p_parentMap);
    }

    private static void BuildParentMapRec(GeoNode p_node, GeoNode? p_parent, Dictionary<GeoNode, GeoNode?> p_parentMap)
    {
        p_parentMap[p_node] = p_parent;
        foreach (var child in p_node.Children)
            BuildParentMapRec(child, p_node, p_parentMap);
    }

    private static void BuildWorldTransformMap(List<GeoNode> p_roots, Dictionary<GeoNode, Matrix4x4> p_worldMap)
    {
        foreach (var root in p_roots)
            BuildWorldTransformRec(root, Matrix4x4.Identity, p_worldMap);
    }

    /// <summary>
    /// The local matrix applies scale, then rotation, then translation in System.Numerics
    /// row-vector order, and multiplying by the parent's world matrix on the right gives the node's
    /// world matrix. A child translated by (1,0,0) under a parent translated by (0,2,0) ends at
    /// (1,2,0).
    /// </summary>
    private static void BuildWorldTransformRec(GeoNode p_node, Matrix4x4 p_parentWorld, Dictionary<GeoNode, Matrix4x4> p_worldMap)
    {
        var local = Matrix4x4.CreateScale(p_node.Scale)
                  * Matrix4x4.CreateFromQuaternion(p_node.Rotation)
                  * Matrix4x4.CreateTranslation(p_node.Translation);

        var world = local * p_parentWorld;
        p_worldMap[p_node] = world;

        foreach (var child in p_node.Children)
            BuildWorldTransformRec(child, world, p_worldMap);
    }

    /// <summary>
    /// Groups leaf nodes (a mesh and no children) by mesh reference. Each group of two or more
    /// becomes one instancing group: its first node is the anchor and stays in the tree, and the
    /// rest are absorbed. Nodes with children are never grouped, so their subtrees stay intact.
    /// </summary>
    private static (Dictionary<GeoNode, List<GeoNode>> Groups, HashSet<GeoNode> Absorbed) DetectInstancingGroups(Dictionary<GeoNode, GeoNode?> p_parentMap)
    {
        var meshGroupings = new Dictionary<GeoMesh, List<GeoNode>>(ReferenceEqualityComparer.Instance);

        foreach (var (node, _) in p_parentMap)
        {
            if (node.Mesh == null || node.Children.Count > 0)
                continue;

            if (!meshGroupings.TryGetValue(node.Mesh, out var nodes))
            {
                nodes = new List<GeoNode>();
                meshGroupings[node.Mesh] = nodes;
            }
            nodes.Add(node);
        }

        var resultGroups = new Dictionary<GeoNode, List<GeoNode>>(ReferenceEqualityComparer.Instance);
        var resultAbsorbed = new HashSet<GeoNode>(ReferenceEqualityComparer.Instance);

        foreach (var group in meshGroupings.Values)
        {
            // A mesh used by a single leaf stays an ordinary node.
            if (group.Count < 2)
                continue;

            // The anchor stays in its own group list, so it is also written as one instance; which
            // node becomes the anchor depends on the order the parent map yields nodes.
            var anchor = group[0];
            resultGroups[anchor] = group;
            for (int i = 1; i < group.Count; i++)
                resultAbsorbed.Add(group[i]);
        }

        return (resultGroups, resultAbsorbed);
    }

    /// <summary>
    /// For each group, expresses every member's world transform relative to the anchor's world
    /// transform, decomposes it into translation, rotation and scale, and writes these as float
    /// streams with their own buffer views and accessors. The streams go into a suffix that is then
    /// appended to BinaryBuffer; the method returns the instancing extension to attach to each
    /// anchor.
    /// </summary>
    private static Dictionary<GeoNode, GlbGpuInstancingExtension> AppendInstancingToBuffer(
        GlbModel p_model,
        Dictionary<GeoNode, List<GeoNode>> p_groups,
        Dictionary<GeoNode, Matrix4x4> p_worldMap)
    {
        var anchorExtensions = new Dictionary<GeoNode, GlbGpuInstancingExtension>(ReferenceEqualityComparer.Instance);

        using var ms = new MemoryStream();
        // The suffix will start here in the final buffer, so the streams' absolute buffer view
        // offsets are computed from this value.
        int baseOffset = p_model.BinaryBuffer.Length;

        foreach (var (anchor, instances) in p_groups)
        {
            int count = instances.Count;
            Matrix4x4.Invert(p_worldMap[anchor], out var anchorWorldInv);

            var localTranslations = new Vector3[count];
            var localRotations    = new Quaternion[count];
            var localScales       = new Vector3[count];

            bool needsRotation = false;
            bool needsScale = false;

            for (int i = 0; i < count; i++)
            {
                // Since world = local × anchorWorld in row-vector order, multiplying by the
                // inverse on the right recovers each member's transform in the anchor's space; the
                // anchor's own entry comes out as identity.
                var localMatrix = p_worldMap[instances[i]] * anchorWorldInv;
                Matrix4x4.Decompose(localMatrix, out var s, out var r, out var t);
                
                localTranslations[i] = t;
                localRotations[i]    = r;
                localScales[i]       = s;

                // Tolerances of 1e-5 decide whether the rotation and scale streams are needed at
                // all, while translation is always written.
                if (!IsApproxIdentityRotation(r)) needsRotation = true;
                if (!IsApproxUnitScale(s)) needsScale = true;
            }

            int translationAccessorIdx = WriteVec3InstancingAccessor(p_model, ms, localTranslations, count, baseOffset);
            int rotationAccessorIdx = -1;
            
            // Only emit rotation stream if at least one instance has a non-identity rotation
            if (needsRotation)
                rotationAccessorIdx = WriteVec4InstancingAccessor(p_model, ms, localRotations, count, baseOffset);

            int scaleAccessorIdx = -1;
            
            // Only emit scale stream if at least one instance has a non-unit scale
            if (needsScale)
                scaleAccessorIdx = WriteVec3InstancingAccessor(p_model, ms, localScales, count, baseOffset);

            anchorExtensions[anchor] = new GlbGpuInstancingExtension
            {
                TranslationAccessor = translationAccessorIdx,
                RotationAccessor    = rotationAccessorIdx,
                ScaleAccessor       = scaleAccessorIdx
            };
        }

        byte[] suffixBytes = ms.ToArray();
        // When nothing was written, the buffer is left untouched.
        if (suffixBytes.Length > 0)
        {
            byte[] combined = new byte[p_model.BinaryBuffer.Length + suffixBytes.Length];
            p_model.BinaryBuffer.CopyTo(combined, 0);
            suffixBytes.CopyTo(combined, p_model.BinaryBuffer.Length);
            p_model.BinaryBuffer = combined;
        }

        return anchorExtensions;
    }

    /// <summary>
    /// Flattens the vectors to X, Y, Z floats per instance before serializing them.
    /// </summary>
    private static int WriteVec3InstancingAccessor(GlbModel p_model, MemoryStream p_ms, Vector3[] p_data, int p_count, int p_baseOffset)
    {
        float[] floats = new float[p_count * 3];
        for (int i = 0; i < p_count; i++)
        {
            floats[i * 3 + 0] = p_data[i].X;
            floats[i * 3 + 1] = p_data[i].Y;
            floats[i * 3 + 2] = p_data[i].Z;
        }
        return WriteFloatInstancingAccessor(p_model, p_ms, floats, p_count, "VEC3", p_baseOffset);
    }

    /// <summary>
    /// Flattens the quaternions as X, Y, Z, W per instance, the component order glTF uses for
    /// rotations.
    /// </summary>
    private static int WriteVec4InstancingAccessor(GlbModel p_model, MemoryStream p_ms, Quaternion[] p_data, int p_count, int p_baseOffset)
    {
        float[] floats = new float[p_count * 4];
        for (int i = 0; i < p_count; i++)
        {
            floats[i * 4 + 0] = p_data[i].X;
            floats[i * 4 + 1] = p_data[i].Y;
            floats[i * 4 + 2] = p_data[i].Z;
            floats[i * 4 + 3] = p_data[i].W;
        }
        return WriteFloatInstancingAccessor(p_model, p_ms, floats, p_count, "VEC4", p_baseOffset);
    }

    /// <summary>
    /// Serializes the floats and pads the suffix so the data's absolute offset in the final buffer
    /// is a multiple of 4. It then registers a buffer view with the element stride and a float
    /// accessor at offset 0 of that view. Example: baseOffset 1002 with an empty stream writes two
    /// zero bytes, so the data starts at absolute offset 1004.
    /// </summary>
    private static int WriteFloatInstancingAccessor(GlbModel p_model, MemoryStream p_ms, float[] p_floats, int p_count, string p_type, int p_baseOffset)
    {
        byte[] bytes = MemoryMarshal.Cast<float, byte>(p_floats.AsSpan()).ToArray();

        long currentAbsolutePos = p_baseOffset + p_ms.Position;
        long alignedAbsolutePos = (currentAbsolutePos + 3) & ~3L;
        
        for (long i = currentAbsolutePos; i < alignedAbsolutePos; i++)
            p_ms.WriteByte(0);

        int localOffset = (int)p_ms.Position;
        p_ms.Write(bytes);

        int absoluteOffset = p_baseOffset + localOffset;
        
        // Only VEC3 and VEC4 reach this method, giving strides of 12 or 16 bytes.
        int stride = p_type == "VEC3" ? 12 : 16;
        int bvIdx = AddBufferView(p_model, absoluteOffset, bytes.Length, stride, 34962);

        return AddAccessor(p_model, bvIdx, 0, p_count, 5126, p_type);
    }

    private static bool IsApproxIdentityRotation(Quaternion p_q)
    {
        // The magnitude of W is compared with 1, so q and -q, which represent the same rotation,
        // both count as identity.
        return MathF.Abs(p_q.X) < 1e-5f && MathF.Abs(p_q.Y) < 1e-5f && MathF.Abs(p_q.Z) < 1e-5f && MathF.Abs(MathF.Abs(p_q.W) - 1.0f) < 1e-5f;
    }

    private static bool IsApproxUnitScale(Vector3 p_s)
    {
        return MathF.Abs(p_s.X - 1.0f) < 1e-5f && MathF.Abs(p_s.Y - 1.0f) < 1e-5f && MathF.Abs(p_s.Z - 1.0f) < 1e-5f;
    }
}
