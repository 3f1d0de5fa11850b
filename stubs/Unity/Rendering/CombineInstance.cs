// Stands in for UnityEngine.CombineInstance, which 010's drawing import fills.
namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh;
        public Matrix4x4 transform;
    }
}
