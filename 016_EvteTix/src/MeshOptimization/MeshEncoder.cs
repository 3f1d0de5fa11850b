using System;

namespace EvteTix.MeshOptimization;

/// <summary>
/// The meshopt encoder GlbExporter calls for EXT_meshopt_compression. The codec itself is not
/// written yet (issue 4: meshopt compression); until then these calls refuse, so exports with
/// MeshoptCompression = true fail with NotSupportedException and plain exports are unaffected.
/// </summary>
internal static partial class MeshEncoder
{
    private static NotSupportedException NotBuilt() =>
        new NotSupportedException("The meshopt codec (EXT_meshopt_compression) is not built yet; export without MeshoptCompression.");

    public static byte[] EncodeVertexBufferLevel(byte[] vertices, int count, int stride, int level) => throw NotBuilt();

    public static byte[] EncodeIndexBuffer(ReadOnlySpan<uint> indices, int vertexCount) => throw NotBuilt();

    public static byte[] EncodeFilterOct(float[] data, int count, int stride, int bits) => throw NotBuilt();

    public static byte[] EncodeFilterExp(float[] data, int count, int stride, int bits, int mode) => throw NotBuilt();
}
