using System;
using System.Runtime.InteropServices;

namespace EvteTix.MeshOptimization;

/// <summary>Welded interleaved vertex buffer: unique vertices and the indices into them.</summary>
public readonly struct WeldResult
{
    public byte[] Vertices { get; }
    public uint[] Indices { get; }
    public int UniqueVertexCount { get; }

    public WeldResult(byte[] vertices, uint[] indices, int uniqueVertexCount)
    {
        Vertices = vertices;
        Indices = indices;
        UniqueVertexCount = uniqueVertexCount;
    }
}

/// <summary>Unwelded vertex buffer: one vertex per index, indices 0..n-1.</summary>
public readonly struct UnweldResult
{
    public byte[] Vertices { get; }
    public uint[] Indices { get; }
    public int VertexCount { get; }

    public UnweldResult(byte[] vertices, uint[] indices, int vertexCount)
    {
        Vertices = vertices;
        Indices = indices;
        VertexCount = vertexCount;
    }
}

public static partial class VertexWelder
{
    /// <summary>
    /// Welds byte-identical vertices of an interleaved buffer. An empty index span means the input
    /// is unindexed (every vertex used once, in order), as the STL and FBX importers pass it.
    /// </summary>
    public static unsafe WeldResult Weld(ReadOnlySpan<byte> vertices, int vertexSize, ReadOnlySpan<uint> indices)
    {
        if (vertexSize <= 0 || vertices.Length % vertexSize != 0)
            throw new ArgumentException("Vertex buffer size must be a positive multiple of vertexSize.", nameof(vertexSize));

        int vertexCount = vertices.Length / vertexSize;
        int indexCount = indices.IsEmpty ? vertexCount : indices.Length;
        var remap = new uint[vertexCount];
        var newIndices = new uint[indexCount];
        int unique;

        fixed (byte* pVertices = vertices)
        fixed (uint* pIndices = indices)
        fixed (uint* pRemap = remap)
        fixed (uint* pNew = newIndices)
        {
            uint* pIdx = indices.IsEmpty ? null : pIndices;
            unique = (int)MeshOptimizerNative.meshopt_generateVertexRemap(pRemap, pIdx, (nuint)indexCount, pVertices, (nuint)vertexCount, (nuint)vertexSize);
            MeshOptimizerNative.meshopt_remapIndexBuffer(pNew, pIdx, (nuint)indexCount, pRemap);
        }

        var outVertices = new byte[unique * vertexSize];
        for (int i = 0; i < vertexCount; i++)
            if (remap[i] != uint.MaxValue)
                vertices.Slice(i * vertexSize, vertexSize).CopyTo(outVertices.AsSpan((int)remap[i] * vertexSize, vertexSize));

        return new WeldResult(outVertices, newIndices, unique);
    }

    /// <summary>
    /// Gathers one attribute (stride bytes per vertex) into the unique-vertex order of a remap
    /// table; vertices marked unused (~0) are skipped.
    /// </summary>
    internal static float[] RemapFloatAttribute(byte[] data, int stride, uint[] remap, int unique)
    {
        var result = new float[unique * stride / sizeof(float)];
        int count = Math.Min(remap.Length, data.Length / stride);
        for (int i = 0; i < count; i++)
            if (remap[i] != uint.MaxValue)
                Buffer.BlockCopy(data, i * stride, result, (int)remap[i] * stride, stride);
        return result;
    }
}

/// <summary>
/// The vertex-remap part of meshoptimizer, from Debian's libmeshoptimizer (as MeshEncoder):
/// vertices are compared as whole byte records.
/// </summary>
internal static unsafe partial class MeshOptimizerNative
{
    [DllImport("meshoptimizer")]
    internal static extern nuint meshopt_generateVertexRemap(uint* destination, uint* indices, nuint indexCount, void* vertices, nuint vertexCount, nuint vertexSize);

    [DllImport("meshoptimizer")]
    internal static extern void meshopt_remapIndexBuffer(uint* destination, uint* indices, nuint indexCount, uint* remap);
}
