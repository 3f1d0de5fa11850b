// Stand-in for UnityEngine's mesh components and materials (MeshFilter, Renderer, MeshRenderer,
// Material, Shader) as the combined mesh and the octopcl detection (cysario) use them: they hold
// their mesh and materials; drawing is the renderer's work and does nothing here.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Renderer : Component
    {
        private Material[] m_sharedMaterials = new Material[0];

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])m_sharedMaterials.Clone();
            set => m_sharedMaterials = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => m_sharedMaterials.Length > 0 ? m_sharedMaterials[0] : null;
            set => m_sharedMaterials = new[] { value };
        }
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            name = source.name;
        }

        public Shader shader { get; set; }

        public Color color { get; set; } = Color.white;
    }

    /// <summary>Shaders are found by name; this stand-in has them all.</summary>
    public partial class Shader : Object
    {
        public static Shader Find(string name)
        {
            return new Shader { name = name };
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }
}
