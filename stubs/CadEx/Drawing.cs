// Stand-in for the CAD Exchanger SDK's drawing API (cadex.ModelData_Drawing*): types and the
// members 010 calls. The stand-in's readers produce no drawings (ModelData_Model.Drawing() is
// null), so these only hold what is put in them.
using System;
using System.Collections.Generic;

namespace cadex
{
    /// <summary>
    /// Plain data holders for 2D drawings: layers hold elements and sheets hold views. Each element
    /// passes itself to the matching Apply overload of a visitor through Accept, so a walker can
    /// branch on element kind without casts. TypeId gives each class a fixed number from 1 to 16
    /// for the same purpose.
    /// </summary>
    public class ModelData_Point2d
    {
        private readonly double m_x, m_y;
        public ModelData_Point2d(double p_x, double p_y) { m_x = p_x; m_y = p_y; }
        public double X() => m_x;
        public double Y() => m_y;
    }

    public enum ModelData_CurveType { ModelData_CT_Undefined, ModelData_CT_Line, ModelData_CT_Circle, ModelData_CT_Ellipse, ModelData_CT_Hyperbola, ModelData_CT_Parabola, ModelData_CT_Bezier, ModelData_CT_BSpline, ModelData_CT_Offset, ModelData_CT_Trimmed }

    /// <summary>A 2D line segment from start to end over u in [0, 1].</summary>
    public class ModelData_Curve2d
    {
        private readonly ModelData_Point2d m_start, m_end;
        /// <summary>
        /// Every curve here reports itself as a line, and Value interpolates straight between two
        /// points, unlike the SDK, where a curve reports its own kind, such as circle or B-spline.
        /// </summary>
        public ModelData_CurveType Type() => ModelData_CurveType.ModelData_CT_Line;
        public double UMin() => 0;
        public double UMax() => 1;
        public ModelData_Point2d Value(double p_u) => new ModelData_Point2d(m_start.X() + (m_end.X() - m_start.X()) * p_u, m_start.Y() + (m_end.Y() - m_start.Y()) * p_u);
        public double Curvature(double p_u) => 0;
    }

    public class ModelData_Color
    {
        private readonly float m_r, m_g, m_b, m_a;
        public ModelData_Color(float p_r, float p_g, float p_b, float p_a = 1f) { m_r = p_r; m_g = p_g; m_b = p_b; m_a = p_a; }
        public float R() => m_r;
        public float G() => m_g;
        public float B() => m_b;
        public float A() => m_a;
    }

    public class ModelData_ColorObject
    {
        private readonly ModelData_Color m_color;
        public ModelData_ColorObject(ModelData_Color p_color) { m_color = p_color; }
        public ModelData_Color Value() => m_color;
    }

    public class ModelData_Appearance
    {
        private readonly ModelData_ColorObject m_color;
        public ModelData_Appearance(ModelData_Color p_color) { m_color = new ModelData_ColorObject(p_color); }
        public ModelData_ColorObject GenericColor() => m_color;
    }

    public class ModelData_TextProperties
    {
        public enum JustificationType { JustificationType_TopLeft, JustificationType_TopCenter, JustificationType_TopRight, JustificationType_MiddleLeft, JustificationType_MiddleCenter, JustificationType_MiddleRight, JustificationType_BottomLeft, JustificationType_BottomCenter, JustificationType_BottomRight }
        /// <summary>
        /// Justification and Rotation are fixed here at bottom-left and zero, whatever the drawing
        /// held; the SDK returns the values stored on the text.
        /// </summary>
        public JustificationType Justification() => JustificationType.JustificationType_BottomLeft;
        public double Rotation() => 0;
    }

    public class ModelData_DrawingHatchDefinitionLine
    {
        public double Angle() => 0;
        public ModelData_Point2d Offset() => new ModelData_Point2d(0, 0);
    }

    public abstract class ModelData_DrawingElement : ModelData_BaseObject
    {
        public abstract int TypeId();
        internal abstract void Accept(ModelData_DrawingElementVoidVisitor p_visitor);
    }

    public abstract class ModelData_DrawingElementVoidVisitor
    {
        public virtual void Apply(ModelData_DrawingAngularDimension p_element) { }
        public virtual void Apply(ModelData_DrawingArcLengthDimension p_element) { }
        public virtual void Apply(ModelData_DrawingBandContour p_element) { }
        public virtual void Apply(ModelData_DrawingCurveSet p_element) { }
        public virtual void Apply(ModelData_DrawingDatum p_element) { }
        public virtual void Apply(ModelData_DrawingDiametricDimension p_element) { }
        public virtual void Apply(ModelData_DrawingFeatureControlFrame p_element) { }
        public virtual void Apply(ModelData_DrawingHatch p_element) { }
        public virtual void Apply(ModelData_DrawingLeader p_element) { }
        public virtual void Apply(ModelData_DrawingLinearDimension p_element) { }
        public virtual void Apply(ModelData_DrawingPiecewiseContour p_element) { }
        public virtual void Apply(ModelData_DrawingPointSet p_element) { }
        public virtual void Apply(ModelData_DrawingRadialDimension p_element) { }
        public virtual void Apply(ModelData_DrawingSurfaceFinish p_element) { }
        public virtual void Apply(ModelData_DrawingTable p_element) { }
        public virtual void Apply(ModelData_DrawingText p_element) { }
    }

    public class ModelData_DrawingAngularDimension : ModelData_DrawingElement
    {
        public static int GetTypeId() => 1;
        public override int TypeId() => GetTypeId();
        internal override void Accept(ModelData_DrawingElementVoidVisitor p_visitor) => p_visitor.Apply(this);

    }
    public class ModelData_DrawingArcLengthDimension : ModelData_DrawingElement
    {
        public static int GetTypeId() => 2;
        public override int TypeId() => GetTypeId();
        internal override void Accept(ModelData_DrawingElementVoidVisitor p_visitor) => p_visitor.Apply(this);

    }
    public class ModelData_DrawingBandContour : ModelData_DrawingElement
    {
        public static int GetTypeId() => 3;
        public override int TypeId() => GetTypeId();
        internal override void Accept(ModelData_DrawingElementVoidVisitor p_visitor) => p_visitor.Apply(this);
        internal readonly List<ModelData_Curve2d> Curves = new List<ModelData_Curve2d>();
        public uint NumberOfCurves() => (uint)Curves.Count;
        public ModelData_Curve2d Curve(uint p_index) => Curves[(int)p_index];
        /// <summary>
        /// Always reports an open contour in this stub, whatever curves it holds.
        /// </summary>
        public bool IsClosed() => false;
    }
    public class ModelData_DrawingCurveSet : ModelData_DrawingElement
    {
        public static int GetTypeId() => 4;
        public override int TypeId() => GetTypeId();
        internal override void Accept(ModelData_DrawingElementVoidVisitor p_visitor) => p_visitor.Apply(this);
        internal readonly List<ModelData_Curve2d> Curves = new List<ModelData_Curve2d>();
        public uint NumberOfCurves() => (uint)Curves.Count;
        public ModelData_Curve2d Curve(uint p_index) => Curves[(int)p_index];
    }
    public class ModelData_DrawingDatum : ModelData_DrawingElement
    {
        public static int GetTypeId() => 5;
        public override int TypeId() => GetTypeId();
        internal override void Accept(ModelData_DrawingElementVoidVisitor p_visitor) => p_visitor.Apply(this);

    }
    public class ModelData_DrawingDiametricDimension : ModelData_DrawingElement
    {
        public static int GetTypeId() => 6;
        public override int TypeId() => GetTypeId();
        internal override void Accept(ModelData_DrawingElementVoidVisitor p_visitor) => p_visitor.Apply(this);

    }
    public class ModelData_DrawingFeatureControlFrame : ModelData_DrawingElement
    {
        public static int GetTypeId() => 7;
        public override int TypeId() => GetTypeId();
        internal override void Accept(ModelData_DrawingElementVoidVisitor p_visitor) => p_visitor.Apply(this);

    }
    public class ModelData_DrawingHatch : ModelData_DrawingElement
    {
        public static int GetTypeId() => 8;
        public override int TypeId() => GetTypeId();
        internal override void Accept(ModelData_DrawingElementVoidVisitor p_visitor) => p_visitor.Apply(this);
        public enum ContourType { ContourType_ExternalBoundary, ContourType_Outermost, ContourType_Default }
        public enum PatternType { PatternType_Solid, PatternType_Predefined, PatternType_UserDefined, PatternType_Custom }
        internal readonly List<ModelData_DrawingPiecewiseContour> Contours = new List<ModelData_DrawingPiecewiseContour>();
        public uint NumberOfContours() => (uint)Contours.Count;
        public ModelData_DrawingPiecewiseContour Contour(uint p_index) => Contours[(int)p_index];
        /// <summary>
        /// The contour kind here comes from the index alone: index 0 is the external boundary, and
        /// every other index is the default kind.
        /// </summary>
        public ContourType TypeOfContour(uint p_index) => p_index == 0 ? ContourType.ContourType_ExternalBoundary : ContourType.ContourType_Default;
        public PatternType Pattern() => PatternType.PatternType_Solid;
        /// <summary>
        /// No definition lines exist here, so DefinitionLine throws for any index, even 0.
        /// </summary>
        public uint NumberOfDefenitionLines() => 0;
        public ModelData_DrawingHatchDefinitionLine DefinitionLine(uint p_index) => throw new IndexOutOfRangeException();
        public double Scale() => 1;
        public double Angle() => 0;
    }
    public class ModelData_DrawingLeader : ModelData_DrawingElement
    {
        public static int GetTypeId() => 9;
        public override int TypeId() => GetTypeId();
        internal override void Accept(ModelData_DrawingElementVoidVisitor p_visitor) => p_visitor.Apply(this);

    }
    public class ModelData_DrawingLinearDimension : ModelData_DrawingElement
    {
        public static int GetTypeId() => 10;
        public override int TypeId() => GetTypeId();
        internal override void Accept(ModelData_DrawingElementVoidVisitor p_visitor) => p_visitor.Apply(this);

    }
    public class ModelData_DrawingPiecewiseContour : ModelData_DrawingElement
    {
        public static int GetTypeId() => 11;
        public override int TypeId() => GetTypeId();
        internal override void Accept(ModelData_DrawingElementVoidVisitor p_visitor) => p_visitor.Apply(this);
        internal readonly List<ModelData_Curve2d> Curves = new List<ModelData_Curve2d>();
        public uint NumberOfCurves() => (uint)Curves.Count;
        public ModelData_Curve2d Curve(uint p_index) => Curves[(int)p_index];
        public bool IsClosed() => false;
    }
    public class ModelData_DrawingPointSet : ModelData_DrawingElement
    {
        public static int GetTypeId() => 12;
        public override int TypeId() => GetTypeId();
        internal override void Accept(ModelData_DrawingElementVoidVisitor p_visitor) => p_visitor.Apply(this);
        internal readonly List<ModelData_Point2d> Points = new List<ModelData_Point2d>();
        public uint NumberOfPoints() => (uint)Points.Count;
        public ModelData_Point2d Point(uint p_index) => Points[(int)p_index];
    }
    public class ModelData_DrawingRadialDimension : ModelData_DrawingElement
    {
        public static int GetTypeId() => 13;
        public override int TypeId() => GetTypeId();
        internal override void Accept(ModelData_DrawingElementVoidVisitor p_visitor) => p_visitor.Apply(this);

    }
    public class ModelData_DrawingSurfaceFinish : ModelData_DrawingElement
    {
        public static int GetTypeId() => 14;
        public override int TypeId() => GetTypeId();
        internal override void Accept(ModelData_DrawingElementVoidVisitor p_visitor) => p_visitor.Apply(this);

    }
    public class ModelData_DrawingTable : ModelData_DrawingElement
    {
        public static int GetTypeId() => 15;
        public override int TypeId() => GetTypeId();
        internal override void Accept(ModelData_DrawingElementVoidVisitor p_visitor) => p_visitor.Apply(this);

    }
    public class ModelData_DrawingText : ModelData_DrawingElement
    {
        public static int GetTypeId() => 16;
        public override int TypeId() => GetTypeId();
        internal override void Accept(ModelData_DrawingElementVoidVisitor p_visitor) => p_visitor.Apply(this);
        /// <summary>
        /// The text is the element's name here, so it reads back whatever SetName stored, which is
        /// empty by default.
        /// </summary>
        public Base_UTF16String Text() => Name();
        public ModelData_Point2d TextOrigin() => new ModelData_Point2d(0, 0);
        public ModelData_TextProperties TextProperties() => new ModelData_TextProperties();
        public double FontSize() => 1;
    }

    public class ModelData_DrawingLayer : ModelData_BaseObject
    {
        internal readonly List<ModelData_DrawingElement> Elements = new List<ModelData_DrawingElement>();
        /// <summary>
        /// Each call builds a new opaque black appearance and ignores the layer itself.
        /// </summary>
        public ModelData_Appearance Appearance() => new ModelData_Appearance(new ModelData_Color(0, 0, 0));
        public void Accept(ModelData_DrawingElementVoidVisitor p_visitor) { foreach (var l_element in Elements) l_element.Accept(p_visitor); }
    }

    public class ModelData_DrawingView
    {
        /// <summary>
        /// Always null in this stub, for every element.
        /// </summary>
        public ModelData_Appearance ElementAppearance(ModelData_DrawingElement p_element) => null;
    }

    /// <summary>Forward iteration over a list, as the SDK's iterators do.</summary>
    public class ModelData_Iterator<T>
    {
        private readonly IList<T> m_items;
        private int m_index;
        protected ModelData_Iterator(IList<T> p_items) { m_items = p_items; }
        public bool HasNext() => m_index < m_items.Count;
        public T Next() => m_items[m_index++];
    }

    public class ModelData_DrawingSheet
    {
        internal readonly List<ModelData_DrawingView> Views = new List<ModelData_DrawingView>();
        public class ViewIterator : ModelData_Iterator<ModelData_DrawingView> { public ViewIterator(ModelData_DrawingSheet p_sheet) : base(p_sheet.Views) { } }
    }

    public class ModelData_Drawing
    {
        internal readonly List<ModelData_DrawingLayer> Layers = new List<ModelData_DrawingLayer>();
        internal readonly List<ModelData_DrawingSheet> Sheets = new List<ModelData_DrawingSheet>();
        public uint NumberOfLayers() => (uint)Layers.Count;
        public class LayerIterator : ModelData_Iterator<ModelData_DrawingLayer> { public LayerIterator(ModelData_Drawing p_drawing) : base(p_drawing.Layers) { } }
        public class SheetIterator : ModelData_Iterator<ModelData_DrawingSheet> { public SheetIterator(ModelData_Drawing p_drawing) : base(p_drawing.Sheets) { } }
    }
}
