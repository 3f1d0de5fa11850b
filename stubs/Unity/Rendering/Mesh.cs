// Stands in for UnityEngine.Mesh: vertex attributes and sub-meshes held in arrays, with bounds and
// normals computed from the data (UnityEngine.Rendering.SubMeshDescriptor, IndexFormat, MeshTopology).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed partial class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Color[] m_Colors = new Color[0];
        Vector4[][] m_UV = Enumerable.Range(0, 8).Select(_ => new Vector4[0]).ToArray();
        int[] m_UVDim = Enumerable.Repeat(2, 8).ToArray();
        int[] m_Indices = new int[0];
        List<SubMeshDescriptor> m_SubMeshes = new List<SubMeshDescriptor>();

        public Mesh() { name = ""; }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public int vertexCount => m_Vertices.Length;
        // As in Unity, more than 65535 vertices under 16-bit indices are refused with an error and the mesh keeps its old ones.
        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                if (indexFormat == IndexFormat.UInt16 && value != null && value.Length > 65535) { Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65000 vertices."); return; }
                m_Vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone();
            }
        }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = value == null ? new Vector4[0] : (Vector4[])value.Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = value == null ? new Color[0] : (Color[])value.Clone(); }
        public Color32[] colors32 { get => m_Colors.Select(c => (Color32)c).ToArray(); set => m_Colors = value == null ? new Color[0] : value.Select(c => (Color)c).ToArray(); }
        public Vector2[] uv { get => GetUV2(0); set => SetUV(0, value?.Select(v => (Vector4)v), 2); }
        public Vector2[] uv2 { get => GetUV2(1); set => SetUV(1, value?.Select(v => (Vector4)v), 2); }
        public Vector2[] uv3 { get => GetUV2(2); set => SetUV(2, value?.Select(v => (Vector4)v), 2); }
        public Vector2[] uv4 { get => GetUV2(3); set => SetUV(3, value?.Select(v => (Vector4)v), 2); }
        Vector2[] GetUV2(int ch) => m_UV[ch].Select(v => (Vector2)v).ToArray();
        void SetUV(int ch, IEnumerable<Vector4> v, int dim) { m_UV[ch] = v == null ? new Vector4[0] : v.ToArray(); m_UVDim[ch] = dim; }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count > value) { ReplaceRange(m_SubMeshes.Count - 1, new int[0]); m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1); }
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new SubMeshDescriptor(m_Indices.Length, 0));
            }
        }
        public int[] triangles
        {
            get => Enumerable.Range(0, subMeshCount).Where(i => m_SubMeshes[i].topology == MeshTopology.Triangles).SelectMany(GetTriangles).ToArray();
            set { Clear(true, false); SetTriangles(value, 0); }
        }

        /// <summary>
        /// The keepVertexLayout argument is ignored in this stub and the vertex layout is never
        /// reset, unlike Unity, where passing false also resets the vertex attribute layout to its
        /// default.
        /// </summary>
        public void Clear(bool keepVertexLayout = true) => Clear(keepVertexLayout, true);
        void Clear(bool keep, bool vertices)
        {
            if (vertices)
            {
                m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0]; m_Colors = new Color[0];
                for (int i = 0; i < 8; i++) m_UV[i] = new Vector4[0];
            }
            m_Indices = new int[0]; m_SubMeshes.Clear();
            bounds = default;
        }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => SetUV(channel, uvs.Select(v => (Vector4)v), 2);
        public void SetUVs(int channel, List<Vector4> uvs) => SetUV(channel, uvs, 4);

        public SubMeshDescriptor GetSubMesh(int index) => m_SubMeshes[index];
        /// <summary>
        /// This stub checks neither indexStart nor indexCount against the index buffer, and it
        /// recomputes only the sub-mesh bounds, not firstVertex or vertexCount. Unity validates the
        /// range unless DontValidateIndices is set, and it also recomputes firstVertex and
        /// vertexCount unless DontRecalculateBounds is set.
        /// </summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (desc.indexCount > 0 && (flags & MeshUpdateFlags.DontRecalculateBounds) == 0) desc.bounds = IndexBounds(desc.indexStart, desc.indexCount, desc.baseVertex);
            m_SubMeshes[index] = desc;
        }
        public void SetSubMeshes(List<SubMeshDescriptor> desc, MeshUpdateFlags flags = MeshUpdateFlags.Default) { subMeshCount = desc.Count; for (int i = 0; i < desc.Count; i++) SetSubMesh(i, desc[i], flags); }
        public MeshTopology GetTopology(int submesh) => m_SubMeshes[submesh].topology;
        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].indexCount;
        public int[] GetIndices(int submesh) => GetIndices(submesh, true);
        public int[] GetIndices(int submesh, bool applyBaseVertex)
        {
            var d = m_SubMeshes[submesh];
            var r = new int[d.indexCount];
            for (int i = 0; i < r.Length; i++) r[i] = m_Indices[d.indexStart + i] + (applyBaseVertex ? d.baseVertex : 0);
            return r;
        }
        public int[] GetTriangles(int submesh) => GetIndices(submesh);

        public void SetTriangles(int[] triangles, int submesh) => SetIndices(triangles, MeshTopology.Triangles, submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(indices.ToArray(), topology, submesh, calculateBounds, baseVertex);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true, 0);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            if (submesh < 0) throw new IndexOutOfRangeException("Invalid submesh index");
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            foreach (int i in indices)
                if (i + baseVertex < 0 || i + baseVertex >= m_Vertices.Length)
                    throw new ArgumentException("Mesh.SetIndices: some indices are referencing out of bounds vertices.");
            var d = m_SubMeshes[submesh];
            ReplaceRange(submesh, indices);
            d.indexCount = indices.Length; d.topology = topology; d.baseVertex = baseVertex;
            if (indices.Length > 0) { d.firstVertex = indices.Min() + baseVertex; d.vertexCount = indices.Max() + baseVertex - d.firstVertex + 1; d.bounds = IndexBounds(d.indexStart, d.indexCount, baseVertex); }
            else { d.firstVertex = 0; d.vertexCount = 0; d.bounds = default; }
            m_SubMeshes[submesh] = d;
            if (calculateBounds) RecalculateBounds();
        }

        // Replaces the indices of one sub-mesh in the shared index buffer and shifts the later sub-meshes.
        void ReplaceRange(int submesh, int[] with)
        {
            var d = m_SubMeshes[submesh];
            var list = m_Indices.ToList();
            list.RemoveRange(d.indexStart, d.indexCount);
            list.InsertRange(d.indexStart, with);
            m_Indices = list.ToArray();
            for (int i = submesh + 1; i < m_SubMeshes.Count; i++) { var n = m_SubMeshes[i]; n.indexStart += with.Length - d.indexCount; m_SubMeshes[i] = n; }
        }


        Bounds IndexBounds(int start, int count, int baseVertex)
        {
            if (count == 0 || m_Vertices.Length == 0) return default;
            var b = new Bounds(m_Vertices[m_Indices[start] + baseVertex], Vector3.zero);
            for (int i = start; i < start + count; i++) { int v = m_Indices[i] + baseVertex; if (v >= 0 && v < m_Vertices.Length) b.Encapsulate(m_Vertices[v]); }
            return b;
        }

        public void RecalculateBounds() => RecalculateBounds(MeshUpdateFlags.Default);
        public void RecalculateBounds(MeshUpdateFlags flags)
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            bounds = b;
            for (int i = 0; i < m_SubMeshes.Count; i++) { var d = m_SubMeshes[i]; d.bounds = IndexBounds(d.indexStart, d.indexCount, d.baseVertex); m_SubMeshes[i] = d; }
        }

        // Area-weighted face normals summed per vertex; a face's normal is Cross(b - a, c - a).
        public void RecalculateNormals() => RecalculateNormals(MeshUpdateFlags.Default);
        public void RecalculateNormals(MeshUpdateFlags flags)
        {
            var n = new Vector3[m_Vertices.Length];
            for (int s = 0; s < m_SubMeshes.Count; s++)
            {
                if (m_SubMeshes[s].topology != MeshTopology.Triangles) continue;
                int[] t = GetIndices(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 fn = Vector3.Cross(m_Vertices[t[i + 1]] - m_Vertices[t[i]], m_Vertices[t[i + 2]] - m_Vertices[t[i]]);
                    n[t[i]] += fn; n[t[i + 1]] += fn; n[t[i + 2]] += fn;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        public void RecalculateTangents() => RecalculateTangents(MeshUpdateFlags.Default);
        public void RecalculateTangents(MeshUpdateFlags flags)
        {
            int count = m_Vertices.Length;
            var tan = new Vector3[count]; var bit = new Vector3[count];
            Vector4[] uv = m_UV[0];
            if (uv.Length != count || m_Normals.Length != count) return;
            for (int s = 0; s < m_SubMeshes.Count; s++)
            {
                if (m_SubMeshes[s].topology != MeshTopology.Triangles) continue;
                int[] t = GetIndices(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                    float s1 = uv[b].x - uv[a].x, s2 = uv[c].x - uv[a].x, t1 = uv[b].y - uv[a].y, t2 = uv[c].y - uv[a].y;
                    float r = s1 * t2 - s2 * t1; r = r == 0f ? 0f : 1f / r;
                    Vector3 sd = (e1 * t2 - e2 * t1) * r, td = (e2 * s1 - e1 * s2) * r;
                    tan[a] += sd; tan[b] += sd; tan[c] += sd; bit[a] += td; bit[b] += td; bit[c] += td;
                }
            }
            m_Tangents = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 nrm = m_Normals[i], tg = Vector3.Normalize(tan[i] - nrm * Vector3.Dot(nrm, tan[i]));
                float w = Vector3.Dot(Vector3.Cross(nrm, tan[i]), bit[i]) < 0f ? -1f : 1f;
                m_Tangents[i] = new Vector4(tg.x, tg.y, tg.z, w);
            }
        }

        public bool HasVertexAttribute(VertexAttribute attr)
        {
            switch (attr)
            {
                case VertexAttribute.Position: return m_Vertices.Length > 0;
                case VertexAttribute.Normal: return m_Normals.Length > 0;
                case VertexAttribute.Tangent: return m_Tangents.Length > 0;
                case VertexAttribute.Color: return m_Colors.Length > 0;
                default: int ch = attr - VertexAttribute.TexCoord0; return ch >= 0 && ch < 8 && m_UV[ch].Length > 0;
            }
        }

        internal override Object CloneObject()
        {
            var m = (Mesh)base.CloneObject();
            m.m_UV = m_UV.Select(a => (Vector4[])a.Clone()).ToArray(); m.m_UVDim = (int[])m_UVDim.Clone();
            m.m_Layout = m_Layout;
            m.m_Vertices = (Vector3[])m_Vertices.Clone(); m.m_Normals = (Vector3[])m_Normals.Clone(); m.m_Tangents = (Vector4[])m_Tangents.Clone();
            m.m_Colors = (Color[])m_Colors.Clone(); m.m_Indices = (int[])m_Indices.Clone(); m.m_SubMeshes = new List<SubMeshDescriptor>(m_SubMeshes);
            return m;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }

    public partial struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology;
            bounds = default; baseVertex = 0; firstVertex = 0; vertexCount = 0;
        }
        public Bounds bounds { get; set; }
        public MeshTopology topology { get; set; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
    }
}
