/*
 * A minimal range type that turns a start and an end Index into an offset and a length for a
 * sequence of a given size, which is what slicing syntax needs.
 */
namespace System
{
    /// <summary>
    /// net48 lacks System.Range; the compiler needs it for slices (<c>span[..n]</c>, <c>array[a..b]</c>).
    /// </summary>
    internal readonly struct Range
    {
        public Index Start { get; }
        public Index End { get; }

        public Range(Index start, Index end)
        {
            Start = start;
            End = end;
        }

        public static Range EndAt(Index end) => new Range(new Index(0), end);

        public (int Offset, int Length) GetOffsetAndLength(int length)
        {
            int l_start = Start.GetOffset(length);
            int l_end = End.GetOffset(length);
            // Casting to uint turns a negative offset into a huge value, so one test rejects both
            // negatives and overruns. With length 10, EndAt(^2) gives (0, 8).
            if ((uint)l_end > (uint)length || (uint)l_start > (uint)l_end) throw new ArgumentOutOfRangeException(nameof(length));
            return (l_start, l_end - l_start);
        }
    }
}
