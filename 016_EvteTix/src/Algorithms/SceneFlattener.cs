using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using EvteTix.GeoCore;

namespace EvteTix.Algorithms;

/// <summary>
/// Pure geometric operations for flattening scene hierarchies.
/// Merges primitives and transforms vertices to world space.
/// </summary>
public static class SceneFlattener
{
  /// <summary>
  /// Caps Parallel.For at one worker per logical core for the per-primitive transform in
  /// MergePrimGroup.
  /// </summary>
  private static readonly ParallelOptions s_parallelOptions = new()
  {
    MaxDegreeOfParallelism = Environment.ProcessorCount,
  };

  /// <summary>
  /// Minimum vertex count to trigger parallel transformation within a single merge.
  /// Below this threshold, the overhead of parallelization exceeds the benefit.
  /// </summary>
  private const int s_parallelVertexThreshold = 50000;

  /// <summary>
  /// Flattens all descendants into the target node as a single mesh.
  /// Primitives with identical materials are merged; groups keep the order of first occurrence.
  /// Node transforms (scale + rotation + translation) are baked into vertices.
  /// </summary>
  /// <param name="target">Node to receive the flattened result.</param>
  public static void Flatten(GeoNode target)
  {
    // Each entry pairs a primitive with its transform relative to the target, not to the world.
    // The target's own transform is never baked here, so it is not applied twice when the target
    // is rendered.
    var l_primTransforms = new List<(GeoPrimitive Prim, Matrix4x4 Relative)>();

    // Collect target's own mesh primitives first.
    // Relative transform for target's own mesh = identity,
    // since it will stay in target where the transform is applied at render time.
    if (target.Mesh != null)
    {
      foreach (GeoPrimitive l_prim in target.Mesh.Primitives)
        l_primTransforms.Add((l_prim, Matrix4x4.Identity));
    }

    // Collect descendant primitives with relative Local_To_World transforms.
    // Pass identity as initial parent: the relative transform chain starts from target's children.
    foreach (GeoNode child in target.Children)
      CollectPrimitivesWithTransforms(child, Matrix4x4.Identity, l_primTransforms);

    // Clear old children and mesh
    target.Children.Clear();
    // Clearing is safe here because the collected list already holds every primitive it needs.
    target.Mesh = null;

    // A subtree with no meshes leaves the target with no mesh and no children.
    if (l_primTransforms.Count == 0)
      return;

    // Group primitives by identical material
    List<List<(GeoPrimitive Prim, Matrix4x4 WorldTransform)>> l_groups = BuildMaterialGroups(l_primTransforms);

    // With a single material the merged mesh goes on the target itself, so no extra child node is
    // created.
    if (l_groups.Count == 1)
    {
      target.Mesh = MergePrimGroup(l_groups[0]);
      return;
    }

    // Multiple material groups: create one child node per group
    foreach (List<(GeoPrimitive Prim, Matrix4x4 Relative)> l_group in l_groups)
    {
      var l_childMesh = MergePrimGroup(l_group);
      target.Children.Add(new GeoNode { Mesh = l_childMesh });
    }
  }

  /// <summary>
  /// Flattens all subtrees in the given root list, collapsing them into a single root.
  /// </summary>
  /// <param name="roots">Root node list to flatten in-place.</param>
  public static void Flatten(List<GeoNode> roots)
  {
    // The dummy gets a copy of the list, so roots.Clear() below does not empty the dummy's
    // children. If everything merged into one mesh, the dummy itself becomes the only root.
    var l_dummy = new GeoNode { Children = new List<GeoNode>(roots) };
    Flatten(l_dummy);
    roots.Clear();
    if (l_dummy.Mesh != null)
      roots.Add(l_dummy);
    else
      roots.AddRange(l_dummy.Children);
  }

  /// <summary>
  /// Flattens the tree to the specified depth level.
  /// Positive: depth from root (0 = merge root itself).
  /// Negative: depth from bottom (-1 = only merge leaf nodes).
  /// </summary>
  /// <param name="target">Node to flatten.</param>
  /// <param name="level">Flatten level. Positive = depth from root, negative = depth from bottom.</param>
  public static void Flatten(GeoNode target, int level)
  {
    // A negative level is handled by distance from the leaves, not from this node.
    if (level < 0)
    {
      FlattenNegativeLevel(target, -level);
      return;
    }

    if (level == 0)
    {
      Flatten(target);
      return;
    }

    foreach (GeoNode child in target.Children)
      Flatten(child, level - 1);
  }

  private static void FlattenNegativeLevel(GeoNode node, int levelsFromBottom)
  {
    // If the subtree beneath this node is shallower than or equal to the threshold, flatten it fully.
    // "levels from bottom" is measured from leaf nodes: 0 = node itself is the target.
    int l_maxDepth = ComputeMaxDepth(node);

    // Example with levelsFromBottom 1: a node whose children are all leaves has depth 1 and is
    // flattened whole. A deeper node only recurses, so the depth is recomputed for each node
    // visited.
    if (l_maxDepth <= levelsFromBottom)
    {
      Flatten(node);
      return;
    }

    foreach (GeoNode child in node.Children)
      FlattenNegativeLevel(child, levelsFromBottom);
  }

  /// <summary>
  /// Flattens all subtrees in the given root list with the specified level parameter.
  /// </summary>
  /// <param name="roots">Root node list to flatten in-place.</param>
  /// <param name="level">Flatten level. Positive = depth from root, negative = depth from bottom.</param>
  public static void Flatten(List<GeoNode> roots, int level)
  {
    // Same copy-then-replace pattern as Flatten(List<GeoNode>). If the dummy received a mesh, it
    // stands in for all the old roots.
    var l_dummy = new GeoNode { Children = new List<GeoNode>(roots) };
    Flatten(l_dummy, level);
    roots.Clear();
    if (l_dummy.Mesh != null)
      roots.Add(l_dummy);
    else
      roots.AddRange(l_dummy.Children);
  }

  /// <summary>
  /// Computes the maximum subtree depth from this node's perspective.
  /// A leaf node has depth 0. A node whose children have max depth 2 has depth 3.
  /// </summary>
  internal static int ComputeMaxDepth(GeoNode node)
  {
    // A leaf has depth 0; each level above adds 1, taking the deepest child.
    if (node.Children.Count == 0)
      return 0;

    int l_maxChildDepth = 0;
    foreach (GeoNode child in node.Children)
    {
      int l_childDepth = ComputeMaxDepth(child);
      if (l_childDepth > l_maxChildDepth)
        l_maxChildDepth = l_childDepth;
    }

    return l_maxChildDepth + 1;
  }

  /// <summary>
  /// Recursively collects primitives together with their transform relative to the flatten target.
  /// </summary>
  private static void CollectPrimitivesWithTransforms(
    GeoNode node,
    Matrix4x4 parentRelativeTransform,
    List<(GeoPrimitive Prim, Matrix4x4 WorldTransform)> result)
  {
    // System.Numerics uses row vectors, so local * parent applies the node's own transform first
    // and the ancestors' after it. Example: a child at (1,0,0) under a parent scaled by 2 lands at
    // (2,0,0).
    Matrix4x4 l_relative = ComputeLocalMatrix(node) * parentRelativeTransform;

    if (node.Mesh != null)
    {
      foreach (GeoPrimitive l_prim in node.Mesh.Primitives)
        result.Add((l_prim, l_relative));
    }

    foreach (GeoNode child in node.Children)
      CollectPrimitivesWithTransforms(child, l_relative, result);
  }

  /// <summary>
  /// Builds the node's local matrix (scale, then rotation, then translation).
  /// </summary>
  internal static Matrix4x4 ComputeLocalMatrix(GeoNode node)
  {
    // In row-vector order this applies scale first, then rotation, then translation. Changing the
    // order changes the result whenever scale is non-uniform or translation is non-zero.
    return Matrix4x4.CreateScale(node.Scale)
         * Matrix4x4.CreateFromQuaternion(node.Rotation)
         * Matrix4x4.CreateTranslation(node.Translation);
  }

  /// <summary>
  /// Primitives sharing the same material are grouped together, regardless of position.
  /// Groups are ordered by the first occurrence of their material.
  /// </summary>
  private static List<List<(GeoPrimitive Prim, Matrix4x4 WorldTransform)>> BuildMaterialGroups(
    List<(GeoPrimitive Prim, Matrix4x4 WorldTransform)> primTransforms)
  {
    var l_uniqueMaterials = new List<GeoMaterial>();
    var l_groups = new List<List<(GeoPrimitive Prim, Matrix4x4 WorldTransform)>>();

    foreach ((GeoPrimitive l_prim, Matrix4x4 l_world) in primTransforms)
    {
      // Find existing material group
      int l_groupIndex = -1;
      for (int i = 0; i < l_uniqueMaterials.Count; i++)
      {
        // This is a linear search over the distinct materials, so the cost grows with primitives ×
        // materials. Two null materials fall into the same group.
        if (MaterialEquals(l_uniqueMaterials[i], l_prim.Material))
        {
          l_groupIndex = i;
          break;
        }
      }

      if (l_groupIndex < 0)
      {
        l_uniqueMaterials.Add(l_prim.Material);
        l_groups.Add(new List<(GeoPrimitive, Matrix4x4)>());
        l_groupIndex = l_groups.Count - 1;
      }

      l_groups[l_groupIndex].Add((l_prim, l_world));
    }

    return l_groups;
  }

  /// <summary>
  /// Compares two GeoMaterial records for equality using record structural comparison.
  /// </summary>
  private static bool MaterialEquals(GeoMaterial? a, GeoMaterial? b)
  {
    if (a == null)
      return b == null;
    return a.Equals(b);
  }

  /// <summary>
  /// Merges a group of primitives into a single GeoMesh.
  /// Vertex data is transformed to world space using each primitive's accumulated transform.
  /// </summary>
  private static GeoMesh MergePrimGroup(List<(GeoPrimitive Prim, Matrix4x4 WorldTransform)> group)
  {
    // An attribute survives only if every primitive in the group has it. If one primitive lacks
    // normals, the merged mesh has none at all.
    bool l_hasNormals = true;
    bool l_hasTexCoords = true;
    bool l_hasTangents = true;
    bool l_hasColors0 = true;

    foreach ((GeoPrimitive l_prim, _) in group)
    {
      if (l_prim.Normals == null) l_hasNormals = false;
      if (l_prim.TexCoords0 == null) l_hasTexCoords = false;
      if (l_prim.Tangents == null) l_hasTangents = false;
      if (l_prim.Colors0 == null) l_hasColors0 = false;
    }

    // Compute total sizes
    int l_totalVertices = 0;
    int l_totalIndices = 0;
    var l_vertexOffsets = new int[group.Count];
    var l_indexOffsets = new int[group.Count];

    for (int i = 0; i < group.Count; i++)
    {
      l_vertexOffsets[i] = l_totalVertices;
      l_indexOffsets[i] = l_totalIndices;
      l_totalVertices += group[i].Prim.VertexCount;
      // A non-indexed primitive contributes one index per vertex, matching the sequential indices
      // written in TransformPrimitive.
      l_totalIndices += group[i].Prim.Indices?.Length ?? group[i].Prim.VertexCount;
    }

    // Allocate merged arrays
    var l_positions = new float[l_totalVertices * 3];
    float[]? l_normals = l_hasNormals ? new float[l_totalVertices * 3] : null;
    float[]? l_texCoords = l_hasTexCoords ? new float[l_totalVertices * 2] : null;
    float[]? l_tangents = l_hasTangents ? new float[l_totalVertices * 4] : null;
    float[]? l_colors0 = l_hasColors0 ? new float[l_totalVertices * 4] : null;
    var l_indices = new int[l_totalIndices];

    // Transform and merge each primitive.
    // Use parallel transformation when total vertex count exceeds threshold.
    if (l_totalVertices >= s_parallelVertexThreshold && group.Count > 1)
    {
      // Writing to the shared arrays in parallel works because each primitive writes only its own
      // vertex and index ranges, given by the prefix offsets above.
      Parallel.For(0, group.Count, s_parallelOptions,
        l_i => TransformPrimitive(
          group[l_i],
          l_vertexOffsets[l_i], l_indexOffsets[l_i],
          l_hasNormals, l_hasTexCoords, l_hasTangents, l_hasColors0,
          l_positions, l_normals, l_texCoords, l_tangents, l_colors0, l_indices));
    }
    else
    {
      for (int i = 0; i < group.Count; i++)
      {
        TransformPrimitive(
          group[i],
          l_vertexOffsets[i], l_indexOffsets[i],
          l_hasNormals, l_hasTexCoords, l_hasTangents, l_hasColors0,
          l_positions, l_normals, l_texCoords, l_tangents, l_colors0, l_indices);
      }
    }

    // The first primitive's material stands for the group, since all members compare equal under
    // MaterialEquals.
    return new GeoMesh
    {
      Positions = new GeoAttribute<float>(l_positions, 3),
      Indices = l_indices,
      Normals = l_normals != null ? new GeoAttribute<float>(l_normals, 3) : null,
      TexCoords0 = l_texCoords != null ? new GeoAttribute<float>(l_texCoords, 2) : null,
      Tangents = l_tangents != null ? new GeoAttribute<float>(l_tangents, 4) : null,
      Colors0 = l_colors0 != null ? new GeoAttribute<float>(l_colors0, 4) : null,
      Material = group[0].Prim.Material,
    };
  }

  /// <summary>
  /// Transforms a single primitive's data to world space and copies it into the merged arrays.
  /// Thread-safe when each call targets non-overlapping sub-regions of the shared arrays.
  /// </summary>
  private static void TransformPrimitive(
    (GeoPrimitive Prim, Matrix4x4 WorldTransform) primTransform,
    int vertexOffset, int indexOffset,
    bool hasNormals, bool hasTexCoords, bool hasTangents, bool hasColors0,
    float[] positions, float[]? normals, float[]? texCoords, float[]? tangents, float[]? colors0,
    int[] indices)
  {
    (GeoPrimitive l_prim, Matrix4x4 l_world) = primTransform;
    int l_vertexCount = l_prim.VertexCount;

    // Compute normal transformation matrix: (M^-1)^T (standard for non-uniform scale).
    Matrix4x4 l_normalMatrix = Matrix4x4.Invert(l_world, out Matrix4x4 l_inverted)
      ? Matrix4x4.Transpose(l_inverted)
      : Matrix4x4.Identity;

    // A negative determinant means the transform mirrors the geometry. Tangent handedness (w) is
    // flipped below to stay consistent with this.
    bool l_hasReflection = l_world.GetDeterminant() < 0;

    // Transform positions
    ReadOnlySpan<Vector3> l_posSpan = l_prim.Positions!.AsVector3Span();
    // Reinterpreting the floats as Vector3 relies on Vector3 being three packed floats, with
    // positions stored as xyz triples.
    Span<Vector3> l_dstPos = MemoryMarshal.Cast<float, Vector3>(
        positions.AsSpan(vertexOffset * 3, l_vertexCount * 3));

    for (int i = 0; i < l_vertexCount; i++)
      l_dstPos[i] = Vector3.Transform(l_posSpan[i], l_world);

    // Transform normals
    if (hasNormals && l_prim.Normals != null)
    {
      ReadOnlySpan<Vector3> l_norSpan = l_prim.Normals.AsVector3Span();
      Span<Vector3> l_dstNor = MemoryMarshal.Cast<float, Vector3>(
          normals!.AsSpan(vertexOffset * 3, l_vertexCount * 3));

      for (int i = 0; i < l_vertexCount; i++)
      {
        Vector3 l_tNormal = Vector3.TransformNormal(l_norSpan[i], l_normalMatrix);
        // A normal that collapses to zero, for example under zero scale or with the identity
        // fallback on a zero input, is replaced by UnitZ. Vector3.Normalize on a zero vector gives
        // NaN.
        l_dstNor[i] = l_tNormal == Vector3.Zero ? Vector3.UnitZ : Vector3.Normalize(l_tNormal);
      }
    }

    // Copy UVs (no spatial transform needed)
    if (hasTexCoords && l_prim.TexCoords0 != null)
    {
      l_prim.TexCoords0.AsSpan().CopyTo(texCoords!.AsSpan(vertexOffset * 2, l_vertexCount * 2));
    }

    // Transform tangents (xyz part only, w = handedness preserved, unless reflection)
    if (hasTangents && l_prim.Tangents != null)
    {
      ReadOnlySpan<float> l_tanSpan = l_prim.Tangents.AsSpan();
      Span<float> l_dstTan = tangents!.AsSpan(vertexOffset * 4, l_vertexCount * 4);

      for (int i = 0; i < l_vertexCount; i++)
      {
        int l_s = i * 4;
        var l_tangent = new Vector3(l_tanSpan[l_s], l_tanSpan[l_s + 1], l_tanSpan[l_s + 2]);
        float l_w = l_tanSpan[l_s + 3];

        // Tangents are directions on the surface: transform with the world matrix, ignoring translation.
        Vector3 l_transformedTangent = Vector3.TransformNormal(l_tangent, l_world);
        // A tangent that collapses to zero becomes UnitX, for the same NaN reason as the normals.
        l_transformedTangent = l_transformedTangent == Vector3.Zero ? Vector3.UnitX : Vector3.Normalize(l_transformedTangent);

        l_dstTan[l_s] = l_transformedTangent.X;
        l_dstTan[l_s + 1] = l_transformedTangent.Y;
        l_dstTan[l_s + 2] = l_transformedTangent.Z;
        l_dstTan[l_s + 3] = l_hasReflection ? -l_w : l_w;
      }
    }

    // Copy vertex colors
    if (hasColors0 && l_prim.Colors0 != null)
    {
      l_prim.Colors0.AsSpan().CopyTo(colors0!.AsSpan(vertexOffset * 4, l_vertexCount * 4));
    }

    // Copy indices with offset adjustment
    if (l_prim.Indices != null)
    {
      // Indices are shifted into the merged vertex range. Example: if the previous primitives hold
      // 100 vertices, local index 0 becomes 100.
      for (int i = 0; i < l_prim.Indices.Length; i++)
        indices[indexOffset + i] = l_prim.Indices[i] + vertexOffset;
    }
    else
    {
      for (int i = 0; i < l_vertexCount; i++)
        indices[indexOffset + i] = vertexOffset + i;
    }
  }
}
