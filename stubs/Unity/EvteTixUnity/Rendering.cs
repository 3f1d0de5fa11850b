// Stands in for UnityEngine.Graphics.Blit, Texture2D.ReadPixels, UnityEngine.Rendering.GraphicsSettings,
// RenderPipelineAsset and CullMode, as EvteTix.Unity's MaterialConverter uses them: no render pipeline
// asset is set (built-in pipeline); a blit keeps the source so ReadPixels copies its pixels.
namespace UnityEngine
{
    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { dest.blitSource = source as Texture2D; }
    }

    public partial class RenderTexture
    {
        internal Texture2D blitSource;
    }

    public sealed partial class Texture2D
    {
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Texture2D src = RenderTexture.active?.blitSource;
            if (src == null) return;
            SetPixels(destX, destY, (int)source.width, (int)source.height, src.GetPixels((int)source.x, (int)source.y, (int)source.width, (int)source.height));
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum CullMode { Off = 0, Front = 1, Back = 2 }

    public abstract partial class RenderPipelineAsset : ScriptableObject { }

    public static partial class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
    }
}
