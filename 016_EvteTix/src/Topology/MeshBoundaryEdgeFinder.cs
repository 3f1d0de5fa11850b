using System.Collections.Generic;
using EvteTix.GeoCore;

namespace EvteTix.Topology
{
    /// <summary>
    /// Finds boundary edges (edges used by exactly one triangle) of a mesh's first primitive, in
    /// index space, and chains them into loops.
    /// </summary>
    public static class MeshBoundaryEdgeFinder
    {
        /// <summary>Boundary edges as directed (a, b) pairs in triangle winding order.</summary>
        private static List<(int a, int b)> FindBoundaryEdges(GeoMesh mesh)
        {
            var l_edges = new List<(int, int)>();
            int[]? l_idx = mesh.Indices;
            if (l_idx == null) return l_edges;

            var l_useCount = new Dictionary<EdgeKey, int>();
            for (int t = 0; t + 2 < l_idx.Length; t += 3)
                for (int e = 0; e < 3; e++)
                {
                    var l_key = new EdgeKey(l_idx[t + e], l_idx[t + (e + 1) % 3]);
                    l_useCount.TryGetValue(l_key, out int c);
                    l_useCount[l_key] = c + 1;
                }

            for (int t = 0; t + 2 < l_idx.Length; t += 3)
                for (int e = 0; e < 3; e++)
                {
                    int a = l_idx[t + e], b = l_idx[t + (e + 1) % 3];
                    if (a != b && l_useCount[new EdgeKey(a, b)] == 1) l_edges.Add((a, b));
                }
            return l_edges;
        }

        /// <summary>
        /// Chains boundary edges into ordered vertex loops (each vertex once, the closing edge implied).
        /// </summary>
        public static List<List<int>> FindAndOrderBoundaryLoops(GeoMesh mesh)
        {
            var l_edges = FindBoundaryEdges(mesh);
            var l_next = new Dictionary<int, List<int>>();
            foreach (var (a, b) in l_edges)
            {
                if (!l_next.TryGetValue(a, out var l_list)) l_next[a] = l_list = new List<int>();
                l_list.Add(b);
            }

            var l_loops = new List<List<int>>();
            foreach (var (a, _) in l_edges)
            {
                // Each walk consumes the edges it follows, so every edge lands in one loop.
                while (l_next.TryGetValue(a, out var l_out) && l_out.Count > 0)
                {
                    var l_loop = new List<int>();
                    int l_cur = a;
                    while (l_next.TryGetValue(l_cur, out var l_cands) && l_cands.Count > 0)
                    {
                        l_loop.Add(l_cur);
                        int l_to = l_cands[l_cands.Count - 1];
                        l_cands.RemoveAt(l_cands.Count - 1);
                        l_cur = l_to;
                        if (l_cur == a) break;
                    }
                    l_loops.Add(l_loop);
                }
            }
            return l_loops;
        }

        /// <summary>
        /// Groups boundary edges into connected sets; each group lists its edges as flat vertex
        /// index pairs (a0, b0, a1, b1, ...).
        /// </summary>
        public static List<List<int>> FindAndGroupBoundaryEdges(GeoMesh mesh)
        {
            var l_edges = FindBoundaryEdges(mesh);
            var l_parent = new Dictionary<int, int>();
            int Find(int x)
            {
                while (l_parent[x] != x) x = l_parent[x] = l_parent[l_parent[x]];
                return x;
            }
            foreach (var (a, b) in l_edges)
            {
                if (!l_parent.ContainsKey(a)) l_parent[a] = a;
                if (!l_parent.ContainsKey(b)) l_parent[b] = b;
                l_parent[Find(a)] = Find(b);
            }

            var l_groups = new Dictionary<int, List<int>>();
            var l_result = new List<List<int>>();
            foreach (var (a, b) in l_edges)
            {
                int l_root = Find(a);
                if (!l_groups.TryGetValue(l_root, out var l_group))
                {
                    l_groups[l_root] = l_group = new List<int>();
                    l_result.Add(l_group);
                }
                l_group.Add(a);
                l_group.Add(b);
            }
            return l_result;
        }
    }

    /// <summary>Topology queries on index buffers.</summary>
    public static class MeshTopologyUtils
    {
        /// <summary>
        /// True when every edge of every primitive is shared by exactly two triangles (a closed,
        /// edge-manifold surface). A mesh without triangles is not closed.
        /// </summary>
        public static bool IsMeshClosed(GeoMesh mesh)
        {
            bool l_any = false;
            foreach (var l_prim in mesh.Primitives)
            {
                int[]? l_idx = l_prim.Indices;
                if (l_idx == null || l_idx.Length < 3) continue;
                l_any = true;
                var l_map = new EdgeHashMap(l_idx.Length);
                for (int t = 0; t + 2 < l_idx.Length; t += 3)
                    for (int e = 0; e < 3; e++)
                        l_map.Increment(new EdgeKey(l_idx[t + e], l_idx[t + (e + 1) % 3]));

                foreach (var l_entry in l_map.Table)
                    if (l_entry.Value != 0 && l_entry.Value - 1 != 2) return false;
            }
            return l_any;
        }
    }
}
