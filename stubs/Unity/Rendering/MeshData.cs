// Stands in for Unity's mesh buffer API: vertex layouts (VertexAttributeDescriptor/Format), the
// Mesh.SetVertexBufferParams/SetVertexBufferData path and Mesh.MeshData/MeshDataArray (read-only
// snapshots and writable buffers applied back to meshes). Buffers hold bytes in the layout's format.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Converts mesh attribute arrays to and from interleaved byte streams. Offset and Stride size
    /// each stream from the attribute descriptors. ReadStream encodes the mesh arrays into a
    /// stream, and WriteStream decodes one back into them through Read and Write.
    /// AcquireReadOnlyMeshData copies a mesh's streams and 32- or 16-bit indices into unmanaged
    /// DataStore buffers. ApplyAndDisposeWritableMeshData decodes those buffers into target meshes
    /// and then frees them through MeshDataArray.Dispose.
    /// </summary>
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    public partial struct VertexAttributeDescriptor : IEquatable<VertexAttributeDescriptor>
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
        public bool Equals(VertexAttributeDescriptor o) => attribute == o.attribute && format == o.format && dimension == o.dimension && stream == o.stream;
        public override bool Equals(object o) => o is VertexAttributeDescriptor d && Equals(d);
        public override int GetHashCode() => ((int)attribute << 16) ^ ((int)format << 8) ^ (dimension << 4) ^ stream;
        public override string ToString() => $"(attr={attribute} fmt={format} dim={dimension} stream={stream})";
    }
}

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        VertexAttributeDescriptor[] m_Layout;

        static int FormatSize(VertexAttributeFormat f) => f == VertexAttributeFormat.Float32 || f == VertexAttributeFormat.UInt32 || f == VertexAttributeFormat.SInt32 ? 4
            : f == VertexAttributeFormat.UNorm8 || f == VertexAttributeFormat.SNorm8 || f == VertexAttributeFormat.UInt8 || f == VertexAttributeFormat.SInt8 ? 1 : 2;
        internal static int Offset(VertexAttributeDescriptor[] layout, VertexAttribute attr)
        {
            var d = layout.FirstOrDefault(x => x.attribute == attr);
            int off = 0;
            foreach (var x in layout) { if (x.attribute == attr) return off; if (x.stream == d.stream) off += FormatSize(x.format) * x.dimension; }
            return -1;
        }
        internal static int Stride(VertexAttributeDescriptor[] layout, int stream) => layout.Where(x => x.stream == stream).Sum(x => FormatSize(x.format) * x.dimension);
        // Unity refuses a layout whose attributes are not in the order of the VertexAttribute enum.
        static void CheckOrder(VertexAttributeDescriptor[] layout)
        {
            for (int i = 1; i < layout.Length; i++)
                if (layout[i].attribute < layout[i - 1].attribute) throw new ArgumentException($"Invalid vertex attribute order: {layout[i].attribute} comes after {layout[i - 1].attribute}; attributes must follow the VertexAttribute enum order");
        }

        // The layout Unity gives a mesh built through the array setters: one interleaved stream.
        internal VertexAttributeDescriptor[] Layout
        {
            get
            {
                if (m_Layout != null) return m_Layout;
                var l = new List<VertexAttributeDescriptor> { new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3) };
                if (m_Normals.Length > 0) l.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3));
                if (m_Tangents.Length > 0) l.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4));
                if (m_Colors.Length > 0) l.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4));
                for (int i = 0; i < 8; i++) if (m_UV[i].Length > 0) l.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0 + i, VertexAttributeFormat.Float32, m_UVDim[i]));
                return l.ToArray();
            }
        }


        // Sizes every attribute of the layout to vertexCount and drops the others.
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            CheckOrder(attributes);
            m_Layout = (VertexAttributeDescriptor[])attributes.Clone();
            bool Has(VertexAttribute a) => attributes.Any(x => x.attribute == a);
            T[] Size<T>(T[] a, bool keep) { if (!keep) return new T[0]; Array.Resize(ref a, vertexCount); return a; }
            m_Vertices = Size(m_Vertices, Has(VertexAttribute.Position));
            m_Normals = Size(m_Normals, Has(VertexAttribute.Normal));
            m_Tangents = Size(m_Tangents, Has(VertexAttribute.Tangent));
            m_Colors = Size(m_Colors, Has(VertexAttribute.Color));
            for (int i = 0; i < 8; i++)
            {
                m_UV[i] = Size(m_UV[i], Has(VertexAttribute.TexCoord0 + i));
                if (Has(VertexAttribute.TexCoord0 + i)) m_UVDim[i] = attributes.First(x => x.attribute == VertexAttribute.TexCoord0 + i).dimension;
            }
        }

        /// <summary>
        /// The flags argument is ignored in this stub, whereas Unity uses MeshUpdateFlags to skip
        /// validation, bounds recalculation or mesh change notifications.
        /// </summary>
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
            => WriteStream(ToBytes(data, dataStart, count), stream, meshBufferStart);

        static byte[] ToBytes<T>(T[] data, int start, int count) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            var bytes = new byte[count * size];
            var h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { Marshal.Copy(h.AddrOfPinnedObject() + start * size, bytes, 0, bytes.Length); } finally { h.Free(); }
            return bytes;
        }

        // ---- reading and writing attribute components in a stream's byte layout ----------------
        float GetComponent(VertexAttribute a, int v, int c)
        {
            switch (a)
            {
                case VertexAttribute.Position: return m_Vertices[v][c];
                case VertexAttribute.Normal: return m_Normals[v][c];
                case VertexAttribute.Tangent: return m_Tangents[v][c];
                case VertexAttribute.Color: return m_Colors[v][c];
                default: int ch = a - VertexAttribute.TexCoord0; return ch >= 0 && ch < 8 ? m_UV[ch][v][c] : 0f;
            }
        }
        void SetComponent(VertexAttribute a, int v, int c, float value)
        {
            switch (a)
            {
                case VertexAttribute.Position: m_Vertices[v][c] = value; break;
                case VertexAttribute.Normal: m_Normals[v][c] = value; break;
                case VertexAttribute.Tangent: m_Tangents[v][c] = value; break;
                case VertexAttribute.Color: m_Colors[v][c] = value; break;
                default: int ch = a - VertexAttribute.TexCoord0; if (ch >= 0 && ch < 8) m_UV[ch][v][c] = value; break;
            }
        }
        static float Read(byte[] b, int o, VertexAttributeFormat f)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32: return BitConverter.ToSingle(b, o);
                case VertexAttributeFormat.Float16: return HalfToFloat(BitConverter.ToUInt16(b, o));
                case VertexAttributeFormat.UNorm8: return b[o] / 255f;
                case VertexAttributeFormat.SNorm8: return Math.Max((sbyte)b[o] / 127f, -1f);
                case VertexAttributeFormat.UNorm16: return BitConverter.ToUInt16(b, o) / 65535f;
                case VertexAttributeFormat.SNorm16: return Math.Max(BitConverter.ToInt16(b, o) / 32767f, -1f);
                case VertexAttributeFormat.UInt8: return b[o];
                case VertexAttributeFormat.SInt8: return (sbyte)b[o];
                case VertexAttributeFormat.UInt16: return BitConverter.ToUInt16(b, o);
                case VertexAttributeFormat.SInt16: return BitConverter.ToInt16(b, o);
                case VertexAttributeFormat.UInt32: return BitConverter.ToUInt32(b, o);
                default: return BitConverter.ToInt32(b, o);
            }
        }
        static void Write(byte[] b, int o, VertexAttributeFormat f, float v)
        {
            byte[] src;
            switch (f)
            {
                case VertexAttributeFormat.Float32: src = BitConverter.GetBytes(v); break;
                case VertexAttributeFormat.Float16: src = BitConverter.GetBytes(FloatToHalf(v)); break;
                case VertexAttributeFormat.UNorm8: b[o] = (byte)Math.Round(Mathf.Clamp01(v) * 255f); return;
                case VertexAttributeFormat.SNorm8: b[o] = (byte)(sbyte)Math.Round(Mathf.Clamp(v, -1f, 1f) * 127f); return;
                case VertexAttributeFormat.UNorm16: src = BitConverter.GetBytes((ushort)Math.Round(Mathf.Clamp01(v) * 65535f)); break;
                case VertexAttributeFormat.SNorm16: src = BitConverter.GetBytes((short)Math.Round(Mathf.Clamp(v, -1f, 1f) * 32767f)); break;
                case VertexAttributeFormat.UInt8: b[o] = (byte)v; return;
                case VertexAttributeFormat.SInt8: b[o] = (byte)(sbyte)v; return;
                case VertexAttributeFormat.UInt16: src = BitConverter.GetBytes((ushort)v); break;
                case VertexAttributeFormat.SInt16: src = BitConverter.GetBytes((short)v); break;
                case VertexAttributeFormat.UInt32: src = BitConverter.GetBytes((uint)v); break;
                default: src = BitConverter.GetBytes((int)v); break;
            }
            Buffer.BlockCopy(src, 0, b, o, src.Length);
        }
        static float HalfToFloat(ushort h)
        {
            int s = (h >> 15) & 1, e = (h >> 10) & 31, m = h & 1023;
            float v = e == 0 ? m / 1024f * (float)Math.Pow(2, -14) : e == 31 ? (m == 0 ? float.PositiveInfinity : float.NaN) : (1 + m / 1024f) * (float)Math.Pow(2, e - 15);
            return s == 1 ? -v : v;
        }
        static ushort FloatToHalf(float f)
        {
            int i = BitConverter.ToInt32(BitConverter.GetBytes(f), 0);
            int s = (i >> 16) & 0x8000, e = ((i >> 23) & 0xff) - 127 + 15, m = i & 0x7fffff;
            if (e <= 0) return (ushort)s;
            if (e >= 31) return (ushort)(s | 0x7c00);
            return (ushort)(s | (e << 10) | (m >> 13));
        }

        // Bytes of one stream, for vertexCount vertices, in the given layout.
        internal byte[] ReadStream(VertexAttributeDescriptor[] layout, int stream)
        {
            int stride = Stride(layout, stream), n = vertexCount;
            var b = new byte[stride * n];
            foreach (var d in layout.Where(x => x.stream == stream))
            {
                int off = Offset(layout, d.attribute), size = FormatSize(d.format);
                for (int v = 0; v < n; v++)
                    for (int c = 0; c < d.dimension && c < 4; c++)
                        Write(b, v * stride + off + c * size, d.format, HasArray(d.attribute, v) ? GetComponent(d.attribute, v, c) : 0f);
            }
            return b;
        }
        bool HasArray(VertexAttribute a, int v)
        {
            switch (a)
            {
                case VertexAttribute.Position: return v < m_Vertices.Length;
                case VertexAttribute.Normal: return v < m_Normals.Length;
                case VertexAttribute.Tangent: return v < m_Tangents.Length;
                case VertexAttribute.Color: return v < m_Colors.Length;
                default: int ch = a - VertexAttribute.TexCoord0; return ch >= 0 && ch < 8 && v < m_UV[ch].Length;
            }
        }
        // Decodes bytes of one stream of this mesh's layout into the attribute arrays from vertex start.
        internal void WriteStream(byte[] b, int stream, int start)
        {
            var layout = Layout;
            int stride = Stride(layout, stream);
            if (stride == 0) return;
            int n = b.Length / stride;
            foreach (var d in layout.Where(x => x.stream == stream))
            {
                int off = Offset(layout, d.attribute), size = FormatSize(d.format);
                for (int v = 0; v < n && start + v < vertexCount; v++)
                    for (int c = 0; c < d.dimension && c < 4; c++)
                        SetComponent(d.attribute, start + v, c, Read(b, v * stride + off + c * size, d.format));
            }
        }

        // ---- MeshData -------------------------------------------------------------------------
        internal sealed class DataStore
        {
            public Mesh Source;
            public VertexAttributeDescriptor[] Layout = new VertexAttributeDescriptor[0];
            public int VertexCount, IndexCount;
            public IndexFormat IndexFormat;
            public IntPtr[] Streams = new IntPtr[0];
            public IntPtr Indices;
            public List<SubMeshDescriptor> SubMeshes = new List<SubMeshDescriptor>();
            public void Free()
            {
                foreach (var p in Streams) if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
                if (Indices != IntPtr.Zero) Marshal.FreeHGlobal(Indices);
                Streams = new IntPtr[0]; Indices = IntPtr.Zero;
            }
            public void AllocStreams()
            {
                foreach (var p in Streams) if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
                int count = Layout.Length == 0 ? 0 : Layout.Max(x => x.stream) + 1;
                Streams = new IntPtr[count];
                for (int s = 0; s < count; s++) { int bytes = Math.Max(1, Stride(Layout, s) * VertexCount); Streams[s] = Marshal.AllocHGlobal(bytes); Marshal.Copy(new byte[bytes], 0, Streams[s], bytes); }
            }
            public void AllocIndices()
            {
                if (Indices != IntPtr.Zero) Marshal.FreeHGlobal(Indices);
                int bytes = Math.Max(1, IndexCount * (IndexFormat == IndexFormat.UInt16 ? 2 : 4));
                Indices = Marshal.AllocHGlobal(bytes); Marshal.Copy(new byte[bytes], 0, Indices, bytes);
            }
        }

        public partial struct MeshData
        {
            internal readonly DataStore m_Store;
            internal MeshData(DataStore store) { m_Store = store; }

            public int vertexCount => m_Store.VertexCount;
            public IndexFormat indexFormat => m_Store.IndexFormat;
            public int subMeshCount
            {
                get => m_Store.SubMeshes.Count;
                set { while (m_Store.SubMeshes.Count > value) m_Store.SubMeshes.RemoveAt(m_Store.SubMeshes.Count - 1); while (m_Store.SubMeshes.Count < value) m_Store.SubMeshes.Add(new SubMeshDescriptor(0, 0)); }
            }
            public SubMeshDescriptor GetSubMesh(int index) => m_Store.SubMeshes[index];
            public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
            {
                if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) desc.bounds = Bounds(desc);
                m_Store.SubMeshes[index] = desc;
            }
            Bounds Bounds(SubMeshDescriptor d)
            {
                var idx = new int[d.indexCount]; ReadIndices(idx, d.indexStart, d.baseVertex);
                var pos = new Vector3[vertexCount]; ReadAttribute(VertexAttribute.Position, pos, p => (Vector3)p);
                bool first = true; var b = new Bounds();
                foreach (int i in idx) { if (i < 0 || i >= pos.Length) continue; if (first) { b = new Bounds(pos[i], Vector3.zero); first = false; } else b.Encapsulate(pos[i]); }
                return b;
            }

            public bool HasVertexAttribute(VertexAttribute attr) => m_Store.Layout.Any(x => x.attribute == attr);
            public int GetVertexAttributeOffset(VertexAttribute attr) => Offset(m_Store.Layout, attr);
            public int GetVertexBufferStride(int stream) => Stride(m_Store.Layout, stream);

            public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
            {
                CheckOrder(attributes);
                m_Store.Layout = (VertexAttributeDescriptor[])attributes.Clone();
                m_Store.VertexCount = vertexCount;
                m_Store.AllocStreams();
            }
            public void SetIndexBufferParams(int indexCount, IndexFormat format)
            {
                m_Store.IndexCount = indexCount; m_Store.IndexFormat = format;
                m_Store.AllocIndices();
            }
            public NativeArray<T> GetVertexData<T>(int stream = 0) where T : struct
            {
                int bytes = Stride(m_Store.Layout, stream) * vertexCount;
                return new NativeArray<T>(m_Store.Streams[stream], bytes / Marshal.SizeOf(typeof(T)));
            }
            public NativeArray<T> GetIndexData<T>() where T : struct
            {
                int bytes = m_Store.IndexCount * (m_Store.IndexFormat == IndexFormat.UInt16 ? 2 : 4);
                return new NativeArray<T>(m_Store.Indices, bytes / Marshal.SizeOf(typeof(T)));
            }

            void ReadIndices(int[] dst, int start, int baseVertex)
            {
                var b = new byte[m_Store.IndexCount * (m_Store.IndexFormat == IndexFormat.UInt16 ? 2 : 4)];
                Marshal.Copy(m_Store.Indices, b, 0, b.Length);
                for (int i = 0; i < dst.Length; i++)
                    dst[i] = (m_Store.IndexFormat == IndexFormat.UInt16 ? BitConverter.ToUInt16(b, (start + i) * 2) : (int)BitConverter.ToUInt32(b, (start + i) * 4)) + baseVertex;
            }

            void ReadAttribute<T>(VertexAttribute attr, T[] dst, Func<Vector4, T> make)
            {
                var d = m_Store.Layout.FirstOrDefault(x => x.attribute == attr);
                if (!HasVertexAttribute(attr)) return;
                int stride = Stride(m_Store.Layout, d.stream), off = Offset(m_Store.Layout, attr), size = FormatSize(d.format);
                var b = new byte[stride * vertexCount];
                Marshal.Copy(m_Store.Streams[d.stream], b, 0, b.Length);
                for (int v = 0; v < vertexCount && v < dst.Length; v++)
                {
                    var x = new Vector4();
                    for (int c = 0; c < d.dimension && c < 4; c++) x[c] = Read(b, v * stride + off + c * size, d.format);
                    dst[v] = make(x);
                }
            }
            public void GetVertices(NativeArray<Vector3> outVertices) { var a = new Vector3[vertexCount]; ReadAttribute(VertexAttribute.Position, a, x => (Vector3)x); outVertices.CopyFrom(a); }
            public void GetNormals(NativeArray<Vector3> outNormals) { var a = new Vector3[vertexCount]; ReadAttribute(VertexAttribute.Normal, a, x => (Vector3)x); outNormals.CopyFrom(a); }
            public void GetUVs(int channel, NativeArray<Vector2> outUVs) { var a = new Vector2[vertexCount]; ReadAttribute(VertexAttribute.TexCoord0 + channel, a, x => (Vector2)x); outUVs.CopyFrom(a); }
            public void GetUVs(int channel, NativeArray<Vector3> outUVs) { var a = new Vector3[vertexCount]; ReadAttribute(VertexAttribute.TexCoord0 + channel, a, x => (Vector3)x); outUVs.CopyFrom(a); }
            public void GetUVs(int channel, NativeArray<Vector4> outUVs) { var a = new Vector4[vertexCount]; ReadAttribute(VertexAttribute.TexCoord0 + channel, a, x => x); outUVs.CopyFrom(a); }
        }

        public partial struct MeshDataArray : IDisposable
        {
            internal DataStore[] m_Stores;
            internal MeshDataArray(DataStore[] stores) { m_Stores = stores; }
            public int Length => m_Stores?.Length ?? 0;
            public MeshData this[int index] => new MeshData(m_Stores[index]);
            public void Dispose() { if (m_Stores != null) foreach (var s in m_Stores) s.Free(); m_Stores = null; }
        }

        // A snapshot of the mesh's buffers in its layout, readable as MeshData.
        public static MeshDataArray AcquireReadOnlyMeshData(Mesh mesh) => AcquireReadOnlyMeshData(new[] { mesh });
        public static MeshDataArray AcquireReadOnlyMeshData(List<Mesh> meshes) => AcquireReadOnlyMeshData(meshes.ToArray());
        public static MeshDataArray AcquireReadOnlyMeshData(Mesh[] meshes)
        {
            return new MeshDataArray(meshes.Select(m =>
            {
                var s = new DataStore { Source = m, Layout = m.Layout, VertexCount = m.vertexCount, IndexCount = m.m_Indices.Length, IndexFormat = m.indexFormat, SubMeshes = new List<SubMeshDescriptor>(m.m_SubMeshes) };
                s.AllocStreams();
                for (int st = 0; st < s.Streams.Length; st++) { var b = m.ReadStream(s.Layout, st); Marshal.Copy(b, 0, s.Streams[st], b.Length); }
                s.AllocIndices();
                var ib = s.IndexFormat == IndexFormat.UInt16 ? m.m_Indices.SelectMany(i => BitConverter.GetBytes((ushort)i)).ToArray() : m.m_Indices.SelectMany(i => BitConverter.GetBytes((uint)i)).ToArray();
                Marshal.Copy(ib, 0, s.Indices, ib.Length);
                return s;
            }).ToArray());
        }
        public static MeshDataArray AllocateWritableMeshData(int meshCount) => new MeshDataArray(Enumerable.Range(0, meshCount).Select(_ => new DataStore()).ToArray());

        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, Mesh mesh, MeshUpdateFlags flags = MeshUpdateFlags.Default) => ApplyAndDisposeWritableMeshData(data, new[] { mesh }, flags);
        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, List<Mesh> meshes, MeshUpdateFlags flags = MeshUpdateFlags.Default) => ApplyAndDisposeWritableMeshData(data, meshes.ToArray(), flags);
        /// <summary>
        /// Here flags is not used, unlike in Unity, where MeshUpdateFlags can skip validation and
        /// notifications. The mesh bounds become the union of the stored bounds of every submesh
        /// with a non-zero index count.
        /// </summary>
        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, Mesh[] meshes, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (meshes.Length != data.Length) throw new ArgumentException("Mesh data array length (" + data.Length + ") does not match destination meshes array length (" + meshes.Length + ")");
            for (int i = 0; i < meshes.Length; i++)
            {
                DataStore s = data.m_Stores[i];
                Mesh m = meshes[i];
                m.Clear(false);
                m.SetVertexBufferParams(s.VertexCount, s.Layout);
                for (int st = 0; st < s.Streams.Length; st++)
                {
                    var b = new byte[Stride(s.Layout, st) * s.VertexCount];
                    Marshal.Copy(s.Streams[st], b, 0, b.Length);
                    m.WriteStream(b, st, 0);
                }
                var ib = new byte[s.IndexCount * (s.IndexFormat == IndexFormat.UInt16 ? 2 : 4)];
                if (ib.Length > 0) Marshal.Copy(s.Indices, ib, 0, ib.Length);
                m.indexFormat = s.IndexFormat;
                m.m_Indices = Enumerable.Range(0, s.IndexCount).Select(k => s.IndexFormat == IndexFormat.UInt16 ? BitConverter.ToUInt16(ib, k * 2) : (int)BitConverter.ToUInt32(ib, k * 4)).ToArray();
                m.m_SubMeshes = new List<SubMeshDescriptor>(s.SubMeshes);
                if (m.m_SubMeshes.Count > 0 && m.m_SubMeshes.Any(d => d.indexCount > 0))
                {
                    var bounds = m.m_SubMeshes.Where(d => d.indexCount > 0).Select(d => d.bounds).ToList();
                    Bounds all = bounds[0]; foreach (var b in bounds) all.Encapsulate(b);
                    m.bounds = all;
                }
            }
            data.Dispose();
        }
    }
}
