/*
 * Turns geometry into bytes for a caller-owned XxHash128; the caller creates the hasher and reads
 * its digest. HashPrimitive writes a layout byte, then the raw bytes of each present vertex and
 * index buffer in a fixed order, then the material through HashMaterial. HashPrimitiveGeometry
 * writes the same stream without the material, so geometry shared under different materials gives
 * one hash. Optional values are preceded by a 0 or 1 presence byte, so an absent value does not
 * produce the same bytes as a present one.
 */
using System;
using System.IO.Hashing;
using System.Runtime.InteropServices;

namespace EvteTix.GeoCore;

/// <summary>
/// Computes deterministic 128-bit hashes of geometry content via XxHash128.
/// </summary>
internal static partial class MeshHasher
{
    /// <summary>
    /// Hashes a single <see cref="GeoPrimitive"/>, including its optional <see cref="GeoMaterial"/>.
    /// Vertex layout bitmask at start ensures meshes with different attribute sets always hash differently.
    /// </summary>
    private static void HashPrimitive(XxHash128 l_hasher, GeoPrimitive l_prim)
    {
        // Each present attribute sets one bit, so positions, normals and indices give 1 | 2 | 16 =
        // 19. Because this byte comes before the buffers, two primitives whose concatenated buffer
        // bytes match but whose attribute sets differ still hash differently.
        byte l_layoutMask = 0;
        if (l_prim.Positions  != null) l_layoutMask |= 1 << 0;
        if (l_prim.Normals    != null) l_layoutMask |= 1 << 1;
        if (l_prim.TexCoords0 != null) l_layoutMask |= 1 << 2;
        if (l_prim.Tangents   != null) l_layoutMask |= 1 << 3;
        if (l_prim.Indices    != null) l_layoutMask |= 1 << 4;
        if (l_prim.Material   != null) l_layoutMask |= 1 << 5;
        if (l_prim.Colors0    != null) l_layoutMask |= 1 << 6;
        l_hasher.Append(MemoryMarshal.CreateReadOnlySpan(ref l_layoutMask, 1));

        // Buffers are appended in their in-memory byte layout and in this exact order. Reordering
        // these lines changes every resulting hash, so any hashes stored from earlier runs would
        // no longer match.
        if (l_prim.Positions  != null) l_hasher.Append(MemoryMarshal.AsBytes(l_prim.Positions.AsSpan()));
        if (l_prim.Indices    != null) l_hasher.Append(MemoryMarshal.AsBytes<int>(l_prim.Indices.AsSpan()));
        if (l_prim.Normals    != null) l_hasher.Append(MemoryMarshal.AsBytes(l_prim.Normals.AsSpan()));
        if (l_prim.TexCoords0 != null) l_hasher.Append(MemoryMarshal.AsBytes(l_prim.TexCoords0.AsSpan()));
        if (l_prim.Tangents   != null) l_hasher.Append(MemoryMarshal.AsBytes(l_prim.Tangents.AsSpan()));
        if (l_prim.Colors0    != null) l_hasher.Append(MemoryMarshal.AsBytes(l_prim.Colors0.AsSpan()));
        if (l_prim.TexCoords1 != null) l_hasher.Append(MemoryMarshal.AsBytes(l_prim.TexCoords1.AsSpan()));

        // Material properties affect GPU shader parameters — must be included in hash
        if (l_prim.Material != null) HashMaterial(l_hasher, l_prim.Material);
    }

    /// <summary>
    /// Hashes geometry-identity fields only — positions, indices, and vertex attributes.
    /// Omits Material so that parts sharing the same underlying geometry
    /// with different materials produce identical hashes.
    /// </summary>
    private static void HashPrimitiveGeometry(XxHash128 l_hasher, GeoPrimitive l_prim)
    {
        // Bit 5 is left clear and material is never appended. For a primitive with no material,
        // this method therefore writes exactly the same bytes as HashPrimitive.
        byte l_layoutMask = 0;
        if (l_prim.Positions  != null) l_layoutMask |= 1 << 0;
        if (l_prim.Normals    != null) l_layoutMask |= 1 << 1;
        if (l_prim.TexCoords0 != null) l_layoutMask |= 1 << 2;
        if (l_prim.Tangents   != null) l_layoutMask |= 1 << 3;
        if (l_prim.Indices    != null) l_layoutMask |= 1 << 4;
        if (l_prim.Colors0    != null) l_layoutMask |= 1 << 6;
        l_hasher.Append(MemoryMarshal.CreateReadOnlySpan(ref l_layoutMask, 1));

        if (l_prim.Positions  != null) l_hasher.Append(MemoryMarshal.AsBytes(l_prim.Positions.AsSpan()));
        if (l_prim.Indices    != null) l_hasher.Append(MemoryMarshal.AsBytes<int>(l_prim.Indices.AsSpan()));
        if (l_prim.Normals    != null) l_hasher.Append(MemoryMarshal.AsBytes(l_prim.Normals.AsSpan()));
        if (l_prim.TexCoords0 != null) l_hasher.Append(MemoryMarshal.AsBytes(l_prim.TexCoords0.AsSpan()));
        if (l_prim.Tangents   != null) l_hasher.Append(MemoryMarshal.AsBytes(l_prim.Tangents.AsSpan()));
        if (l_prim.Colors0    != null) l_hasher.Append(MemoryMarshal.AsBytes(l_prim.Colors0.AsSpan()));
        if (l_prim.TexCoords1 != null) l_hasher.Append(MemoryMarshal.AsBytes(l_prim.TexCoords1.AsSpan()));
    }

    /// <summary>
    /// Writes the material's scalars, flags and textures as one fixed sequence. Adding, removing or
    /// reordering a field changes the hash of every material.
    /// </summary>
    private static void HashMaterial(XxHash128 l_hasher, GeoMaterial l_material)
    {
        // Four bytes holds each float and the int cast of AlphaMode. One buffer is reused: each
        // value overwrites it before it is appended.
        Span<byte> l_scalarBuf = stackalloc byte[4];
        WriteValue(l_scalarBuf, l_material.BaseColorFactor.X); l_hasher.Append(l_scalarBuf);
        WriteValue(l_scalarBuf, l_material.BaseColorFactor.Y); l_hasher.Append(l_scalarBuf);
        WriteValue(l_scalarBuf, l_material.BaseColorFactor.Z); l_hasher.Append(l_scalarBuf);
        WriteValue(l_scalarBuf, l_material.BaseColorFactor.W); l_hasher.Append(l_scalarBuf);
        WriteValue(l_scalarBuf, l_material.MetallicFactor);    l_hasher.Append(l_scalarBuf);
        WriteValue(l_scalarBuf, l_material.RoughnessFactor);   l_hasher.Append(l_scalarBuf);
        WriteValue(l_scalarBuf, l_material.EmissiveFactor.X);  l_hasher.Append(l_scalarBuf);
        WriteValue(l_scalarBuf, l_material.EmissiveFactor.Y);  l_hasher.Append(l_scalarBuf);
        WriteValue(l_scalarBuf, l_material.EmissiveFactor.Z);  l_hasher.Append(l_scalarBuf);
        // The enum is cast to int so that it is written as a 4-byte value, which fills the 4-byte
        // buffer.
        WriteValue(l_scalarBuf, (int)l_material.AlphaMode);    l_hasher.Append(l_scalarBuf);
        WriteValue(l_scalarBuf, l_material.AlphaCutoff);       l_hasher.Append(l_scalarBuf);

        // The bool is hashed as a single byte, 1 or 0.
        byte l_doubleSided = l_material.DoubleSided ? (byte)1 : (byte)0;
        l_hasher.Append(MemoryMarshal.CreateReadOnlySpan(ref l_doubleSided, 1));

        HashTexture(l_hasher, l_material.BaseColorTexture);
        HashTexture(l_hasher, l_material.MetallicRoughnessTexture);
        HashTexture(l_hasher, l_material.NormalTexture);
        HashTexture(l_hasher, l_material.EmissiveTexture);

        // KHR_materials_ior
        byte l_hasIor = l_material.Ior != null ? (byte)1 : (byte)0;
        // Without this flag, a missing extension would add no bytes at all. A material without IOR
        // would then hash like the same material followed by whatever bytes come next.
        l_hasher.Append(MemoryMarshal.CreateReadOnlySpan(ref l_hasIor, 1));
        if (l_material.Ior != null)
        {
            WriteValue(l_scalarBuf, l_material.Ior.Ior); l_hasher.Append(l_scalarBuf);
        }

        // KHR_materials_anisotropy
        byte l_hasAniso = l_material.Anisotropy != null ? (byte)1 : (byte)0;
        l_hasher.Append(MemoryMarshal.CreateReadOnlySpan(ref l_hasAniso, 1));
        if (l_material.Anisotropy != null)
        {
            WriteValue(l_scalarBuf, l_material.Anisotropy.AnisotropyStrength); l_hasher.Append(l_scalarBuf);
            WriteValue(l_scalarBuf, l_material.Anisotropy.AnisotropyRotation); l_hasher.Append(l_scalarBuf);
            HashTexture(l_hasher, l_material.Anisotropy.AnisotropyTexture);
        }

        // KHR_materials_iridescence
        byte l_hasIrid = l_material.Iridescence != null ? (byte)1 : (byte)0;
        l_hasher.Append(MemoryMarshal.CreateReadOnlySpan(ref l_hasIrid, 1));
        if (l_material.Iridescence != null)
        {
            WriteValue(l_scalarBuf, l_material.Iridescence.IridescenceFactor); l_hasher.Append(l_scalarBuf);
            WriteValue(l_scalarBuf, l_material.Iridescence.IridescenceIor); l_hasher.Append(l_scalarBuf);
            WriteValue(l_scalarBuf, l_material.Iridescence.IridescenceThicknessMinimum); l_hasher.Append(l_scalarBuf);
            WriteValue(l_scalarBuf, l_material.Iridescence.IridescenceThicknessMaximum); l_hasher.Append(l_scalarBuf);
            HashTexture(l_hasher, l_material.Iridescence.IridescenceTexture);
            HashTexture(l_hasher, l_material.Iridescence.IridescenceThicknessTexture);
        }
    }

    /// <summary>
    /// Hashes a texture reference using its URI, MIME type and ImageData if present.
    /// </summary>
    internal static void HashTexture(XxHash128 l_hasher, GeoTexture? l_texture)
    {
        // A missing texture contributes one 0 byte. A present texture starts with a 1, which keeps
        // the two cases apart.
        if (l_texture == null)
        {
            byte l_isNull = 0;
            l_hasher.Append(MemoryMarshal.CreateReadOnlySpan(ref l_isNull, 1));
            return;
        }

        byte l_isPresent = 1;
        l_hasher.Append(MemoryMarshal.CreateReadOnlySpan(ref l_isPresent, 1));
        HashString(l_hasher, l_texture.Uri);
        HashString(l_hasher, l_texture.MimeType);

        // Embedded image bytes are appended only when present, so a texture that is referenced
        // only by URI hashes on its strings alone.
        if (l_texture.ImageData != null) l_hasher.Append(l_texture.ImageData.AsSpan());
    }

    /// <summary>
    /// Copies the raw bytes of value into the start of destination. MemoryMarshal.Write throws if
    /// destination is shorter than the size of T, so every T passed here must fit the 4-byte
    /// buffer.
    /// </summary>
    private static void WriteValue<T>(Span<byte> destination, T value) where T : struct
    {
        MemoryMarshal.Write(destination, ref value);
    }

    /// <summary>
    /// Uses the same 0/1 presence byte as HashTexture, so a null string and an empty string hash
    /// differently: null writes 0, while "" writes only a 1.
    /// </summary>
    private static void HashString(XxHash128 l_hasher, string? l_value)
    {
        if (l_value == null)
        {
            byte l_isNull = 0;
            l_hasher.Append(MemoryMarshal.CreateReadOnlySpan(ref l_isNull, 1));
            return;
        }
        byte l_isPresent = 1;
        l_hasher.Append(MemoryMarshal.CreateReadOnlySpan(ref l_isPresent, 1));
        // Characters are hashed as their UTF-16 code units, two bytes per char, so "ab" appends 4
        // bytes after the presence byte.
        l_hasher.Append(MemoryMarshal.AsBytes(l_value.AsSpan()));
    }
}
