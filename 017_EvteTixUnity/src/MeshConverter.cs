/*
 * Converts meshes in both directions between Unity's Mesh and GeoMesh, with no shared state
 * between calls. Going to GeoMesh, the whole mesh is validated first, then each triangle submesh
 * goes through ConvertSubmesh and CompactSubmesh. CompactSubmesh becomes a primitive holding only
 * the vertices its indices reference, with V flipped. Going back, the vertex data of all
 * primitives is concatenated into one set of arrays, and each primitive becomes a submesh whose
 * indices are shifted by that primitive's starting vertex. Flipping V in both directions makes a
 * round trip restore the original texture coordinates, and problems surface as ConversionException
 * or as logged warnings for skipped submeshes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EvteTix.GeoCore;
using UnityEngine;
using UnityEngine.Rendering;

namespace EvteTix.Unity
{
    /// <summary>
    /// Static utility class for converting between UnityEngine.Mesh and GeoMesh.
    /// Supports multi-submesh conversion with compact remapping.
    /// </summary>
    public static class MeshConverter
    {
        /// <summary>
        /// Convert a Unity Mesh to GeoMesh.
        /// Creates one GeoPrimitive per submesh with compact-remapped indices.
        /// </summary>
        /// <param name="p_unityMesh">The Unity mesh to convert.</param>
        /// <param name="p_meshName">Optional name for error messages.</param>
        /// <returns>A GeoMesh containing all submeshes as primitives.</returns>
        /// <exception cref="ConversionException">If the mesh is invalid.</exception>
        public static GeoMesh UnityMeshToGeoMesh(Mesh p_unityMesh, string p_meshName = "")
        {
            // Checked before anything else because every later step reads members of the mesh.
            if (p_unityMesh == null)
            {
                throw new ConversionException(
                    "UnityEngine.Mesh is null",
                    "Cannot convert null mesh"
                );
            }

            // Mismatches are gathered here rather than thrown one at a time, so a single exception
            // reports every attribute with a wrong length.
            List<string> l_warnings = new List<string>();

            // Get mesh name: use provided name or Unity Mesh instance name
            p_meshName = string.IsNullOrEmpty(p_meshName) ? p_unityMesh.name : p_meshName;

            // Validate vertex count
            if (p_unityMesh.vertexCount <= 0)
            {
                // A vertex count of zero or below ends the conversion before any attribute arrays
                // are read.
                throw new ConversionException(
                    $"Mesh '{p_meshName}' has no vertices",
                    $"Mesh '{p_meshName}' vertex count: {p_unityMesh.vertexCount}. Cannot convert empty mesh."
                );
            }

            // Get vertex data
            Vector3[] l_positions = p_unityMesh.vertices;
            // A second guard on the actual positions array, since every later length check and
            // index range check is measured against it.
            if (l_positions == null || l_positions.Length == 0)
            {
                throw new ConversionException(
                    $"Mesh '{p_meshName}' has no position data",
                    $"Mesh '{p_meshName}' positions array is null or empty. Positions are required for conversion."
                );
            }

            // All attribute lengths below are compared with this count, not with the positions
            // array length.
            int l_vertexCount = p_unityMesh.vertexCount;

            // Validate array sizes
            if (l_positions.Length != l_vertexCount)
            {
                // For example, 8 positions against a vertex count of 10 adds one entry here, and
                // that entry makes the conversion fail further down.
                l_warnings.Add(
                    $"Mesh '{p_meshName}' position array size mismatch: {l_positions.Length} !== {l_vertexCount}"
                );
            }

            Vector3[] l_normals = p_unityMesh.normals;
            // A null or empty normals array means there are no normals and passes unchecked. Only
            // a non-empty array with the wrong length is recorded.
            if (l_normals != null && l_normals.Length > 0 && l_normals.Length != l_vertexCount)
            {
                l_warnings.Add(
                    $"Mesh '{p_meshName}' normal array size mismatch: {l_normals.Length} !== {l_vertexCount}"
                );
            }

            // UVs follow the same rule as normals: absent is allowed, but a wrong length is not.
            Vector2[] l_uv = p_unityMesh.uv;
            if (l_uv != null && l_uv.Length > 0 && l_uv.Length != l_vertexCount)
            {
                l_warnings.Add(
                    $"Mesh '{p_meshName}' UV array size mismatch: {l_uv.Length} !== {l_vertexCount}"
                );
            }

            // Tangents follow the same rule, and they are four-component values.
            Vector4[] l_tangents = p_unityMesh.tangents;
            if (l_tangents != null && l_tangents.Length > 0 && l_tangents.Length != l_vertexCount)
            {
                l_warnings.Add(
                    $"Mesh '{p_meshName}' tangent array size mismatch: {l_tangents.Length} !== {l_vertexCount}"
                );
            }

            // Throw if there are critical warnings
            if (l_warnings.Count > 0)
            {
                // Any single entry fails the whole conversion. Because of this, every attribute
                // that reaches CompactSubmesh has either zero elements or exactly vertexCount
                // elements, so indexing it by a valid vertex index stays in range.
                throw new ConversionException(
                    $"Mesh '{p_meshName}' has attribute size mismatches",
                    l_warnings
                );
            }

            // Create GeoMesh
            GeoMesh l_geoMesh = new GeoMesh();

            // Convert each submesh to a GeoPrimitive
            int l_submeshCount = p_unityMesh.subMeshCount;
            // Primitive order follows submesh order, but the numbering can shift. If submesh 1 is
            // skipped, submesh 2 becomes primitive 1.
            for (int i = 0; i < l_submeshCount; i++)
            {
                GeoPrimitive l_primitive = ConvertSubmesh(
                    p_unityMesh,
                    i,
                    l_positions,
                    l_normals,
                    l_uv,
                    l_tangents,
                    p_meshName
                );

                // A null result marks a skipped submesh, either non-triangle or empty. If every
                // submesh is skipped, the returned GeoMesh has no primitives, and SliceMesh checks
                // for exactly that.
                if (l_primitive != null)
                {
                    l_geoMesh.Primitives.Add(l_primitive);
                }
            }

            // The result shares no arrays with the Unity mesh; every attribute is rebuilt as a new
            // float array.
            return l_geoMesh;
        }

        /// <summary>
        /// Convert a single submesh to a GeoPrimitive.
        /// </summary>
        private static GeoPrimitive ConvertSubmesh(
            Mesh p_unityMesh,
            int p_submeshIndex,
            Vector3[] p_positions,
            Vector3[] p_normals,
            Vector2[] p_uv,
            Vector4[] p_tangents,
            string p_meshName
        )
        {
            // Only triangle submeshes can be represented as GeoPrimitive indices; others are logged
            // and dropped like empty submeshes.
            MeshTopology l_topology = p_unityMesh.GetTopology(p_submeshIndex);
            // Lines, points, quads and other topologies fail this test.
            if (l_topology != MeshTopology.Triangles)
            {
                UnityEngine.Debug.LogWarning(
                    $"[EvteTix] Mesh '{p_meshName}' submesh {p_submeshIndex} has {l_topology} topology; only triangles can be converted, skipping submesh."
                );
                // Returning null rather than throwing lets the remaining submeshes still convert.
                return null;
            }

            // Get indices for this submesh
            int[] l_indices = p_unityMesh.GetIndices(p_submeshIndex);
            // A triangle submesh with no indices is skipped the same way.
            if (l_indices == null || l_indices.Length == 0)
            {
                UnityEngine.Debug.LogWarning(
                    $"[EvteTix] Mesh '{p_meshName}' submesh {p_submeshIndex} has no indices; skipping empty submesh."
                );
                return null;
            }

            // The full shared vertex arrays are passed in; CompactSubmesh picks out only the
            // entries this submesh's indices reference.
            return CompactSubmesh(
                l_indices,
                p_positions,
                p_normals,
                p_uv,
                p_tangents,
                p_meshName,
                p_submeshIndex
            );
        }

        /// <summary>
        /// Build a GeoPrimitive holding only the vertices referenced by the given indices.
        /// Referenced vertices are kept in ascending order and the indices are remapped onto them.
        /// </summary>
        internal static GeoPrimitive CompactSubmesh(
            int[] p_indices,
            Vector3[] p_positions,
            Vector3[] p_normals,
            Vector2[] p_uv,
            Vector4[] p_tangents,
            string p_meshName,
            int p_submeshIndex
        )
        {
            // Every bad index is listed, not just the first one found.
            List<string> l_errors = new List<string>();

            // Validate index range
            for (int i = 0; i < p_indices.Length; i++)
            {
                // The valid range is [0, positions length). After the earlier checks, that equals
                // the vertex count.
                if (p_indices[i] < 0 || p_indices[i] >= p_positions.Length)
                {
                    l_errors.Add(
                        $"Mesh '{p_meshName}' submesh {p_submeshIndex}: index {i} = {p_indices[i]} is out of range [0, {p_positions.Length})"
                    );
                }
            }

            // One out-of-range index rejects the whole submesh, so the dictionary lookups below
            // never miss.
            if (l_errors.Count > 0)
            {
                throw new ConversionException(
                    $"Mesh '{p_meshName}' submesh {p_submeshIndex} has out-of-range indices",
                    l_errors
                );
            }

            // Collect referenced vertices in ascending order
            List<int> l_usedVertices = new List<int>(new HashSet<int>(p_indices));
            // The HashSet drops repeated indices and the sort restores ascending order. For
            // example, indices [5, 2, 5, 9] give used vertices [2, 5, 9].
            l_usedVertices.Sort();

            // Old vertex index -> compact vertex index
            Dictionary<int, int> l_remap = new Dictionary<int, int>(l_usedVertices.Count);
            for (int i = 0; i < l_usedVertices.Count; i++)
            {
                // Each old index maps to its position in the sorted list. Continuing the example:
                // 2→0, 5→1, 9→2.
                l_remap[l_usedVertices[i]] = i;
            }

            int[] l_compactIndices = new int[p_indices.Length];
            for (int i = 0; i < p_indices.Length; i++)
            {
                // Each index is rewritten through the map, keeping triangle order. [5, 2, 5, 9]
                // becomes [1, 0, 1, 2].
                l_compactIndices[i] = l_remap[p_indices[i]];
            }

            // This count equals the number of distinct referenced vertices, so the new arrays
            // never hold unreferenced data.
            int l_compactCount = l_usedVertices.Count;

            // Positions
            float[] l_positionData = new float[l_compactCount * 3];
            // Vertices are packed as flat xyz triples, so compact vertex i occupies slots i*3 to
            // i*3+2.
            for (int i = 0; i < l_compactCount; i++)
            {
                Vector3 l_position = p_positions[l_usedVertices[i]];
                l_positionData[i * 3] = l_position.x;
                l_positionData[i * 3 + 1] = l_position.y;
                l_positionData[i * 3 + 2] = l_position.z;
            }
            // The second argument matches the three-float stride used to fill the array.
            GeoAttribute<float> l_positionAttribute = new GeoAttribute<float>(l_positionData, 3);

            // Normals
            GeoAttribute<float> l_normalAttribute = null;
            // A missing normals array leaves the Normals attribute null rather than filling it
            // with zero-length data.
            if (p_normals != null && p_normals.Length > 0)
            {
                float[] l_normalData = new float[l_compactCount * 3];
                for (int i = 0; i < l_compactCount; i++)
                {
                    Vector3 l_normal = p_normals[l_usedVertices[i]];
                    l_normalData[i * 3] = l_normal.x;
                    l_normalData[i * 3 + 1] = l_normal.y;
                    l_normalData[i * 3 + 2] = l_normal.z;
                }
                l_normalAttribute = new GeoAttribute<float>(l_normalData, 3);
            }

            // UVs (V coordinate flipped)
            GeoAttribute<float> l_uvAttribute = null;
            if (p_uv != null && p_uv.Length > 0)
            {
                // UVs use a two-float stride.
                float[] l_uvData = new float[l_compactCount * 2];
                for (int i = 0; i < l_compactCount; i++)
                {
                    Vector2 l_texCoord = p_uv[l_usedVertices[i]];
                    l_uvData[i * 2] = l_texCoord.x;
                    // V is stored as 1 − v; for example, 0.25 becomes 0.75. GeoMeshToUnityMesh
                    // applies the same flip, which undoes it.
                    l_uvData[i * 2 + 1] = 1f - l_texCoord.y;
                }
                l_uvAttribute = new GeoAttribute<float>(l_uvData, 2);
            }

            // Tangents
            GeoAttribute<float> l_tangentAttribute = null;
            // Tangents keep all four components, w included, at a four-float stride.
            if (p_tangents != null && p_tangents.Length > 0)
            {
                float[] l_tangentData = new float[l_compactCount * 4];
                for (int i = 0; i < l_compactCount; i++)
                {
                    Vector4 l_tangent = p_tangents[l_usedVertices[i]];
                    l_tangentData[i * 4] = l_tangent.x;
                    l_tangentData[i * 4 + 1] = l_tangent.y;
                    l_tangentData[i * 4 + 2] = l_tangent.z;
                    l_tangentData[i * 4 + 3] = l_tangent.w;
                }
                l_tangentAttribute = new GeoAttribute<float>(l_tangentData, 4);
            }

            // Any attribute that was absent on input stays null on the primitive.
            return new GeoPrimitive
            {
                Positions = l_positionAttribute,
                Normals = l_normalAttribute,
                TexCoords0 = l_uvAttribute,
                Tangents = l_tangentAttribute,
                Indices = l_compactIndices
            };
        }

        /// <summary>
        /// Convert a GeoMesh to a Unity Mesh.
        /// Each GeoPrimitive becomes one submesh; vertex data of all primitives is concatenated.
        /// </summary>
        /// <param name="p_geoMesh">The GeoMesh to convert.</param>
        /// <param name="p_meshName">Name of the resulting Unity mesh.</param>
        /// <returns>A new Unity Mesh.</returns>
        /// <exception cref="ConversionException">If the GeoMesh is invalid or conversion fails.</exception>
        public static Mesh GeoMeshToUnityMesh(GeoMesh p_geoMesh, string p_meshName = "GeoMesh")
        {
            // A null GeoMesh is rejected before its primitives are touched.
            if (p_geoMesh == null)
            {
                throw new ConversionException(
                    "GeoMesh is null",
                    "Cannot convert null GeoMesh to UnityEngine.Mesh"
                );
            }

            // With no primitives or no vertices there would be nothing to assign to Mesh.vertices,
            // so this case is rejected up front.
            if (p_geoMesh.Primitives.Count == 0 || p_geoMesh.VertexCount == 0)
            {
                throw new ConversionException(
                    "GeoMesh has no position data",
                    "GeoMesh has no primitives or no vertices. Cannot create mesh without positions."
                );
            }

            // The try wraps all Unity mesh calls, so unexpected exceptions come out as
            // ConversionException (see the catch blocks).
            try
            {
                Mesh l_mesh = new Mesh
                {
                    name = p_meshName
                };

                int l_vertexCount = p_geoMesh.VertexCount;
                // Any total vertex count above 65535 switches the whole mesh to 32-bit indices;
                // otherwise Unity's default 16-bit index format stays in place.
                if (l_vertexCount > 65535)
                {
                    l_mesh.indexFormat = IndexFormat.UInt32;
                }

                // Positions are sized to the total across all primitives and filled primitive by
                // primitive.
                Vector3[] l_positions = new Vector3[l_vertexCount];
                Vector3[] l_normals = null;
                Vector2[] l_uv = null;
                Vector4[] l_tangents = null;

                // An attribute is only emitted if every primitive has it
                bool l_hasNormals = true;
                bool l_hasUv = true;
                bool l_hasTangents = true;
                foreach (GeoPrimitive l_primitive in p_geoMesh.Primitives)
                {
                    if (l_primitive.Normals == null || l_primitive.Normals.ElementCount == 0)
                    {
                        l_hasNormals = false;
                    }
                    if (l_primitive.TexCoords0 == null || l_primitive.TexCoords0.ElementCount == 0)
                    {
                        l_hasUv = false;
                    }
                    if (l_primitive.Tangents == null || l_primitive.Tangents.ElementCount == 0)
                    {
                        l_hasTangents = false;
                    }
                }

                if (l_hasNormals)
                {
                    l_normals = new Vector3[l_vertexCount];
                }
                if (l_hasUv)
                {
                    l_uv = new Vector2[l_vertexCount];
                }
                if (l_hasTangents)
                {
                    l_tangents = new Vector4[l_vertexCount];
                }

                // Copy vertex data of all primitives
                int l_vertexOffset = 0;
                foreach (GeoPrimitive l_primitive in p_geoMesh.Primitives)
                {
                    // This count drives both the copy loops and the offset advance, so each
                    // primitive fills exactly its own block of slots.
                    int l_primVertexCount = l_primitive.VertexCount;

                    // If a primitive has no positions, its block keeps the default zero vectors,
                    // but the offset still advances past it.
                    if (l_primitive.Positions != null)
                    {
                        ReadOnlySpan<float> l_data = l_primitive.Positions.AsSpan();
                        for (int i = 0; i < l_primVertexCount; i++)
                        {
                            // Reads the same flat xyz layout that CompactSubmesh writes.
                            l_positions[l_vertexOffset + i] = new Vector3(l_data[i * 3], l_data[i * 3 + 1], l_data[i * 3 + 2]);
                        }
                    }

                    if (l_hasNormals && l_primitive.Normals != null)
                    {
                        ReadOnlySpan<float> l_data = l_primitive.Normals.AsSpan();
                        for (int i = 0; i < l_primVertexCount; i++)
                        {
                            l_normals[l_vertexOffset + i] = new Vector3(l_data[i * 3], l_data[i * 3 + 1], l_data[i * 3 + 2]);
                        }
                    }

                    if (l_hasUv && l_primitive.TexCoords0 != null)
                    {
                        ReadOnlySpan<float> l_data = l_primitive.TexCoords0.AsSpan();
                        for (int i = 0; i < l_primVertexCount; i++)
                        {
                            // The V flip here reverses the one applied when converting to GeoMesh.
                            l_uv[l_vertexOffset + i] = new Vector2(l_data[i * 2], 1f - l_data[i * 2 + 1]);
                        }
                    }

                    if (l_hasTangents && l_primitive.Tangents != null)
                    {
                        ReadOnlySpan<float> l_data = l_primitive.Tangents.AsSpan();
                        for (int i = 0; i < l_primVertexCount; i++)
                        {
                            l_tangents[l_vertexOffset + i] = new Vector4(l_data[i * 4], l_data[i * 4 + 1], l_data[i * 4 + 2], l_data[i * 4 + 3]);
                        }
                    }

                    // For example, if primitive A has 4 vertices and B has 3, A fills slots 0–3
                    // and B fills slots 4–6.
                    l_vertexOffset += l_primVertexCount;
                }

                // Vertices are assigned before the other attributes because Unity checks those
                // arrays' lengths against the vertex count already set.
                l_mesh.vertices = l_positions;
                if (l_normals != null)
                {
                    l_mesh.normals = l_normals;
                }
                if (l_uv != null)
                {
                    l_mesh.uv = l_uv;
                }
                if (l_tangents != null)
                {
                    l_mesh.tangents = l_tangents;
                }

                // One submesh per primitive, indices shifted by the primitive's vertex offset
                l_mesh.subMeshCount = p_geoMesh.Primitives.Count;
                // The second pass walks the primitives in the same order as the copy loop, so the
                // recomputed offsets match the slots filled above.
                l_vertexOffset = 0;
                for (int p = 0; p < p_geoMesh.Primitives.Count; p++)
                {
                    GeoPrimitive l_primitive = p_geoMesh.Primitives[p];
                    if (l_primitive.Indices != null && l_primitive.Indices.Length > 0)
                    {
                        int[] l_indices = new int[l_primitive.Indices.Length];
                        for (int i = 0; i < l_primitive.Indices.Length; i++)
                        {
                            // Continuing the example, B's local index 0 becomes 4, pointing into
                            // B's own block.
                            l_indices[i] = l_primitive.Indices[i] + l_vertexOffset;
                        }
                        // Every primitive is written as triangles, since only triangle submeshes
                        // are produced on the way in.
                        l_mesh.SetIndices(l_indices, MeshTopology.Triangles, p);
                    }
                    else
                    {
                        // An empty submesh is still written, so that submesh p keeps matching
                        // primitive p even when a primitive has no indices.
                        l_mesh.SetIndices(Array.Empty<int>(), MeshTopology.Triangles, p);
                        UnityEngine.Debug.LogWarning(
                            $"[EvteTix] GeoMesh '{p_meshName}' primitive {p} has no indices; submesh will have no triangles"
                        );
                    }

                    // The offset advances even for primitives without indices, because their
                    // vertices were still copied.
                    l_vertexOffset += l_primitive.VertexCount;
                }

                return l_mesh;
            }
            catch (ConversionException)
            {
                // ConversionException is rethrown unchanged so it does not get wrapped a second
                // time by the catch below.
                throw;
            }
            catch (Exception l_err)
            {
                // Any other exception is wrapped with its message and kept as the inner exception
                // for the caller.
                throw new ConversionException(
                    $"Exception during GeoMesh to UnityMesh conversion: {l_err.Message}",
                    l_err
                );
            }
        }
    }
}
