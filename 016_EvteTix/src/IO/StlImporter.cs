/*
 * Loads a binary STL file and returns it as a single indexed mesh node named "STL". Both Import
 * overloads read all bytes into memory and pass them to ImportBytes. ImportBytes checks the
 * 80-byte header and the triangle count against the data length. It then has ReadTriangles expand
 * each triangle record into three interleaved vertices, welds duplicates with VertexWelder, and
 * has ExtractAttributes split the welded buffer into separate position and normal arrays for
 * GeoMesh.FromArrays.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.IO;
using EvteTix.GeoCore;
using EvteTix.MeshOptimization;

#pragma warning disable S2368, S3776, S4144, S6564

#nullable disable

namespace EvteTix.IO
{
    /// <summary>
    /// Imports geometry from STL files (binary format).
    /// </summary>
    public static class StlImporter
    {
        private const int c_headerSize = 80;
        private const int c_triangleCountSize = 4;
        /// <summary>
        /// Each record holds a 12-byte normal, three 12-byte positions and 2 trailing bytes;
        /// ReadTriangles never reads those last 2 bytes.
        /// </summary>
        private const int c_triangleSize = 50;
        private const int c_minFileSize = c_headerSize + c_triangleCountSize;
        private const int c_vertexSize = 24;
        /// <summary>
        /// Keeps vertexCount * c_vertexSize within int: 29,826,161 triangles give 89,478,483
        /// vertices, and at 24 bytes each that is 2,147,483,592 bytes, just under int.MaxValue.
        /// </summary>
        private const uint c_maxTriangleCount = (int.MaxValue / 3 / c_vertexSize); // 29,826,161

        public static List<GeoNode> Import(string path)
        {
            return ImportBytes(File.ReadAllBytes(path));
        }

        public static List<GeoNode> Import(Stream stream)
        {
            using var memoryStream = new MemoryStream();
            // Copies from the stream's current position to its end, so the caller controls where
            // reading starts.
            stream.CopyTo(memoryStream);
            return ImportBytes(memoryStream.ToArray());
        }

        private static List<GeoNode> ImportBytes(byte[] l_data)
        {
            if (l_data.Length < c_minFileSize)
            {
                throw new InvalidDataException(
                    $"STL file too short ({l_data.Length} bytes). Minimum is {c_minFileSize} bytes.");
            }

            // The count is the little-endian uint stored right after the 80-byte header.
            uint triangleCount = BinaryPrimitives.ReadUInt32LittleEndian(
                l_data.AsSpan(c_headerSize, c_triangleCountSize));

            // Validate file size matches header
            long expectedSize = c_minFileSize + (long)triangleCount * c_triangleSize;
            // Computed as long so a large declared count cannot overflow. For example, 2 triangles
            // need 84 + 2 * 50 = 184 bytes. Extra bytes past that size are accepted and ignored.
            if (l_data.Length < expectedSize)
            {
                throw new InvalidDataException(
                    $"STL file truncated. Header declares {triangleCount} triangles " +
                    $"(expected {expectedSize} bytes), but file is only {l_data.Length} bytes.");
            }

            // Handle zero triangles: return an empty mesh node
            if (triangleCount == 0)
            {
                // Zero triangles skip welding and FromArrays and produce empty position, normal
                // and index arrays.
                var emptyMesh = new GeoMesh
                {
                    Positions = new GeoAttribute<float>(Array.Empty<float>(), 0, 0, 3),
                    Normals = new GeoAttribute<float>(Array.Empty<float>(), 0, 0, 3),
                    Indices = Array.Empty<int>(),
                };
                return new List<GeoNode>(1) { new GeoNode { Name = "STL", Mesh = emptyMesh } };
            }

            // Check triangle count overflow before multiplying by 3 (each triangle has 3 vertices)
            if (triangleCount > c_maxTriangleCount)
            {
                throw new InvalidDataException(
                    $"STL file declares {triangleCount} triangles, which exceeds the " +
                    $"maximum supported count of {c_maxTriangleCount}.");
            }

            // Build vertex byte array: 24 bytes per vertex (6 floats: position + normal)
            int vertexCount = (int)triangleCount * 3;
            byte[] vertexBytes = new byte[vertexCount * c_vertexSize];
            // Slicing at offset 84 makes every offset inside ReadTriangles relative to the first
            // triangle record.
            ReadTriangles(l_data.AsSpan(c_minFileSize), triangleCount, vertexBytes);

            // Weld duplicate vertices
            WeldResult weldResult = VertexWelder.Weld(
                vertexBytes.AsSpan(), c_vertexSize, ReadOnlySpan<uint>.Empty);

            // Extract positions and normals from welded vertex buffer
            int uniqueCount = weldResult.UniqueVertexCount;
            float[] positions = new float[uniqueCount * 3];
            float[] normals = new float[uniqueCount * 3];
            // The welded buffer keeps the 24-byte position-plus-normal layout written by
            // ReadTriangles, which ExtractAttributes depends on.
            ExtractAttributes(weldResult.Vertices, uniqueCount, positions, normals);

            // Convert uint indices to int
            var indices = new int[weldResult.Indices.Length];
            for (int l_index = 0; l_index < weldResult.Indices.Length; l_index++)
            {
                indices[l_index] = (int)weldResult.Indices[l_index];
            }

            var mesh = GeoMesh.FromArrays(positions, indices, normals);
            return new List<GeoNode>(1) { new GeoNode { Name = "STL", Mesh = mesh } };
        }

        /// <summary>
        /// Reads triangle geometry from binary STL data into an interleaved vertex buffer.
        /// Each vertex is 24 bytes: 3 floats (position) + 3 floats (normal).
        /// </summary>
        private static void ReadTriangles(
            ReadOnlySpan<byte> l_triangleData,
            uint l_triangleCount,
            byte[] l_vertices)
        {
            for (uint l_tri = 0; l_tri < l_triangleCount; l_tri++)
            {
                // Cannot overflow, because the earlier size check bounds the count by the
                // int-sized data length.
                int baseOffset = (int)l_tri * c_triangleSize;
                // The one facet normal is copied to all three vertices, so every vertex carries
                // its triangle's flat normal.
                var normal = l_triangleData.Slice(baseOffset, 12);

                for (int l_v = 0; l_v < 3; l_v++)
                {
                    // Widened to ulong before multiplying. For example, triangle 2, vertex 1 gives
                    // (2 * 3 + 1) * 24 = 168.
                    int vertexIndex = (int)((ulong)l_tri * 3 + (uint)l_v) * c_vertexSize;
                    // Positions follow the 12-byte normal. For example, vertex 2 of the triangle
                    // at base 50 starts at 50 + 12 + 24 = 86.
                    int posOffset = baseOffset + 12 + (l_v * 12);

                    // Position: 12 bytes directly from source
                    l_triangleData.Slice(posOffset, 12).CopyTo(l_vertices.AsSpan(vertexIndex));

                    // Normal: 12 bytes from triangle normal
                    normal.CopyTo(l_vertices.AsSpan(vertexIndex + 12));
                }
            }
        }

        /// <summary>
        /// Deinterleaves welded vertex data into separate position and normal arrays.
        /// </summary>
        private static void ExtractAttributes(
            byte[] l_weldedVertices,
            int l_vertexCount,
            float[] l_positions,
            float[] l_normals)
        {
            // The byte array is viewed as floats in place rather than copied. Six floats make up
            // one 24-byte vertex.
            Span<float> floats = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(
                l_weldedVertices.AsSpan());

            for (int l_vertex = 0; l_vertex < l_vertexCount; l_vertex++)
            {
                // For example, vertex 3 reads floats 18–23. The first three go to positions[9..11]
                // and the last three to normals[9..11].
                int fIdx = l_vertex * 6;
                int dstIdx = l_vertex * 3;

                l_positions[dstIdx + 0] = floats[fIdx + 0];
                l_positions[dstIdx + 1] = floats[fIdx + 1];
                l_positions[dstIdx + 2] = floats[fIdx + 2];

                l_normals[dstIdx + 0] = floats[fIdx + 3];
                l_normals[dstIdx + 1] = floats[fIdx + 4];
                l_normals[dstIdx + 2] = floats[fIdx + 5];
            }
        }
    }
}
