/*
 * Walks a model through the visitor callbacks, counting assemblies, instances and parts, and can
 * write an indented outline of the structure into Report. Each entered assembly or instance adds
 * an entry and opens a block that the matching leave call closes, so report nesting follows model
 * nesting. For each part, when Report is set, a RepresentationCounter tallies its representations.
 * Its figures are added into Stats and its own report is merged beneath the part entry.
 * ModelFilter.SetProgressRange reads only the Parts count.
 */
using cadex;

namespace GARTATRO.CadExchanger.Visitor
{
	public class ModelCounter : ModelData_Model.VoidElementVisitor
	{
        public int              Assemblies { get; private set; }           // The number of assemblies in the model.
		public int              Parts      { get; private set; }           // The number of parts in the model.
		public int              Instances  { get; private set; }           // The number of instances in the model.
		public GARTATRO.CadEx.Data.Statistics Stats { get; }                     // Representation statistics for parts in the model.
		public GARTATRO.CadEx.Data.Report?    Report { get; set; }      			   // Model structure will be written to this report during traversal.

		public ModelCounter() : base()
		{
			Assemblies = 0;
			Parts      = 0;
			Instances  = 0;
			Stats      = new GARTATRO.CadEx.Data.Statistics();
			Report     = null;
		}

		public override bool VisitEnter(ModelData_Assembly p_assembly)
		{
			Report?.AddEntry($"Assembly \"{((ModelData_BaseObject)p_assembly).Name()}\"");
			Report?.BeginBlock();
			Assemblies++;
			return base.VisitEnter(p_assembly);
		}

		public override void VisitLeave(ModelData_Assembly p_assembly)
		{
			base.VisitLeave(p_assembly);
			Report?.EndBlock();
		}

		public override bool VisitEnter(ModelData_Instance p_instance)
		{
			Report?.AddEntry($"Instance \"{((ModelData_BaseObject)p_instance).Name()}\"");
			Report?.BeginBlock();
			Instances++;
			return base.VisitEnter(p_instance);
		}

		public override void VisitLeave(ModelData_Instance p_instance)
		{
			base.VisitLeave(p_instance);
			Report?.EndBlock();
		}

		/// <summary>
		/// Stats grows only while Report is non-null, because the representation counter runs only
		/// then. Parts is incremented on every call either way.
		/// </summary>
		public override void Apply(ModelData_Part p_part)
		{
			if (Report != null)
			{
				var visitor = new RepresentationCounter(true, true) { Report = new GARTATRO.CadEx.Data.Report() };
				p_part.Accept(visitor);
				// The total adds BRep and polygonal counts, e.g. 1 BRep plus 2 poly
				// representations gives "3 representations".
				Report.AddEntry($"-Part \"{((ModelData_BaseObject)p_part).Name()}\" has {visitor.Stats.BRep + visitor.Stats.Polygonal} representations");
                Report.BeginBlock();
				Report.MergeReport(visitor.Report);
				Report.EndBlock();
				Stats.BRep       += visitor.Stats.BRep;
				Stats.Polygonal  += visitor.Stats.Polygonal;
				Stats.Shapes     += visitor.Stats.Shapes;
				Stats.Triangles  += visitor.Stats.Triangles;
			}
			Parts++;
		}
	}
}
