using System.Collections.Generic;
using EvteTix.CircleFitting;

namespace EvteTix.MedialAxis;

/// <summary>
/// Result envelope for medial-axis cable cap estimation.
/// Carries matched start/end caps plus measured diameter and candidate set.
/// </summary>
public class CableCapResult
{
    /// <summary>True when both start and end medial-axis candidates were found and paired.</summary>
    public bool HasMatchingCaps { get; init; }

    /// <summary>Resolved start cap circle.</summary>
    public Shape StartCap { get; init; }

    /// <summary>Resolved end cap circle.</summary>
    public Shape EndCap { get; init; }

    /// <summary>Measured cable diameter.</summary>
    public float Diameter { get; init; }

    /// <summary>Classification of rejection reason.</summary>
    public CableRejectionCode RejectionCode { get; init; }

    /// <summary>Human-readable rejection reason.</summary>
    public string RejectionReason { get; init; }

    /// <summary>All circles discovered by the fitter.</summary>
    public List<Shape> AllCircles { get; init; } = new List<Shape>();
}
