namespace System
{
    /// <summary>
    /// net48 lacks System.Index; the compiler needs it for the hat operator (<c>span[^1]</c>).
    /// </summary>
    internal readonly struct Index
    {
        private readonly int m_value;

        public Index(int value, bool fromEnd = false)
        {
            if (value < 0) throw new ArgumentOutOfRangeException(nameof(value), "Index must be non-negative.");
            m_value = fromEnd ? ~value : value;
        }

        public int Value => m_value < 0 ? ~m_value : m_value;

        public bool IsFromEnd => m_value < 0;

        public static implicit operator Index(int value) => new Index(value);

        public int GetOffset(int length) => IsFromEnd ? length - Value : Value;
    }
}
