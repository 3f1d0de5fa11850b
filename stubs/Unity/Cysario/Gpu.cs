// Stand-in for Material.SetBuffer and the render-texture flags the combined mesh's GPU picking (cysario 001
// CombinedMeshNodeRaycast) sets. Plain: nothing is drawn.
namespace UnityEngine
{
    public partial class Material
    {
        public void SetBuffer(string name, ComputeBuffer value)
        {
        }
    }

    public partial class RenderTexture
    {
        public bool useMipMap { get; set; }

        public bool autoGenerateMips { get; set; } = true;
    }
}
