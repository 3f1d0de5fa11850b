// Stand-in for the CAD Exchanger SDK's STL reader (cadex.STL_Reader): reads ASCII and binary STL
// into one part with one polygonal representation holding an indexed triangle set (identical
// points shared).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace cadex
{
    public partial class STL_Reader
    {
        private string m_name;
        private List<Vector3> m_points;
        private List<int> m_indices;

        public override bool ReadFile(Base_UTF16String p_path)
        {
            string l_path = p_path.ToString();
            byte[] l_bytes;
            try { l_bytes = File.ReadAllBytes(l_path); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }

            m_name = Path.GetFileNameWithoutExtension(l_path);
            m_points = new List<Vector3>();
            m_indices = new List<int>();
            var l_lookup = new Dictionary<Vector3, int>();
            void AddPoint(Vector3 p_point)
            {
                p_point += Vector3.zero; // -0 becomes 0, so equal points share one hash
                if (!l_lookup.TryGetValue(p_point, out int l_index))
                {
                    l_index = m_points.Count;
                    m_points.Add(p_point);
                    l_lookup.Add(p_point, l_index);
                }
                m_indices.Add(l_index);
            }

            // Binary: 80-byte header, triangle count, 50 bytes per triangle. A file whose size
            // matches that layout is binary even when its header starts with "solid".
            if (l_bytes.Length >= 84 && 84 + 50L * BitConverter.ToUInt32(l_bytes, 80) == l_bytes.Length)
            {
                uint l_count = BitConverter.ToUInt32(l_bytes, 80);
                for (int t = 0; t < l_count; t++)
                {
                    int l_offset = 84 + 50 * t + 12;
                    for (int v = 0; v < 3; v++, l_offset += 12)
                        AddPoint(new Vector3(BitConverter.ToSingle(l_bytes, l_offset), BitConverter.ToSingle(l_bytes, l_offset + 4), BitConverter.ToSingle(l_bytes, l_offset + 8)));
                }
            }
            else
            {
                string l_text = Encoding.ASCII.GetString(l_bytes);
                if (!l_text.TrimStart().StartsWith("solid", StringComparison.OrdinalIgnoreCase)) return false;
                var l_tokens = l_text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < l_tokens.Length; i++)
                {
                    if (!l_tokens[i].Equals("vertex", StringComparison.OrdinalIgnoreCase)) continue;
                    if (i + 3 >= l_tokens.Length
                        || !float.TryParse(l_tokens[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                        || !float.TryParse(l_tokens[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                        || !float.TryParse(l_tokens[i + 3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                        return false;
                    AddPoint(new Vector3(x, y, z));
                    i += 3;
                }
                if (m_indices.Count % 3 != 0) return false;
            }
            return m_indices.Count > 0;
        }

        public override bool Transfer(ModelData_Model p_model)
        {
            if (m_indices == null) return false;
            var l_poly = new ModelData_PolyRepresentation();
            l_poly.Add(new ModelData_IndexedTriangleSet(m_points.ToArray(), m_indices.ToArray()));
            var l_part = new ModelData_Part(new Base_UTF16String(m_name));
            l_part.AddRepresentation(l_poly);
            p_model.AddRoot(l_part);
            return true;
        }
    }
}
