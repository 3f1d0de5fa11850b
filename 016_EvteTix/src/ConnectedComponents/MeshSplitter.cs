/*
 * Splits an indexed triangle mesh into separate sub-meshes, either by vertex connectivity or by
 * face-normal similarity. Extract and ExtractMerged fill a UnionFind over vertex indices and pass
 * it to ExtractComponents. ExtractMerged first links vertices with identical positions through
 * RemapIdenticalPositions. ExtractComponents copies each set's vertices and per-vertex attributes
 * into new arrays and rewrites triangle indices into local numbering. ExtractByNormalAngle instead
 * flood-fills triangles across shared edges while adjacent face normals stay within an angle, and
 * BuildMeshesFromTriangleGroups then copies the vertices each group touches. Each public entry
 * point returns an empty list for missing or empty positions or indices.
 */
namespace EvteTix.ConnectedComponents;

using System.Numerics;
using GeoCore;

/// <summary>
/// Splits a <see cref="GeoMesh"/> into connected-component sub-meshes using Union-Find.
/// Handles duplicate vertices (from Unity FBX exports) and preserves per-vertex attributes.
/// </summary>
public static class MeshSplitter
{
    /// <summary>
    /// Splits the mesh into its connected components.
    /// Triangles sharing at least one vertex are merged into the same component.
    /// </summary>
    /// <param name="mesh">The source mesh to split.</param>
    /// <returns>A list of sub-meshes, one per connected component.</returns>
    public static List<GeoMesh> Extract(GeoMesh mesh)
    {
        // Null/empty input checks
        if (mesh.Positions is null || mesh.Indices is null || mesh.Indices.Length == 0)
            return new List<GeoMesh>();

        // AsVector3Span yields one Vector3 per vertex; its length is the vertex count that sizes
        // the Union-Find and every per-vertex array downstream.
        var positions = mesh.Positions.AsVector3Span();
        var indices = mesh.Indices;
        int vertexCount = positions.Length;
        int triangleCount = indices.Length / 3;

        // Index counts that are not a multiple of three are rejected outright rather than
        // truncated, so the loop below can always read i + 1 and i + 2.
        if (vertexCount == 0 || triangleCount == 0 || indices.Length % 3 != 0)
            return new List<GeoMesh>();

        // Build Union-Find
        var uf = new UnionFind(vertexCount);

        // Merge triangles that share vertices
        for (int i = 0; i < indices.Length; i += 3)
        {
            // Two unions per triangle suffice: joining a with b and b with c puts all three
            // corners in one set. Vertices that no triangle references stay singletons, so each
            // still becomes its own sub-mesh with a position but no indices.
            uf.Union(indices[i], indices[i + 1]);
            uf.Union(indices[i + 1], indices[i + 2]);
        }

        // The original, unremapped indices go through; ExtractComponents converts them to
        // per-component local indices itself.
        return ExtractComponents(uf, positions, indices, mesh.Material,
            mesh.Normals, mesh.TexCoords0, mesh.TexCoords1, mesh.Tangents, mesh.Colors0);
    }

    /// <summary>
    /// Splits a mesh into its connected components, treating geometrically identical
    /// vertices (same X, Y, Z) as the same node. This handles Unity FBX exports where
    /// the same geometric vertex appears multiple times for different UV/normal values.
    /// </summary>
    public static List<GeoMesh> ExtractMerged(GeoMesh mesh)
    {
        if (mesh.Positions is null || mesh.Indices is null || mesh.Indices.Length == 0)
            return new List<GeoMesh>();

        var positions = mesh.Positions.AsVector3Span();
        var indices = mesh.Indices;
        int vertexCount = positions.Length;

        // Unlike Extract there is no separate triangle-count test; the Length == 0 check above
        // already returns early for an empty index buffer.
        if (vertexCount == 0 || indices.Length % 3 != 0)
            return new List<GeoMesh>();

        // Build a mapping from each vertex to its "remapped index" (first occurrence
        // with the same position). Two vertices are identical if X=X, Y=Y, Z=Z.
        int[] remap = RemapIdenticalPositions(positions);

        // Build Union-Find with remapped vertices
        var uf = new UnionFind(vertexCount);

        // Forcefully link duplicated positions
        for (int i = 0; i < vertexCount; i++)
            if (remap[i] != i)
                uf.Union(i, remap[i]);

        // Merge remapped triangles
        for (int i = 0; i < indices.Length; i += 3)
        {
            // Remapping to first occurrences makes triangles that touch different copies of one
            // position share a node. Example: if vertices 0 and 5 sit at the same point, triangles
            // (0,1,2) and (5,6,7) union 0-1-2 and 0-6-7, and the earlier 5-to-0 link adds vertex
            // 5, giving one component of six vertices.
            int a = remap[indices[i]];
            int b = remap[indices[i + 1]];
            int c = remap[indices[i + 2]];
            uf.Union(a, b);
            uf.Union(b, c);
        }

        // The unremapped indices are passed on, so duplicate vertices keep their own slots and
        // attributes in the output. The earlier i-to-remap[i] unions guarantee their roots match
        // the remapped corners, so each triangle's three original corners still land in one
        // component.
        return ExtractComponents(uf, positions, indices, mesh.Material,
            mesh.Normals, mesh.TexCoords0, mesh.TexCoords1, mesh.Tangents, mesh.Colors0);
    }

    /// <summary>
    /// Maps each vertex index to the index of the first vertex with the same XYZ position.
    /// Uses a dictionary keyed on the Vector3 value (with floating-point equality semantics).
    /// </summary>
    internal static int[] RemapIdenticalPositions(ReadOnlySpan<Vector3> vertices)
    {
        int[] remap = new int[vertices.Length];
        // Keys use Vector3 equality with no tolerance, so positions that differ by any rounding
        // stay separate vertices.
        var map = new Dictionary<Vector3, int>();

        for (int i = 0; i < vertices.Length; i++)
        {
            if (map.TryGetValue(vertices[i], out int first))
                remap[i] = first;
            else
            {
                map[vertices[i]] = i;
                // A first occurrence maps to itself, which is how ExtractMerged tells originals
                // (remap[i] == i) from duplicates.
                remap[i] = i;
            }
        }

        return remap;
    }

    /// <summary>
    /// Shared implementation for extracting connected component sub-meshes from a Union-Find.
    /// </summary>
    private static List<GeoMesh> ExtractComponents(
        UnionFind uf,
        ReadOnlySpan<Vector3> vertices,
        int[] triangles,
        GeoMaterial material,
        GeoAttribute<float>? normals,
        GeoAttribute<float>? texCoords0,
        GeoAttribute<float>? texCoords1,
        GeoAttribute<float>? tangents,
        GeoAttribute<float>? colors0)
    {
        int vertexCount = vertices.Length;

        var originalVertexComponent = new int[vertexCount];
        var componentVertices = new Dictionary<int, List<int>>();

        // Vertices are visited in ascending index order, so each component's list, and therefore
        // its local vertex numbering, keeps the source order.
        for (int i = 0; i < vertexCount; i++)
        {
            // The root is cached per vertex so the triangle pass below can look up a corner's
            // component without further Find calls.
            int root = uf.Find(i);
            originalVertexComponent[i] = root;
            if (!componentVertices.TryGetValue(root, out var vlist))
            {
                vlist = new List<int>();
                componentVertices[root] = vlist;
            }
            vlist.Add(i);
        }

        // default gives an empty span for an absent attribute; it is never indexed, because the
        // matching output array below is null in that case too.
        var nspan = normals != null ? normals.AsSpan() : default;
        var t0span = texCoords0 != null ? texCoords0.AsSpan() : default;
        var t1span = texCoords1 != null ? texCoords1.AsSpan() : default;
        var tanspan = tangents != null ? tangents.AsSpan() : default;
        var colspan = colors0 != null ? colors0.AsSpan() : default;

        // One array serves all components: each vertex belongs to exactly one component, so its
        // local-index slot is written once.
        var originalVertexLocalIndex = new int[vertexCount];
        var rawGroups = new Dictionary<int, ComponentData>(componentVertices.Count);

        foreach (var (root, verticesInGroup) in componentVertices)
        {
            // Output buffers use fixed strides: 3 floats for positions and normals, 2 for each
            // texture-coordinate set, 4 for tangents and colors. The source attributes are read
            // with the same strides.
            int vertexCount2 = verticesInGroup.Count;
            var positions = new float[vertexCount2 * 3];
            var normalsArray = normals is not null ? new float[vertexCount2 * 3] : null;
            var texCoords0Array = texCoords0 is not null ? new float[vertexCount2 * 2] : null;
            var texCoords1Array = texCoords1 is not null ? new float[vertexCount2 * 2] : null;
            var tangentsArray = tangents is not null ? new float[vertexCount2 * 4] : null;
            var colors0Array = colors0 is not null ? new float[vertexCount2 * 4] : null;

            for (int j = 0; j < vertexCount2; j++)
            {
                int originalIdx = verticesInGroup[j];
                // j is the vertex's position within its component, used later to rewrite
                // triangles. Example: a component holding source vertices 3, 7 and 9 numbers them
                // 0, 1 and 2.
                originalVertexLocalIndex[originalIdx] = j;

                var pos = vertices[originalIdx];
                positions[j * 3] = pos.X;
                positions[j * 3 + 1] = pos.Y;
                positions[j * 3 + 2] = pos.Z;

                if (normalsArray is not null)
                {
                    normalsArray[j * 3] = nspan[originalIdx * 3];
                    normalsArray[j * 3 + 1] = nspan[originalIdx * 3 + 1];
                    normalsArray[j * 3 + 2] = nspan[originalIdx * 3 + 2];
                }
                if (texCoords0Array is not null)
                {
                    texCoords0Array[j * 2] = t0span[originalIdx * 2];
                    texCoords0Array[j * 2 + 1] = t0span[originalIdx * 2 + 1];
                }
                if (texCoords1Array is not null)
                {
                    texCoords1Array[j * 2] = t1span[originalIdx * 2];
                    texCoords1Array[j * 2 + 1] = t1span[originalIdx * 2 + 1];
                }
                if (tangentsArray is not null)
                {
                    tangentsArray[j * 4] = tanspan[originalIdx * 4];
                    tangentsArray[j * 4 + 1] = tanspan[originalIdx * 4 + 1];
                    tangentsArray[j * 4 + 2] = tanspan[originalIdx * 4 + 2];
                    tangentsArray[j * 4 + 3] = tanspan[originalIdx * 4 + 3];
                }
                if (colors0Array is not null)
                {
                    colors0Array[j * 4] = colspan[originalIdx * 4];
                    colors0Array[j * 4 + 1] = colspan[originalIdx * 4 + 1];
                    colors0Array[j * 4 + 2] = colspan[originalIdx * 4 + 2];
                    colors0Array[j * 4 + 3] = colspan[originalIdx * 4 + 3];
                }
            }

            // Indices start empty and are filled by the triangle pass below, which is why
            // ComponentData carries a mutable list.
            rawGroups[root] = new ComponentData(positions, normalsArray, texCoords0Array,
                texCoords1Array, tangentsArray, colors0Array, new List<int>());
        }

        for (int i = 0; i < triangles.Length; i += 3)
        {
            // The component is chosen from the first corner only; the unions made by both callers
            // put all three corners in the same set, so the other two local indices belong to the
            // same group.
            int root = originalVertexComponent[triangles[i]];
            var group = rawGroups[root];
            group.Indices.Add(originalVertexLocalIndex[triangles[i]]);
            group.Indices.Add(originalVertexLocalIndex[triangles[i + 1]]);
            group.Indices.Add(originalVertexLocalIndex[triangles[i + 2]]);
        }

        var result = new List<GeoMesh>(rawGroups.Count);
        // Each sub-mesh gets freshly allocated attribute arrays and the source's material value.
        foreach (var (_, data) in rawGroups)
        {
            var subMesh = new GeoMesh
            {
                Positions = new GeoAttribute<float>(data.Positions, 3),
                Indices = data.Indices.ToArray(),
                Normals = data.Normals is not null
                    ? new GeoAttribute<float>(data.Normals, 3)
                    : null,
                TexCoords0 = data.TexCoords0 is not null
                    ? new GeoAttribute<float>(data.TexCoords0, 2)
                    : null,
                TexCoords1 = data.TexCoords1 is not null
                    ? new GeoAttribute<float>(data.TexCoords1, 2)
                    : null,
                Tangents = data.Tangents is not null
                    ? new GeoAttribute<float>(data.Tangents, 4)
                    : null,
                Colors0 = data.Colors0 is not null
                    ? new GeoAttribute<float>(data.Colors0, 4)
                    : null,
                Material = material,
            };

            result.Add(subMesh);
        }

        return result;
    }

    // -------------------------------------------------------------------------
    // Normal-based splitting (Unity exports duplicate vertices per UV seam,
    // so normal-angle splitting is more reliable than position-based)
    // -------------------------------------------------------------------------

    /// <summary>
    /// Splits the mesh into sub-meshes by grouping triangles whose face normals
    /// are within the specified angle of each other. This is more reliable than
    /// position-based splitting for Unity FBX exports where UV seam vertices
    /// are duplicated with different UV coordinates.
    /// </summary>
    /// <param name="mesh">The source mesh to split.</param>
    /// <param name="maxAngleDegrees">Maximum angle (degrees) between face normals for triangles to be considered part of the same component.</param>
    public static List<GeoMesh> ExtractByNormalAngle(GeoMesh mesh, float maxAngleDegrees = 45f)
    {
        if (mesh.Positions is null || mesh.Indices is null || mesh.Indices.Length == 0)
            return new List<GeoMesh>();

        var positions = mesh.Positions.AsVector3Span();
        var indices = mesh.Indices;
        // Integer division truncates, so here trailing indices beyond a multiple of three are
        // ignored instead of rejecting the mesh as Extract does.
        int triCount = indices.Length / 3;

        if (triCount == 0)
            return new List<GeoMesh>();

        // Comparing dot products of unit normals with the cosine avoids an inverse cosine per
        // pair. Example: 45 degrees gives about 0.707, so neighbours whose normals differ by up to
        // 45 degrees pass.
        float cosThreshold = MathF.Cos(maxAngleDegrees * MathF.PI / 180f);

        // Compute face normals for each triangle
        var faceNormals = new Vector3[triCount];
        for (int t = 0; t < triCount; t++)
        {
            var v0 = positions[indices[t * 3]];
            var v1 = positions[indices[t * 3 + 1]];
            var v2 = positions[indices[t * 3 + 2]];
            var edge1 = v1 - v0;
            var edge2 = v2 - v0;
            var cross = Vector3.Cross(edge1, edge2);
            float len = cross.Length();
            // Triangles with near-zero area get +Z as their normal, so they join a neighbour only
            // if that neighbour faces roughly +Z.
            faceNormals[t] = len > 1e-10f ? cross / len : Vector3.UnitZ;
        }

        // Build edge -> list of triangles mapping
        var edgeToTris = new Dictionary<(int, int), List<int>>(triCount * 3);
        // Edges are keyed by vertex index, not position, so two triangles are adjacent only when
        // they share both index values of an edge. An edge used by more than two triangles lists
        // all of them.
        for (int t = 0; t < triCount; t++)
        {
            int a = indices[t * 3], b = indices[t * 3 + 1], c = indices[t * 3 + 2];
            AddToEdgeMap(edgeToTris, a, b, t);
            AddToEdgeMap(edgeToTris, b, c, t);
            AddToEdgeMap(edgeToTris, c, a, t);
        }

        // BFS over triangle adjacency graph, grouping by normal similarity
        var triToGroup = new int[triCount];
        // -1 marks an unassigned triangle. A triangle receives its group when it is enqueued, so
        // it is never queued twice.
        Array.Fill(triToGroup, -1);
        int groupCount = 0;
        var bfsQueue = new Queue<int>();

        // Each neighbour is compared with the triangle being expanded, not with the group's seed,
        // so a group can bend gradually. With a 45 degree limit, a strip whose faces turn 10
        // degrees per step stays one group even after turning 90 degrees.
        void VisitEdge(int u, int v, int currentTri, int currentGroup)
        {
            var edgeKey = u < v ? (u, v) : (v, u);
            if (!edgeToTris.TryGetValue(edgeKey, out var neighbors)) return;
            foreach (int nt in neighbors)
            {
                // This also skips currentTri itself, which appears in the neighbour list of each
                // of its own edges.
                if (triToGroup[nt] >= 0) continue;
                if (Vector3.Dot(faceNormals[currentTri], faceNormals[nt]) >= cosThreshold)
                {
                    triToGroup[nt] = currentGroup;
                    bfsQueue.Enqueue(nt);
                }
            }
        }

        // Each unassigned triangle seeds a new group, so group ids run from 0 upward in order of
        // each group's lowest triangle index. A triangle with no qualifying neighbour forms a
        // group by itself.
        for (int start = 0; start < triCount; start++)
        {
            if (triToGroup[start] >= 0) continue;

            int currentGroup = groupCount++;
            triToGroup[start] = currentGroup;
            bfsQueue.Enqueue(start);

            while (bfsQueue.Count > 0)
            {
                int t = bfsQueue.Dequeue();
                int a = indices[t * 3], b = indices[t * 3 + 1], c = indices[t * 3 + 2];
                VisitEdge(a, b, t, currentGroup);
                VisitEdge(b, c, t, currentGroup);
                VisitEdge(c, a, t, currentGroup);
            }
        }

        // Triangles are appended in ascending index order, so each group's list keeps the source
        // triangle order.
        var groupTris = new Dictionary<int, List<int>>(groupCount);
        for (int t = 0; t < triCount; t++)
        {
            int g = triToGroup[t];
            if (!groupTris.TryGetValue(g, out var list))
            {
                list = new List<int>();
                groupTris[g] = list;
            }
            list.Add(t);
        }

        // The whole source mesh is passed so attribute spans, material and mode all come from it.
        return BuildMeshesFromTriangleGroups(groupTris, positions, indices, mesh);
    }

    /// <summary>
    /// Adds an edge (canonicalized as ordered pair) to the edge-to-triangle map.
    /// </summary>
    private static void AddToEdgeMap(Dictionary<(int, int), List<int>> map, int u, int v, int triIndex)
    {
        // Ordering the pair makes (u, v) and (v, u) the same key, so an edge reaches one list
        // whichever direction a triangle lists it in.
        var key = u < v ? (u, v) : (v, u);
        if (!map.TryGetValue(key, out var list))
        {
            list = new List<int>(2);
            map[key] = list;
        }
        list.Add(triIndex);
    }

    /// <summary>
    /// Builds sub-meshes from groups of triangle indices.
    /// Each group gets its own set of duplicated vertices (preserving UVs per group).
    /// </summary>
    private static List<GeoMesh> BuildMeshesFromTriangleGroups(
        Dictionary<int, List<int>> groupTris,
        ReadOnlySpan<Vector3> positions,
        int[] indices,
        GeoMesh source)
    {
        // Empty spans stand in for absent attributes; they are only read when the matching output
        // list below exists.
        var nSpan = source.Normals != null ? source.Normals.AsSpan() : default;
        var uvSpan = source.TexCoords0 != null ? source.TexCoords0.AsSpan() : default;
        var uv1Span = source.TexCoords1 != null ? source.TexCoords1.AsSpan() : default;
        var tanSpan = source.Tangents != null ? source.Tangents.AsSpan() : default;
        var colSpan = source.Colors0 != null ? source.Colors0.AsSpan() : default;

        var result = new List<GeoMesh>(groupTris.Count);

        foreach (var (_, triIndices) in groupTris)
        {
            // vertMap is rebuilt per group, so a vertex used by triangles in two groups is copied
            // into both sub-meshes with its own attributes.
            var vertMap = new Dictionary<int, int>();
            var newPositions = new List<float>();
            var newNormals = source.Normals is not null ? new List<float>() : null;
            var newTexCoords0 = source.TexCoords0 is not null ? new List<float>() : null;
            var newTexCoords1 = source.TexCoords1 is not null ? new List<float>() : null;
            var newTangents = source.Tangents is not null ? new List<float>() : null;
            var newColors0 = source.Colors0 is not null ? new List<float>() : null;
            var newIndices = new List<int>(triIndices.Count * 3);

            foreach (int t in triIndices)
            {
                for (int k = 0; k < 3; k++)
                {
                    int origIdx = indices[t * 3 + k];
                    if (!vertMap.TryGetValue(origIdx, out int newIdx))
                    {
                        // The new index equals the number of vertices already copied, so vertices
                        // are numbered 0, 1, 2 and so on in order of first use by the group's
                        // triangles.
                        newIdx = newPositions.Count / 3;
                        vertMap[origIdx] = newIdx;

                        var pos = positions[origIdx];
                        newPositions.Add(pos.X);
                        newPositions.Add(pos.Y);
                        newPositions.Add(pos.Z);

                        if (newNormals is not null)
                        {
                            newNormals.Add(nSpan[origIdx * 3]);
                            newNormals.Add(nSpan[origIdx * 3 + 1]);
                            newNormals.Add(nSpan[origIdx * 3 + 2]);
                        }
                        if (newTexCoords0 is not null)
                        {
                            newTexCoords0.Add(uvSpan[origIdx * 2]);
                            newTexCoords0.Add(uvSpan[origIdx * 2 + 1]);
                        }
                        if (newTexCoords1 is not null)
                        {
                            newTexCoords1.Add(uv1Span[origIdx * 2]);
                            newTexCoords1.Add(uv1Span[origIdx * 2 + 1]);
                        }
                        if (newTangents is not null)
                        {
                            newTangents.Add(tanSpan[origIdx * 4]);
                            newTangents.Add(tanSpan[origIdx * 4 + 1]);
                            newTangents.Add(tanSpan[origIdx * 4 + 2]);
                            newTangents.Add(tanSpan[origIdx * 4 + 3]);
                        }
                        if (newColors0 is not null)
                        {
                            newColors0.Add(colSpan[origIdx * 4]);
                            newColors0.Add(colSpan[origIdx * 4 + 1]);
                            newColors0.Add(colSpan[origIdx * 4 + 2]);
                            newColors0.Add(colSpan[origIdx * 4 + 3]);
                        }
                    }
                    // A vertex already copied reuses its existing new index, so corners shared
                    // within a group stay shared in the sub-mesh.
                    newIndices.Add(newIdx);
                }
            }

            // Besides the material, the primitive mode is copied from the source here.
            result.Add(new GeoMesh
            {
                Positions = new GeoAttribute<float>(newPositions.ToArray(), 3),
                Indices = newIndices.ToArray(),
                Normals = newNormals is not null ? new GeoAttribute<float>(newNormals.ToArray(), 3) : null,
                TexCoords0 = newTexCoords0 is not null ? new GeoAttribute<float>(newTexCoords0.ToArray(), 2) : null,
                TexCoords1 = newTexCoords1 is not null ? new GeoAttribute<float>(newTexCoords1.ToArray(), 2) : null,
                Tangents = newTangents is not null ? new GeoAttribute<float>(newTangents.ToArray(), 4) : null,
                Colors0 = newColors0 is not null ? new GeoAttribute<float>(newColors0.ToArray(), 4) : null,
                Material = source.Material,
                Mode = source.Mode,
            });
        }

        return result;
    }

    /// <summary>Intermediate data for a split component before constructing the final GeoMesh.</summary>
    private sealed record ComponentData(
        float[] Positions,
        float[]? Normals,
        float[]? TexCoords0,
        float[]? TexCoords1,
        float[]? Tangents,
        float[]? Colors0,
        List<int> Indices);
}
