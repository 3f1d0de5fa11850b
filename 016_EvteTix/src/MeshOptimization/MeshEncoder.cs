using System;

namespace EvteTix.MeshOptimization;

/// <summary>
/// The meshopt codec GlbExporter and GlbImporter call for EXT_meshopt_compression. The codec
/// itself is not written yet (issue 4: meshopt compression); until then these calls refuse, so
/// exports with MeshoptCompression = true fail with NotSupportedException, plain exports are
/// unaffected, and the decoders are never reached because CgltfNative refuses meshopt files.
/// </summary>
internal static partial class MeshEncoder
{
    private static NotSupportedException NotBuilt() =>
        new NotSupportedException("The meshopt codec (EXT_meshopt_compression) is not built yet; export without MeshoptCompression.");

    public static byte[] EncodeVertexBufferLevel(byte[] vertices, int count, int stride, int level) => throw NotBuilt();

    public static byte[] EncodeIndexBuffer(ReadOnlySpan<uint> indices, int vertexCount) => throw NotBuilt();

    public static byte[] EncodeFilterOct(float[] data, int count, int stride, int bits) => throw NotBuilt();

    public static byte[] EncodeFilterExp(float[] data, int count, int stride, int bits, int mode) => throw NotBuilt();

    public static byte[] DecodeVertexBuffer(ReadOnlySpan<byte> encoded, int count, int stride) => throw NotBuilt();

    public static uint[] DecodeIndexBuffer(ReadOnlySpan<byte> encoded, int count) => throw NotBuilt();

    public static void DecodeFilterOct(byte[] data, int count, int stride) => throw NotBuilt();

    public static void DecodeFilterExp(byte[] data, int count, int stride) => throw NotBuilt();
}
