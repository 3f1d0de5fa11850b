using cadex;

namespace GARTATRO.CadExchanger.Visitor
{
    /// <summary>
    /// Checks whether every visited part together holds triangles but no BRep shapes.
    /// </summary>
    public class PolyValidator : ModelData_Model.VoidElementVisitor
	{
		public PolyValidator() : base()
		{
			// One validator is shared across all parts, so its flags accumulate over the whole
			// model.
			m_validator = new RepresentationValidator();
		}

		public override void Apply(ModelData_Part p_part)
		{
			p_part.Accept(m_validator);
		}

		public bool Result()
		{
			// True only when no BRep was seen and at least one poly representation was; an empty
			// model gives false.
			return !m_validator.HasShape && m_validator.HasTriangle;
		}

		private class RepresentationValidator : ModelData_Part.VoidRepresentationVisitor
		{
			internal bool HasShape    { get; private set; }   // This flag is set when the visitor finds at least one shape representation.
			internal bool HasTriangle { get; private set; }   // This flag is set when the visitor finds at least one tri-mesh representation.

			public RepresentationValidator() : base()
			{
				HasShape    = false;
				HasTriangle = false;
			}

			public override void Apply(ModelData_BRepRepresentation p_brep)
			{
				HasShape = true;
			}

			public override void Apply(ModelData_PolyRepresentation p_poly)
			{
				HasTriangle = true;
			}
		}

		private readonly RepresentationValidator m_validator; // This visitor examines all representations of the given part.
	}
}
