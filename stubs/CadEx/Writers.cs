// Stand-in for the CAD Exchanger SDK's model writer (cadex.ModelData_ModelWriter): picks the
// format from the file extension; writes binary STL for real and refuses every other format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace cadex
{
    public class ModelData_ModelWriter
    {
        private Base_ProgressStatus m_status;

        public void SetProgressStatus(Base_ProgressStatus p_status) { m_status = p_status; }

        /// <summary>Writes every triangle set of the model's parts; false for a format it cannot write.</summary>
        public bool Write(ModelData_Model p_model, Base_UTF16String p_path)
        {
            string l_path = p_path.ToString();
            if (!Path.GetExtension(l_path).Equals(".stl", StringComparison.OrdinalIgnoreCase)) return false;

            var l_collector = new TriangleCollector();
            p_model.Accept(l_collector);
            using (var l_writer = new BinaryWriter(File.Create(l_path)))
            {
                l_writer.Write(Encoding.ASCII.GetBytes("binary STL written by the CadEx stand-in".PadRight(80)));
                l_writer.Write((uint)(l_collector.Triangles.Count / 3));
                for (int i = 0; i < l_collector.Triangles.Count; i += 3)
                {
                    if (m_status != null && m_status.WasCanceled()) return false;
                    Vector3 a = l_collector.Triangles[i], b = l_collector.Triangles[i + 1], c = l_collector.Triangles[i + 2];
                    var l_normal = Vector3.Cross(b - a, c - a).normalized;
                    foreach (var v in new[] { l_normal, a, b, c }) { l_writer.Write(v.x); l_writer.Write(v.y); l_writer.Write(v.z); }
                    l_writer.Write((ushort)0);
                }
            }
            m_status?.SetValue(100f);
            return true;
        }

        private class TriangleCollector : ModelData_Model.VoidElementVisitor
        {
            public readonly List<Vector3> Triangles = new List<Vector3>();

            public override void Apply(ModelData_Part p_part)
            {
                var l_poly = p_part.PolyRepresentation(ModelData_RepresentationMask.ModelData_RM_Any);
                if (l_poly == null) return;
                for (uint i = 0; i < l_poly.Get().Size(); i++)
                    if (ModelData_IndexedTriangleSet.Cast(l_poly.Get().Element(i)) is ModelData_IndexedTriangleSet l_set)
                        foreach (int l_index in l_set.Indices) Triangles.Add(l_set.Coordinates[l_index]);
            }
        }
    }
}
