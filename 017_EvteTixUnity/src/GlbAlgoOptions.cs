namespace EvteTix.Unity
{
    /// <summary>
    /// Algorithm switches applied to the GeoNode tree before GLB serialization.
    /// All flags default to off.
    /// </summary>
    public sealed class GlbAlgoOptions
    {
        /// <summary>
        /// ApplyAlgorithms runs in a fixed order: merge, dedup, instancing, flatten, small-mesh
        /// removal, regardless of property order.
        /// </summary>
        public bool Dedup { get; set; }

        public bool MergeByMaterials { get; set; }

        public bool InstanceDetection { get; set; }

        public bool SceneFlattener { get; set; }

        public bool SmallMeshRemover { get; set; }

        /// <summary>
        /// Used only when SmallMeshRemover is true; its default is 0.
        /// </summary>
        public float SmallMeshThreshold { get; set; }
    }
}
