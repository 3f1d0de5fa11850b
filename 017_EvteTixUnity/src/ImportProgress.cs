using UnityEngine;
using EvteTix.GeoCore;

namespace EvteTix.Unity
{
    /// <summary>
    /// Represents progress during GLB import to Unity.
    /// </summary>
    public struct ImportProgress
    {
        /// <summary>
        /// Gets or sets normalized total progress across all stages (0.0 to 1.0).
        /// </summary>
        public float NormalizedProgress { get; set; }
    }
}
