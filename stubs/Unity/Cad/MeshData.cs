// Stands in for Unity's writable mesh data (Mesh.AllocateWritableMeshData, Mesh.MeshDataArray,
// Mesh.MeshData, Mesh.ApplyAndDisposeWritableMeshData, UnityEngine.Rendering.
// VertexAttributeDescriptor) and Texture2D.SetPixelData from a NativeArray: vertex streams are
// interleaved buffers in unmanaged memory, decoded into the Mesh when applied (Float32
// attributes), and Renderer.ResetBounds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream;
        }
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }

        internal int Size => dimension * (format == VertexAttributeFormat.Float32 || format >= VertexAttributeFormat.UInt32 ? 4
            : format == VertexAttributeFormat.UNorm8 || format == VertexAttributeFormat.SNorm8 || format == VertexAttributeFormat.UInt8 || format == VertexAttributeFormat.SInt8 ? 1 : 2);
    }
}

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        public static MeshDataArray AllocateWritableMeshData(int meshCount) => new MeshDataArray(meshCount);

        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, Mesh mesh, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            data[0].ApplyTo(mesh, flags);
            data.Dispose();
        }

        public struct MeshDataArray : IDisposable
        {
            private readonly MeshData[] m_Data;
            internal MeshDataArray(int count) { m_Data = Enumerable.Range(0, count).Select(_ => new MeshData(new MeshDataStore())).ToArray(); }
            public int Length => m_Data.Length;
            public MeshData this[int index] => m_Data[index];
            public void Dispose() { foreach (var d in m_Data) d.Store.Free(); }
        }

        internal sealed class MeshDataStore
        {
            public VertexAttributeDescriptor[] Layout = new VertexAttributeDescriptor[0];
            public int VertexCount, IndexCount;
            public IndexFormat IndexFormat;
            public readonly Dictionary<int, IntPtr> Streams = new Dictionary<int, IntPtr>();
            public IntPtr Indices;
            public readonly List<(SubMeshDescriptor desc, MeshUpdateFlags flags)> SubMeshes = new List<(SubMeshDescriptor, MeshUpdateFlags)>();

            public void Free()
            {
                foreach (var p in Streams.Values) Marshal.FreeHGlobal(p);
                Streams.Clear();
                if (Indices != IntPtr.Zero) Marshal.FreeHGlobal(Indices);
                Indices = IntPtr.Zero;
            }
        }

        public struct MeshData
        {
            internal readonly MeshDataStore Store;
            internal MeshData(MeshDataStore store) { Store = store; }

            public int vertexCount => Store.VertexCount;

            public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
            {
                foreach (var p in Store.Streams.Values) Marshal.FreeHGlobal(p);
                Store.Streams.Clear();
                Store.VertexCount = vertexCount;
                Store.Layout = attributes;
                foreach (int stream in attributes.Select(a => a.stream).Distinct())
                {
                    int bytes = Math.Max(1, vertexCount * GetVertexBufferStride(stream));
                    Store.Streams[stream] = Marshal.AllocHGlobal(bytes);
                    for (int i = 0; i < bytes; i++) Marshal.WriteByte(Store.Streams[stream], i, 0);
                }
            }

            public int GetVertexBufferStride(int stream) => Store.Layout.Where(a => a.stream == stream).Sum(a => a.Size);

            public int GetVertexAttributeOffset(VertexAttribute attr)
            {
                var layout = Store.Layout;
                int index = Array.FindIndex(layout, a => a.attribute == attr);
                if (index < 0) return -1;
                return layout.Take(index).Where(a => a.stream == layout[index].stream).Sum(a => a.Size);
            }

            public NativeArray<T> GetVertexData<T>(int stream = 0) where T : struct =>
                new NativeArray<T>(Store.Streams[stream], Store.VertexCount * GetVertexBufferStride(stream) / Marshal.SizeOf(typeof(T)));

            public void SetIndexBufferParams(int indexCount, IndexFormat format)
            {
                if (Store.Indices != IntPtr.Zero) Marshal.FreeHGlobal(Store.Indices);
                Store.IndexCount = indexCount;
                Store.IndexFormat = format;
                Store.Indices = Marshal.AllocHGlobal(Math.Max(1, indexCount * (format == IndexFormat.UInt32 ? 4 : 2)));
            }

            public NativeArray<T> GetIndexData<T>() where T : struct =>
                new NativeArray<T>(Store.Indices, Store.IndexCount * (Store.IndexFormat == IndexFormat.UInt32 ? 4 : 2) / Marshal.SizeOf(typeof(T)));

            public int subMeshCount
            {
                get => Store.SubMeshes.Count;
                set
                {
                    while (Store.SubMeshes.Count > value) Store.SubMeshes.RemoveAt(Store.SubMeshes.Count - 1);
                    while (Store.SubMeshes.Count < value) Store.SubMeshes.Add((new SubMeshDescriptor(0, 0), MeshUpdateFlags.Default));
                }
            }

            public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default) { Store.SubMeshes[index] = (desc, flags); }

            /// <summary>Reads Float32 attribute component c of vertex v.</summary>
            private float Read(VertexAttributeDescriptor a, int v, int c)
            {
                if (a.format != VertexAttributeFormat.Float32) throw new NotSupportedException("Vertex attribute format " + a.format);
                int offset = v * GetVertexBufferStride(a.stream) + GetVertexAttributeOffset(a.attribute) + 4 * c;
                return BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(Store.Streams[a.stream], offset)), 0);
            }

            internal void ApplyTo(Mesh mesh, MeshUpdateFlags flags)
            {
                mesh.Clear();
                int n = Store.VertexCount;
                foreach (var a in Store.Layout)
                {
                    var values = new Vector4[n];
                    for (int v = 0; v < n; v++)
                        values[v] = new Vector4(Read(a, v, 0), a.dimension > 1 ? Read(a, v, 1) : 0, a.dimension > 2 ? Read(a, v, 2) : 0, a.dimension > 3 ? Read(a, v, 3) : 0);
                    switch (a.attribute)
                    {
                        case VertexAttribute.Position: mesh.vertices = values.Select(x => (Vector3)x).ToArray(); break;
                        case VertexAttribute.Normal: mesh.normals = values.Select(x => (Vector3)x).ToArray(); break;
                        case VertexAttribute.Tangent: mesh.tangents = values; break;
                        case VertexAttribute.Color: mesh.colors = values.Select(x => new Color(x.x, x.y, x.z, x.w)).ToArray(); break;
                        default:
                            if (a.attribute >= VertexAttribute.TexCoord0 && a.attribute <= VertexAttribute.TexCoord7)
                                mesh.SetUVs(a.attribute - VertexAttribute.TexCoord0, values);
                            break;
                    }
                }
                var indices = new int[Store.IndexCount];
                for (int i = 0; i < indices.Length; i++)
                    indices[i] = Store.IndexFormat == IndexFormat.UInt32 ? Marshal.ReadInt32(Store.Indices, 4 * i) : (ushort)Marshal.ReadInt16(Store.Indices, 2 * i);
                mesh.SetIndexBufferParams(indices.Length, Store.IndexFormat);
                mesh.SetIndexBufferData(indices, 0, 0, indices.Length);
                mesh.subMeshCount = Store.SubMeshes.Count;
                for (int i = 0; i < Store.SubMeshes.Count; i++) mesh.SetSubMesh(i, Store.SubMeshes[i].desc, Store.SubMeshes[i].flags | flags);
            }
        }
    }

    public sealed partial class Texture2D
    {
        public void SetPixelData(NativeArray<byte> data, int mipLevel, int sourceDataStartIndex = 0)
        {
            var bytes = new byte[data.Length - sourceDataStartIndex];
            Marshal.Copy(data.m_Buffer + sourceDataStartIndex, bytes, 0, bytes.Length);
            LoadRawTextureData(bytes);
        }
    }

    public partial class Renderer
    {
        /// <summary>Bounds always follow the mesh here, so there is nothing to reset.</summary>
        public void ResetBounds() { }
    }
}
