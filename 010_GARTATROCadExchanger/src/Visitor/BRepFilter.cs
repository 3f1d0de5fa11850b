using cadex;
using UnityEngine;

namespace GARTATRO.CadExchanger.Visitor
{
    /// <summary>
    /// Model filter that gives each part a polygonal (mesh) representation, meshing its BRep with
    /// the stored parameters when no mesh exists or when forced.
    /// </summary>
    public class BRepFilter : ModelFilter
    {
        private readonly ModelAlgo_BRepMesherParameters m_parameters;
        private readonly bool m_force;

        /// <summary>
        /// When p_force is true, parts that already carry a mesh are re-meshed from their BRep
        /// instead of keeping the existing mesh.
        /// </summary>
        public BRepFilter(ModelAlgo_BRepMesherParameters p_parameters, bool p_force = false)
        {
            m_parameters = p_parameters;
            m_force = p_force;
        }

        protected override ModelData_Part Filter(ModelData_Part p_part)
        {
            if (p_part.BRepRepresentation() == null || p_part.BRepRepresentation().Get() == null)
            {
                // If there is no BRep representation, copy the part without meshing it.
                // This allows the hierarchy to be completed with nodes that will not be meshed later.
                ModelData_Part l_part = p_part.CopyPart();
                // The copy still goes into the hierarchy when no poly representation could be
                // copied; the warning only appears when IsVerbose is set.
                if (!p_part.CopyPolyRepresentation(l_part) && IsVerbose)
                    Debug.LogWarning($"[CADEX] Part {p_part.Name()} has empty representation, generating only node in hierarchy");
                // Return the copy.
                return l_part;
            }

            ModelData_Part l_brepPart;
            // Check whether the mesh is missing in the polygonal model or whether mesh regeneration is being forced.
            if (m_force || p_part.PolyRepresentation(ModelData_RepresentationMask.ModelData_RM_Any) == null)
            {
                // In this case, we need to copy the original part.
                l_brepPart = p_part.CopyPart();
                // Only the BRep is copied onto the working part, so the mesher starts from a part
                // with no existing poly representation.
                l_brepPart.AddFilteredRepresentation(p_part, RepresentationFilter.BREP_ONLY);
                // Once the part is copied, we apply the mesher algorithm and compute the meshed representation.
                ModelAlgo_BRepMesher l_meshFilter = new ModelAlgo_BRepMesher(m_parameters);
                // Meshing runs on the working copy, never on p_part, so the input part is left
                // unchanged.
                l_meshFilter.Compute(l_brepPart);
            }
            // Otherwise, the part already has a suitable mesh.
            else { l_brepPart = p_part; } 

            // The result is always a fresh copy holding only the mesh taken from l_brepPart,
            // whether newly computed or already present.
            ModelData_Part l_result = p_part.CopyPart();
            // If the part has a valid mesh, copy it into the resulting part.
            if (!l_brepPart.CopyPolyRepresentation(l_result) && IsVerbose)
                Debug.LogWarning($"[CADEX] Part {p_part.Name()} has empty representation, generating only node in hierarchy");

            return l_result;
        }
    }
}
