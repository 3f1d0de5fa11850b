/*
 * Tallies the drawing elements of a view by kind, along with the 2D curves and points they hold,
 * then renders the tallies as a text report. Each Apply overload receives one visited element and
 * adds one to that element's type-id bucket through CountElement. For curve sets, piecewise
 * contours and band contours it also passes every curve to CountCurve2d, and point sets add their
 * point count instead. The counters live on the instance and only grow, so one instance should
 * visit the elements meant for a single report, and Report is read after visiting ends.
 */
using System.Collections.Generic;
using cadex;
using System.Text;
using System;

namespace GARTATRO.CadExchanger.Visitor
{
    public class DrawingCounter : ModelData_DrawingElementVoidVisitor
    {
        // We memorized the number of different types of drawing element.
        readonly Dictionary<int, int> m_drawingElementsNumber = new Dictionary<int, int>();
        // We memorized the number of different types of 2D curve.
        readonly Dictionary<ModelData_CurveType, int> m_curves2DNumber = new Dictionary<ModelData_CurveType, int>();
        /// <summary>
        /// Total points across all visited point sets, not the number of point sets; it stays zero,
        /// and is then left out of the report, when no point set was visited or the sets were
        /// empty.
        /// </summary>
        uint m_point2DNumber = 0;


        public override void Apply(ModelData_DrawingAngularDimension p_element)
        {
            CountElement(p_element);
        }

        public override void Apply(ModelData_DrawingCurveSet p_element)
        {
            CountElement(p_element);

            // Curves are fetched by zero-based index up to NumberOfCurves; a curve set holding two
            // lines and a circle adds one to the curve set bucket, two to Lines and one to
            // Circles.
            for (uint i = 0; i < p_element.NumberOfCurves(); i++)
            {
                ModelData_Curve2d curve = p_element.Curve(i);
                CountCurve2d(curve);
            }
        }
        public override void Apply(ModelData_DrawingDiametricDimension p_element)
        {
            CountElement(p_element);
        }
        public override void Apply(ModelData_DrawingHatch p_element)
        {
            CountElement(p_element);
        }
        public override void Apply(ModelData_DrawingLinearDimension p_element)
        {
            CountElement(p_element);
        }
        public override void Apply(ModelData_DrawingPiecewiseContour p_element)
        {
            CountElement(p_element);

            for (uint i = 0; i < p_element.NumberOfCurves(); i++)
            {
                ModelData_Curve2d curve = p_element.Curve(i);
                CountCurve2d(curve);
            }
        }
        public override void Apply(ModelData_DrawingBandContour p_element)
        {
            CountElement(p_element);

            for (uint i = 0; i < p_element.NumberOfCurves(); i++)
            {
                ModelData_Curve2d curve = p_element.Curve(i);
                CountCurve2d(curve);
            }
        }
        public override void Apply(ModelData_DrawingPointSet p_element)
        {
            CountElement(p_element);
            // Adds the point count rather than one, so two point sets of 4 and 6 points give 10
            // here while the Point Sets entry reads 2.
            m_point2DNumber += p_element.NumberOfPoints();
        }
        public override void Apply(ModelData_DrawingRadialDimension p_element)
        {
            CountElement(p_element);
        }
        public override void Apply(ModelData_DrawingText p_element)
        {
            CountElement(p_element);
        }

        public string Report()
        {
            var l_counterResultsBuilder = new StringBuilder();
            l_counterResultsBuilder.AppendLine("--- Drawing Elements in the model view: ---");

            // Results sorted by drawing element type
            foreach (var pair in m_drawingElementsNumber)
            {
                // The integer key is turned back into a label here; a type id that matches none of
                // the known drawing classes prints as Undefined elements.
                l_counterResultsBuilder.AppendLine($"[{GetDrawingElementString(pair.Key)}] : {pair.Value}");
            }

            l_counterResultsBuilder.AppendLine("--- 2D Geometry in the model view: ---");

            if (m_point2DNumber != 0)
                l_counterResultsBuilder.AppendLine($"Points: " + m_point2DNumber.ToString());

            // Results sorted by 2D curve type
            foreach (var pair in m_curves2DNumber)
            {
                // Curve kinds outside the nine mapped in GetStringType print as Undefined, and
                // several such kinds each produce their own Undefined line, since the key stays
                // the enum value.
                l_counterResultsBuilder.AppendLine($"[{GetStringType(pair.Key)}] : {pair.Value}");
            }

            // Displays results
            return l_counterResultsBuilder.ToString();
        }

        /// <summary>
        /// Keys on the numeric id from TypeId rather than the managed class, so the buckets line up
        /// with the GetTypeId values that GetDrawingElementString compares against; the first
        /// sighting of a type inserts 1 and later ones increment.
        /// </summary>
        void CountElement(ModelData_DrawingElement p_element)
        {
            int l_drawingElement_Type = p_element.TypeId();

            if (!m_drawingElementsNumber.ContainsKey(l_drawingElement_Type))
            {
                m_drawingElementsNumber.Add(l_drawingElement_Type, 1);
            }
            else
            {
                m_drawingElementsNumber[l_drawingElement_Type]++;
            }
        }

        /// <summary>
        /// Same insert-then-increment tally as CountElement, keyed by the curve's Type enum value.
        /// </summary>
        void CountCurve2d(ModelData_Curve2d p_curve)
        {
            ModelData_CurveType l_element_type = p_curve.Type();

            if (!m_curves2DNumber.ContainsKey(l_element_type))
            {
                m_curves2DNumber.Add(l_element_type, 1);
            }
            else
            {
                m_curves2DNumber[l_element_type]++;
            }
        }

        public static string GetDrawingName(ModelData_BaseObject p_object)
        {
            // A name that reports itself empty yields the placeholder Unnamed instead of an empty
            // string.
            if (p_object.Name().IsEmpty())
                return "Unnamed";

            return p_object.Name().ToString();
        }

        static string GetStringType(ModelData_CurveType p_type)
        {
            switch (p_type)
            {
                case ModelData_CurveType.ModelData_CT_Line:
                    return "Lines";
                case ModelData_CurveType.ModelData_CT_Circle:
                    return "Circles";
                case ModelData_CurveType.ModelData_CT_Ellipse:
                    return "Ellipses";
                case ModelData_CurveType.ModelData_CT_Hyperbola:
                    return "Hyperbolas";
                case ModelData_CurveType.ModelData_CT_Parabola:
                    return "Parabolas";
                case ModelData_CurveType.ModelData_CT_Bezier:
                    return "Bezier Curves";
                case ModelData_CurveType.ModelData_CT_BSpline:
                    return "BSpline Curves";
                case ModelData_CurveType.ModelData_CT_Offset:
                    return "Offset Curves";
                case ModelData_CurveType.ModelData_CT_Trimmed:
                    return "Trimmed Curves";
                default:
                    return "Undefined";
            }
        }
        /// <summary>
        /// Maps a type id stored by CountElement to a plural label by testing each of the ten known
        /// drawing classes in turn.
        /// </summary>
        static string GetDrawingElementString(int p_type)
        {
            if (p_type == ModelData_DrawingAngularDimension.GetTypeId()) return "Angular Dimensions";
            else if (p_type == ModelData_DrawingDiametricDimension.GetTypeId()) return "Diametric Dimensions";
            else if (p_type == ModelData_DrawingHatch.GetTypeId()) return "Hatches";
            else if (p_type == ModelData_DrawingLinearDimension.GetTypeId()) return "Linear Dimensions";
            else if (p_type == ModelData_DrawingPiecewiseContour.GetTypeId()) return "Piecewise Contours";
            else if (p_type == ModelData_DrawingBandContour.GetTypeId()) return "Band Contours";
            else if (p_type == ModelData_DrawingPointSet.GetTypeId()) return "Point Sets";
            else if (p_type == ModelData_DrawingRadialDimension.GetTypeId()) return "Radial Dimensions";
            else if (p_type == ModelData_DrawingText.GetTypeId()) return "Texts";
            else if (p_type == ModelData_DrawingCurveSet.GetTypeId()) return "Curve Sets";
            else return "Undefined elements";
        }
    }
}
