// Stand-in for UnityEngine.Mesh with Unity's data model: vertex attributes, one shared index
// buffer and sub-mesh descriptors over it; and for Mesh.MeshData / MeshDataArray, the raw vertex
// streams and index buffer that the combined mesh (cysario 001) reads and writes from its jobs.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector2[] m_uv = new Vector2[0];
        private uint[] m_indices = new uint[0];
        private List<SubMeshDescriptor> m_subMeshes = new List<SubMeshDescriptor>();

        public IndexFormat indexFormat { get; set; }

        public Bounds bounds { get; set; }

        public int vertexCount => m_vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set => m_vertices = (Vector3[])value.Clone();
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_normals.Clone();
            set => m_normals = (Vector3[])value.Clone();
        }

        public Vector2[] uv
        {
            get => (Vector2[])m_uv.Clone();
            set => m_uv = (Vector2[])value.Clone();
        }

        /// <summary>The triangles of every sub mesh; setting them makes one sub mesh of them all.</summary>
        public int[] triangles
        {
            get
            {
                var l_triangles = new List<int>();
                for (int l_i = 0; l_i < m_subMeshes.Count; l_i++)
                {
                    l_triangles.AddRange(GetIndices(l_i));
                }
                return l_triangles.ToArray();
            }
            set
            {
                m_indices = Array.ConvertAll(value, p_index => (uint)p_index);
                m_subMeshes = new List<SubMeshDescriptor>();
                SetSubMesh(0, new SubMeshDescriptor(0, value.Length));
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => m_subMeshes.Count;
            set
            {
                while (m_subMeshes.Count > value)
                {
                    m_subMeshes.RemoveAt(m_subMeshes.Count - 1);
                }
                while (m_subMeshes.Count < value)
                {
                    m_subMeshes.Add(new SubMeshDescriptor(m_indices.Length, 0));
                }
            }
        }

        public bool isReadable => true;

        public bool HasVertexAttribute(VertexAttribute attr)
        {
            return attr switch
            {
                VertexAttribute.Position => m_vertices.Length > 0,
                VertexAttribute.Normal => m_normals.Length > 0,
                VertexAttribute.TexCoord0 => m_uv.Length > 0,
                _ => false
            };
        }

        public SubMeshDescriptor GetSubMesh(int index) => m_subMeshes[index];

        /// <summary>Sets a sub mesh; unless told not to, its vertex range and bounds are computed from its indices.</summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0)
            {
                desc = MeshDataStore.WithVertexRange(desc, l_i => m_indices[l_i], l_v => m_vertices[l_v]);
            }
            if (index >= m_subMeshes.Count)
            {
                subMeshCount = index + 1;
            }
            m_subMeshes[index] = desc;
        }

        public uint GetIndexCount(int submesh) => (uint)m_subMeshes[submesh].indexCount;

        /// <summary>The sub mesh's indices, with its base vertex added.</summary>
        public int[] GetIndices(int submesh)
        {
            SubMeshDescriptor l_sub = m_subMeshes[submesh];
            int[] l_indices = new int[l_sub.indexCount];
            for (int l_i = 0; l_i < l_indices.Length; l_i++)
            {
                l_indices[l_i] = (int)m_indices[l_sub.indexStart + l_i] + l_sub.baseVertex;
            }
            return l_indices;
        }

        public int[] GetTriangles(int submesh) => GetIndices(submesh);

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var l_bounds = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 l_vertex in m_vertices)
            {
                l_bounds.Encapsulate(l_vertex);
            }
            bounds = l_bounds;
        }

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

        internal void SetData(Vector3[] p_vertices, Vector3[] p_normals, Vector2[] p_uv, uint[] p_indices, IndexFormat p_format, List<SubMeshDescriptor> p_subMeshes)
        {
            m_vertices = p_vertices;
            m_normals = p_normals;
            m_uv = p_uv;
            m_indices = p_indices;
            indexFormat = p_format;
            m_subMeshes = p_subMeshes;
        }

        internal uint[] Indices => m_indices;

        internal List<SubMeshDescriptor> SubMeshes => m_subMeshes;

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
            int l_offset = 0;
            for (int l_i = 0; l_i < l_index; l_i++)
            {
                if (layout[l_i].stream == l_attribute.stream)
                {
                    l_offset += layout[l_i].ComponentSize * layout[l_i].dimension;
                }
            }
            p_stride = strides[l_attribute.stream];
            p_dimension = l_attribute.dimension;
            return (float*)((byte*)streams[l_attribute.stream].Pointer + l_offset);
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
            uint[] l_indices = p_mesh.Indices;
            l_store.SetIndexBufferParams(l_indices.Length, p_mesh.indexFormat);
            for (int l_i = 0; l_i < l_indices.Length; l_i++)
            {
                if (p_mesh.indexFormat == IndexFormat.UInt16)
                {
                    ((ushort*)l_store.indices.Pointer)[l_i] = (ushort)l_indices[l_i];
                }
                else
                {
                    ((uint*)l_store.indices.Pointer)[l_i] = l_indices[l_i];
                }
            }
            l_store.subMeshes = new List<SubMeshDescriptor>(p_mesh.SubMeshes);
            return l_store;
        }

        public void ApplyTo(Mesh p_mesh, MeshUpdateFlags p_flags)
        {
            uint[] l_indices = new uint[IndexCount];
            for (int l_i = 0; l_i < l_indices.Length; l_i++)
            {
                l_indices[l_i] = ReadIndex(l_i);
            }
            p_mesh.SetData(ReadVector3(VertexAttribute.Position), ReadVector3(VertexAttribute.Normal), ReadVector2(VertexAttribute.TexCoord0),
                l_indices, indexFormat, new List<SubMeshDescriptor>(subMeshes));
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
