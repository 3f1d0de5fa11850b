/*
 * Checks a medial-axis result against its mesh by measuring each vertex's distance to the polyline
 * and counting the vertices within radius plus a tolerance. Validate first rejects non-cable
 * results, polylines with fewer than two points, meshes without positions and a non-positive
 * radius. The inlier fraction alone decides validity; maximum and RMS deviation are only reported.
 * DistanceToPolyline takes the minimum over all segments, each measured by DistanceToSegment.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using EvteTix.GeoCore;

namespace EvteTix.MedialAxis;

/// <summary>
/// On Validate's early returns only IsValid and Reason are set, so the numeric metrics stay at
/// their defaults of zero.
/// </summary>
public class MedialAxisValidation
{
    public bool IsValid { get; init; }
    public double InlierFraction { get; init; }
    public float MaxDeviation { get; init; }
    public float RmsDeviation { get; init; }
    public int VertexCount { get; init; }
    public string Reason { get; init; }
}

public static class CableMedialAxisValidator
{
    // Validates a cable result against its mesh. We check whether the cable actually wraps every surface vertex — if the
    // polyline stops near an end cap, exits the surface, or only sits on one side of the
    // band, the deviation distribution will be biased and the inlier fraction will fail.
    public static MedialAxisValidation Validate(
        GeoMesh p_mesh,
        MedialAxisResult p_result,
        float p_toleranceFactor = 0.2f,
        double p_requiredInlierFraction = 0.95)
    {
        if (p_mesh == null)
            throw new ArgumentNullException(nameof(p_mesh));
        if (p_result == null)
            throw new ArgumentNullException(nameof(p_result));

        if (!p_result.IsCable || p_result.Polyline.Count < 2 || p_mesh.Positions == null)
        {
            return new MedialAxisValidation
            {
                IsValid  = false,
                Reason   = !p_result.IsCable
                    ? "Result is not a cable"
                    : "No polyline or mesh positions to validate"
            };
        }

        float radius = p_result.Diameter * 0.5f;
        if (radius <= 0f)
        {
            return new MedialAxisValidation
            {
                IsValid = false,
                Reason  = "Degenerate radius"
            };
        }

        // Example: Diameter 2 gives radius 1 and, with factor 0.2, tolerance 0.2 and upper 1.2; a
        // vertex 1.15 from the polyline counts as an inlier.
        float tolerance = p_toleranceFactor * radius;
        float upper     = radius + tolerance;

        ReadOnlySpan<Vector3> positions = p_mesh.Positions.AsVector3Span();
        IReadOnlyList<Vector3> polyline  = p_result.Polyline;

        int     insideCount   = 0;
        float   maxDeviation  = 0f;
        double  sumSquaredDev = 0.0;
        int     vertexCount   = positions.Length;

        for (int i = 0; i < vertexCount; i++)
        {
            float distance = DistanceToPolyline(positions[i], polyline);
            // A negative deviation means the vertex lies inside the radius; because maxDeviation
            // starts at 0, only outward deviations affect the max and the RMS.
            float deviation = distance - radius;

            if (distance <= upper)
                ++insideCount;

            if (deviation > maxDeviation)
                maxDeviation = deviation;

            if (deviation > 0f)
                sumSquaredDev += (double)deviation * deviation;
        }

        // A mesh with no vertices gets a fraction of 0, which fails any positive required
        // fraction.
        double inlierFraction = vertexCount > 0 ? (double)insideCount / vertexCount : 0.0;
        // The RMS divides by every vertex, so vertices inside the radius pull it down.
        float  rmsDeviation   = vertexCount > 0 ? (float)Math.Sqrt(sumSquaredDev / vertexCount) : 0f;

        bool isValid = inlierFraction >= p_requiredInlierFraction;

        return new MedialAxisValidation
        {
            IsValid      = isValid,
            InlierFraction = inlierFraction,
            MaxDeviation = maxDeviation,
            RmsDeviation = rmsDeviation,
            VertexCount  = vertexCount,
            Reason       = isValid
                ? null
                : $"Only {inlierFraction:P1} of vertices within radius+tolerance (required {p_requiredInlierFraction:P1})"
        };
    }

    // Returns the shortest distance from a point to any segment in the polyline.
    public static float DistanceToPolyline(Vector3 p_point, IReadOnlyList<Vector3> p_polyline)
    {
        // With fewer than two points this returns float.MaxValue; Validate rules that case out
        // beforehand.
        float best = float.MaxValue;
        for (int i = 0; i + 1 < p_polyline.Count; ++i)
        {
            float d = DistanceToSegment(p_point, p_polyline[i], p_polyline[i + 1]);
            if (d < best)
                best = d;
        }
        return best;
    }

    private static float DistanceToSegment(Vector3 p_point, Vector3 p_a, Vector3 p_b)
    {
        Vector3 ab  = p_b - p_a;
        float   len = ab.LengthSquared();
        // A zero-length segment from a repeated point is measured as point distance, which avoids
        // dividing by a near-zero length.
        if (len < 1e-12f)
            return Vector3.Distance(p_point, p_a);

        float t = Vector3.Dot(p_point - p_a, ab) / len;
        // Clamping keeps the closest point on the segment, e.g. t = 1.4 becomes 1 and maps to p_b.
        t = Math.Clamp(t, 0f, 1f);
        Vector3 closest = p_a + t * ab;
        return Vector3.Distance(p_point, closest);
    }
}
