using System;
using System.Collections.Generic;
using System.Numerics;
using EvteTix.GeoCore;

namespace EvteTix.Algorithms;

/// <summary>Result of small mesh removal operation.</summary>
public sealed class SmallMeshRemovalResult
{
  /// <summary>Number of meshes removed from the scene.</summary>
  public int RemovedCount { get; init; }

  /// <summary>Names of nodes whose meshes were removed (nodes without names use empty string).</summary>
  public IReadOnlyList<string> RemovedNodeNames { get; init; }

  public SmallMeshRemovalResult(int removedCount, IReadOnlyList<string> removedNodeNames)
  {
    RemovedCount = removedCount;
    RemovedNodeNames = removedNodeNames;
  }
}

/// <summary>
/// Removes small meshes from the scene tree based on world-space AABB diagonal length.
/// Empty nodes (no mesh and no children) are pruned after removal.
/// </summary>
public static class SmallMeshRemover
{
  /// <summary>
  /// Walks the entire tree, accumulates world transforms, and clears meshes whose
  /// world-space AABB diagonal is strictly less than <paramref name="minDiagonal"/>.
  /// Nodes left empty (no mesh, no children) are removed from their parent.
  /// </summary>
  /// <param name="roots">Root nodes of the scene.</param>
  /// <param name="minDiagonal">Minimum AABB diagonal length. Meshes with diagonal &lt; this value are removed. 0 = remove no meshes.</param>
  /// <returns>Removal result with count and removed node names.</returns>
  public static SmallMeshRemovalResult Remove(List<GeoNode> roots, float minDiagonal)
  {
    // One name is added per removed mesh, so names can repeat, and RemovedCount always equals the
    // list length.
    var l_removedNames = new List<string>();

    foreach (GeoNode root in roots)
      RemoveMeshes(root, Matrix4x4.Identity, minDiagonal, l_removedNames);

    // Prune empty nodes after removal
    PruneEmptyNodes(roots);

    return new SmallMeshRemovalResult(l_removedNames.Count, l_removedNames);
  }

  private static void RemoveMeshes(
    GeoNode node,
    Matrix4x4 parentWorldTransform,
    float minDiagonal,
    List<string> removedNames)
  {
    Matrix4x4 l_local = SceneFlattener.ComputeLocalMatrix(node);
    // Row-vector order, as in SceneFlattener: the local transform is applied first, then the
    // parent's world transform.
    Matrix4x4 l_world = l_local * parentWorldTransform;

    if (node.Mesh != null)
    {
      float l_diag = ComputeWorldAabbDiagonal(node.Mesh, l_world);
      // The comparison is strict and a diagonal is never negative, so minDiagonal 0 removes
      // nothing. A mesh with no positions has diagonal 0 and is removed when minDiagonal > 0.
      if (l_diag < minDiagonal)
      {
        removedNames.Add(node.Name ?? string.Empty);
        node.Mesh = null;
      }
    }

    foreach (GeoNode child in node.Children)
      RemoveMeshes(child, l_world, minDiagonal, removedNames);
  }

  private static float ComputeWorldAabbDiagonal(GeoMesh mesh, Matrix4x4 worldTransform)
  {
    // Sentinel bounds: the first transformed vertex replaces both min and max.
    var l_min = new Vector3(float.MaxValue);
    var l_max = new Vector3(float.MinValue);
    bool l_hasPositions = false;

    foreach (var prim in mesh.Primitives)
    {
      if (prim.Positions == null || prim.VertexCount == 0)
        continue;

      l_hasPositions = true;
      ReadOnlySpan<Vector3> l_span = prim.Positions.AsVector3Span();

      for (int i = 0; i < l_span.Length; i++)
      {
        Vector3 l_worldPos = Vector3.Transform(l_span[i], worldTransform);
        l_min = Vector3.Min(l_min, l_worldPos);
        l_max = Vector3.Max(l_max, l_worldPos);
      }
    }

    if (!l_hasPositions)
      return 0f; // Empty mesh: diagonal = 0

    var l_aabb = new Aabb(l_min, l_max);
    return l_aabb.DiagonalLength;
  }

  private static bool PruneEmptyNodes(GeoNode node)
  {
    // Prune children first (bottom-up)
    node.Children.RemoveAll(PruneEmptyNodes);
    // Children are pruned before this node is tested, so whole branches that end up empty vanish.
    // Nodes that had no mesh to begin with are removed too when childless.
    return node.Mesh == null && node.Children.Count == 0;
  }

  private static void PruneEmptyNodes(List<GeoNode> roots)
  {
    roots.RemoveAll(PruneEmptyNodes);
  }
}
