// Stand-in for UnityEngine.Mesh.MeshData / MeshDataArray (the Mesh API for jobs): a mesh's raw
// vertex streams and index buffer, which the combined mesh (cysario 001) reads and writes from its
// jobs, copied from and applied back to the Mesh stand-in through its public members.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        public static MeshDataArray AcquireReadOnlyMeshData(Mesh mesh) => AcquireReadOnlyMeshData(new[] { mesh });

        public static MeshDataArray AcquireReadOnlyMeshData(List<Mesh> meshes) => AcquireReadOnlyMeshData(meshes.ToArray());

        public static MeshDataArray AcquireReadOnlyMeshData(Mesh[] meshes)
        {
            return new MeshDataArray(Array.ConvertAll(meshes, MeshDataStore.FromMesh));
        }

        public static MeshDataArray AllocateWritableMeshData(int meshCount)
        {
            var l_stores = new MeshDataStore[meshCount];
            for (int l_i = 0; l_i < meshCount; l_i++)
            {
                l_stores[l_i] = new MeshDataStore();
            }
            return new MeshDataArray(l_stores);
        }

        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, Mesh mesh, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            ApplyAndDisposeWritableMeshData(data, new[] { mesh }, flags);
        }

        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, List<Mesh> meshes, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            ApplyAndDisposeWritableMeshData(data, meshes.ToArray(), flags);
        }

        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, Mesh[] meshes, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (meshes.Length != data.Length)
            {
                throw new ArgumentException("The number of meshes must match the number of mesh data.");
            }
            for (int l_i = 0; l_i < meshes.Length; l_i++)
            {
                data[l_i].Store.ApplyTo(meshes[l_i], flags);
            }
            data.Dispose();
        }

        /// <summary>A mesh's data as seen by jobs: its vertex streams, index buffer and sub meshes.</summary>
        public partial struct MeshData
        {
            internal MeshDataStore Store;

            internal MeshData(MeshDataStore p_store)
            {
                Store = p_store;
            }

            public int vertexCount => Store.vertexCount;

            public IndexFormat indexFormat => Store.indexFormat;

            public int subMeshCount
            {
                get => Store.subMeshes.Count;
                set
                {
                    Store.subMeshes.Clear();
                    for (int l_i = 0; l_i < value; l_i++)
                    {
                        Store.subMeshes.Add(default);
                    }
                }
            }

            public bool HasVertexAttribute(VertexAttribute attr) => Store.Find(attr) >= 0;

            public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes) => Store.SetVertexBufferParams(vertexCount, attributes);

            public void SetIndexBufferParams(int indexCount, IndexFormat format) => Store.SetIndexBufferParams(indexCount, format);

            public int GetVertexBufferStride(int stream) => Store.strides[stream];

            public int GetVertexAttributeOffset(VertexAttribute attr) => Store.Offset(Store.Find(attr));

            public NativeArray<T> GetVertexData<T>(int stream = 0) where T : unmanaged => Store.streams[stream].Reinterpret<T>();

            public NativeArray<T> GetIndexData<T>() where T : unmanaged => Store.indices.Reinterpret<T>();

            public SubMeshDescriptor GetSubMesh(int index) => Store.subMeshes[index];

            public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
            {
                if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0)
                {
                    MeshDataStore l_store = Store;
                    Vector3[] l_positions = l_store.ReadVector3(VertexAttribute.Position);
                    desc = MeshDataStore.WithVertexRange(desc, l_store.ReadIndex, l_v => l_positions[l_v]);
                }
                Store.subMeshes[index] = desc;
            }

            public void GetVertices(NativeArray<Vector3> outVertices) => Store.CopyVector3(VertexAttribute.Position, outVertices);

            public void GetNormals(NativeArray<Vector3> outNormals) => Store.CopyVector3(VertexAttribute.Normal, outNormals);

            public void GetUVs(int channel, NativeArray<Vector2> outUVs) => Store.CopyVector2(VertexAttribute.TexCoord0 + channel, outUVs);
        }

        public partial struct MeshDataArray : IDisposable
        {
            private MeshDataStore[] m_stores;

            internal MeshDataArray(MeshDataStore[] p_stores)
            {
                m_stores = p_stores;
            }

            public int Length => m_stores.Length;

            public MeshData this[int index] => new MeshData(m_stores[index]);

            public void Dispose()
            {
                if (m_stores == null)
                {
                    return;
                }
                foreach (MeshDataStore l_store in m_stores)
                {
                    l_store.Dispose();
                }
                m_stores = null;
            }
        }
    }

    /// <summary>The memory behind a MeshData: one byte stream per vertex stream and the index buffer.</summary>
    internal sealed unsafe class MeshDataStore : IDisposable
    {
        public int vertexCount;
        public VertexAttributeDescriptor[] layout = new VertexAttributeDescriptor[0];
        public NativeArray<byte>[] streams = new NativeArray<byte>[4];
        public int[] strides = new int[4];
        public NativeArray<byte> indices;
        public IndexFormat indexFormat;
        public List<SubMeshDescriptor> subMeshes = new List<SubMeshDescriptor>();

        public void SetVertexBufferParams(int p_vertexCount, VertexAttributeDescriptor[] p_layout)
        {
            foreach (NativeArray<byte> l_stream in streams)
            {
                l_stream.Dispose();
            }
            vertexCount = p_vertexCount;
            layout = (VertexAttributeDescriptor[])p_layout.Clone();
            strides = new int[4];
            foreach (VertexAttributeDescriptor l_attribute in layout)
            {
                strides[l_attribute.stream] += l_attribute.ComponentSize * l_attribute.dimension;
            }
            for (int l_s = 0; l_s < streams.Length; l_s++)
            {
                streams[l_s] = new NativeArray<byte>(vertexCount * strides[l_s], Allocator.Persistent);
            }
        }

        public void SetIndexBufferParams(int p_indexCount, IndexFormat p_format)
        {
            indices.Dispose();
            indexFormat = p_format;
            indices = new NativeArray<byte>(p_indexCount * (p_format == IndexFormat.UInt16 ? 2 : 4), Allocator.Persistent);
        }

        public int Find(VertexAttribute p_attribute) => Array.FindIndex(layout, p_a => p_a.attribute == p_attribute);

        /// <summary>Where the attribute's first vertex starts in its stream, or null when the mesh has none.</summary>
        private float* Start(VertexAttribute p_attribute, out int p_stride, out int p_dimension)
        {
            int l_index = Find(p_attribute);
            p_stride = 0;
            p_dimension = 0;
            if (l_index < 0)
            {
                return null;
            }
            VertexAttributeDescriptor l_attribute = layout[l_index];
            if (l_attribute.format != VertexAttributeFormat.Float32)
            {
                throw new NotSupportedException("Only Float32 vertex attributes are supported.");
            }
            int l_offset = Offset(l_index);
            p_stride = strides[l_attribute.stream];
            p_dimension = l_attribute.dimension;
            return (float*)((byte*)streams[l_attribute.stream].Pointer + l_offset);
        }

        /// <summary>Where the attribute at index p_index of the layout starts within a vertex of its stream, or -1.</summary>
        public int Offset(int p_index)
        {
            if (p_index < 0)
            {
                return -1;
            }
            int l_offset = 0;
            for (int l_i = 0; l_i < p_index; l_i++)
            {
                if (layout[l_i].stream == layout[p_index].stream)
                {
                    l_offset += layout[l_i].ComponentSize * layout[l_i].dimension;
                }
            }
            return l_offset;
        }

        public void CopyVector3(VertexAttribute p_attribute, NativeArray<Vector3> p_target)
        {
            float* l_start = Start(p_attribute, out int l_stride, out int l_dimension);
            for (int l_v = 0; l_v < vertexCount; l_v++)
            {
                float* l_p = (float*)((byte*)l_start + l_v * l_stride);
                p_target[l_v] = l_start == null ? Vector3.zero : new Vector3(l_p[0], l_dimension > 1 ? l_p[1] : 0f, l_dimension > 2 ? l_p[2] : 0f);
            }
        }

        public void CopyVector2(VertexAttribute p_attribute, NativeArray<Vector2> p_target)
        {
            float* l_start = Start(p_attribute, out int l_stride, out int l_dimension);
            for (int l_v = 0; l_v < vertexCount; l_v++)
            {
                float* l_p = (float*)((byte*)l_start + l_v * l_stride);
                p_target[l_v] = l_start == null ? Vector2.zero : new Vector2(l_p[0], l_dimension > 1 ? l_p[1] : 0f);
            }
        }

        public Vector3[] ReadVector3(VertexAttribute p_attribute)
        {
            if (Find(p_attribute) < 0)
            {
                return new Vector3[0];
            }
            var l_values = new NativeArray<Vector3>(vertexCount, Allocator.Temp);
            CopyVector3(p_attribute, l_values);
            Vector3[] l_array = l_values.ToArray();
            l_values.Dispose();
            return l_array;
        }

        private Vector2[] ReadVector2(VertexAttribute p_attribute)
        {
            if (Find(p_attribute) < 0)
            {
                return new Vector2[0];
            }
            var l_values = new NativeArray<Vector2>(vertexCount, Allocator.Temp);
            CopyVector2(p_attribute, l_values);
            Vector2[] l_array = l_values.ToArray();
            l_values.Dispose();
            return l_array;
        }

        private Vector4[] ReadVector4(VertexAttribute p_attribute)
        {
            float* l_start = Start(p_attribute, out int l_stride, out int l_dimension);
            var l_values = new Vector4[l_start == null ? 0 : vertexCount];
            for (int l_v = 0; l_v < l_values.Length; l_v++)
            {
                float* l_p = (float*)((byte*)l_start + l_v * l_stride);
                l_values[l_v] = new Vector4(l_p[0], l_dimension > 1 ? l_p[1] : 0f, l_dimension > 2 ? l_p[2] : 0f, l_dimension > 3 ? l_p[3] : 0f);
            }
            return l_values;
        }

        public uint ReadIndex(int p_i) => indexFormat == IndexFormat.UInt16 ? ((ushort*)indices.Pointer)[p_i] : ((uint*)indices.Pointer)[p_i];

        private int IndexCount => indices.Length / (indexFormat == IndexFormat.UInt16 ? 2 : 4);

        /// <summary>A mesh's data laid out with positions, normals and UVs each in a stream of its own.</summary>
        public static MeshDataStore FromMesh(Mesh p_mesh)
        {
            var l_store = new MeshDataStore();
            Vector3[] l_vertices = p_mesh.vertices;
            Vector3[] l_normals = p_mesh.normals;
            Vector2[] l_uv = p_mesh.uv;
            var l_layout = new List<VertexAttributeDescriptor> { new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0) };
            if (l_normals.Length == l_vertices.Length && l_normals.Length > 0)
            {
                l_layout.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 1));
            }
            if (l_uv.Length == l_vertices.Length && l_uv.Length > 0)
            {
                l_layout.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2, 2));
            }
            l_store.SetVertexBufferParams(l_vertices.Length, l_layout.ToArray());
            l_store.streams[0].Reinterpret<Vector3>().CopyFrom(l_vertices);
            if (l_store.Find(VertexAttribute.Normal) >= 0)
            {
                l_store.streams[1].Reinterpret<Vector3>().CopyFrom(l_normals);
            }
            if (l_store.Find(VertexAttribute.TexCoord0) >= 0)
            {
                l_store.streams[2].Reinterpret<Vector2>().CopyFrom(l_uv);
            }
            // The shared index buffer, rebuilt from each sub mesh's range of it.
            int l_indexCount = 0;
            for (int l_s = 0; l_s < p_mesh.subMeshCount; l_s++)
            {
                SubMeshDescriptor l_sub = p_mesh.GetSubMesh(l_s);
                l_indexCount = Math.Max(l_indexCount, l_sub.indexStart + l_sub.indexCount);
                l_store.subMeshes.Add(l_sub);
            }
            l_store.SetIndexBufferParams(l_indexCount, p_mesh.indexFormat);
            for (int l_s = 0; l_s < p_mesh.subMeshCount; l_s++)
            {
                int[] l_indices = p_mesh.GetIndices(l_s, false);
                int l_start = l_store.subMeshes[l_s].indexStart;
                for (int l_i = 0; l_i < l_indices.Length; l_i++)
                {
                    if (p_mesh.indexFormat == IndexFormat.UInt16)
                    {
                        ((ushort*)l_store.indices.Pointer)[l_start + l_i] = (ushort)l_indices[l_i];
                    }
                    else
                    {
                        ((uint*)l_store.indices.Pointer)[l_start + l_i] = (uint)l_indices[l_i];
                    }
                }
            }
            return l_store;
        }

        public void ApplyTo(Mesh p_mesh, MeshUpdateFlags p_flags)
        {
            int[] l_indices = new int[IndexCount];
            for (int l_i = 0; l_i < l_indices.Length; l_i++)
            {
                l_indices[l_i] = (int)ReadIndex(l_i);
            }
            p_mesh.Clear();
            p_mesh.vertices = ReadVector3(VertexAttribute.Position);
            p_mesh.normals = ReadVector3(VertexAttribute.Normal);
            p_mesh.uv = ReadVector2(VertexAttribute.TexCoord0);
            p_mesh.tangents = ReadVector4(VertexAttribute.Tangent);
            p_mesh.colors = Array.ConvertAll(ReadVector4(VertexAttribute.Color), l_c => new Color(l_c.x, l_c.y, l_c.z, l_c.w));
            for (int l_channel = 1; l_channel < 8; l_channel++)
            {
                if (Find(VertexAttribute.TexCoord0 + l_channel) >= 0)
                {
                    p_mesh.SetUVs(l_channel, ReadVector4(VertexAttribute.TexCoord0 + l_channel));
                }
            }
            p_mesh.SetIndexBufferParams(l_indices.Length, indexFormat);
            p_mesh.SetIndexBufferData(l_indices, 0, 0, l_indices.Length);
            p_mesh.subMeshCount = subMeshes.Count;
            for (int l_s = 0; l_s < subMeshes.Count; l_s++)
            {
                p_mesh.SetSubMesh(l_s, subMeshes[l_s], MeshUpdateFlags.DontRecalculateBounds);
            }
            if ((p_flags & MeshUpdateFlags.DontRecalculateBounds) == 0)
            {
                p_mesh.RecalculateBounds();
            }
        }

        /// <summary>The descriptor with the vertex range its indices reach and the bounds of those vertices.</summary>
        public static SubMeshDescriptor WithVertexRange(SubMeshDescriptor p_desc, Func<int, uint> p_index, Func<int, Vector3> p_position)
        {
            if (p_desc.indexCount == 0)
            {
                p_desc.firstVertex = 0;
                p_desc.vertexCount = 0;
                p_desc.bounds = default;
                return p_desc;
            }
            int l_min = int.MaxValue;
            int l_max = int.MinValue;
            var l_bounds = new Bounds(p_position((int)p_index(p_desc.indexStart) + p_desc.baseVertex), Vector3.zero);
            for (int l_i = p_desc.indexStart; l_i < p_desc.indexStart + p_desc.indexCount; l_i++)
            {
                int l_vertex = (int)p_index(l_i) + p_desc.baseVertex;
                l_min = Math.Min(l_min, l_vertex);
                l_max = Math.Max(l_max, l_vertex);
                l_bounds.Encapsulate(p_position(l_vertex));
            }
            p_desc.firstVertex = l_min;
            p_desc.vertexCount = l_max - l_min + 1;
            p_desc.bounds = l_bounds;
            return p_desc;
        }

        public void Dispose()
        {
            foreach (NativeArray<byte> l_stream in streams)
            {
                l_stream.Dispose();
            }
            indices.Dispose();
        }
    }
}
