using System;
using System.Collections.Generic;
using System.Numerics;

namespace EvteTix.Acceleration;

/// <summary>
/// Broad-phase collision detection for mesh-level pair filtering.
/// Uses a Sweep-and-Prune approach for scenes with many meshes.
/// </summary>
public static class BroadPhase
{
  /// <summary>
  /// Minimum mesh count to enable Sweep-and-Prune. Below this, naive O(N²) is fast enough.
  /// </summary>
  private const int c_sweepAndPruneThreshold = 50;

  /// <summary>
  /// Finds overlapping mesh index pairs after expanding each AABB by <paramref name="gap"/>.
  /// For small mesh counts, uses naive O(N²) comparison.
  /// For large mesh counts (>= threshold), uses Sweep-and-Prune for better performance.
  /// </summary>
  /// <param name="meshBounds">World-space AABBs per mesh group.</param>
  /// <param name="gap">Expansion gap to catch near-touching meshes that would intersect after snap projection.</param>
  /// <returns>List of (i, j) where i &lt; j are overlapping pairs.</returns>
  public static List<(int I, int J)> FindOverlappingPairs(IReadOnlyList<Aabb> meshBounds, float gap)
  {
    // Both paths return the same set of pairs, each with I < J, but the order of the list can
    // differ between them.
    if (meshBounds.Count < c_sweepAndPruneThreshold)
    {
      return FindOverlappingPairsNaive(meshBounds, gap);
    }
    return FindOverlappingPairsSweepAndPrune(meshBounds, gap);
  }

  /// <summary>
  /// Naive O(N²) overlap detection. Preferred for small mesh counts where overhead dominates.
  /// </summary>
  public static List<(int I, int J)> FindOverlappingPairsNaive(IReadOnlyList<Aabb> meshBounds, float gap)
  {
    var l_pairs = new List<(int, int)>();
    int l_meshCount = meshBounds.Count;
    if (l_meshCount < 2)
      return l_pairs;

    // The gap is added once per box, so two boxes up to about twice the gap apart per axis can
    // still be paired, depending on Aabb.Expanded.
    Aabb[] l_expanded = new Aabb[l_meshCount];
    for (int i = 0; i < l_meshCount; i++)
      l_expanded[i] = meshBounds[i].Expanded(gap);

    for (int i = 0; i < l_meshCount; i++)
    {
      for (int j = i + 1; j < l_meshCount; j++)
      {
        if (l_expanded[i].Intersects(l_expanded[j]))
          l_pairs.Add((i, j));
      }
    }

    return l_pairs;
  }

  /// <summary>
  /// Sweep-and-Prune overlap detection. Projects AABBs onto an axis, sorts endpoints,
  /// then checks for actual AABB intersection only among mesh pairs that overlap in the projection.
  /// Significantly faster for large mesh counts (e.g., 100+ meshes).
  /// </summary>
  public static List<(int I, int J)> FindOverlappingPairsSweepAndPrune(IReadOnlyList<Aabb> meshBounds, float gap)
  {
    var l_pairs = new List<(int, int)>();
    int l_meshCount = meshBounds.Count;
    if (l_meshCount < 2)
      return l_pairs;

    // Expand all AABBs
    Aabb[] l_expanded = new Aabb[l_meshCount];
    for (int i = 0; i < l_meshCount; i++)
      l_expanded[i] = meshBounds[i].Expanded(gap);

    // Find the axis with largest spread across all mesh bounds (min of mins, max of maxs)
    int l_axis = FindBestAxis(l_expanded);

    // Project each mesh AABB onto the chosen axis, create sweep entries
    var l_sweepEntries = new SweepEntry[l_meshCount];
    for (int i = 0; i < l_meshCount; i++)
    {
      float l_minVal = GetAxisValue(l_expanded[i].Min, l_axis);
      float l_maxVal = GetAxisValue(l_expanded[i].Max, l_axis);
      l_sweepEntries[i] = new SweepEntry(i, l_minVal, l_maxVal);
    }

    // Sort by minVal
    Array.Sort(l_sweepEntries, (a, b) => a.MinValue.CompareTo(b.MinValue));

    // Sweep and prune: for each entry, check subsequent entries until minVal > current's maxVal.
    // Then verify actual AABB intersection (since projection check is necessary but not sufficient).
    for (int i = 0; i < l_meshCount; i++)
    {
      SweepEntry l_current = l_sweepEntries[i];
      for (int j = i + 1; j < l_meshCount; j++)
      {
        SweepEntry l_other = l_sweepEntries[j];
        // Entries are sorted by min, so every later entry starts even further along the axis and
        // none can overlap. Stopping here is what prunes the search.
        if (l_other.MinValue > l_current.MaxValue)
          break; // No more entries can overlap

        int l_aIdx = l_current.MeshIndex;
        int l_bIdx = l_other.MeshIndex;
        if (l_expanded[l_aIdx].Intersects(l_expanded[l_bIdx]))
        {
          // Add pair with lower index first for consistent ordering
          if (l_aIdx < l_bIdx)
            l_pairs.Add((l_aIdx, l_bIdx));
          else
            l_pairs.Add((l_bIdx, l_aIdx));
        }
      }
    }

    return l_pairs;
  }

  /// <summary>
  /// Selects the axis with the largest overall span across all bounds.
  /// 0 = X, 1 = Y, 2 = Z.
  /// </summary>
  private static int FindBestAxis(Aabb[] bounds)
  {
    float l_minX = float.MaxValue, l_maxX = float.MinValue;
    float l_minY = float.MaxValue, l_maxY = float.MinValue;
    float l_minZ = float.MaxValue, l_maxZ = float.MinValue;

    for (int i = 0; i < bounds.Length; i++)
    {
      Aabb b = bounds[i];
      if (b.Min.X < l_minX) l_minX = b.Min.X;
      if (b.Max.X > l_maxX) l_maxX = b.Max.X;
      if (b.Min.Y < l_minY) l_minY = b.Min.Y;
      if (b.Max.Y > l_maxY) l_maxY = b.Max.Y;
      if (b.Min.Z < l_minZ) l_minZ = b.Min.Z;
      if (b.Max.Z > l_maxZ) l_maxZ = b.Max.Z;
    }

    float l_spanX = l_maxX - l_minX;
    float l_spanY = l_maxY - l_minY;
    float l_spanZ = l_maxZ - l_minZ;

    // Ties prefer X, then Y. Sweeping along the widest axis tends to spread the entries and
    // shorten the inner loop.
    if (l_spanX >= l_spanY && l_spanX >= l_spanZ)
      return 0; // X axis
    if (l_spanY >= l_spanZ)
      return 1; // Y axis
    return 2; // Z axis
  }

  private static float GetAxisValue(Vector3 v, int axis) => axis switch
  {
    0 => v.X,
    1 => v.Y,
    _ => v.Z
  };

  /// <summary>
  /// Internal struct for Sweep-and-Prune sorting.
  /// </summary>
  private readonly struct SweepEntry
  {
    public readonly int MeshIndex;
    public readonly float MinValue;
    public readonly float MaxValue;

    public SweepEntry(int meshIndex, float minValue, float maxValue)
    {
      MeshIndex = meshIndex;
      MinValue = minValue;
      MaxValue = maxValue;
    }
  }
}
