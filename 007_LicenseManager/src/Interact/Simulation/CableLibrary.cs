/*
 * Maps each of nine cable material kinds to a prebuilt Cable.PhysicsMaterial holding three numeric
 * constants, built once when the class is first used.
 */
using System.Collections.Generic;

namespace Interact.Simulation
{
    public static class CableLibrary
    {
        /// <summary>
        /// Each entry passes its own key as the first constructor argument, so a material's type
        /// matches the key it sits under. A lookup for a kind not listed throws
        /// KeyNotFoundException through the indexer, while TryGetValue returns false. The readonly
        /// modifier fixes only the reference, so callers can still add or replace entries.
        /// </summary>
        public static readonly Dictionary<CableMaterialTypes, Cable.PhysicsMaterial> Library = new Dictionary<CableMaterialTypes, Cable.PhysicsMaterial>
        {
            {
                CableMaterialTypes.RUBBER, new Cable.PhysicsMaterial(CableMaterialTypes.RUBBER, 0.05, 0.49990, 1140)
            },
            {
                CableMaterialTypes.BRONZE, new Cable.PhysicsMaterial(CableMaterialTypes.BRONZE, 110, 0.35, 8810)
            },
            {
                CableMaterialTypes.COPPER, new Cable.PhysicsMaterial(CableMaterialTypes.COPPER, 117, 0.33, 8960)
            },
            {
                CableMaterialTypes.STEEL, new Cable.PhysicsMaterial(CableMaterialTypes.STEEL, 200, 0.285, 7750)
            },
            {
                CableMaterialTypes.NYLON, new Cable.PhysicsMaterial(CableMaterialTypes.NYLON, 3, 0.40, 1200)
            },
            {
                CableMaterialTypes.PLASTIC, new Cable.PhysicsMaterial(CableMaterialTypes.PLASTIC, 1.5, 0.30, 1400)
            },
            {
                CableMaterialTypes.ZINC, new Cable.PhysicsMaterial(CableMaterialTypes.ZINC, 90, 0.249, 7130)
            },
            {
                CableMaterialTypes.IRON, new Cable.PhysicsMaterial(CableMaterialTypes.IRON, 208, 0.250, 7850)
            },
            {
                CableMaterialTypes.ALUMINIUM, new Cable.PhysicsMaterial(CableMaterialTypes.ALUMINIUM, 69, 0.246, 2800)
            },

        };
    }


}
