/*
 * Gives ModelFilter a copy of each part with the source's representations added through the
 * POLY_ONLY filter.
 */
using cadex;

namespace GARTATRO.CadExchanger.Visitor
{
	public class PolyFilter : ModelFilter
	{
		protected override ModelData_Part Filter(ModelData_Part p_part)
		{
			var filteredResult = p_part.CopyPart();
			filteredResult.AddFilteredRepresentation(p_part, RepresentationFilter.POLY_ONLY);
			return filteredResult;
		}
	}
}
