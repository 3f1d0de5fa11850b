// Stands in for the TextMesh Pro and Unity members 010's drawing import reads:
// TMP_Text.GetRenderedValues, fontSharedMaterial, TMP_TextInfo.meshInfo (TMP_MeshInfo) and
// UnityEngine.CombineInstance. Nothing is laid out, so the glyph mesh is empty.
using UnityEngine;

namespace TMPro
{
    public partial struct TMP_MeshInfo
    {
        public Vector3[] vertices;
        public int[] triangles;
        public Vector4[] uvs0;
    }

    public partial class TMP_TextInfo
    {
        public TMP_MeshInfo[] meshInfo = { new TMP_MeshInfo { vertices = new Vector3[0], triangles = new int[0], uvs0 = new Vector4[0] } };
    }

    public abstract partial class TMP_Text
    {
        private Material m_fontSharedMaterial;
        public Material fontSharedMaterial { get => m_fontSharedMaterial ?? (m_fontSharedMaterial = new Material(Shader.Find("TextMeshPro/Distance Field"))); set => m_fontSharedMaterial = value; }
        public Vector2 GetRenderedValues() => GetPreferredValues(GetParsedText());
    }
}

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }
}
