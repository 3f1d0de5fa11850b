using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EvteTix.GeoCore;

namespace EvteTix.Unity
{
    /// <summary>
    /// Reference-equality comparer for GeoMaterial so two distinct material instances never
    /// collide in the async pipeline's material cache, even if their fields appear identical.
    /// </summary>
    internal sealed class GeoMaterialReferenceComparer : IEqualityComparer<GeoMaterial>
    {
        /// <summary>
        /// Stateless singleton; the private constructor forces use of Instance.
        /// </summary>
        internal static readonly GeoMaterialReferenceComparer Instance = new GeoMaterialReferenceComparer();

        private GeoMaterialReferenceComparer() { }

        public bool Equals(GeoMaterial x, GeoMaterial y)
        {
            // Two nulls compare equal, though Dictionary rejects null keys before this is reached.
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(GeoMaterial obj)
        {
            // Identity hash that ignores any GetHashCode override on GeoMaterial, so it stays
            // consistent with ReferenceEquals.
            return RuntimeHelpers.GetHashCode(obj);
        }
    }
}
