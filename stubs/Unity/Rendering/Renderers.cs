// Stands in for UnityEngine.MeshFilter, Renderer, MeshRenderer and SkinnedMeshRenderer: they hold the
// mesh and materials; bounds are the mesh bounds carried into world space. Nothing is drawn.
using System;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class MeshFilter : Component
    {
        Mesh m_Mesh { get => Native<Mesh>(null); set => SetNative(value); }
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        // Unity hands out a per-filter copy the first time a shared mesh is read through .mesh.
        public Mesh mesh
        {
            get { if (m_Mesh != null && !m_Owned) { m_Mesh = Object.Instantiate(m_Mesh); m_Mesh.name = m_Mesh.name.Replace("(Clone)", "") + " Instance"; m_Owned = true; } else if (m_Mesh == null) { m_Mesh = new Mesh(); m_Owned = true; } return m_Mesh; }
            set { m_Mesh = value; m_Owned = true; }
        }
        bool m_Owned { get => Native(false); set => SetNative(value); }
    }

    public partial class Renderer : Component
    {
        Material[] m_Materials { get => Native(new Material[0]); set => SetNative(value); }
        bool m_Owned { get => Native(false); set => SetNative(value); }
        public bool enabled { get => Native<bool>(true); set => SetNative(value); }
        public ShadowCastingMode shadowCastingMode { get => Native<ShadowCastingMode>(ShadowCastingMode.On); set => SetNative(value); }
        public bool receiveShadows { get => Native<bool>(true); set => SetNative(value); }

        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        // .material/.materials give this renderer its own copies, as Unity does.
        public Material material { get => materials.FirstOrDefault(); set => sharedMaterial = value; }
        public Material[] materials
        {
            get
            {
                if (!m_Owned) { m_Materials = m_Materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); m_Owned = true; }
                return (Material[])m_Materials.Clone();
            }
            set { sharedMaterials = value; m_Owned = true; }
        }

        /// <summary>
        /// A renderer kind that does not override this gets a zero-size box at its transform's
        /// position, unlike Unity, where each kind of renderer's bounds enclose what it draws.
        /// </summary>
        protected virtual Bounds LocalBounds => default;
        Bounds? m_CustomBounds { get => Native<Bounds?>(null); set => SetNative(value); }
        Bounds? m_CustomLocalBounds { get => Native<Bounds?>(null); set => SetNative(value); }
        public Bounds localBounds { get => m_CustomLocalBounds ?? LocalBounds; set => m_CustomLocalBounds = value; }
        public void ResetBounds() => m_CustomBounds = null;
        public Bounds bounds
        {
            set => m_CustomBounds = value;
            get
            {
                if (m_CustomBounds.HasValue) return m_CustomBounds.Value;
                Bounds lb = localBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = lb.center, e = lb.extents;
                var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
        protected override Bounds LocalBounds { get { var mf = GetComponent<MeshFilter>(); return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : default; } }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get => Native<Mesh>(default(Mesh)); set => SetNative(value); }
        protected override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : default;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
