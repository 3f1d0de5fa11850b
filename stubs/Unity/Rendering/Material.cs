// Stands in for UnityEngine.Shader and Material: a named shader with its property names, and a
// material holding property values (colours, floats, ints, vectors, textures) and keywords.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_Names = new List<string>();
        internal static readonly Dictionary<int, object> s_Globals = new Dictionary<int, object>();
        static readonly HashSet<string> s_Keywords = new HashSet<string>();
        // Properties every stand-in shader declares (built-in Standard/Legacy, URP/HDRP Lit, Unlit).
        internal static readonly string[] CommonProperties = { "_Color", "_MainTex", "_BaseColor", "_BaseMap", "_Glossiness", "_Smoothness", "_Metallic", "_BumpMap", "_BumpScale",
            "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cutoff", "_Cull", "_CullMode", "_Surface", "_SurfaceType", "_Blend", "_AlphaClip", "_OcclusionMap", "_MetallicGlossMap" };

        Shader(string name) { this.name = name; }
        /// <summary>
        /// Any non-empty name yields a shader, created on first request and reused afterwards,
        /// while Unity returns null for a shader that is not in the project or build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_Shaders.TryGetValue(name, out var s)) s_Shaders[name] = s = new Shader(name);
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id)) { id = s_Names.Count; s_Names.Add(name); s_Ids[name] = id; }
            return id;
        }
        internal static string IdToName(int id) => s_Names[id];
        public static void SetGlobalColor(int id, Color c) => s_Globals[id] = c;
        public static Color GetGlobalColor(int id) => s_Globals.TryGetValue(id, out var v) && v is Color c ? c : default;
        public static void SetGlobalFloat(int id, float f) => s_Globals[id] = f;
        public static void SetGlobalInt(int id, int i) => s_Globals[id] = (float)i;
        public static void SetGlobalVector(int id, Vector4 v) => s_Globals[id] = v;
        public static void SetGlobalTexture(string name, Texture t) => s_Globals[PropertyToID(name)] = t;
        public static void EnableKeyword(string keyword) => s_Keywords.Add(keyword);
        public static void DisableKeyword(string keyword) => s_Keywords.Remove(keyword);
    }

    public partial class Material : Object
    {
        Dictionary<string, object> m_Props = new Dictionary<string, object>();
        HashSet<string> m_Keywords = new HashSet<string>();
        Shader m_Shader;

        public Material(Shader shader) { m_Shader = shader; name = ""; }
        public Material(Material source) { CopyPropertiesFromMaterial(source); m_Shader = source.m_Shader; name = source.name; renderQueue = source.renderQueue; enableInstancing = source.enableInstancing; }

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public int renderQueue { get; set; } = -1;
        public bool enableInstancing { get; set; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        /// <summary>
        /// The shader is not consulted: the common names count as present on every material, and
        /// any other name counts only once it has been set. In Unity the answer depends on the
        /// properties the shader declares.
        /// </summary>
        public bool HasProperty(string name) => m_Props.ContainsKey(name) || Array.IndexOf(Shader.CommonProperties, name) >= 0;
        T Get<T>(string name, T fallback) => m_Props.TryGetValue(name, out var v) && v is T t ? t : fallback;
        public void SetColor(string name, Color c) => m_Props[name] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.IdToName(id), c);
        public Color GetColor(string name) => Get(name, name == "_Color" || name == "_BaseColor" ? Color.white : default(Color));
        public void SetFloat(string name, float f) => m_Props[name] = f;
        public float GetFloat(string name) => Get(name, name == "_Cull" || name == "_CullMode" ? 2f : 0f); // culling defaults to Back, as in Unity
        public void SetInt(string name, int i) => m_Props[name] = (float)i;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetTexture(string name, Texture t) => m_Props[name] = t;
        public void SetTexture(int id, Texture t) => SetTexture(Shader.IdToName(id), t);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTextureScale(string name, Vector2 s) => m_Props[name + "_ST.scale"] = s;
        public Vector2 GetTextureScale(string name) => Get(name + "_ST.scale", Vector2.one);
        public void SetTextureOffset(string name, Vector2 o) => m_Props[name + "_ST.offset"] = o;
        public Vector2 GetTextureOffset(string name) => Get(name + "_ST.offset", Vector2.zero);
        public void SetOverrideTag(string tag, string value) => m_Props["tag:" + tag] = value;
        /// <summary>
        /// searchFallbacks is ignored. Only tags set through SetOverrideTag are found, while Unity
        /// also reads the tags declared by the shader and, when asked, by its fallbacks.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => Get("tag:" + tag, defaultValue);

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public void SetBuffer(string name, ComputeBuffer value) => m_Props[name] = value;
        // A checksum of the shader name, keywords and property values.
        public int ComputeCRC()
        {
            unchecked
            {
                int h = (m_Shader?.name ?? "").GetHashCode();
                foreach (var k in m_Keywords.OrderBy(x => x)) h = h * 31 + k.GetHashCode();
                foreach (var kv in m_Props.OrderBy(x => x.Key)) h = h * 31 + kv.Key.GetHashCode() * 17 + (kv.Value?.GetHashCode() ?? 0);
                return h;
            }
        }
        public void CopyPropertiesFromMaterial(Material mat) { m_Props = new Dictionary<string, object>(mat.m_Props); m_Keywords = new HashSet<string>(mat.m_Keywords); }

        internal override Object CloneObject()
        {
            var m = (Material)base.CloneObject();
            m.m_Props = new Dictionary<string, object>(m_Props);
            m.m_Keywords = new HashSet<string>(m_Keywords);
            return m;
        }
    }

}
