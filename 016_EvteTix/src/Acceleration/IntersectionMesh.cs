using System;
using System.Collections.Generic;
using System.Numerics;
using EvteTix.Intersection;

namespace EvteTix.Acceleration;

/// <summary>Single AABB node in the BVH.</summary>
public readonly struct BvhNode
{
  /// <summary>Bounding box of all triangles under this node.</summary>
  public Aabb Bounds { get; }

  /// <summary>Index of left child node (-1 if leaf).</summary>
  public int Left { get; }

  /// <summary>Index of right child node (-1 if leaf).</summary>
  public int Right { get; }

  /// <summary>First position in the BVH's triangle index array this node covers (inclusive).</summary>
  public int Start { get; }

  /// <summary>Number of triangles covered by this leaf.</summary>
  public int Count { get; }

  /// <summary>True if this is a leaf node (Count > 0).</summary>
  public bool IsLeaf => Count > 0;

  /// <summary>Creates a BvhNode with the specified bounds and range.</summary>
  public BvhNode(Aabb bounds, int left, int right, int start, int count)
  {
    Bounds = bounds;
    Left = left;
    Right = right;
    Start = start;
    Count = count;
  }
}

/// <summary>
/// BVH for accelerating triangle-triangle intersection tests.
/// Built by median split of triangle centroids along the longest axis.
/// </summary>
public sealed class Bvh
{
  /// <summary>Built BVH nodes in array form (index 0 = root).</summary>
  public BvhNode[] Nodes { get; }

  /// <summary>Triangle permutation array; Nodes reference ranges here.</summary>
  public int[] TriangleIndices { get; }

  private Bvh(BvhNode[] nodes, int[] triangleIndices)
  {
    Nodes = nodes;
    TriangleIndices = triangleIndices;
  }

  /// <summary>
  /// Builds a BVH from the mesh using centroid median splits.
  /// Leaf size is controlled by <paramref name="leafSize"/>.
  /// </summary>
  public static Bvh Build(IntersectionMesh mesh, int leafSize = 4)
  {
    int l_triCount = mesh.TriangleCount;
    // An empty mesh yields an empty node array, so there is no root at index 0.
    if (l_triCount == 0)
      return new Bvh([], []);

    var l_indices = new int[l_triCount];
    var l_centroids = new Vector3[l_triCount];

    for (int i = 0; i < l_triCount; i++)
    {
      l_indices[i] = i;
      mesh.GetTriangleVertices(i, out Vector3 v0, out Vector3 v1, out Vector3 v2);
      l_centroids[i] = (v0 + v1 + v2) / 3f;
    }

    var l_nodes = new List<BvhNode>();
    BuildRecursive(mesh, l_indices, l_centroids, 0, l_triCount, leafSize, l_nodes);

    return new Bvh(l_nodes.ToArray(), l_indices);
  }

  private static int BuildRecursive(
    IntersectionMesh mesh,
    int[] indices,
    Vector3[] centroids,
    int start, int end,
    int leafSize,
    List<BvhNode> nodes)
  {
    int l_count = end - start;
    // The node bounds cover whole triangles, while the split axis below uses centroid bounds.
    Aabb l_bounds = ComputeBounds(mesh, indices, start, end);

    // Leaves hold at most leafSize triangles, stored as the range [start, start+count) in
    // TriangleIndices.
    if (l_count <= leafSize)
    {
      BvhNode l_leaf = new BvhNode(l_bounds, -1, -1, start, l_count);
      int l_idx = nodes.Count;
      nodes.Add(l_leaf);
      return l_idx;
    }

    int l_axis = GetLongestAxis(ComputeCentroidBounds(centroids, indices, start, end));

    // Only this sub-range is sorted in place, so each child's triangles stay contiguous in the
    // index array.
    SortByAxis(indices, centroids, start, end, l_axis);

    // Median split by count, for example 10 triangles go 5 and 5. This keeps the tree balanced
    // regardless of how the triangles are spread.
    int l_mid = start + l_count / 2;

    int l_currentIdx = nodes.Count;
    // A placeholder reserves the parent's index before its children are built, so a parent always
    // precedes its children and the root is node 0.
    nodes.Add(default);

    int l_leftIdx = BuildRecursive(mesh, indices, centroids, start, l_mid, leafSize, nodes);
    int l_rightIdx = BuildRecursive(mesh, indices, centroids, l_mid, end, leafSize, nodes);

    // Count 0 marks an internal node; IsLeaf depends on this.
    nodes[l_currentIdx] = new BvhNode(l_bounds, l_leftIdx, l_rightIdx, start, 0);

    return l_currentIdx;
  }

  private static Aabb ComputeBounds(IntersectionMesh mesh, int[] indices, int start, int end)
  {
    var l_min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
    var l_max = new Vector3(float.MinValue, float.MinValue, float.MinValue);

    for (int i = start; i < end; i++)
    {
      Aabb l_bounds = mesh.TriangleBounds[indices[i]];
      l_min = Vector3.Min(l_min, l_bounds.Min);
      l_max = Vector3.Max(l_max, l_bounds.Max);
    }

    return new Aabb(l_min, l_max);
  }

  private static Aabb ComputeCentroidBounds(Vector3[] centroids, int[] indices, int start, int end)
  {
    var l_min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
    var l_max = new Vector3(float.MinValue, float.MinValue, float.MinValue);

    for (int i = start; i < end; i++)
    {
      Vector3 c = centroids[indices[i]];
      l_min = Vector3.Min(l_min, c);
      l_max = Vector3.Max(l_max, c);
    }

    return new Aabb(l_min, l_max);
  }

  private static int GetLongestAxis(Aabb bounds)
  {
    var l_size = bounds.Max - bounds.Min;
    if (l_size.X >= l_size.Y && l_size.X >= l_size.Z)
      return 0;
    if (l_size.Y >= l_size.Z)
      return 1;
    return 2;
  }

  private static void SortByAxis(int[] indices, Vector3[] centroids, int start, int end, int axis)
  {
    Array.Sort(indices, start, end - start, new CentroidComparer(centroids, axis));
  }

  private sealed class CentroidComparer : System.Collections.Generic.IComparer<int>
  {
    private readonly Vector3[] m_centroids;
    private readonly int m_axis;

    public CentroidComparer(Vector3[] centroids, int axis)
    {
      m_centroids = centroids;
      m_axis = axis;
    }

    public int Compare(int a, int b)
    {
      float l_valA = GetAxisValue(m_centroids[a], m_axis);
      float l_valB = GetAxisValue(m_centroids[b], m_axis);
      return l_valA.CompareTo(l_valB);
    }

    private static float GetAxisValue(Vector3 v, int axis) => axis switch
    {
      0 => v.X,
      1 => v.Y,
      _ => v.Z
    };
  }
}
