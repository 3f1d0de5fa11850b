/*
 * Loads an FBX file through UfbxWrapper and rebuilds its node hierarchy as GeoNode trees, one per
 * root child. Nodes are converted depth-first with their local translation, rotation and scale,
 * and each node's mesh is converted once per mesh and material pair, then shared through a cache
 * that lasts for a single import. Mesh conversion triangulates faces into an interleaved byte
 * buffer, welds it with VertexWelder, and then splits the welded buffer back into separate
 * position, normal and UV arrays. Materials map base colour, opacity, metalness, roughness and
 * textures onto GeoMaterial. ImportOptions.SkipImageData decides whether texture bytes are read.
 */
using System;
using System.Numerics;
using EvteTix.GeoCore;
using EvteTix.MeshOptimization;

namespace EvteTix.IO;

/// <summary>
/// Imports an FBX file using ufbx and converts it to the GeoNode scene tree.
/// Vertex extraction triangulates each face via UfbxWrapper.TriangulateFace
/// so that N-gons (quads, pentagons, etc.) become triangles.
/// Vertices are then welded via VertexWelder for GPU-efficient indexed rendering.
/// </summary>
public static class FbxImporter
{
    /// <summary>
    /// Uses a default ImportOptions.
    /// </summary>
    public static System.Collections.Generic.List<GeoNode> Import(string path)
    {
        return Import(path, new ImportOptions());
    }

    public static System.Collections.Generic.List<GeoNode> Import(string path, ImportOptions options)
    {
        // The wrapper is disposed when Import returns, after every root child and its whole
        // subtree has been converted.
        using var wrapper = UfbxWrapper.LoadFile(path);

        // Keyed on both pointers so that nodes sharing a mesh with the same resolved material
        // reuse one GeoMesh. The same mesh under a different material gets its own GeoMesh,
        // because the material is stored on the mesh object.
        var meshCache = new System.Collections.Generic.Dictionary<(nint MeshPtr, nint MatPtr), GeoMesh>();
        var scene = new System.Collections.Generic.List<GeoNode>();

        var rootChildCount = wrapper.RootChildCount;
        for (var i = 0; i < rootChildCount; i++)
        {
            var child = wrapper.GetRootChild(i);
            scene.Add(ConvertNode(child, meshCache, options));
        }

        return scene;
    }

    /// <summary>
    /// Only the first material of each list is considered. When neither the node nor the mesh has
    /// any material, nint.Zero is returned, which ConvertMesh treats as no material.
    /// </summary>
    private static nint ResolveMaterialPtr(nint l_meshPtr, nint l_nodePtr)
    {
        // Prefer the node-level material over the mesh's material list.
        if (UfbxWrapper.GetNodeMaterialCount(l_nodePtr) > 0)
        {
            return UfbxWrapper.GetNodeMaterial(l_nodePtr, 0);
        }

        if (UfbxWrapper.GetMeshMaterialCount(l_meshPtr) > 0)
        {
            return UfbxWrapper.GetMeshMaterial(l_meshPtr, 0);
        }

        return nint.Zero;
    }

    private static GeoNode ConvertNode(nint l_ufbxNode, System.Collections.Generic.Dictionary<(nint MeshPtr, nint MatPtr), GeoMesh> l_meshCache, ImportOptions options)
    {
        UfbxWrapper.GetNodeLocalTransform(l_ufbxNode, out var t, out var r, out var s);

        var geoNode = new GeoNode
        {
            Name = UfbxWrapper.GetNodeName(l_ufbxNode),
            Translation = t,
            Rotation = r,
            Scale = s
        };

        var l_meshPtr = UfbxWrapper.GetNodeMesh(l_ufbxNode);
        if (l_meshPtr != System.IntPtr.Zero)
        {
            nint l_materialPtr = ResolveMaterialPtr(l_meshPtr, l_ufbxNode);

            var key = (l_meshPtr, l_materialPtr);
            // A null result from ConvertMesh (no triangles) is cached as well, so later nodes with
            // the same key get a null Mesh without converting again.
            if (!l_meshCache.TryGetValue(key, out GeoMesh mesh))
            {
                mesh = ConvertMesh(l_meshPtr, l_materialPtr, options);
                l_meshCache[key] = mesh;
            }

            geoNode.Mesh = mesh;
        }

        var childCount = UfbxWrapper.GetNodeChildCount(l_ufbxNode);
        // Children are converted recursively in source order, so the recursion depth follows the
        // depth of the hierarchy.
        for (var i = 0; i < childCount; i++)
        {
            var child = UfbxWrapper.GetNodeChild(l_ufbxNode, i);
            geoNode.Children.Add(ConvertNode(child, l_meshCache, options));
        }

        return geoNode;
    }

    /// <summary>
    /// Converts a ufbx mesh to GeoMesh, triangulating each face.
    /// Vertices are extracted into an interleaved buffer, then welded via VertexWelder.
    /// </summary>
    private static GeoMesh? ConvertMesh(nint l_meshPtr, nint l_materialPtr, ImportOptions options)
    {
        // Meshes with no triangles yield null before any buffer is allocated.
        var triangleCount = UfbxWrapper.GetMeshNumTriangles(l_meshPtr);
        if (triangleCount == 0)
        {
            return null;
        }

        var faceCount = UfbxWrapper.GetMeshNumFaces(l_meshPtr);
        var hasNormals = UfbxWrapper.MeshHasNormals(l_meshPtr);
        var hasUvs = UfbxWrapper.MeshHasUvs(l_meshPtr);

        const int posOffset = 0;
        const int normOffset = 3 * sizeof(float); // 12
        // Optional attributes are packed after the position, so the offsets shift with what
        // exists. With normals and UVs, uvOffset is 24 and stride is 32. With UVs only, uvOffset
        // is 12 and stride is 20. With neither, stride is 12. normOffset is fixed at 12 but is
        // only used when normals exist.
        var uvOffset = normOffset + (hasNormals ? 3 * sizeof(float) : 0);
        var stride = uvOffset + (hasUvs ? 2 * sizeof(float) : 0);

        // Every triangle contributes 3 vertices before welding
        var vertexCapacity = triangleCount * 3;
        var interleaved = new byte[vertexCapacity * stride];
        var rawIndices = new uint[vertexCapacity];
        var vertAccum = 0;

        for (var faceIndex = 0; faceIndex < faceCount; faceIndex++)
        {
            // TriangulateFace yields source corner indices, three per triangle. A quad gives six
            // entries, and each one is copied into its own slot here, so shared corners appear
            // twice before welding.
            foreach (var srcIdx in UfbxWrapper.TriangulateFace(l_meshPtr, faceIndex))
            {
                var dstOffset = vertAccum * stride;

                var pos = UfbxWrapper.GetVertexPosition(l_meshPtr, (int)srcIdx);
                // TryWriteBytes here and ToSingle below both use the machine's byte order, so each
                // float survives the round trip through the byte buffer unchanged.
                BitConverter.TryWriteBytes(interleaved.AsSpan(dstOffset + posOffset), pos.X);
                BitConverter.TryWriteBytes(interleaved.AsSpan(dstOffset + posOffset + 4), pos.Y);
                BitConverter.TryWriteBytes(interleaved.AsSpan(dstOffset + posOffset + 8), pos.Z);

                if (hasNormals)
                {
                    var nrm = UfbxWrapper.GetVertexNormal(l_meshPtr, (int)srcIdx);
                    BitConverter.TryWriteBytes(interleaved.AsSpan(dstOffset + normOffset), nrm.X);
                    BitConverter.TryWriteBytes(interleaved.AsSpan(dstOffset + normOffset + 4), nrm.Y);
                    BitConverter.TryWriteBytes(interleaved.AsSpan(dstOffset + normOffset + 8), nrm.Z);
                }

                if (hasUvs)
                {
                    var uv = UfbxWrapper.GetVertexUv(l_meshPtr, (int)srcIdx);
                    BitConverter.TryWriteBytes(interleaved.AsSpan(dstOffset + uvOffset), uv.X);
                    BitConverter.TryWriteBytes(interleaved.AsSpan(dstOffset + uvOffset + 4), uv.Y);
                }

                // This is an identity index list: the welder receives one index per emitted
                // corner, in emission order.
                rawIndices[vertAccum] = (uint)vertAccum;
                vertAccum += 1;
            }
        }

        // As the reads below show, weldResult.Vertices keeps the same stride and layout as
        // interleaved, with unique vertex v starting at v * stride. Indices refer to those unique
        // vertices.
        var weldResult = VertexWelder.Weld(interleaved, stride, rawIndices);

        var uniqueCount = weldResult.UniqueVertexCount;
        var positions = new float[uniqueCount * 3];
        var normals = hasNormals ? new float[uniqueCount * 3] : null;
        var uvs = hasUvs ? new float[uniqueCount * 2] : null;

        for (var v = 0; v < uniqueCount; v++)
        {
            var vertBase = v * stride;
            positions[v * 3] = BitConverter.ToSingle(weldResult.Vertices, vertBase + posOffset);
            positions[v * 3 + 1] = BitConverter.ToSingle(weldResult.Vertices, vertBase + posOffset + 4);
            positions[v * 3 + 2] = BitConverter.ToSingle(weldResult.Vertices, vertBase + posOffset + 8);

            if (normals != null)
            {
                normals[v * 3] = BitConverter.ToSingle(weldResult.Vertices, vertBase + normOffset);
                normals[v * 3 + 1] = BitConverter.ToSingle(weldResult.Vertices, vertBase + normOffset + 4);
                normals[v * 3 + 2] = BitConverter.ToSingle(weldResult.Vertices, vertBase + normOffset + 8);
            }

            if (uvs != null)
            {
                uvs[v * 2] = BitConverter.ToSingle(weldResult.Vertices, vertBase + uvOffset);
                uvs[v * 2 + 1] = BitConverter.ToSingle(weldResult.Vertices, vertBase + uvOffset + 4);
            }
        }

        // The welder's uint indices are converted to int because GeoMesh.FromArrays takes an int
        // array.
        var indices = new int[weldResult.Indices.Length];
        for (var i = 0; i < weldResult.Indices.Length; i++)
        {
            indices[i] = (int)weldResult.Indices[i];
        }

        var mesh = GeoMesh.FromArrays(positions, indices, normals, uvs);

        // A material is attached only when ResolveMaterialPtr found one.
        if (l_materialPtr != System.IntPtr.Zero)
        {
            mesh.Material = ConvertMaterial(l_materialPtr, options);
        }

        return mesh;
    }

    private static GeoMaterial ConvertMaterial(nint l_materialPtr, ImportOptions options)
    {
        var material = new GeoMaterial
        {
            Name = UfbxWrapper.GetMaterialName(l_materialPtr)
        };

        // When no base colour is found, BaseColorFactor keeps its default value.
        if (UfbxWrapper.TryGetBaseColor(l_materialPtr, out Vector3 color))
        {
            // Opacity is read only when a base colour exists; if TryGetOpacity fails it gives 1,
            // fully opaque.
            UfbxWrapper.TryGetOpacity(l_materialPtr, out float opacity);
            material.BaseColorFactor = new Vector4(color, opacity);
        }

        if (UfbxWrapper.TryGetMetalness(l_materialPtr, out var metal))
            material.MetallicFactor = metal;
        if (UfbxWrapper.TryGetRoughness(l_materialPtr, out var rough))
            material.RoughnessFactor = rough;

        // The PBR base colour texture is preferred. The FBX diffuse texture is tried only when the
        // PBR pointer is zero.
        var l_colorTexPtr = UfbxNative.ufbx_material_get_pbr_base_color_texture(l_materialPtr);
        if (l_colorTexPtr == IntPtr.Zero)
            l_colorTexPtr = UfbxNative.ufbx_material_get_fbx_diffuse_color_texture(l_materialPtr);
        material.BaseColorTexture = CreateGeoTexture(l_colorTexPtr, options);

        var l_normalTexPtr = UfbxWrapper.GetNormalMapTexture(l_materialPtr);
        material.NormalTexture = CreateGeoTexture(l_normalTexPtr, options);

        var l_emissiveTexPtr = UfbxWrapper.GetEmissionColorTexture(l_materialPtr);
        material.EmissiveTexture = CreateGeoTexture(l_emissiveTexPtr, options);

        var l_metalTexPtr = UfbxWrapper.GetMetalnessTexture(l_materialPtr);
        var l_roughTexPtr = UfbxWrapper.GetRoughnessTexture(l_materialPtr);
        // Metalness and roughness share one MetallicRoughnessTexture slot. A lone texture of
        // either kind is used as it is, two textures are merged, and with neither the slot stays
        // unset.
        if (l_metalTexPtr != IntPtr.Zero && l_roughTexPtr == IntPtr.Zero)
        {
            material.MetallicRoughnessTexture = CreateGeoTexture(l_metalTexPtr, options);
        }
        else if (l_metalTexPtr == IntPtr.Zero && l_roughTexPtr != IntPtr.Zero)
        {
            material.MetallicRoughnessTexture = CreateGeoTexture(l_roughTexPtr, options);
        }
        else if (l_metalTexPtr != IntPtr.Zero && l_roughTexPtr != IntPtr.Zero)
        {
            if (options.SkipImageData)
            {
                // In metadata mode, combining images is disabled to avoid loading content.
                // Fallback to just using the metalness texture.
                material.MetallicRoughnessTexture = CreateGeoTexture(l_metalTexPtr, options);
            }
            else
            {
                // This can give null, in which case the material ends up with no
                // metallic-roughness texture at all.
                material.MetallicRoughnessTexture = CombineMetallicRoughnessTextures(l_metalTexPtr, l_roughTexPtr);
            }
        }

        return material;
    }

    private static GeoTexture? CombineMetallicRoughnessTextures(nint l_metalnessTexPtr, nint l_roughnessTexPtr)
    {
        // Both images must be embedded content. If either is null or empty, null is returned and
        // nothing is combined.
        var metalnessData = UfbxWrapper.GetTextureContent(l_metalnessTexPtr);
        var roughnessData = UfbxWrapper.GetTextureContent(l_roughnessTexPtr);

        if (metalnessData == null || metalnessData.Length == 0 ||
            roughnessData == null || roughnessData.Length == 0)
        {
            return null;
        }

        var combined = EvteTix.ImageProcessing.TextureCombiner.CombineMetallicRoughness(metalnessData, roughnessData);

        // The combined image is labelled PNG and has no Uri, since it is generated data rather
        // than a file reference.
        return new GeoTexture
        {
            ImageData = combined,
            MimeType = "image/png"
        };
    }

    private static GeoTexture? CreateGeoTexture(nint l_texPtr, ImportOptions options)
    {
        if (l_texPtr == nint.Zero)
        {
            return null;
        }

        var uri = UfbxWrapper.GetTextureRelativeFilename(l_texPtr);
        var mimeType = UfbxWrapper.GetTextureMimeType(l_texPtr);
        var hasContent = UfbxWrapper.HasTextureContent(l_texPtr);

        // A texture with neither a relative filename nor embedded content is dropped as null.
        if (uri == null && !hasContent)
        {
            return null;
        }

        byte[]? imageData = null;
        // In SkipImageData mode, Uri and MimeType are still filled but ImageData stays null, so
        // callers get texture references without their bytes.
        if (!options.SkipImageData & hasContent)
        {
            imageData = UfbxWrapper.GetTextureContent(l_texPtr);
        }

        return new GeoTexture
        {
            Uri = uri,
            MimeType = mimeType,
            ImageData = imageData
        };
    }
}
