// Stands in for the UnityEngine.Rendering.CommandBuffer.DrawMesh overload with a property block,
// used by the runtime editor's GraphicsUtility.DrawMesh. Like the rest of the stand-in's command
// buffer, it records nothing.
namespace UnityEngine.Rendering
{
    public partial class CommandBuffer
    {
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) { }
    }
}
