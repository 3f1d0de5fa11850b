using System;
using System.IO.Hashing;

namespace EvteTix.GeoCore;

internal static partial class MeshHasher
{
    /// <summary>
    /// Hash of a mesh's full content: every primitive in order, each with its material. The
    /// 128-bit XxHash128 digest is folded to 64 bits.
    /// </summary>
    public static ulong ComputeHash(GeoMesh mesh)
    {
        var l_hasher = new XxHash128();
        foreach (var l_prim in mesh.Primitives) HashPrimitive(l_hasher, l_prim);
        return Fold(l_hasher);
    }

    /// <summary>
    /// Hash of a mesh's geometry only (materials left out), so equal shapes with different
    /// materials hash the same.
    /// </summary>
    public static ulong ComputeGeometryHash(GeoMesh mesh)
    {
        var l_hasher = new XxHash128();
        foreach (var l_prim in mesh.Primitives) HashPrimitiveGeometry(l_hasher, l_prim);
        return Fold(l_hasher);
    }

    private static ulong Fold(XxHash128 hasher)
    {
        byte[] l_digest = hasher.GetCurrentHash();
        return BitConverter.ToUInt64(l_digest, 0) ^ BitConverter.ToUInt64(l_digest, 8);
    }
}
