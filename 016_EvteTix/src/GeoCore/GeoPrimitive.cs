using System;
using System.Collections.Generic;
using System.Numerics;

namespace EvteTix.GeoCore
{
    /// <summary>
    /// One draw range of a mesh: float vertex attributes, a triangle index list and one material.
    /// </summary>
    public sealed class GeoPrimitive
    {
        public GeoAttribute<float>? Positions;
        public GeoAttribute<float>? Normals;
        public GeoAttribute<float>? TexCoords0;
        public GeoAttribute<float>? TexCoords1;
        public GeoAttribute<float>? Tangents;
        public GeoAttribute<float>? Colors0;
        public int[]? Indices;
        public GeoMaterial? Material;
        /// <summary>glTF primitive mode; 4 = triangles.</summary>
        public int Mode = 4;

        /// <summary>Number of vertices (position elements).</summary>
        public int VertexCount => Positions?.ElementCount ?? 0;

        /// <summary>Builds a primitive from flat xyz positions, triangle indices and optional normals/uvs.</summary>
        public static GeoPrimitive FromArrays(float[] positions, int[] indices, float[]? normals = null, float[]? uv0 = null)
        {
            return new GeoPrimitive
            {
                Positions = new GeoAttribute<float>(positions, 3),
                Indices = indices,
                Normals = normals != null ? new GeoAttribute<float>(normals, 3) : null,
                TexCoords0 = uv0 != null ? new GeoAttribute<float>(uv0, 2) : null
            };
        }
    }

    /// <summary>
    /// A mesh made of primitives. The single-primitive accessors read and write the first primitive
    /// (created on first write), which is how single-material meshes are handled.
    /// </summary>
    public sealed class GeoMesh
    {
        public List<GeoPrimitive> Primitives = new List<GeoPrimitive>();

        private GeoPrimitive? First => Primitives.Count > 0 ? Primitives[0] : null;

        private GeoPrimitive FirstOrNew
        {
            get
            {
                if (Primitives.Count == 0) Primitives.Add(new GeoPrimitive());
                return Primitives[0];
            }
        }

        public GeoAttribute<float>? Positions { get => First?.Positions; set => FirstOrNew.Positions = value; }
        public GeoAttribute<float>? Normals { get => First?.Normals; set => FirstOrNew.Normals = value; }
        public GeoAttribute<float>? TexCoords0 { get => First?.TexCoords0; set => FirstOrNew.TexCoords0 = value; }
        public GeoAttribute<float>? TexCoords1 { get => First?.TexCoords1; set => FirstOrNew.TexCoords1 = value; }
        public GeoAttribute<float>? Tangents { get => First?.Tangents; set => FirstOrNew.Tangents = value; }
        public GeoAttribute<float>? Colors0 { get => First?.Colors0; set => FirstOrNew.Colors0 = value; }
        public int[]? Indices { get => First?.Indices; set => FirstOrNew.Indices = value; }
        public GeoMaterial? Material { get => First?.Material; set => FirstOrNew.Material = value; }
        public int Mode { get => First?.Mode ?? 4; set => FirstOrNew.Mode = value; }

        /// <summary>Total vertex count over all primitives.</summary>
        public int VertexCount
        {
            get
            {
                int l_total = 0;
                foreach (var l_prim in Primitives) l_total += l_prim.VertexCount;
                return l_total;
            }
        }

        /// <summary>Axis-aligned bounds of all primitive positions in mesh space.</summary>
        public Aabb GetLocalAabb()
        {
            var l_min = new Vector3(float.MaxValue);
            var l_max = new Vector3(float.MinValue);
            bool l_any = false;
            foreach (var l_prim in Primitives)
            {
                if (l_prim.Positions == null) continue;
                var l_pos = l_prim.Positions.AsSpan();
                int l_arity = l_prim.Positions.Arity;
                for (int i = 0; i + 2 < l_pos.Length; i += l_arity)
                {
                    var l_p = new Vector3(l_pos[i], l_pos[i + 1], l_pos[i + 2]);
                    l_min = Vector3.Min(l_min, l_p);
                    l_max = Vector3.Max(l_max, l_p);
                    l_any = true;
                }
            }
            return l_any ? new Aabb(l_min, l_max) : default;
        }

        /// <summary>Builds a single-primitive mesh from flat arrays.</summary>
        public static GeoMesh FromArrays(float[] positions, int[] indices, float[]? normals = null, float[]? uv0 = null)
        {
            var l_mesh = new GeoMesh();
            l_mesh.Primitives.Add(GeoPrimitive.FromArrays(positions, indices, normals, uv0));
            return l_mesh;
        }
    }
}
