namespace EvteTix.MedialAxis
{
    /// <summary>Why a mesh was not accepted as a cable (None when it was).</summary>
    public enum CableRejectionCode
    {
        None = 0,
        NoPositions,
        MultipleCablesDetected,
        DegenerateRadius,
        NoCircularBoundaryLoopsFound,
        LoopOrBranchDetected,
        InsufficientElongation,
        OnlyOneCapFound,
        NoMatchingCapPair,
        AmbiguousCrossSection
    }
}
