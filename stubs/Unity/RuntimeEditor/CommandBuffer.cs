// Stands in for UnityEngine.Rendering.CommandBuffer and UnityEngine.MaterialPropertyBlock, used by
// the runtime editor's GraphicsUtility.DrawMesh. The stand-in renders nothing: the buffer only
// keeps the draw calls it was given, and Clear forgets them.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class MaterialPropertyBlock { }
}

namespace UnityEngine.Rendering
{
    public partial class CommandBuffer
    {
        public struct MeshDraw
        {
            public Mesh mesh;
            public Matrix4x4 matrix;
            public Material material;
            public int submeshIndex;
            public int shaderPass;
            public MaterialPropertyBlock properties;
        }

        private readonly List<MeshDraw> m_draws = new List<MeshDraw>();

        public string name { get; set; }
        public IReadOnlyList<MeshDraw> Draws => m_draws;

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null)
        {
            m_draws.Add(new MeshDraw { mesh = mesh, matrix = matrix, material = material, submeshIndex = submeshIndex, shaderPass = shaderPass, properties = properties });
        }

        public void Clear() => m_draws.Clear();
    }
}
