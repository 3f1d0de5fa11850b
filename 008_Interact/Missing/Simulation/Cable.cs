using System;

namespace Interact.Simulation
{
    /// <summary>
    /// Materials a simulated cable can be made of (CableLibrary holds their constants).
    /// </summary>
    public enum CableMaterialTypes
    {
        RUBBER,
        BRONZE,
        COPPER,
        STEEL,
        NYLON,
        PLASTIC,
        ZINC,
        IRON,
        ALUMINIUM
    }

    /// <summary>
    /// A simulated cable; here only its material description.
    /// </summary>
    public class Cable
    {
        /// <summary>
        /// Physical constants of a cable material: Young's modulus in GPa (steel 200), Poisson's
        /// ratio and density in kg/m³.
        /// </summary>
        [Serializable]
        public class PhysicsMaterial
        {
            public CableMaterialTypes Type;
            public double YoungModulus;
            public double PoissonRatio;
            public double Density;

            public PhysicsMaterial(CableMaterialTypes p_type, double p_youngModulus, double p_poissonRatio, double p_density)
            {
                Type = p_type;
                YoungModulus = p_youngModulus;
                PoissonRatio = p_poissonRatio;
                Density = p_density;
            }
        }
    }
}
