using System;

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
/// The vertex-remap part of meshoptimizer, written in C# with meshoptimizer's calling shape:
/// vertices are compared as whole byte records.
/// </summary>
internal static unsafe partial class MeshOptimizerNative
{
    /// <summary>
    /// Fills remap[vertexCount] so identical vertices share the index of their first use; returns
    /// the unique count. Vertices no index refers to get ~0. A null index pointer means the
    /// vertices are used in order (indexCount must then equal vertexCount).
    /// </summary>
    internal static nuint meshopt_generateVertexRemap(uint* destination, uint* indices, nuint indexCount, void* vertices, nuint vertexCount, nuint vertexSize)
    {
        int l_size = (int)vertexSize;
        byte* l_base = (byte*)vertices;
        for (nuint i = 0; i < vertexCount; i++) destination[i] = uint.MaxValue;

        var l_table = new System.Collections.Generic.Dictionary<VertexRecord, uint>(new VertexRecordComparer(l_size));
        uint l_next = 0;
        for (nuint i = 0; i < indexCount; i++)
        {
            uint l_index = indices != null ? indices[i] : (uint)i;
            if (l_index >= vertexCount)
                throw new ArgumentOutOfRangeException(nameof(indices), $"Index {l_index} is out of range (vertex count: {vertexCount}).");
            if (destination[l_index] != uint.MaxValue) continue;

            var l_key = new VertexRecord(l_base + (long)l_index * l_size);
            if (!l_table.TryGetValue(l_key, out uint l_slot))
            {
                l_slot = l_next++;
                l_table.Add(l_key, l_slot);
            }
            destination[l_index] = l_slot;
        }
        return l_next;
    }

    /// <summary>destination[i] = remap[indices[i]] (or remap[i] when indices is null).</summary>
    internal static void meshopt_remapIndexBuffer(uint* destination, uint* indices, nuint indexCount, uint* remap)
    {
        for (nuint i = 0; i < indexCount; i++)
            destination[i] = remap[indices != null ? indices[i] : (uint)i];
    }

    private readonly struct VertexRecord
    {
        public readonly byte* Data;

        public VertexRecord(byte* data) => Data = data;
    }

    private sealed class VertexRecordComparer : System.Collections.Generic.IEqualityComparer<VertexRecord>
    {
        private readonly int m_size;

        public VertexRecordComparer(int size) => m_size = size;

        public bool Equals(VertexRecord a, VertexRecord b) =>
            new ReadOnlySpan<byte>(a.Data, m_size).SequenceEqual(new ReadOnlySpan<byte>(b.Data, m_size));

        public int GetHashCode(VertexRecord v)
        {
            // FNV-1a over the record bytes.
            uint h = 2166136261;
            for (int i = 0; i < m_size; i++) h = (h ^ v.Data[i]) * 16777619;
            return (int)h;
        }
    }
}
