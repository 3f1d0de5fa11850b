using System;
using System.Collections.Generic;
using System.Numerics;

namespace EvteTix.MedialAxis;

internal static class GeodesicCenterlineExtractor
{
    // A polyline + radii pair with one centroid per populated geodesic-distance bin.
    internal readonly struct Result
    {
        public List<Vector3> Polyline { get; }
        public List<float> Radii { get; }
        public bool HasUnresolvedBranch { get; }

        internal Result(List<Vector3> p_polyline, List<float> p_radii, bool p_hasUnresolvedBranch)
        {
            Polyline = p_polyline;
            Radii = p_radii;
            HasUnresolvedBranch = p_hasUnresolvedBranch;
        }
    }

    /// <summary>
    /// p_dA and p_dB are geodesic distances per vertex from the two ends, indexed like p_positions;
    /// bins run along p_dA.
    /// </summary>
    internal static Result Extract(
        ReadOnlySpan<Vector3> p_positions,
        float[] p_dA,
        float[] p_dB,
        float p_binWidth,
        int p_minBinPopulation,
        float p_branchDBSeparationFactor)
    {
        if (p_binWidth <= 0f)
            throw new ArgumentException("Bin width must be positive.", nameof(p_binWidth));

        int vertexCount = p_dA.Length;

        float maxDA = 0f;
        for (int v = 0; v < vertexCount; v++)
            maxDA = MathF.Max(maxDA, p_dA[v]);

        // At least one bin, even when every distance is 0.
        int binCount = Math.Max(1, (int)MathF.Ceiling(maxDA / p_binWidth));

        List<int>[] vertsInBin = new List<int>[binCount];
        for (int b = 0; b < binCount; b++)
            vertsInBin[b] = new List<int>();

        for (int v = 0; v < vertexCount; v++)
        {
            int binIdx = (int)(p_dA[v] / p_binWidth);
            if (binIdx < 0) binIdx = 0;
            // Negative or out-of-range bin indices are clamped into range, so a vertex at exactly
            // maxDA lands in the last bin.
            if (binIdx >= binCount) binIdx = binCount - 1;
            vertsInBin[binIdx].Add(v);
        }

        List<Vector3> polyline = new List<Vector3>();
        List<float>   radii    = new List<float>();
        Vector3?      prevCentroid = null;

        for (int b = 0; b < binCount; b++)
        {
            List<int> binVerts = vertsInBin[b];
            // Sparsely filled bins are skipped, leaving gaps in the polyline but no noisy
            // centroids.
            if (binVerts.Count < p_minBinPopulation) continue;

            Vector3 centroid = Centroid(p_positions, binVerts);
            float   r        = MeanDistanceToPoint(p_positions, binVerts, centroid);

            if (TryFindBranchSplit(
                    p_dB, binVerts, r, p_branchDBSeparationFactor, p_minBinPopulation,
                    out List<int> clusterLow, out List<int> clusterHigh))
            {
                // First contact: the surface is already split at its start rather than
                // growing into the branch along the walk. Truncate the polyline here; do not
                // emit bin contents as a single centroid (which would lie between the arms).
                if (prevCentroid == null) return new Result(polyline, radii, p_hasUnresolvedBranch: true);

                Vector3 lowCentroid  = Centroid(p_positions, clusterLow);
                Vector3 highCentroid = Centroid(p_positions, clusterHigh);
                float   distLow      = Vector3.Distance(lowCentroid, prevCentroid.Value);
                float   distHigh     = Vector3.Distance(highCentroid, prevCentroid.Value);

                // When both arms of the split sit within p_branchDBSeparationFactor radii of
                // prevCentroid, neither extends past the cable's surface — the split is
                // splitter bisection, not a T-branch. Truncate the polyline here.
                if (MathF.Max(distLow, distHigh) < p_branchDBSeparationFactor * r)
                    return new Result(polyline, radii, p_hasUnresolvedBranch: true);

                // Keeps the arm nearer the previous centroid, so the centerline continues and does
                // not jump into the branch.
                List<int> keep  = distLow <= distHigh ? clusterLow : clusterHigh;
                centroid = Centroid(p_positions, keep);
                r        = MeanDistanceToPoint(p_positions, keep, centroid);
            }

            polyline.Add(centroid);
            radii.Add(r);
            prevCentroid = centroid;
        }

        return new Result(polyline, radii, p_hasUnresolvedBranch: false);
    }

    // Returns true if the sorted dB sequence has a clearly wide internal gap (i.e., the
    // bin actually contains two disjoint populations separated by more than
    // p_branchDBSeparationFactor radii). On success, populates the two index clusters.
    private static bool TryFindBranchSplit(
        float[] p_dB,
        List<int> p_verts,
        float p_radius,
        float p_branchDBSeparationFactor,
        int p_minBinPopulation,
        out List<int> p_clusterLow,
        out List<int> p_clusterHigh)
    {
        p_clusterLow  = null;
        p_clusterHigh = null;

        // Sorts the caller's bin list in place; the cluster lists returned later are ranges of
        // this sorted list.
        InsertionSortByValue(p_verts, p_dB);

        int   splitIdx = -1;
        float maxGap   = 0f;
        for (int k = 1; k < p_verts.Count; k++)
        {
            float gap = p_dB[p_verts[k]] - p_dB[p_verts[k - 1]];
            if (gap > maxGap)
            {
                maxGap   = gap;
                splitIdx = k;
            }
        }

        // The single largest gap in dB is the only split candidate, and it must exceed the factor
        // times the radius.
        if (splitIdx < 0 || maxGap <= p_branchDBSeparationFactor* p_radius)
            return false;

        List<int> lo = p_verts.GetRange(0, splitIdx);
        List<int> hi = p_verts.GetRange(splitIdx, p_verts.Count - splitIdx);
        // Both sides must hold at least the minimum bin population, so a few outlying vertices
        // cannot form a branch.
        if (lo.Count < p_minBinPopulation || hi.Count < p_minBinPopulation)
            return false;

        p_clusterLow  = lo;
        p_clusterHigh = hi;
        return true;
    }

    private static void InsertionSortByValue(List<int> p_indices, float[] p_values)
    {
        for (int i = 1; i < p_indices.Count; i++)
        {
            int   cur    = p_indices[i];
            float curVal = p_values[cur];
            int   j      = i - 1;
            while (j >= 0 && p_values[p_indices[j]] > curVal)
            {
                p_indices[j + 1] = p_indices[j];
                j--;
            }
            p_indices[j + 1] = cur;
        }
    }

    private static Vector3 Centroid(
        ReadOnlySpan<Vector3> p_positions, List<int> p_verts)
    {
        Vector3 sum = Vector3.Zero;
        foreach (int v in p_verts)
            sum += p_positions[v];
        // Divides by the count; callers pass only non-empty lists, since bins must meet the
        // minimum population first.
        return sum / p_verts.Count;
    }

    // How far the bin's vertices typically lie from p_point — the transverse
    // spread there, which scales with the tube diameter like a cap circle's radius.
    private static float MeanDistanceToPoint(
        ReadOnlySpan<Vector3> p_positions, List<int> p_verts, Vector3 p_point)
    {
        float sum = 0f;
        foreach (int v in p_verts)
            sum += Vector3.Distance(p_positions[v], p_point);
        return sum / p_verts.Count;
    }
}
