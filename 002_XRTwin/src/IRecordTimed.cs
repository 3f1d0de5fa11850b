/*
 * Exposes the sample a record starts at, as an int.
 */
namespace XRTwin {

public interface IRecordTimed {
    int                 startSample { get; }
}
}
