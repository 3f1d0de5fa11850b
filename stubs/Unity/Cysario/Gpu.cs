// Stand-in for the GPU pieces the combined mesh's GPU picking (cysario 001 CombinedMeshNodeRaycast
// and its demo) uses: compute buffers, command buffers, Graphics, render-texture flags. Plain: a
// compute buffer keeps the data set on it, and nothing is drawn.
using System;

namespace UnityEngine
{
    public enum ComputeBufferType
    {
        Default = 0,
        Raw = 1,
        Append = 2,
        Counter = 4,
        Constant = 8,
        Structured = 16
    }

    public partial class ComputeBuffer : IDisposable
    {
        private Array m_data;

        public ComputeBuffer(int count, int stride, ComputeBufferType type = ComputeBufferType.Default)
        {
            this.count = count;
            this.stride = stride;
        }

        public int count { get; }

        public int stride { get; }

        public void SetData(Array data)
        {
            m_data = (Array)data.Clone();
        }

        public void Release()
        {
            m_data = null;
        }

        public void Dispose() => Release();
    }

    public partial class Material
    {
        public void SetBuffer(string name, ComputeBuffer value)
        {
        }
    }

    public static partial class Graphics
    {
        public static void ExecuteCommandBuffer(Rendering.CommandBuffer buffer)
        {
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer)
        {
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>A list of rendering commands; the stand-in has no renderer to run them.</summary>
    public partial class CommandBuffer : IDisposable
    {
        public void SetRenderTarget(RenderTexture rt)
        {
        }

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj)
        {
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
        {
        }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex)
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace UnityEngine
{
    public partial class RenderTexture
    {
        public bool useMipMap { get; set; }

        public bool autoGenerateMips { get; set; } = true;
    }
}
