// Stand-in for the CAD Exchanger SDK's model (cadex.ModelData_*): an in-memory scene graph of
// assemblies, instances and parts, their BRep and polygonal representations, property tables,
// the visitors that walk them and the BRep mesher (which has no BRep to mesh here).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace cadex
{
    /// <summary>
    /// Holds a tree of named scene elements in memory, whose roots are parts, assemblies or
    /// instances. ModelData_Model.Accept walks them depth first: it hands each part to Apply and
    /// brackets assemblies and instances with VisitEnter and VisitLeave. A false VisitEnter skips
    /// the children but still calls VisitLeave.
    /// </summary>
    public class ModelData_BaseObject
    {
        private Base_UTF16String m_name = new Base_UTF16String(string.Empty);
        public Base_UTF16String Name() => m_name;
        public void SetName(Base_UTF16String p_name) { m_name = p_name; }
    }

    public class ModelData_SceneGraphElement : ModelData_BaseObject
    {
        private ModelData_PropertyTable m_properties;
        public ModelData_PropertyTable Properties() => m_properties;
        public void SetProperties(ModelData_PropertyTable p_properties) { m_properties = p_properties; }
    }

    public enum ModelData_RepresentationMask { ModelData_RM_BRep = 1, ModelData_RM_Poly = 2, ModelData_RM_Any = 3 }

    public abstract class ModelData_Representation : ModelData_BaseObject { }

    public enum ModelData_BodyType { MDATA_BT_UNDEFINED, MDATA_BT_ACORN, MDATA_BT_WIREFRAME, MDATA_BT_SHEET, MDATA_BT_SOLID }

    public class ModelData_Body : ModelData_BaseObject
    {
        private readonly ModelData_BodyType m_type;
        /// <summary>
        /// Always MDATA_BT_UNDEFINED here, since nothing in this stub sets the body's type.
        /// </summary>
        public ModelData_BodyType BodyType() => m_type;
    }

    public class ModelData_BodyList
    {
        internal readonly List<ModelData_Body> Items = new List<ModelData_Body>();
        public uint Size() => (uint)Items.Count;
        public ModelData_Body Element(uint p_index) => Items[(int)p_index];
    }

    public class ModelData_BRepRepresentation : ModelData_Representation
    {
        private readonly ModelData_BodyList m_bodies = new ModelData_BodyList();
        public ModelData_BodyList Get() => m_bodies.Size() > 0 ? m_bodies : null;
        public Base_UTF16String Name(ModelData_Body p_body) => p_body.Name();
    }

    public class ModelData_PolyShape : ModelData_BaseObject
    {
        public virtual int TypeId() => 0;
    }

    public class ModelData_PolyShapeList
    {
        internal readonly List<ModelData_PolyShape> Items = new List<ModelData_PolyShape>();
        public uint Size() => (uint)Items.Count;
        public ModelData_PolyShape Element(uint p_index) => Items[(int)p_index];
    }

    /// <summary>Triangles as indices into a coordinate array.</summary>
    public class ModelData_IndexedTriangleSet : ModelData_PolyShape
    {
        public readonly UnityEngine.Vector3[] Coordinates;
        public readonly int[] Indices;
        public ModelData_IndexedTriangleSet(UnityEngine.Vector3[] p_coordinates, int[] p_indices)
        {
            Coordinates = p_coordinates;
            Indices = p_indices;
        }
        public static int GetTypeId() => 1;
        public override int TypeId() => GetTypeId();
        public static ModelData_IndexedTriangleSet Cast(ModelData_PolyShape p_shape) => p_shape as ModelData_IndexedTriangleSet;
        public uint NumberOfFaces() => (uint)(Indices.Length / 3);
    }

    public class ModelData_PolyRepresentation : ModelData_Representation
    {
        private readonly ModelData_PolyShapeList m_shapes = new ModelData_PolyShapeList();
        public void Add(ModelData_PolyShape p_shape) { m_shapes.Items.Add(p_shape); }
        public ModelData_PolyShapeList Get() => m_shapes;
    }

    public class ModelData_Part : ModelData_SceneGraphElement
    {
        public abstract class VoidRepresentationVisitor
        {
            public virtual void Apply(ModelData_BRepRepresentation p_brep) { }
            public virtual void Apply(ModelData_PolyRepresentation p_poly) { }
        }

        private readonly List<ModelData_Representation> m_representations = new List<ModelData_Representation>();

        public ModelData_Part(Base_UTF16String p_name = null) { if (p_name != null) SetName(p_name); }

        public void AddRepresentation(ModelData_Representation p_representation) { m_representations.Add(p_representation); }

        public ModelData_BRepRepresentation BRepRepresentation() => m_representations.Find(r => r is ModelData_BRepRepresentation) as ModelData_BRepRepresentation;

        public ModelData_PolyRepresentation PolyRepresentation(ModelData_RepresentationMask p_mask) =>
            (p_mask & ModelData_RepresentationMask.ModelData_RM_Poly) != 0 ? m_representations.Find(r => r is ModelData_PolyRepresentation) as ModelData_PolyRepresentation : null;

        public void Accept(VoidRepresentationVisitor p_visitor)
        {
            foreach (var l_representation in m_representations)
            {
                if (l_representation is ModelData_BRepRepresentation l_brep) p_visitor.Apply(l_brep);
                else if (l_representation is ModelData_PolyRepresentation l_poly) p_visitor.Apply(l_poly);
            }
        }
    }

    public class ModelData_Instance : ModelData_SceneGraphElement
    {
        private ModelData_SceneGraphElement m_reference;
        private Base_UTF16String m_configuration = new Base_UTF16String(string.Empty);
        public ModelData_SceneGraphElement Reference() => m_reference;
        public void SetReference(ModelData_SceneGraphElement p_reference) { m_reference = p_reference; }
        /// <summary>
        /// The configuration name is stored, but nothing in this stub reads it back.
        /// </summary>
        public void SetReferenceConfigurationName(Base_UTF16String p_name) { m_configuration = p_name; }
    }

    public class ModelData_Assembly : ModelData_SceneGraphElement
    {
        internal readonly List<ModelData_Instance> Instances = new List<ModelData_Instance>();
    }

    public class ModelData_Model
    {
        /// <summary>Walks the graph: parts go to Apply; assemblies and instances are entered and left.</summary>
        public abstract class VoidElementVisitor
        {
            public virtual bool VisitEnter(ModelData_Assembly p_assembly) => true;
            public virtual void VisitLeave(ModelData_Assembly p_assembly) { }
            public virtual bool VisitEnter(ModelData_Instance p_instance) => true;
            public virtual void VisitLeave(ModelData_Instance p_instance) { }
            public virtual void Apply(ModelData_Part p_part) { }
        }

        private readonly List<ModelData_SceneGraphElement> m_roots = new List<ModelData_SceneGraphElement>();

        public IReadOnlyList<ModelData_SceneGraphElement> Roots() => m_roots;
        public void AddRoot(ModelData_SceneGraphElement p_element) { m_roots.Add(p_element); }
        public void Clear() { m_roots.Clear(); }
        public bool IsEmpty() => m_roots.Count == 0;

        /// <summary>The stand-in reads no drawings.</summary>
        public ModelData_Drawing Drawing() => null;

        /// <summary>Opens a model in the SDK's own format; the stand-in has none and refuses.</summary>
        public bool Open(Base_UTF16String p_path, bool p_delayed, Base_ProgressStatus p_status) => false;

        public void Accept(VoidElementVisitor p_visitor)
        {
            foreach (var l_root in m_roots.ToArray()) Visit(l_root, p_visitor);
        }

        private static void Visit(ModelData_SceneGraphElement p_element, VoidElementVisitor p_visitor)
        {
            switch (p_element)
            {
                case ModelData_Part l_part:
                    p_visitor.Apply(l_part);
                    break;
                case ModelData_Assembly l_assembly:
                    if (p_visitor.VisitEnter(l_assembly))
                        foreach (var l_instance in l_assembly.Instances) Visit(l_instance, p_visitor);
                    p_visitor.VisitLeave(l_assembly);
                    break;
                case ModelData_Instance l_instance:
                    if (p_visitor.VisitEnter(l_instance) && l_instance.Reference() != null) Visit(l_instance.Reference(), p_visitor);
                    p_visitor.VisitLeave(l_instance);
                    break;
            }
        }
    }

    public class ModelData_Point
    {
        public readonly double X, Y, Z;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", X, Y, Z);
    }

    public class ModelData_Box
    {
        public readonly ModelData_Point Min, Max;
        public override string ToString() => $"[{Min}, {Max}]";
    }

    /// <summary>Named values of an element, handed to a visitor by type.</summary>
    public class ModelData_PropertyTable
    {
        public struct TimeType { public long myValue; }

        public abstract class Visitor
        {
            public virtual void Apply(Base_UTF16String p_name, int p_value) { }
            public virtual void Apply(Base_UTF16String p_name, long p_value) { }
            public virtual void Apply(Base_UTF16String p_name, float p_value) { }
            public virtual void Apply(Base_UTF16String p_name, double p_value) { }
            public virtual void Apply(Base_UTF16String p_name, TimeType p_value) { }
            public virtual void Apply(Base_UTF16String p_name, Base_UTF16String p_value) { }
            public virtual void Apply(Base_UTF16String p_name, ModelData_Point p_value) { }
            public virtual void Apply(Base_UTF16String p_name, ModelData_Box p_value) { }
        }

        /// <summary>
        /// Nothing in this stub adds entries, so FindProperty always returns false and leaves
        /// p_value as it was, and Accept calls no Apply.
        /// </summary>
        private readonly List<KeyValuePair<string, object>> m_values = new List<KeyValuePair<string, object>>();

        public static string IsHiddenElementPropertyName() => "IsHidden";


        public bool FindProperty(Base_UTF16String p_name, ref int p_value)
        {
            foreach (var l_pair in m_values)
                if (l_pair.Key == p_name.ToString() && l_pair.Value is int l_value) { p_value = l_value; return true; }
            return false;
        }

        public void Accept(Visitor p_visitor)
        {
            foreach (var l_pair in m_values)
            {
                var l_name = new Base_UTF16String(l_pair.Key);
                switch (l_pair.Value)
                {
                    case int v: p_visitor.Apply(l_name, v); break;
                    case long v: p_visitor.Apply(l_name, v); break;
                    case float v: p_visitor.Apply(l_name, v); break;
                    case double v: p_visitor.Apply(l_name, v); break;
                    case TimeType v: p_visitor.Apply(l_name, v); break;
                    case Base_UTF16String v: p_visitor.Apply(l_name, v); break;
                    case ModelData_Point v: p_visitor.Apply(l_name, v); break;
                    case ModelData_Box v: p_visitor.Apply(l_name, v); break;
                }
            }
        }
    }

    public class ModelAlgo_BRepMesherParameters
    {
        private double m_angular = 0.35;
        private double m_chordal = 0.001;
        private bool m_relative;
        public double AngularDeflection() => m_angular;
        public void SetAngularDeflection(double p_value) { m_angular = p_value; }
        public double ChordalDeflection() => m_chordal;
        public void SetChordalDeflection(double p_value) { m_chordal = p_value; }
        public void SetIsRelativeChordalDeflection(bool p_value) { m_relative = p_value; }
    }

    /// <summary>Meshes BRep bodies; the stand-in reads no BRep, so there is nothing to mesh.</summary>
    public class ModelAlgo_BRepMesher
    {
        /// <summary>
        /// The parameters are ignored here.
        /// </summary>
        public ModelAlgo_BRepMesher(ModelAlgo_BRepMesherParameters p_parameters) { }
        public void Compute(ModelData_Part p_part) { }
    }
}
