/*
 * Turns an in-memory GlbModel into glTF 2.0 output: either one binary .glb file, or a .gltf JSON
 * file with a sibling .bin and optional texture files. Both entry points share BuildJson, which
 * walks the model's lists in a fixed order and hands each element to an Append* helper. Those
 * helpers write JSON by hand into one StringBuilder, using AppendFloat and AppendJsonString for
 * numbers and strings. Write wraps that JSON and the model's BinaryBuffer in the 12-byte GLB
 * header and two 4-byte-aligned chunks. WriteGltf first lets WriteExternalImages rewrite
 * buffer-backed images in the model into URI references, and only then builds the JSON, so the
 * images point at their new locations.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace EvteTix.IO;

/// <summary>
/// Serializes a GlbModel to .glb and writes it to disk.
/// Does not depend on any third-party library.
/// </summary>
internal static class GlbWriter
{
    // ─── Constants ──────────────────────────────────────────────────────────

    private const uint GlbMagic = 0x46546C67;            // "glTF"
    /// <summary>
    /// Container version written into the GLB header right after the magic, as the glTF 2.0 binary
    /// format expects.
    /// </summary>
    private const uint GlbVersion = 2;
    /// <summary>
    /// Chunk type tags are compared as little-endian uint32 values, which is the byte order
    /// BinaryWriter always uses, so the four ASCII letters land in file order.
    /// </summary>
    private const uint ChunkTypeJson = 0x4E4F534A;       // "JSON"
    private const uint ChunkTypeBin = 0x004E4942;        // "BIN\0"

    /// <summary>
    /// glTF bufferView target values for vertex data and index data, kept next to the accessor
    /// componentType values below for code that fills in a GlbModel.
    /// </summary>
    internal const int TargetArrayBuffer = 34962;
    internal const int TargetElementArrayBuffer = 34963;

    internal const int ComponentTypeFloat = 5126;
    internal const int ComponentTypeUnsignedInt = 5125;
    internal const int ComponentTypeUnsignedShort = 5123;
    internal const int ComponentTypeShort = 5122;

    // ─── GLB output ──────────────────────────────────────────────────────

    /// <summary>
    /// Serializes the GlbModel to .glb and writes it to disk.
    /// </summary>
    public static void Write(GlbModel model, string path)
    {
        // The JSON is built without a buffer URI, so buffer 0 refers to the BIN chunk embedded in
        // this same file.
        string json = BuildJson(model);
        byte[] jsonBytes = Encoding.UTF8.GetBytes(json);

        // glTF requires every chunk to start on a 4-byte boundary, so both chunk lengths are
        // rounded up. For example, 13 JSON bytes give a 16-byte chunk.
        int jsonChunkLength = Align4(jsonBytes.Length);
        // An empty BinaryBuffer means the BIN chunk is omitted entirely, matching BuildJson, which
        // then writes no "buffers" array.
        bool hasBin = model.BinaryBuffer.Length > 0;
        int binaryChunkLength = hasBin ? Align4(model.BinaryBuffer.Length) : 0;

        // GLB header (12 bytes) + JSON chunk header (8 bytes) + JSON data + BIN chunk header (8 bytes) + BIN data
        uint totalLength = 12u + 8u + (uint)jsonChunkLength;
        // Worked total: 13 JSON bytes (chunk 16) and 10 BIN bytes (chunk 12) give 12 + 8 + 16 + 8
        // + 12 = 56, which must equal the number of bytes actually written below.
        if (hasBin)
        {
            totalLength += 8u + (uint)binaryChunkLength;
        }

        // FileMode.Create truncates any existing file at path. FileShare.None keeps other
        // processes from opening it while it is being written.
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 65536);
        // With leaveOpen false, disposing the writer also closes the FileStream, which flushes the
        // buffered bytes to disk at the end of the method.
        using var bw = new BinaryWriter(fs, Encoding.UTF8, leaveOpen: false);

        // GLB header
        bw.Write(GlbMagic);
        // The header is magic, version, then the total file length, each a little-endian uint32:
        // 12 bytes in all.
        bw.Write(GlbVersion);
        bw.Write(totalLength);

        // JSON chunk (padded with spaces)
        bw.Write((uint)jsonChunkLength);
        // The chunk header is its padded length followed by its type tag. The length counts the
        // padding bytes but not the 8-byte header itself.
        bw.Write(ChunkTypeJson);
        bw.Write(jsonBytes);
        // JSON padding uses spaces (0x20) so the padded chunk still parses as JSON. With 13 bytes
        // this loop writes 3 spaces.
        for (int i = jsonBytes.Length; i < jsonChunkLength; i++)
        {
            bw.Write((byte)0x20); // space
        }

        // BIN chunk
        if (hasBin)
        {
            // The BIN chunk header records the padded length, while the JSON "byteLength" of
            // buffer 0 records the unpadded BinaryBuffer length.
            bw.Write((uint)binaryChunkLength);
            bw.Write(ChunkTypeBin);
            bw.Write(model.BinaryBuffer);
            // BIN padding uses zero bytes. It sits past the buffer's declared byteLength, so
            // readers ignore it.
            for (int i = model.BinaryBuffer.Length; i < binaryChunkLength; i++)
            {
                bw.Write((byte)0x00);
            }
        }
    }

    // ─── .gltf output (separate .bin + image file) ──────────────────

    /// <summary>
    /// Serializes the GlbModel into .gltf JSON + .bin binary files.
    /// Images are handled according to imageExportMode:
    /// - External: Save raw texture data (embedded in GLB) to textures/ directory, reference by URI.
    /// - DataUri: Encode texture data (embedded in GLB) as Base64 str -> use as JSON data: URI value.
    /// </summary>
    public static void WriteGltf(GlbModel model, string path, ImageExportMode imageExportMode)
    {
        // GetDirectoryName can return null, for example for a root path, so the current directory
        // is used instead. The .bin and textures/ folder are placed beside the .gltf.
        string dir = Path.GetDirectoryName(path) ?? ".";
        string fileName = Path.GetFileNameWithoutExtension(path);
        // For "out/car.gltf" this gives "car.bin" in "out". The bare name, not the full path, is
        // what goes into the JSON, so the URI stays relative.
        string binFileName = fileName + ".bin";
        string binPath = Path.Combine(dir, binFileName);

        // Handle image data — save texture data to textures/ directory file
        WriteExternalImages(model, dir, fileName, imageExportMode);

        // File JSON (bufferUri specified)
        string json = BuildJson(model, bufferUri: binFileName);
        // UTF-8 is written without a byte order mark, since JSON text should not start with one.
        File.WriteAllText(path, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        // .bin
        if (model.BinaryBuffer.Length > 0)
        {
            // The whole BinaryBuffer is written, including the bytes of any images that were just
            // exported. Their bufferViews stay in the JSON even though no image refers to them any
            // more.
            File.WriteAllBytes(binPath, model.BinaryBuffer);
        }
    }

    /// <summary>
    /// For each Image that has data in a BufferView, extract it from the GLB's BinaryBuffer.
    /// - External: Save to textures/ directory, URI is a relative path.
    /// - DataUri: The texture bytes are base64-encoded and inserted as a data: URI.
    /// </summary>
    private static void WriteExternalImages(GlbModel model, string l_dir, string l_baseName, ImageExportMode l_mode)
    {
        // A model with no images needs no work, and no textures/ folder is created.
        if (model.Images.Count == 0)
        {
            return;
        }

        // Stays null until the first image is written in External mode, so the textures/ folder is
        // created only when at least one file goes into it.
        string? l_texDir = null;

        for (int i = 0; i < model.Images.Count; i++)
        {
            var img = model.Images[i];
            // A negative BufferViewIndex means the image has no bytes inside the binary buffer (it
            // already has a URI), so it is left unchanged.
            if (img.BufferViewIndex < 0)
            {
                continue;
            }

            // The image bytes are copied out of the shared BinaryBuffer at the view's offset and
            // length. The view's offset is read as an offset into BinaryBuffer itself.
            var bv = model.BufferViews[img.BufferViewIndex];
            var imgBytes = new byte[bv.ByteLength];
            Array.Copy(model.BinaryBuffer, bv.ByteOffset, imgBytes, 0, bv.ByteLength);

            // Computed for both modes but used only to name the external file. An unknown or null
            // MIME type yields ".bin".
            string ext = MimeToExtension(img.MimeType);

            if (l_mode == ImageExportMode.DataUri)
            {
                // data: URI embedding — store base64 string directly in img.Uri
                string mime = img.MimeType ?? "application/octet-stream";
                // The whole image is inlined as base64, so the JSON grows by about 4/3 of the
                // image size. For example, 3 bytes become 4 characters.
                string dataUri = "data:" + mime + ";base64," + Convert.ToBase64String(imgBytes);
                // The MIME type stays inside the data URI here, because the mimeType field is
                // cleared below for both modes.
                img.Uri = dataUri;
            }
            else
            {
                // External file mode: save to textures/ directory
                if (l_texDir == null)
                {
                    l_texDir = Path.Combine(l_dir, "textures");
                    // CreateDirectory does nothing if the folder already exists, so files in an
                    // existing textures/ folder with other names are kept.
                    Directory.CreateDirectory(l_texDir);
                }

                // File names come from the image's position in the list, not from any name on the
                // image. Image 2 with MIME "image/png" becomes "image2.png".
                string texName = "image" + i.ToString(CultureInfo.InvariantCulture) + ext;
                string texPath = Path.Combine(l_texDir, texName);
                // An existing file with the same name is overwritten.
                File.WriteAllBytes(texPath, imgBytes);

                // The URI always uses a forward slash, whatever Path.Combine used for the file on
                // disk, because glTF URIs are relative URI references.
                img.Uri = "textures/" + texName;
            }

            // Embedded disabled — URI/DataUri mode
            img.BufferViewIndex = -1;
            img.MimeType = null;
            // Storing img back into the list makes the edits above take effect whether GlbImage is
            // a class or a struct copied out by the indexer.
            model.Images[i] = img;
        }
    }

    /// <summary>
    /// MIME type -> file extension
    /// </summary>
    private static string MimeToExtension(string? l_mimeType)
    {
        // Only these four MIME types are recognised, and matching is exact and case-sensitive.
        // "image/PNG", any other type, or null all map to ".bin".
        return l_mimeType switch
        {
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            "image/webp" => ".webp",
            "image/ktx2" => ".ktx2",
            _ => ".bin",
        };
    }

    // ─── Helpers ────────────────────────────────────────────────────────

    private static int Align4(int n)
    {
        // Rounds n up to the next multiple of 4 by adding 3 and clearing the low two bits: 13 → 16
        // becomes 16, and 16 → 19 becomes 16, so aligned values are unchanged.
        return (n + 3) & ~3;
    }

    /// <summary>
    /// bufferUri is null for .glb output, where buffer 0 is the embedded BIN chunk, and a relative
    /// file name for .gltf output.
    /// </summary>
    private static string BuildJson(GlbModel model, string? bufferUri = null)
    {
        // Every later section starts with a leading comma. That works because "asset" is always
        // written first and every other property is optional.
        var sb = new StringBuilder(4096);
        sb.Append('{');

        // asset
        sb.Append("\"asset\":{\"version\":\"2.0\",\"generator\":\"EvteTix\"}");

        // scene
        sb.Append(",\"scene\":0");
        // One scene is always written, and "scene":0 selects it. An empty SceneRoots list gives
        // "nodes":[].
        sb.Append(",\"scenes\":[{\"nodes\":[");
        for (int i = 0; i < model.SceneRoots.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }
            sb.Append(model.SceneRoots[i]);
        }
        sb.Append("]}]");

        // Nodes
        if (model.Nodes.Count > 0)
        {
            // Each section is emitted only when its list is non-empty, so an empty model produces
            // only asset, scene and scenes.
            sb.Append(",\"nodes\":[");
            for (int i = 0; i < model.Nodes.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                AppendNode(sb, model.Nodes[i]);
            }
            sb.Append(']');
        }

        // Meshes
        if (model.Meshes.Count > 0)
        {
            sb.Append(",\"meshes\":[");
            for (int i = 0; i < model.Meshes.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                AppendMesh(sb, model.Meshes[i]);
            }
            sb.Append(']');
        }

        // Materials
        if (model.Materials.Count > 0)
        {
            sb.Append(",\"materials\":[");
            for (int i = 0; i < model.Materials.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                AppendMaterial(sb, model.Materials[i]);
            }
            sb.Append(']');
        }

        // Textures
        if (model.Textures.Count > 0)
        {
            sb.Append(",\"textures\":[");
            for (int i = 0; i < model.Textures.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                AppendTexture(sb, model.Textures[i]);
            }
            sb.Append(']');
        }

        // Images
        if (model.Images.Count > 0)
        {
            sb.Append(",\"images\":[");
            for (int i = 0; i < model.Images.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                AppendImage(sb, model.Images[i]);
            }
            sb.Append(']');
        }

        // Samplers
        if (model.Samplers.Count > 0)
        {
            sb.Append(",\"samplers\":[");
            for (int i = 0; i < model.Samplers.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                AppendSampler(sb, model.Samplers[i]);
            }
            sb.Append(']');
        }

        // Accessors
        if (model.Accessors.Count > 0)
        {
            sb.Append(",\"accessors\":[");
            for (int i = 0; i < model.Accessors.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                AppendAccessor(sb, model.Accessors[i]);
            }
            sb.Append(']');
        }

        // BufferViews
        if (model.BufferViews.Count > 0)
        {
            sb.Append(",\"bufferViews\":[");
            for (int i = 0; i < model.BufferViews.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                AppendBufferView(sb, model.BufferViews[i]);
            }
            sb.Append(']');
        }

        // Buffers
        if (model.BinaryBuffer.Length > 0)
        {
            // Buffer 0 is always the model's BinaryBuffer, and its byteLength is the unpadded
            // length. The uri is added only for .gltf output.
            sb.Append(",\"buffers\":[{\"byteLength\":");
            sb.Append(model.BinaryBuffer.Length);
            if (bufferUri != null)
            {
                sb.Append(",\"uri\":");
                AppendJsonString(sb, bufferUri);
            }
            sb.Append('}');

            // A second buffer is written only when FallbackBufferByteLength is zero or more. It
            // has no uri and is flagged as the meshopt fallback, so its bytes are never stored.
            // Its index is 1, since it follows buffer 0.
            if (model.FallbackBufferByteLength >= 0)
            {
                sb.Append(",{\"byteLength\":");
                sb.Append(model.FallbackBufferByteLength);
                sb.Append(",\"extensions\":{\"EXT_meshopt_compression\":{\"fallback\":true}}}");
            }
            sb.Append(']');
        }

        // extensionsUsed
        if (model.ExtensionsUsed.Count > 0)
        {
            // Extension names are escaped like any string and written in list order. Duplicates
            // are written as given.
            sb.Append(",\"extensionsUsed\":[");
            for (int i = 0; i < model.ExtensionsUsed.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                AppendJsonString(sb, model.ExtensionsUsed[i]);
            }
            sb.Append(']');
        }

        // extensionsRequired
        if (model.ExtensionsRequired.Count > 0)
        {
            sb.Append(",\"extensionsRequired\":[");
            for (int i = 0; i < model.ExtensionsRequired.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                AppendJsonString(sb, model.ExtensionsRequired[i]);
            }
            sb.Append(']');
        }

        sb.Append('}');
        return sb.ToString();
    }

    // ─── Individual elements ─────────────────────────────────────────────

    private static void AppendBufferView(StringBuilder l_sb, GlbBufferView l_bv)
    {
        // buffer, byteOffset and byteLength are always written, even when the offset is 0.
        l_sb.Append("{\"buffer\":");
        l_sb.Append(l_bv.BufferIndex);
        l_sb.Append(",\"byteOffset\":");
        l_sb.Append(l_bv.ByteOffset);
        l_sb.Append(",\"byteLength\":");
        l_sb.Append(l_bv.ByteLength);

        // A stride or target of zero or less is treated as not set and left out, which leaves
        // those glTF properties at their absent defaults.
        if (l_bv.ByteStride > 0)
        {
            l_sb.Append(",\"byteStride\":");
            l_sb.Append(l_bv.ByteStride);
        }

        if (l_bv.Target > 0)
        {
            l_sb.Append(",\"target\":");
            l_sb.Append(l_bv.Target);
        }

        // Meshopt compression extension
        if (l_bv.MeshoptExtension != null)
        {
            // The meshopt extension always writes its own buffer, offset, length, stride, count
            // and mode. These describe the compressed data, while the outer fields describe the
            // decoded view.
            var mo = l_bv.MeshoptExtension.Value;
            l_sb.Append(",\"extensions\":{\"EXT_meshopt_compression\":{\"buffer\":");
            l_sb.Append(mo.Buffer);
            l_sb.Append(",\"byteOffset\":");
            l_sb.Append(mo.ByteOffset);
            l_sb.Append(",\"byteLength\":");
            l_sb.Append(mo.ByteLength);
            l_sb.Append(",\"byteStride\":");
            l_sb.Append(mo.ByteStride);
            l_sb.Append(",\"count\":");
            l_sb.Append(mo.Count);
            // Mode and filter are placed between quotes without escaping, so they are expected to
            // be plain identifiers.
            l_sb.Append(",\"mode\":\"");
            l_sb.Append(mo.Mode);
            l_sb.Append('"');
            // A filter that is null, empty or exactly "NONE" is left out.
            if (!string.IsNullOrEmpty(mo.Filter) && mo.Filter != "NONE")
            {
                l_sb.Append(",\"filter\":\"");
                l_sb.Append(mo.Filter);
                l_sb.Append('"');
            }
            l_sb.Append("}}");
        }

        l_sb.Append('}');
    }

    private static void AppendAccessor(StringBuilder l_sb, GlbAccessor l_acc)
    {
        // bufferView is always written, even when it is negative.
        l_sb.Append("{\"bufferView\":");
        l_sb.Append(l_acc.BufferViewIndex);

        // A byteOffset of zero or less is left out, since an absent byteOffset means 0.
        if (l_acc.ByteOffset > 0)
        {
            l_sb.Append(",\"byteOffset\":");
            l_sb.Append(l_acc.ByteOffset);
        }

        l_sb.Append(",\"componentType\":");
        l_sb.Append(l_acc.ComponentType);

        if (l_acc.Normalized)
        {
            l_sb.Append(",\"normalized\":true");
        }

        l_sb.Append(",\"type\":\"");
        l_sb.Append(l_acc.Type);
        l_sb.Append("\",\"count\":");
        l_sb.Append(l_acc.Count);

        // min and max are written only when their arrays exist, each with as many entries as the
        // array holds.
        if (l_acc.Min != null)
        {
            l_sb.Append(",\"min\":[");
            for (int i = 0; i < l_acc.Min.Length; i++)
            {
                if (i > 0)
                {
                    l_sb.Append(',');
                }
                AppendFloat(l_sb, l_acc.Min[i]);
            }
            l_sb.Append(']');
        }

        if (l_acc.Max != null)
        {
            l_sb.Append(",\"max\":[");
            for (int i = 0; i < l_acc.Max.Length; i++)
            {
                if (i > 0)
                {
                    l_sb.Append(',');
                }
                AppendFloat(l_sb, l_acc.Max[i]);
            }
            l_sb.Append(']');
        }

        l_sb.Append('}');
    }

    private static void AppendImage(StringBuilder l_sb, GlbImage l_img)
    {
        l_sb.Append('{');
        // Tracks whether a property has already been written, so commas go only between
        // properties. An image with no uri, no mimeType and a negative view index becomes {}.
        bool first = true;

        if (l_img.Uri != null)
        {
            l_sb.Append("\"uri\":");
            AppendJsonString(l_sb, l_img.Uri);
            first = false;
        }

        if (l_img.MimeType != null)
        {
            if (!first)
            {
                l_sb.Append(',');
            }
            l_sb.Append("\"mimeType\":");
            AppendJsonString(l_sb, l_img.MimeType);
            first = false;
        }

        if (l_img.BufferViewIndex >= 0)
        {
            if (!first)
            {
                l_sb.Append(',');
            }
            l_sb.Append("\"bufferView\":");
            l_sb.Append(l_img.BufferViewIndex);
        }

        l_sb.Append('}');
    }

    private static void AppendSampler(StringBuilder l_sb, GlbSampler l_sampler)
    {
        // A sampler value of zero counts as unset and is left out. A sampler with all four at zero
        // is written as {}.
        l_sb.Append('{');
        bool first = true;

        if (l_sampler.MagFilter != 0)
        {
            l_sb.Append("\"magFilter\":");
            l_sb.Append(l_sampler.MagFilter);
            first = false;
        }

        if (l_sampler.MinFilter != 0)
        {
            if (!first)
            {
                l_sb.Append(',');
            }
            l_sb.Append("\"minFilter\":");
            l_sb.Append(l_sampler.MinFilter);
            first = false;
        }

        if (l_sampler.WrapS != 0)
        {
            if (!first)
            {
                l_sb.Append(',');
            }
            l_sb.Append("\"wrapS\":");
            l_sb.Append(l_sampler.WrapS);
            first = false;
        }

        if (l_sampler.WrapT != 0)
        {
            if (!first)
            {
                l_sb.Append(',');
            }
            // wrapT is the last property, so it does not need to update first.
            l_sb.Append("\"wrapT\":");
            l_sb.Append(l_sampler.WrapT);
        }

        l_sb.Append('}');
    }

    private static void AppendTexture(StringBuilder l_sb, GlbTexture l_tex)
    {
        // The image index is always written as source. The sampler is added only when its index is
        // zero or more.
        l_sb.Append("{\"source\":");
        l_sb.Append(l_tex.ImageIndex);

        if (l_tex.SamplerIndex >= 0)
        {
            l_sb.Append(",\"sampler\":");
            l_sb.Append(l_tex.SamplerIndex);
        }

        l_sb.Append('}');
    }

    private static void AppendMaterial(StringBuilder l_sb, GlbMaterial l_mat)
    {
        l_sb.Append('{');

        // name
        if (l_mat.Name != null)
        {
            // The comma after the name is safe because pbrMetallicRoughness always follows.
            l_sb.Append("\"name\":");
            AppendJsonString(l_sb, l_mat.Name);
            l_sb.Append(',');
        }

        // pbrMetallicRoughness
        l_sb.Append("\"pbrMetallicRoughness\":{\"baseColorFactor\":[");
        // BaseColorFactor is read at indices 0 to 3, so it must hold at least four entries or this
        // throws.
        AppendFloat(l_sb, l_mat.BaseColorFactor[0]); l_sb.Append(',');
        AppendFloat(l_sb, l_mat.BaseColorFactor[1]); l_sb.Append(',');
        AppendFloat(l_sb, l_mat.BaseColorFactor[2]); l_sb.Append(',');
        AppendFloat(l_sb, l_mat.BaseColorFactor[3]);
        // metallicFactor and roughnessFactor are always written, even when they equal their
        // defaults.
        l_sb.Append("],\"metallicFactor\":");
        AppendFloat(l_sb, l_mat.MetallicFactor);
        l_sb.Append(",\"roughnessFactor\":");
        AppendFloat(l_sb, l_mat.RoughnessFactor);

        // A texture index below zero means no texture. texCoord is written only when it is not set
        // 0, the default UV set.
        if (l_mat.BaseColorTextureIndex >= 0)
        {
            l_sb.Append(",\"baseColorTexture\":{\"index\":");
            l_sb.Append(l_mat.BaseColorTextureIndex);
            if (l_mat.BaseColorTextureTexCoord != 0)
            {
                l_sb.Append(",\"texCoord\":");
                l_sb.Append(l_mat.BaseColorTextureTexCoord);
            }
            l_sb.Append('}');
        }

        if (l_mat.MetallicRoughnessTextureIndex >= 0)
        {
            l_sb.Append(",\"metallicRoughnessTexture\":{\"index\":");
            l_sb.Append(l_mat.MetallicRoughnessTextureIndex);
            if (l_mat.MetallicRoughnessTextureTexCoord != 0)
            {
                l_sb.Append(",\"texCoord\":");
                l_sb.Append(l_mat.MetallicRoughnessTextureTexCoord);
            }
            l_sb.Append('}');
        }

        // Closes pbrMetallicRoughness before the core texture slots, which belong to the material
        // object itself.
        l_sb.Append('}'); // end pbrMetallicRoughness

        // normalTexture
        if (l_mat.NormalTextureIndex >= 0)
        {
            l_sb.Append(",\"normalTexture\":{\"index\":");
            l_sb.Append(l_mat.NormalTextureIndex);
            if (l_mat.NormalTextureTexCoord != 0)
            {
                l_sb.Append(",\"texCoord\":");
                l_sb.Append(l_mat.NormalTextureTexCoord);
            }
            // The scale is left out when it is exactly 1.0, the default. Any other value,
            // including 0, is written.
            if (l_mat.NormalScale != 1.0f)
            {
                l_sb.Append(",\"scale\":");
                AppendFloat(l_sb, l_mat.NormalScale);
            }
            l_sb.Append('}');
        }

        // occlusionTexture
        if (l_mat.OcclusionTextureIndex >= 0)
        {
            l_sb.Append(",\"occlusionTexture\":{\"index\":");
            l_sb.Append(l_mat.OcclusionTextureIndex);
            if (l_mat.OcclusionTextureTexCoord != 0)
            {
                l_sb.Append(",\"texCoord\":");
                l_sb.Append(l_mat.OcclusionTextureTexCoord);
            }
            l_sb.Append('}');
        }

        // emissiveTexture
        if (l_mat.EmissiveTextureIndex >= 0)
        {
            l_sb.Append(",\"emissiveTexture\":{\"index\":");
            l_sb.Append(l_mat.EmissiveTextureIndex);
            if (l_mat.EmissiveTextureTexCoord != 0)
            {
                l_sb.Append(",\"texCoord\":");
                l_sb.Append(l_mat.EmissiveTextureTexCoord);
            }
            l_sb.Append('}');
        }

        // emissiveFactor
        l_sb.Append(",\"emissiveFactor\":[");
        // EmissiveFactor is always written and read at indices 0 to 2, so it needs at least three
        // entries.
        AppendFloat(l_sb, l_mat.EmissiveFactor[0]); l_sb.Append(',');
        AppendFloat(l_sb, l_mat.EmissiveFactor[1]); l_sb.Append(',');
        AppendFloat(l_sb, l_mat.EmissiveFactor[2]);
        l_sb.Append(']');

        // alphaMode
        if (l_mat.AlphaMode != 0) // non-Opaque
        {
            // AlphaMode 1 is written as MASK and any other non-zero value as BLEND. Only MASK
            // carries an alphaCutoff.
            l_sb.Append(",\"alphaMode\":\"");
            l_sb.Append(l_mat.AlphaMode == 1 ? "MASK" : "BLEND");
            l_sb.Append('"');
            if (l_mat.AlphaMode == 1)
            {
                l_sb.Append(",\"alphaCutoff\":");
                AppendFloat(l_sb, l_mat.AlphaCutoff);
            }
        }

        // doubleSided
        if (l_mat.DoubleSided)
        {
            l_sb.Append(",\"doubleSided\":true");
        }

        // extensions
        if (l_mat.Ior != null || l_mat.Anisotropy != null || l_mat.Iridescence != null)
        {
            // The extensions object is opened only when at least one of the three is present, and
            // hasPrev puts commas between them. Their order is fixed: ior, anisotropy,
            // iridescence.
            l_sb.Append(",\"extensions\":{");
            bool hasPrev = false;

            if (l_mat.Ior != null)
            {
                l_sb.Append("\"KHR_materials_ior\":{\"ior\":");
                AppendFloat(l_sb, l_mat.Ior.Value.Ior);
                l_sb.Append('}');
                hasPrev = true;
            }

            if (l_mat.Anisotropy != null)
            {
                if (hasPrev)
                {
                    l_sb.Append(',');
                }
                var a = l_mat.Anisotropy.Value;
                l_sb.Append("\"KHR_materials_anisotropy\":{\"anisotropyStrength\":");
                AppendFloat(l_sb, a.AnisotropyStrength);
                l_sb.Append(",\"anisotropyRotation\":");
                AppendFloat(l_sb, a.AnisotropyRotation);
                if (a.AnisotropyTextureIndex >= 0)
                {
                    l_sb.Append(",\"anisotropyTexture\":{\"index\":");
                    l_sb.Append(a.AnisotropyTextureIndex);
                    if (a.AnisotropyTextureTexCoord != 0)
                    {
                        l_sb.Append(",\"texCoord\":");
                        l_sb.Append(a.AnisotropyTextureTexCoord);
                    }
                    l_sb.Append('}');
                }
                l_sb.Append('}');
                hasPrev = true;
            }

            if (l_mat.Iridescence != null)
            {
                if (hasPrev)
                {
                    l_sb.Append(',');
                }
                // The local i here is the iridescence value, not a loop index.
                var i = l_mat.Iridescence.Value;
                l_sb.Append("\"KHR_materials_iridescence\":{\"iridescenceFactor\":");
                AppendFloat(l_sb, i.IridescenceFactor);
                l_sb.Append(",\"iridescenceIor\":");
                AppendFloat(l_sb, i.IridescenceIor);
                l_sb.Append(",\"iridescenceThicknessMinimum\":");
                AppendFloat(l_sb, i.IridescenceThicknessMinimum);
                l_sb.Append(",\"iridescenceThicknessMaximum\":");
                AppendFloat(l_sb, i.IridescenceThicknessMaximum);
                // Both iridescence textures follow the same rule as the core texture slots: they
                // are written when the index is zero or more, and texCoord is written when it is
                // not 0.
                if (i.IridescenceTextureIndex >= 0)
                {
                    l_sb.Append(",\"iridescenceTexture\":{\"index\":");
                    l_sb.Append(i.IridescenceTextureIndex);
                    if (i.IridescenceTextureTexCoord != 0)
                    {
                        l_sb.Append(",\"texCoord\":");
                        l_sb.Append(i.IridescenceTextureTexCoord);
                    }
                    l_sb.Append('}');
                }
                if (i.IridescenceThicknessTextureIndex >= 0)
                {
                    l_sb.Append(",\"iridescenceThicknessTexture\":{\"index\":");
                    l_sb.Append(i.IridescenceThicknessTextureIndex);
                    if (i.IridescenceThicknessTextureTexCoord != 0)
                    {
                        l_sb.Append(",\"texCoord\":");
                        l_sb.Append(i.IridescenceThicknessTextureTexCoord);
                    }
                    l_sb.Append('}');
                }
                l_sb.Append('}');
            }

            // Closes the extensions object. The last brace below closes the material.
            l_sb.Append('}');
        }

        l_sb.Append('}');
    }

    private static void AppendMesh(StringBuilder l_sb, GlbMesh l_mesh)
    {
        // The primitives array is always written, even when it is empty. The name follows it when
        // set.
        l_sb.Append("{\"primitives\":[");
        for (int i = 0; i < l_mesh.Primitives.Count; i++)
        {
            if (i > 0)
            {
                l_sb.Append(',');
            }
            AppendPrimitive(l_sb, l_mesh.Primitives[i]);
        }
        l_sb.Append(']');

        if (l_mesh.Name != null)
        {
            l_sb.Append(",\"name\":");
            AppendJsonString(l_sb, l_mesh.Name);
        }

        l_sb.Append('}');
    }

    private static void AppendPrimitive(StringBuilder l_sb, GlbMeshPrimitive l_prim)
    {
        // Attributes are written in a fixed order: POSITION, NORMAL, TEXCOORD_0, TEXCOORD_1,
        // TANGENT, COLOR_0. Each is present only when its accessor index is zero or more, and
        // first controls the commas.
        l_sb.Append("{\"attributes\":{");

        bool first = true;
        if (l_prim.PositionAccessor >= 0)
        {
            l_sb.Append("\"POSITION\":");
            l_sb.Append(l_prim.PositionAccessor);
            first = false;
        }
        if (l_prim.NormalAccessor >= 0)
        {
            if (!first)
            {
                l_sb.Append(',');
            }
            l_sb.Append("\"NORMAL\":");
            l_sb.Append(l_prim.NormalAccessor);
            first = false;
        }
        if (l_prim.TexCoord0Accessor >= 0)
        {
            if (!first)
            {
                l_sb.Append(',');
            }
            l_sb.Append("\"TEXCOORD_0\":");
            l_sb.Append(l_prim.TexCoord0Accessor);
            first = false;
        }
        if (l_prim.TexCoord1Accessor >= 0)
        {
            if (!first)
            {
                l_sb.Append(',');
            }
            l_sb.Append("\"TEXCOORD_1\":");
            l_sb.Append(l_prim.TexCoord1Accessor);
            first = false;
        }
        if (l_prim.TangentAccessor >= 0)
        {
            if (!first)
            {
                l_sb.Append(',');
            }
            l_sb.Append("\"TANGENT\":");
            l_sb.Append(l_prim.TangentAccessor);
            first = false;
        }
        if (l_prim.Color0Accessor >= 0)
        {
            if (!first)
            {
                l_sb.Append(',');
            }
            l_sb.Append("\"COLOR_0\":");
            l_sb.Append(l_prim.Color0Accessor);
        }

        l_sb.Append('}');

        if (l_prim.IndicesAccessor >= 0)
        {
            l_sb.Append(",\"indices\":");
            l_sb.Append(l_prim.IndicesAccessor);
        }

        // The material is omitted when its index is negative. mode is then always written as 4,
        // triangles, whatever the source primitive used.
        if (l_prim.MaterialIndex >= 0)
        {
            l_sb.Append(",\"material\":");
            l_sb.Append(l_prim.MaterialIndex);
        }

        // mode (default triangles = 4)
        l_sb.Append(",\"mode\":4");

        l_sb.Append('}');
    }

    private static void AppendNode(StringBuilder l_sb, GlbNode l_node)
    {
        // Properties are written in this order: name, mesh, children, translation, rotation,
        // scale, extensions. The first flag places commas only between the properties actually
        // present.
        l_sb.Append('{');
        bool first = true;

        if (l_node.Name != null)
        {
            l_sb.Append("\"name\":");
            AppendJsonString(l_sb, l_node.Name);
            first = false;
        }

        if (l_node.MeshIndex >= 0)
        {
            if (!first)
            {
                l_sb.Append(',');
            }
            l_sb.Append("\"mesh\":");
            l_sb.Append(l_node.MeshIndex);
            first = false;
        }

        // Children is read without a null check, so it must be a non-null array. An empty array
        // writes no "children" key.
        if (l_node.Children.Length > 0)
        {
            if (!first)
            {
                l_sb.Append(',');
            }
            l_sb.Append("\"children\":[");
            for (int i = 0; i < l_node.Children.Length; i++)
            {
                if (i > 0)
                {
                    l_sb.Append(',');
                }
                l_sb.Append(l_node.Children[i]);
            }
            l_sb.Append(']');
            first = false;
        }

        // Translation and Scale are read at indices 0 to 2 and Rotation at 0 to 3, so when present
        // they must hold at least three and four entries.
        if (l_node.Translation != null)
        {
            if (!first)
            {
                l_sb.Append(',');
            }
            l_sb.Append("\"translation\":[");
            AppendFloat(l_sb, l_node.Translation[0]); l_sb.Append(',');
            AppendFloat(l_sb, l_node.Translation[1]); l_sb.Append(',');
            AppendFloat(l_sb, l_node.Translation[2]);
            l_sb.Append(']');
            first = false;
        }

        if (l_node.Rotation != null)
        {
            if (!first)
            {
                l_sb.Append(',');
            }
            l_sb.Append("\"rotation\":[");
            AppendFloat(l_sb, l_node.Rotation[0]); l_sb.Append(',');
            AppendFloat(l_sb, l_node.Rotation[1]); l_sb.Append(',');
            AppendFloat(l_sb, l_node.Rotation[2]); l_sb.Append(',');
            AppendFloat(l_sb, l_node.Rotation[3]);
            l_sb.Append(']');
            first = false;
        }

        if (l_node.Scale != null)
        {
            if (!first)
            {
                l_sb.Append(',');
            }
            l_sb.Append("\"scale\":[");
            AppendFloat(l_sb, l_node.Scale[0]); l_sb.Append(',');
            AppendFloat(l_sb, l_node.Scale[1]); l_sb.Append(',');
            AppendFloat(l_sb, l_node.Scale[2]);
            l_sb.Append(']');
            first = false;
        }

        // Extensions (extension per node, GPU Instancing, etc.)
        bool hasExtensions = l_node.Extensions != null && l_node.Extensions.Count > 0;
        // EXT_mesh_gpu_instancing is always written before the generic node extensions, and
        // feFirst carries the comma state from it into the loop.
        bool hasGpuInstancing = l_node.GpuInstancing != null;
        if (hasExtensions || hasGpuInstancing)
        {
            if (!first)
            {
                l_sb.Append(',');
            }
            l_sb.Append("\"extensions\":{");
            bool feFirst = true;

            // GPU Instancing
            if (hasGpuInstancing)
            {
                // Each instancing attribute is written only when its accessor index is zero or
                // more. If all three are negative, the attributes object is empty.
                var gpu = l_node.GpuInstancing!.Value;
                l_sb.Append("\"EXT_mesh_gpu_instancing\":{\"attributes\":{");
                bool gFirst = true;
                if (gpu.TranslationAccessor >= 0)
                {
                    l_sb.Append("\"TRANSLATION\":");
                    l_sb.Append(gpu.TranslationAccessor);
                    gFirst = false;
                }
                if (gpu.RotationAccessor >= 0)
                {
                    if (!gFirst)
                    {
                        l_sb.Append(',');
                    }
                    l_sb.Append("\"ROTATION\":");
                    l_sb.Append(gpu.RotationAccessor);
                    gFirst = false;
                }
                if (gpu.ScaleAccessor >= 0)
                {
                    if (!gFirst)
                    {
                        l_sb.Append(',');
                    }
                    l_sb.Append("\"SCALE\":");
                    l_sb.Append(gpu.ScaleAccessor);
                }
                l_sb.Append("}}");
                feFirst = false;
            }

            // Extensions (extensions per node)
            if (hasExtensions)
            {
                // Keys are escaped as JSON strings. Each value is appended as-is, without quotes
                // or escaping, so its text form must already be a complete JSON value.
                foreach (var kv in l_node.Extensions!)
                {
                    if (!feFirst)
                    {
                        l_sb.Append(',');
                    }
                    AppendJsonString(l_sb, kv.Key);
                    l_sb.Append(':');
                    l_sb.Append(kv.Value);
                    feFirst = false;
                }
            }

            l_sb.Append('}');
        }

        l_sb.Append('}');
    }

    // ─── Helpers ────────────────────────────────────────────────────────

    private static void AppendFloat(StringBuilder l_sb, float l_value)
    {
        // "G9" gives nine significant digits, enough to round-trip any float exactly. The
        // invariant culture keeps '.' as the decimal point whatever the machine's locale.
        l_sb.Append(l_value.ToString("G9", CultureInfo.InvariantCulture));
    }

    private static void AppendJsonString(StringBuilder l_sb, string l_value)
    {
        // Escapes quotes, backslashes and control characters so the value can sit inside a JSON
        // string. All other characters, including non-ASCII, are copied unchanged and later
        // encoded as UTF-8.
        l_sb.Append('"');
        foreach (char c in l_value)
        {
            switch (c)
            {
                case '"':
                    l_sb.Append("\\\"");
                    break;
                case '\\':
                    l_sb.Append("\\\\");
                    break;
                case '\n':
                    l_sb.Append("\\n");
                    break;
                case '\r':
                    l_sb.Append("\\r");
                    break;
                case '\t':
                    l_sb.Append("\\t");
                    break;
                default:
                    if (c < 0x20)
                    {
                        l_sb.Append(string.Format(CultureInfo.InvariantCulture, "\\u{0:X4}", (int)c));
                    }
                    else
                    {
                        l_sb.Append(c);
                    }
                    break;
            }
        }
        l_sb.Append('"');
    }
}
