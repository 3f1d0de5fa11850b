// GARTATRO.CadExchanger: copies of parts and their representations, and filtering a model,
// used by the model filters (BRepFilter, PolyFilter) and RuntimeCreator.
using System.Collections.Generic;
using cadex;
using GARTATRO.CadExchanger.Visitor;

namespace GARTATRO.CadExchanger
{
    public static class ModelExtensions
    {
        /// <summary>A new part with the same name and properties and no representation.</summary>
        public static ModelData_Part CopyPart(this ModelData_Part p_part)
        {
            var l_copy = new ModelData_Part(p_part.Name());
            l_copy.SetProperties(p_part.Properties());
            return l_copy;
        }

        /// <summary>Adds this part's polygonal representation to p_target; false when it has none.</summary>
        public static bool CopyPolyRepresentation(this ModelData_Part p_part, ModelData_Part p_target)
        {
            var l_poly = p_part.PolyRepresentation(ModelData_RepresentationMask.ModelData_RM_Any);
            if (l_poly == null || l_poly.Get().Size() == 0) return false;
            p_target.AddRepresentation(l_poly);
            return true;
        }

        /// <summary>Adds p_source's representations of the kind p_filter keeps to this part.</summary>
        public static void AddFilteredRepresentation(this ModelData_Part p_part, ModelData_Part p_source, RepresentationFilter p_filter)
        {
            if (p_filter == RepresentationFilter.BREP_ONLY)
            {
                var l_brep = p_source.BRepRepresentation();
                if (l_brep != null) p_part.AddRepresentation(l_brep);
            }
            else p_source.CopyPolyRepresentation(p_part);
        }

        /// <summary>
        /// Runs the filter over the model. Parts under instances are replaced in place by the
        /// filter; root parts are replaced, in order, by the filter's roots.
        /// </summary>
        public static void ApplyFilter(this ModelData_Model p_model, ModelFilter p_filter)
        {
            p_model.Accept(p_filter);
            var l_roots = new List<ModelData_SceneGraphElement>(p_model.Roots());
            int l_next = 0;
            p_model.Clear();
            foreach (var l_root in l_roots)
                p_model.AddRoot(l_root is ModelData_Part && l_next < p_filter.Roots.Count ? p_filter.Roots[l_next++] : l_root);
        }
    }
}
