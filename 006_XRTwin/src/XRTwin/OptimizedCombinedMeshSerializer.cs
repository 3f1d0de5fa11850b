/*
 * Converts an OptimizedCombinedMesh's bookkeeping to and from bytes: its RootId, its list of
 * sub-mesh ranges and its tree of nodes, each node carrying ids, child ids, a local matrix, a name
 * and the sub-mesh ids it uses. Size, Serialize and Deserialize walk one layout in one order:
 * header and version, RootId, then for each list a count followed by its entries, with
 * Matrix4x4Serializer handling each node's matrix. After the lists are rebuilt, Deserialize also
 * rearranges the vertex buffer of the mesh in the same GameObject's MeshFilter into three separate
 * streams.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using RalmeTor.Studio.SerializerV8;
using xde_types;
using xsm.serialization.msgpack;
using cysario.unity.combinedmesh;

namespace XRTwin
{
    /// <summary>
    /// Serializer for OptimizedCombinedMesh component
    /// </summary>
    public class OptimizedCombinedMeshSerializer : ComponentSerializer<OptimizedCombinedMesh>
    {
        /// <summary>
        /// Written after the header as the format version; Deserialize reads it, but the layout it
        /// reads does not depend on its value.
        /// </summary>
        static int s_version = 0;

        /// <summary>
        /// Returns the byte count Serialize will produce by summing each encoded value in write
        /// order; values are copied into locals because the size helpers take them by ref.
        /// </summary>
        public override int Size(OptimizedCombinedMesh p_value)
        {
            int size = 0;
            // The header is sized for 2 entries, the count Serialize writes, no matter how many
            // sub-meshes or nodes follow.
            size += xsm_headers.headerSize3(2);
            size += xde_int.size(ref s_version);

            {
                int RootId = p_value.RootId;
                size += xde_int.size(ref RootId);
                int SubMeshes_length = p_value.SubMeshes.Count;
                size += xde_int.size(ref SubMeshes_length);
                // Each sub-mesh costs five ints: id, vertexStart, indexStart, vertexCount and
                // indexCount, in that order.
                for (int i = 0; i < p_value.SubMeshes.Count; i++)
                {
                    CombinedMesh.SubMesh data = p_value.SubMeshes[i];
                    {
                        int id = data.id;
                        size += xde_int.size(ref id);
                    }
                    {
                        int vertexStart = data.vertexStart;
                        size += xde_int.size(ref vertexStart);
                    }
                    {
                        int indexStart = data.indexStart;
                        size += xde_int.size(ref indexStart);
                    }
                    {
                        int vertexCount = data.vertexCount;
                        size += xde_int.size(ref vertexCount);
                    }
                    {
                        int indexCount = data.indexCount;
                        size += xde_int.size(ref indexCount);
                    }
                }
                int Nodes_length = p_value.Nodes.Count;
                size += xde_int.size(ref Nodes_length);
                // Per node the layout is uid, id, parentId, a child count and that many child ids,
                // sixteen matrix floats, the name, then a sub-mesh id count and those ids; a node
                // with 2 children and 1 sub-mesh gives 3 + 1 + 2 + 16 + 1 + 1 + 1 = 25 encoded
                // values.
                for (int i = 0; i < p_value.Nodes.Count; i++)
                {
                    CombinedMesh.Node data = p_value.Nodes[i];
                    {
                        int uid = data.uid;
                        size += xde_int.size(ref uid);
                    }
                    {
                        int id = data.id;
                        size += xde_int.size(ref id);
                    }
                    {
                        int parentId = data.parentId;
                        size += xde_int.size(ref parentId);
                    }
                    int childrenIds_length = data.childrenIds.Count;
                    size += xde_int.size(ref childrenIds_length);
                    for (int i2 = 0; i2 < data.childrenIds.Count; i2++)
                    {
                        int childId = data.childrenIds[i2];
                        size += xde_int.size(ref childId);
                    }
                    // Delegates to Matrix4x4Serializer so the size matches the floats Serialize
                    // writes for the same matrix.
                    size += Matrix4x4Serializer.Size(data.localMatrix);
                    {
                        string name = data.name;
                        size += xde_string.size(ref name);
                    }
                    int subMeshIds_length = data.subMeshIds.Count;
                    size += xde_int.size(ref subMeshIds_length);
                    for (int i2 = 0; i2 < subMeshIds_length; i2++)
                    {
                        int subMeshId = data.subMeshIds[i2];
                        size += xde_int.size(ref subMeshId);
                    }
                }
            }
            return size;
        }

        /// <summary>
        /// Writes the component from p_offset and returns the bytes written; each count precedes
        /// its entries so Deserialize knows how many to read, and p_dest needs room for
        /// Size(p_value) bytes.
        /// </summary>
        public override int Serialize(byte[] p_dest, OptimizedCombinedMesh p_value, int p_offset)
        {
            int beginOffset = p_offset;
            p_offset += xsm_headers.serializeArrayHeader(p_dest, 2, p_offset);
            p_offset += xde_int.serialize(p_dest, s_version, p_offset);

            {
                p_offset += xde_int.serialize(p_dest, p_value.RootId, p_offset);
                p_offset += xde_int.serialize(p_dest, p_value.SubMeshes.Count, p_offset);
                for (int i = 0; i < p_value.SubMeshes.Count; i++)
                {
                    CombinedMesh.SubMesh data = p_value.SubMeshes[i];
                    {
                        p_offset += xde_int.serialize(p_dest, data.id, p_offset);
                    }
                    {
                        p_offset += xde_int.serialize(p_dest, data.vertexStart, p_offset);
                    }
                    {
                        p_offset += xde_int.serialize(p_dest, data.indexStart, p_offset);
                    }
                    {
                        p_offset += xde_int.serialize(p_dest, data.vertexCount, p_offset);
                    }
                    {
                        p_offset += xde_int.serialize(p_dest, data.indexCount, p_offset);
                    }
                }

                p_offset += xde_int.serialize(p_dest, p_value.Nodes.Count, p_offset);
                for (int i = 0; i < p_value.Nodes.Count; i++)
                {
                    CombinedMesh.Node data = p_value.Nodes[i];
                    {
                        p_offset += xde_int.serialize(p_dest, data.uid, p_offset);
                    }
                    {
                        p_offset += xde_int.serialize(p_dest, data.id, p_offset);
                    }
                    {
                        p_offset += xde_int.serialize(p_dest, data.parentId, p_offset);
                    }
                    // Child ids, like the sub-mesh ids below, are written as a count followed by
                    // the ids, which Deserialize reads back into a fresh list.
                    p_offset += xde_int.serialize(p_dest, data.childrenIds.Count, p_offset);
                    for (int i2 = 0; i2 < data.childrenIds.Count; i2++)
                    {
                        int childId = data.childrenIds[i2];
                        p_offset += xde_int.serialize(p_dest, childId, p_offset);
                    }
                    // The matrix sits between the child ids and the name; Deserialize reads it at
                    // the same point.
                    p_offset += Matrix4x4Serializer.Serialize(p_dest, data.localMatrix, p_offset);
                    {
                        p_offset += xde_string.serialize(p_dest, data.name, p_offset);
                    }
                    int subMeshIds_length = data.subMeshIds.Count;
                    p_offset += xde_int.serialize(p_dest, subMeshIds_length, p_offset);
                    for (int i2 = 0; i2 < subMeshIds_length; i2++)
                    {
                        int subMeshId = data.subMeshIds[i2];
                        p_offset += xde_int.serialize(p_dest, subMeshId, p_offset);
                    }
                }
            }
            return p_offset - beginOffset;
        }

        /// <summary>
        /// Reads the layout written by Serialize into p_value, replacing RootId, SubMeshes and
        /// Nodes, then reorganizes the attached mesh's vertex data; returns the bytes consumed from
        /// p_src.
        /// </summary>
        public override int Deserialize(byte[] p_src, OptimizedCombinedMesh p_value, int p_offset)
        {
            int beginOffset = p_offset;
            int _size = 0;
            p_offset += xsm_headers.deserializeArrayHeader(p_src, p_offset, ref _size);

            int _version = 0;
            // The version is consumed here only to move the offset on to RootId.
            p_offset += xde_int.deserialize(p_src, ref _version, p_offset);

            {
                {
                    int RootId = 0;
                    p_offset += xde_int.deserialize(p_src, ref RootId, p_offset);
                    p_value.RootId = RootId;
                }
                {

                    int SubMeshes_length = 0;
                    p_offset += xde_int.deserialize(p_src, ref SubMeshes_length, p_offset);
                    // An existing list is emptied and reused, keeping the same list instance on
                    // the component; a null one is replaced so the Add calls below have a target.
                    if (p_value.SubMeshes != null)
                    {
                        p_value.SubMeshes.Clear();
                    }
                    else
                    {
                        p_value.SubMeshes = new List<CombinedMesh.SubMesh>();
                    }
                    for (int i = 0; i < SubMeshes_length; i++)
                    {
                        // Each entry starts from default, and its five ints are read straight into
                        // its fields, in write order, before it is added.
                        CombinedMesh.SubMesh data = default;
                        {
                            p_offset += xde_int.deserialize(p_src, ref data.id, p_offset);
                        }
                        {
                            p_offset += xde_int.deserialize(p_src, ref data.vertexStart, p_offset);
                        }
                        {
                            p_offset += xde_int.deserialize(p_src, ref data.indexStart, p_offset);
                        }
                        {
                            p_offset += xde_int.deserialize(p_src, ref data.vertexCount, p_offset);
                        }
                        {
                            p_offset += xde_int.deserialize(p_src, ref data.indexCount, p_offset);
                        }
                        p_value.SubMeshes.Add(data);
                    }
                }
                {

                    int Nodes_length = 0;
                    p_offset += xde_int.deserialize(p_src, ref Nodes_length, p_offset);
                    if (p_value.Nodes != null)
                    {
                        p_value.Nodes.Clear();
                    }
                    else
                    {
                        p_value.Nodes = new List<CombinedMesh.Node>();
                    }
                    for (int i = 0; i < Nodes_length; i++)
                    {
                        // A new Node per entry, and childrenIds is replaced by a fresh list, so
                        // nothing from earlier nodes or from the constructor's child list carries
                        // over.
                        CombinedMesh.Node data = new CombinedMesh.Node();
                        {
                            p_offset += xde_int.deserialize(p_src, ref data.uid, p_offset);
                        }
                        {
                            p_offset += xde_int.deserialize(p_src, ref data.id, p_offset);
                        }
                        {
                            p_offset += xde_int.deserialize(p_src, ref data.parentId, p_offset);
                        }
                        int childrenIds_length = 0;
                        data.childrenIds = new List<int>();
                        p_offset += xde_int.deserialize(p_src, ref childrenIds_length, p_offset);
                        for (int i2 = 0; i2 < childrenIds_length; i2++)
                        {
                            int childId = 0;
                            p_offset += xde_int.deserialize(p_src, ref childId, p_offset);
                            data.childrenIds.Add(childId);
                        }
                        {
                            Matrix4x4 localMatrix = default;
                            // The matrix is read into a local, then copied onto the node.
                            p_offset += Matrix4x4Serializer.Deserialize(p_src, ref localMatrix, p_offset);
                            data.localMatrix = localMatrix;
                        }
                        {
                            p_offset += xde_string.deserialize(p_src, ref data.name, p_offset);
                        }
                        int subMeshIds_length = 0;
                        p_offset += xde_int.deserialize(p_src, ref subMeshIds_length, p_offset);
                        // subMeshIds is created only if the Node constructor left it null, and it
                        // is cleared either way before the ids are added.
                        if (data.subMeshIds == null)
                        {
                            data.subMeshIds = new List<int>();
                        }
                        data.subMeshIds.Clear();
                        for (int i2 = 0; i2 < subMeshIds_length; i2++)
                        {
                            int subMeshId = 0;
                            p_offset += xde_int.deserialize(p_src, ref subMeshId, p_offset);
                            data.subMeshIds.Add(subMeshId);
                        }
                        p_value.Nodes.Add(data);
                    }
                }
                // Uses MeshFilter.mesh, which in Unity gives this object its own mesh instance
                // rather than the shared asset; a MeshFilter must be on the same GameObject or
                // this line throws.
                p_value.mesh = p_value.GetComponent<MeshFilter>().mesh;
                // Lays the vertex buffer out as three streams at the current vertex count: stream
                // 0 holds positions as three Float32, stream 1 normals as three Float32, and
                // stream 2 the first UV set as two Float32.
                p_value.mesh.SetVertexBufferParams(p_value.mesh.vertexCount, new VertexAttributeDescriptor[]{
                                    new VertexAttributeDescriptor( VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
                                    new VertexAttributeDescriptor( VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 1),
                                    new VertexAttributeDescriptor( VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2, 2)});
                // Fills each stream from the mesh's own vertices, normals and uv arrays, from
                // vertex 0; the stream indices here must match the layout above.
                p_value.mesh.SetVertexBufferData(p_value.mesh.vertices, 0, 0, p_value.mesh.vertices.Length, 0);
                p_value.mesh.SetVertexBufferData(p_value.mesh.normals, 0, 0, p_value.mesh.normals.Length, 1);
                p_value.mesh.SetVertexBufferData(p_value.mesh.uv, 0, 0, p_value.mesh.uv.Length, 2);
            }
            // Counts only bytes read from p_src; the mesh calls above read nothing from it.
            return p_offset - beginOffset;
        }
    }
}
