// Stands in for UnityEngine.Texture2D.ReadPixels, UnityEngine.Rendering.GraphicsSettings,
// RenderPipelineAsset and CullMode, as EvteTix.Unity's MaterialConverter uses them: no render pipeline
// asset is set unless the host sets one (built-in pipeline). Render textures hold no pixels (GPU work),
// so ReadPixels leaves the texture as it is; stand-in textures are always readable anyway.
namespace UnityEngine
{
    public sealed partial class Texture2D
    {
        public void ReadPixels(Rect source, int destX, int destY) { }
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
