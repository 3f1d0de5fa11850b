/*
 * Thin managed wrappers over the meshoptimizer functions that compress and restore vertex and
 * index streams and pack floats with the octahedral and exponential filters. Each encoder sizes a
 * scratch array from the library's bound, lets the native code write into it, then copies out only
 * the bytes it reports. The filter functions work on count elements of stride bytes. On import,
 * the vertex buffer is decoded first and the filter is undone afterwards, in place on the decoded
 * bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace EvteTix.MeshOptimization;

/// <summary>
/// The meshopt codec GlbExporter and CgltfNative/GlbImporter call for EXT_meshopt_compression,
/// over Debian's libmeshoptimizer (0.18, loaded as "meshoptimizer" = libmeshoptimizer.so).
/// 0.18 has one vertex-codec level and encodes the exponential filter with one exponent per
/// vector, so <c>level</c> and <c>mode</c> are accepted and not used; the bitstreams are the
/// standard ones any EXT_meshopt_compression decoder reads.
/// </summary>
internal static unsafe partial class MeshEncoder
{
    private const string c_lib = "meshoptimizer";

    [DllImport(c_lib)] private static extern nuint meshopt_encodeVertexBuffer(byte* buffer, nuint bufferSize, void* vertices, nuint vertexCount, nuint vertexSize);
    [DllImport(c_lib)] private static extern nuint meshopt_encodeVertexBufferBound(nuint vertexCount, nuint vertexSize);
    [DllImport(c_lib)] private static extern int meshopt_decodeVertexBuffer(void* destination, nuint vertexCount, nuint vertexSize, byte* buffer, nuint bufferSize);
    [DllImport(c_lib)] private static extern nuint meshopt_encodeIndexBuffer(byte* buffer, nuint bufferSize, uint* indices, nuint indexCount);
    [DllImport(c_lib)] private static extern nuint meshopt_encodeIndexBufferBound(nuint indexCount, nuint vertexCount);
    [DllImport(c_lib)] private static extern int meshopt_decodeIndexBuffer(void* destination, nuint indexCount, nuint indexSize, byte* buffer, nuint bufferSize);
    [DllImport(c_lib)] private static extern void meshopt_encodeFilterOct(void* destination, nuint count, nuint stride, int bits, float* data);
    [DllImport(c_lib)] private static extern void meshopt_encodeFilterExp(void* destination, nuint count, nuint stride, int bits, float* data);
    [DllImport(c_lib)] private static extern void meshopt_decodeFilterOct(void* buffer, nuint count, nuint stride);
    [DllImport(c_lib)] private static extern void meshopt_decodeFilterExp(void* buffer, nuint count, nuint stride);

    public static byte[] EncodeVertexBufferLevel(byte[] vertices, int count, int stride, int level)
    {
        var buffer = new byte[(int)meshopt_encodeVertexBufferBound((nuint)count, (nuint)stride)];
        nuint size;
        // vertices must hold at least count * stride bytes, because the native call reads that
        // many with no managed length check.
        fixed (byte* pBuf = buffer) fixed (byte* pVtx = vertices)
            size = meshopt_encodeVertexBuffer(pBuf, (nuint)buffer.Length, pVtx, (nuint)count, (nuint)stride);
        // Trim the result to the size the encoder reports; for example, a 4096-byte bound with
        // 1300 bytes written returns 1300 bytes.
        return buffer.AsSpan(0, (int)size).ToArray();
    }

    public static byte[] EncodeIndexBuffer(ReadOnlySpan<uint> indices, int vertexCount)
    {
        // The index bound depends on the vertex count as well as the number of indices.
        var buffer = new byte[(int)meshopt_encodeIndexBufferBound((nuint)indices.Length, (nuint)vertexCount)];
        nuint size;
        fixed (byte* pBuf = buffer) fixed (uint* pIdx = indices)
            size = meshopt_encodeIndexBuffer(pBuf, (nuint)buffer.Length, pIdx, (nuint)indices.Length);
        return buffer.AsSpan(0, (int)size).ToArray();
    }

    public static byte[] EncodeFilterOct(float[] data, int count, int stride, int bits)
    {
        // The output is count * stride bytes; for example, 100 elements at stride 4 give 400
        // bytes. bits sets the precision of each packed component.
        var result = new byte[count * stride];
        fixed (byte* pDst = result) fixed (float* pSrc = data)
            meshopt_encodeFilterOct(pDst, (nuint)count, (nuint)stride, bits, pSrc);
        return result;
    }

    public static byte[] EncodeFilterExp(float[] data, int count, int stride, int bits, int mode)
    {
        var result = new byte[count * stride];
        fixed (byte* pDst = result) fixed (float* pSrc = data)
            meshopt_encodeFilterExp(pDst, (nuint)count, (nuint)stride, bits, pSrc);
        return result;
    }

    public static byte[] DecodeVertexBuffer(ReadOnlySpan<byte> encoded, int count, int stride)
    {
        // The destination is sized to exactly count * stride. A nonzero return code throws instead
        // of returning partial data.
        var result = new byte[count * stride];
        int rc;
        fixed (byte* pDst = result) fixed (byte* pSrc = encoded)
            rc = meshopt_decodeVertexBuffer(pDst, (nuint)count, (nuint)stride, pSrc, (nuint)encoded.Length);
        if (rc != 0) throw new InvalidOperationException($"meshopt vertex buffer could not be decoded (code {rc}).");
        return result;
    }

    public static uint[] DecodeIndexBuffer(ReadOnlySpan<byte> encoded, int count)
    {
        // Always decodes to 32-bit indices, with an index size of 4, whatever component type the
        // accessor declares.
        var result = new uint[count];
        int rc;
        fixed (uint* pDst = result) fixed (byte* pSrc = encoded)
            rc = meshopt_decodeIndexBuffer(pDst, (nuint)count, 4, pSrc, (nuint)encoded.Length);
        if (rc != 0) throw new InvalidOperationException($"meshopt index buffer could not be decoded (code {rc}).");
        return result;
    }

    public static void DecodeFilterOct(byte[] data, int count, int stride)
    {
        // Works in place over bytes that DecodeVertexBuffer has already produced. No code is
        // returned, so a wrong count or stride goes unreported.
        fixed (byte* p = data) meshopt_decodeFilterOct(p, (nuint)count, (nuint)stride);
    }

    public static void DecodeFilterExp(byte[] data, int count, int stride)
    {
        // Has the same in-place contract as DecodeFilterOct, and turns each packed value back into
        // a float.
        fixed (byte* p = data) meshopt_decodeFilterExp(p, (nuint)count, (nuint)stride);
    }
}
