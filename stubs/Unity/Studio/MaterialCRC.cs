// Stands in for UnityEngine.Material.ComputeCRC (the Studio's material serializer writes each
// material once per file, keyed by this checksum).
using System.Linq;

namespace UnityEngine
{
    public partial class Material
    {
        /// <summary>A checksum of the shader, render queue, keywords and property values.</summary>
        public int ComputeCRC()
        {
            unchecked
            {
                uint h = 2166136261;
                void Add(string s) { foreach (char c in s ?? "") { h ^= c; h *= 16777619; } h ^= 0xff; h *= 16777619; }
                Add(m_Shader?.name);
                Add(renderQueue.ToString());
                foreach (var k in m_Keywords.OrderBy(k => k, System.StringComparer.Ordinal)) Add(k);
                foreach (var p in m_Props.OrderBy(p => p.Key, System.StringComparer.Ordinal))
                {
                    Add(p.Key);
                    Add(p.Value is Object o ? o.name + "#" + o.GetInstanceID() : p.Value?.ToString());
                }
                return (int)h;
            }
        }
    }
}
