// Stands in for UnityEngine.Texture2D.ReadPixels (copy from the active render target), used by the
// runtime editor's thumbnail capture. The stand-in renders nothing, so there is nothing to copy and
// the texture keeps its pixels.
namespace UnityEngine
{
    public sealed partial class Texture2D
    {
        public void ReadPixels(Rect source, int destX, int destY) { }
    }
}
