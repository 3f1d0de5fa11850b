/*
 * Tallies the representations of a part that accepts this visitor. Each BRep adds to Stats.BRep
 * and each poly representation adds to Stats.Polygonal. With shape counting on, BRep bodies are
 * added to Stats.Shapes and grouped by body type. With triangle counting on, faces of indexed
 * triangle sets are added to Stats.Triangles. If Report is set, each representation gets an entry,
 * and the counting modes add nested blocks of per-type totals and names. Stats accumulates across
 * calls, and ModelCounter reads it after a part's Accept.
 */
using System.Collections.Generic;
using cadex;

namespace GARTATRO.CadExchanger.Visitor
{
	public class RepresentationCounter : ModelData_Part.VoidRepresentationVisitor
	{
        public GARTATRO.CadEx.Data.Statistics Stats { get; } = new GARTATRO.CadEx.Data.Statistics();
		public bool              IsShapeCounted      { get; }          // Enables shape counting when true.
		public bool              IsTriangleCounted   { get; }          // Enables triangle counting when true.
		public GARTATRO.CadEx.Data.Report?  Report              { get; set; }     // Report the representation structure while visiting, if set.

		public RepresentationCounter(bool p_countShape, bool p_countTriangle)
		{
			IsShapeCounted    = p_countShape;
			IsTriangleCounted = p_countTriangle;
			Report            = null;
		}

		/// <summary>
		/// Applies the visitor to the BRep representation of a part.
		/// </summary>
		public override void Apply(ModelData_BRepRepresentation p_brep)
		{
			// These per-type counts cover only this BRep, unlike Stats.Shapes, which keeps growing
			// across representations.
			int numUndefined  = 0;
			int numAcorn      = 0;
			int numWireframe  = 0;
			int numSheet      = 0;
			int numSolid      = 0;
			if (IsShapeCounted)
			{
				var names = new List<string>();
				ModelData_BodyList? bodies = p_brep.Get();
				if (bodies is not null)
				{
					Stats.Shapes += (int)bodies.Size();
					for (uint i = 0; i < bodies.Size(); ++i)
					{
						ModelData_Body body = bodies.Element(i);
						// A body type outside these five cases still counts in Stats.Shapes but
						// gets no per-type count and no name.
						switch (body.BodyType())
						{
							case ModelData_BodyType.MDATA_BT_UNDEFINED:
								numUndefined++;
								names.Add("Undefined \"" + p_brep.Name(body) + "\"");
								break;
							case ModelData_BodyType.MDATA_BT_ACORN:
								numAcorn++;
								names.Add("Acorn \"" + p_brep.Name(body) + "\"");
								break;
							case ModelData_BodyType.MDATA_BT_WIREFRAME:
								numWireframe++;
								names.Add("Wireframe \"" + p_brep.Name(body) + "\"");
								break;
							case ModelData_BodyType.MDATA_BT_SHEET:
								numSheet++;
								names.Add("Sheet \"" + p_brep.Name(body) + "\"");
								break;
							case ModelData_BodyType.MDATA_BT_SOLID:
								numSolid++;
								names.Add("Solid \"" + p_brep.Name(body) + "\"");
								break;
						}
					}
				}
				// The figure shown is the running Stats.Shapes total, not this BRep's own. For
				// example, a BRep with 3 bodies after one with 2 reports 5 shapes.
				Report?.AddEntry($"| BRep \"{p_brep.Name()}\" ({Stats.Shapes} shapes)");
				Report?.BeginBlock();
				Report?.AddEntry($"{numUndefined} undefined");
				Report?.AddEntry($"{numAcorn} acorn");
				Report?.AddEntry($"{numWireframe} wireframe");
				Report?.AddEntry($"{numSheet} sheet");
				Report?.AddEntry($"{numSolid} solid");
				// A second block nests the body names beneath the type totals.
				Report?.BeginBlock();
				foreach (string name in names)
				{
					Report?.AddEntry(name);
				}
				Report?.EndBlock();
				Report?.EndBlock();
			}
			else
			{
				Report?.AddEntry($"| BRep \"{p_brep.Name()}\"");
			}
			// This is incremented even when shape counting is off or the body list is null.
			Stats.BRep++;
		}

		/// <summary>
		/// Applies the visitor to the tri-mesh representation of a part.
		/// </summary>
		public override void Apply(ModelData_PolyRepresentation p_poly)
		{
			if (IsTriangleCounted)
			{
				var names = new List<string>();
				ModelData_PolyShapeList? shapes = p_poly.Get();
				if (shapes is not null)
				{
					for (uint i = 0; i < shapes.Size(); ++i)
					{
						ModelData_PolyShape shape = shapes.Element(i);
						// Only indexed triangle sets add faces. Any other poly shape is listed by
						// name but adds no triangles.
						if (shape.TypeId() == ModelData_IndexedTriangleSet.GetTypeId())
						{
							ModelData_IndexedTriangleSet triangleSet = ModelData_IndexedTriangleSet.Cast(shape);
							Stats.Triangles += (int)triangleSet.NumberOfFaces();
							names.Add("TriangleSet \"" + shape.Name() + "\"");
						}
						else
						{
							names.Add("Shape \"" + shape.Name() + "\"");
						}
					}
				}
				// Like the BRep line, this shows the cumulative Stats.Triangles, e.g. sets of 100
				// and then 50 faces read 100 and then 150.
				Report?.AddEntry($"| Poly \"{p_poly.Name()}\" ({Stats.Triangles} triangles)");
				Report?.BeginBlock();
				foreach (string name in names)
				{
					Report?.AddEntry(name);
				}
				Report?.EndBlock();
			}
			else
			{
				Report?.AddEntry($"| Poly \"{p_poly.Name()}\"");
			}
			Stats.Polygonal++;
		}
	}
}
