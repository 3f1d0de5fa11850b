// Stands in for UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline, as EvteTix.Unity's
// MaterialConverter reads it: the same asset as renderPipelineAsset (null = built-in pipeline).
namespace UnityEngine.Rendering
{
    public static partial class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get => renderPipelineAsset; set => renderPipelineAsset = value; }
        // No quality levels are stood in for, so the current asset is the default one.
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }
}
