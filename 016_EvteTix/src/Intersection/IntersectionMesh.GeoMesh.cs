using System.Collections.Generic;
using System.Numerics;
using EvteTix.GeoCore;

namespace EvteTix.Intersection
{
    public sealed partial class IntersectionMesh
    {
        /// <summary>
        /// Creates an intersection mesh from all primitives of a GeoMesh: positions are appended
        /// primitive after primitive and each primitive's indices are offset by the vertices before it.
        /// </summary>
        internal IntersectionMesh(int meshId, GeoMesh mesh)
            : this(meshId, CollectVertices(mesh), CollectIndices(mesh))
        {
        }

        private static List<Vector3> CollectVertices(GeoMesh mesh)
        {
            var l_vertices = new List<Vector3>();
            foreach (var l_prim in mesh.Primitives)
                if (l_prim.Positions != null && l_prim.Indices != null)
                    foreach (var l_p in l_prim.Positions.AsVector3Span()) l_vertices.Add(l_p);
            return l_vertices;
        }

        private static List<int> CollectIndices(GeoMesh mesh)
        {
            var l_indices = new List<int>();
            int l_offset = 0;
            foreach (var l_prim in mesh.Primitives)
            {
                if (l_prim.Positions == null || l_prim.Indices == null) continue;
                int l_full = l_prim.Indices.Length / 3 * 3;
                for (int i = 0; i < l_full; i++) l_indices.Add(l_prim.Indices[i] + l_offset);
                l_offset += l_prim.Positions.ElementCount;
            }
            return l_indices;
        }
    }
}
