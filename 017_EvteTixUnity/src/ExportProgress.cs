namespace EvteTix.Unity
{
    /// <summary>
    /// Represents export progress percentage.
    /// </summary>
    public struct ExportProgress
    {
        /// <summary>
        /// Normalized progress value in [0, 1].
        /// </summary>
        public float NormalizedProgress { get; set; }
    }
}
