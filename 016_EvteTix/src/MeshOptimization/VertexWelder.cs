/*
 * Merges or splits mesh vertices through meshoptimizer native calls. Weld packs every present
 * float attribute of each vertex into one interleaved byte record, while WeldByPosition uses the
 * position bytes alone. Both convert indices to uint, get a remap table and unique count from
 * meshopt_generateVertexRemap, rewrite indices with meshopt_remapIndexBuffer, and pass the remap
 * to BuildRemappedMesh, which applies it to every attribute. Meshes with more than one primitive
 * go through ApplyPerPrimitive, which calls the same weld function again on each primitive alone.
 * Unweld works on raw interleaved bytes and gives every index reference its own copy of a vertex.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EvteTix.GeoCore;

namespace EvteTix.MeshOptimization;

/// <summary>
/// High-level vertex welding and unwelding using meshoptimizer.
/// Works with GeoMesh (multi-attribute meshes).
/// </summary>
public static partial class VertexWelder
{
    /// <summary>
    /// Welds duplicate vertices in a multi-attribute mesh, merging vertices that share
    /// the same position, normal, texcoord, and tangent values. Returns a new mesh
    /// with fewer vertices and remapped indices. For multi-primitive meshes, each primitive
    /// is processed independently and the result preserves all primitives.
    /// </summary>
    public static unsafe GeoMesh Weld(GeoMesh mesh)
    {
        // These checks run before the primitive split, so a multi-primitive mesh must also expose
        // Positions and Indices at the top level.
        if (mesh.Positions is null)
            throw new ArgumentException("Mesh must have positions.", nameof(mesh));
        if (mesh.Indices is null || mesh.Indices.Length == 0)
            throw new ArgumentException("Mesh must have indices.", nameof(mesh));

        if (mesh.Primitives.Count > 1)
        {
            // ApplyPerPrimitive calls Weld again with a mesh built from one added primitive, so
            // that call does not take this branch again.
            return ApplyPerPrimitive(mesh, Weld);
        }

        int vertexCount = mesh.Positions.ElementCount;
        int posBytes = mesh.Positions.Arity * sizeof(float);
        int normalBytes = mesh.Normals is not null ? mesh.Normals.Arity * sizeof(float) : 0;
        int tc0Bytes = mesh.TexCoords0 is not null ? mesh.TexCoords0.Arity * sizeof(float) : 0;
        int tc1Bytes = mesh.TexCoords1 is not null ? mesh.TexCoords1.Arity * sizeof(float) : 0;
        int tangentBytes = mesh.Tangents is not null ? mesh.Tangents.Arity * sizeof(float) : 0;
        // Each absent attribute adds zero bytes; for example, 3-float positions, 3-float normals
        // and 2-float texcoord0 give 12 + 12 + 8 = 32 bytes per vertex record.
        int vertexSize = posBytes + normalBytes + tc0Bytes + tc1Bytes + tangentBytes;

        // Build interleaved vertex buffer
        byte[] vertices = new byte[vertexCount * vertexSize];
        var posSpan = mesh.Positions.AsSpan();
        // Missing attributes get a default span; it is never sliced, because each copy below is
        // guarded by the same null check.
        var normSpan = mesh.Normals is not null ? mesh.Normals.AsSpan() : default;
        var tc0Span = mesh.TexCoords0 is not null ? mesh.TexCoords0.AsSpan() : default;
        var tc1Span = mesh.TexCoords1 is not null ? mesh.TexCoords1.AsSpan() : default;
        var tangSpan = mesh.Tangents is not null ? mesh.Tangents.AsSpan() : default;

        // Vertex i fills bytes i*vertexSize onward in the order position, normal, texcoord0,
        // texcoord1, tangent. meshoptimizer compares whole records byte for byte, so vertices
        // merge only when every attribute's bits match, and 0.0 and -0.0 count as different.
        for (int i = 0; i < vertexCount; i++)
        {
            int offset = i * vertexSize;
            // Position
            MemoryMarshal.AsBytes(posSpan.Slice(i * mesh.Positions.Arity, mesh.Positions.Arity)).CopyTo(vertices.AsSpan(offset, posBytes));
            offset += posBytes;
            // Normal
            if (mesh.Normals is not null)
            {
                MemoryMarshal.AsBytes(normSpan.Slice(i * mesh.Normals.Arity, mesh.Normals.Arity)).CopyTo(vertices.AsSpan(offset, normalBytes));
                offset += normalBytes;
            }
            // TexCoord0
            if (mesh.TexCoords0 is not null)
            {
                MemoryMarshal.AsBytes(tc0Span.Slice(i * mesh.TexCoords0.Arity, mesh.TexCoords0.Arity)).CopyTo(vertices.AsSpan(offset, tc0Bytes));
                offset += tc0Bytes;
            }
            // TexCoord1
            if (mesh.TexCoords1 is not null)
            {
                MemoryMarshal.AsBytes(tc1Span.Slice(i * mesh.TexCoords1.Arity, mesh.TexCoords1.Arity)).CopyTo(vertices.AsSpan(offset, tc1Bytes));
                offset += tc1Bytes;
            }
            // Tangent
            if (mesh.Tangents is not null)
            {
                // The offset is not advanced here because the tangent is the last field in the
                // record.
                MemoryMarshal.AsBytes(tangSpan.Slice(i * mesh.Tangents.Arity, mesh.Tangents.Arity)).CopyTo(vertices.AsSpan(offset, tangentBytes));
            }
        }

        // Convert indices to uint
        uint[] indices = new uint[mesh.Indices.Length];
        for (int i = 0; i < mesh.Indices.Length; i++)
            indices[i] = (uint)mesh.Indices[i];

        uint[] remap = new uint[vertexCount];
        int uniqueCount;

        // The arrays are pinned so the native code can use raw pointers to them that do not move
        // during the call.
        fixed (byte* pVertices = vertices)
        fixed (uint* pIndices = indices)
        fixed (uint* pRemap = remap)
        {
            // Fills remap[i] with the new index of old vertex i and returns the number of unique
            // vertices; new indices follow first appearance in the index buffer. Example: if
            // vertex 2 equals vertex 0 and indices are [0,1,2], remap is [0,1,0] and the unique
            // count is 2.
            nuint result = MeshOptimizerNative.meshopt_generateVertexRemap(
                pRemap,
                pIndices,
                (nuint)indices.Length,
                pVertices,
                (nuint)vertexCount,
                (nuint)vertexSize);
            uniqueCount = (int)result;
        }

        // Remap indices
        uint[] newIndices = new uint[indices.Length];
        fixed (uint* pRemap = remap)
        fixed (uint* pOld = indices)
        fixed (uint* pNew = newIndices)
        {
            // Writes newIndices[k] = remap[indices[k]]; in the example above, [0,1,2] becomes
            // [0,1,0].
            MeshOptimizerNative.meshopt_remapIndexBuffer(pNew, pOld, (nuint)newIndices.Length, pRemap);
        }

        // Convert back to int indices
        var intIndices = new int[newIndices.Length];
        for (int i = 0; i < newIndices.Length; i++)
            intIndices[i] = (int)newIndices[i];

        // The remap table, unique count and rewritten indices together decide how each attribute
        // array is rebuilt.
        return BuildRemappedMesh(mesh, remap, uniqueCount, intIndices);
    }

    /// <summary>
    /// Welds duplicate vertices based on position only. Memory-efficient: operates on
    /// the position attribute alone without interleaving other vertex data. Returns a new
    /// mesh with fewer vertices and remapped indices; extra attributes are remapped
    /// accordingly. For multi-primitive meshes, each primitive is processed independently.
    /// </summary>
    public static unsafe GeoMesh WeldByPosition(GeoMesh mesh)
    {
        if (mesh.Positions is null)
            throw new ArgumentException("Mesh must have positions.", nameof(mesh));
        if (mesh.Indices is null || mesh.Indices.Length == 0)
            throw new ArgumentException("Mesh must have indices.", nameof(mesh));

        if (mesh.Primitives.Count > 1)
        {
            return ApplyPerPrimitive(mesh, WeldByPosition);
        }

        // Same pipeline as Weld, but the vertex stride is only the position size, so normals,
        // texcoords and tangents play no part in deciding what merges.
        int vertexCount = mesh.Positions.ElementCount;
        int posBytes = mesh.Positions.Arity * sizeof(float);

        var posBytesSpan = MemoryMarshal.AsBytes(mesh.Positions.AsSpan());
        // The position bytes are copied into an array so they can be pinned and passed to the
        // native remap call.
        byte[] posData = posBytesSpan.ToArray();

        uint[] indices = new uint[mesh.Indices.Length];
        for (int i = 0; i < mesh.Indices.Length; i++)
            indices[i] = (uint)mesh.Indices[i];

        uint[] remap = new uint[vertexCount];
        int uniqueCount;

        fixed (byte* pVertices = posData)
        fixed (uint* pIndices = indices)
        fixed (uint* pRemap = remap)
        {
            nuint result = MeshOptimizerNative.meshopt_generateVertexRemap(
                pRemap,
                pIndices,
                (nuint)indices.Length,
                pVertices,
                (nuint)vertexCount,
                (nuint)posBytes);
            // Vertices with identical positions but different normals or texcoords collapse into
            // one output vertex, because the other attributes then follow this position-only
            // remap.
            uniqueCount = (int)result;
        }

        // Remap indices
        uint[] newIndices = new uint[indices.Length];
        fixed (uint* pRemap = remap)
        fixed (uint* pOld = indices)
        fixed (uint* pNew = newIndices)
        {
            MeshOptimizerNative.meshopt_remapIndexBuffer(pNew, pOld, (nuint)newIndices.Length, pRemap);
        }

        var intIndices = new int[newIndices.Length];
        for (int i = 0; i < newIndices.Length; i++)
            intIndices[i] = (int)newIndices[i];

        return BuildRemappedMesh(mesh, remap, uniqueCount, intIndices);
    }

    /// <summary>
    /// Every attribute is remapped with the same table and unique count, so output attribute arrays
    /// stay aligned vertex for vertex. Positions uses the null-forgiving operator because both weld
    /// paths reject a mesh without positions before calling this.
    /// </summary>
    internal static GeoMesh BuildRemappedMesh(GeoMesh source, uint[] remap, int unique, int[] newIndices)
    {
        // Remap each attribute
        var newPositions = RemapFloatAttribute(
            MemoryMarshal.AsBytes(source.Positions!.AsSpan()).ToArray(),
            source.Positions.Arity * sizeof(float),
            remap, unique);

        // The stride given to RemapFloatAttribute is in bytes: arity times sizeof(float).
        var newNormals = source.Normals is not null
            ? RemapFloatAttribute(MemoryMarshal.AsBytes(source.Normals.AsSpan()).ToArray(), source.Normals.Arity * sizeof(float), remap, unique)
            : null;

        var newTexCoords0 = source.TexCoords0 is not null
            ? RemapFloatAttribute(MemoryMarshal.AsBytes(source.TexCoords0.AsSpan()).ToArray(), source.TexCoords0.Arity * sizeof(float), remap, unique)
            : null;

        var newTexCoords1 = source.TexCoords1 is not null
            ? RemapFloatAttribute(MemoryMarshal.AsBytes(source.TexCoords1.AsSpan()).ToArray(), source.TexCoords1.Arity * sizeof(float), remap, unique)
            : null;

        var newTangents = source.Tangents is not null
            ? RemapFloatAttribute(MemoryMarshal.AsBytes(source.Tangents.AsSpan()).ToArray(), source.Tangents.Arity * sizeof(float), remap, unique)
            : null;

        // Only positions, indices, the four optional attributes, Material and Mode are carried
        // into the new mesh; each attribute keeps its source arity.
        return new GeoMesh
        {
            Positions = new GeoAttribute<float>(newPositions, source.Positions.Arity),
            Indices = newIndices,
            Normals = newNormals is not null ? new GeoAttribute<float>(newNormals, source.Normals!.Arity) : null,
            TexCoords0 = newTexCoords0 is not null ? new GeoAttribute<float>(newTexCoords0, source.TexCoords0!.Arity) : null,
            TexCoords1 = newTexCoords1 is not null ? new GeoAttribute<float>(newTexCoords1, source.TexCoords1!.Arity) : null,
            Tangents = newTangents is not null ? new GeoAttribute<float>(newTangents, source.Tangents!.Arity) : null,
            Material = source.Material,
            Mode = source.Mode
        };
    }

    /// <summary>
    /// Unwelds a triangle soup by generating a dedicated vertex for each index reference.
    /// Every (vertexIndex) in the input index buffer gets its own vertex in the output,
    /// producing a sequential index buffer where each index points to a unique vertex.
    /// No vertex sharing occurs in the output.
    /// </summary>
    public static UnweldResult Unweld(
        ReadOnlySpan<byte> vertices,
        int vertexSize,
        ReadOnlySpan<uint> indices)
    {
        // vertexSize is a byte stride, so the buffer length must divide evenly by it; for example
        // 96 bytes with a 32-byte stride means 3 input vertices.
        if (vertices.Length == 0)
            throw new ArgumentException("Vertices must be non-empty.", nameof(vertices));
        if (vertexSize <= 0 || vertices.Length % vertexSize != 0)
            throw new ArgumentException("Vertex buffer size must be a positive multiple of vertexSize.", nameof(vertexSize));
        if (indices.Length == 0)
            throw new ArgumentException("Indices must be non-empty for unwelding.", nameof(indices));

        int inputVertexCount = vertices.Length / vertexSize;
        int outputIndexCount = indices.Length;

        // The output holds one vertex per index reference. Example: 4 input vertices with indices
        // [0,1,2,2,3,0] give 6 output vertices and the indices [0,1,2,3,4,5].
        byte[] outputVertices = new byte[outputIndexCount * vertexSize];
        uint[] outputIndices = new uint[outputIndexCount];

        for (int i = 0; i < outputIndexCount; i++)
        {
            uint oldIndex = indices[i];
            // Each index is checked before slicing, so an out-of-range index raises an
            // ArgumentException naming the index rather than a slicing error; any partly filled
            // output is dropped.
            if (oldIndex >= inputVertexCount)
                throw new ArgumentException($"Index {oldIndex} is out of range (vertex count: {inputVertexCount}).", nameof(indices));

            vertices.Slice((int)oldIndex * vertexSize, vertexSize)
                .CopyTo(outputVertices.AsSpan(i * vertexSize, vertexSize));
            // Each output index equals its own position, so no vertex is shared.
            outputIndices[i] = (uint)i;
        }

        // The third argument is the output vertex count, which equals the input index count.
        return new UnweldResult(outputVertices, outputIndices, outputIndexCount);
    }

    /// <summary>
    /// Applies a weld function independently to each primitive in a multi-primitive mesh.
    /// Primitives that lack positions or indices are passed through unchanged.
    /// </summary>
    private static GeoMesh ApplyPerPrimitive(GeoMesh mesh, Func<GeoMesh, GeoMesh> weldFn)
    {
        // The result mesh is built only from primitives; top-level data on the input mesh, such as
        // Material or Mode, is not copied onto it.
        var result = new GeoMesh();
        foreach (var prim in mesh.Primitives)
        {
            // Primitives without positions or indices are added as the same objects, not copies,
            // and are not welded.
            if (prim.Positions is null || prim.Indices is null || prim.Indices.Length == 0)
            {
                result.Primitives.Add(prim);
                continue;
            }

            var temp = new GeoMesh();
            temp.Primitives.Add(prim);
            var welded = weldFn(temp);
            // Only the first primitive of the mesh returned by weldFn is kept, and primitives keep
            // their input order.
            result.Primitives.Add(welded.Primitives[0]);
        }
        return result;
    }
}
