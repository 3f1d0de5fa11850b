// Stands in for more of Unity's rendering types: LODGroup/LOD, LineRenderer, SpriteRenderer,
// TextMesh, MaterialPropertyBlock, ComputeBuffer, Graphics, Gizmos, GL, CommandBuffer, ScreenCapture,
// SystemInfo. They keep their settings and data; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0f; }
    }
    public partial class LODGroup : Component
    {
        LOD[] m_LODs { get => Native(new LOD[0]); set => SetNative(value); }
        public Vector3 localReferencePoint { get => Native<Vector3>(default(Vector3)); set => SetNative(value); }
        public float size { get => Native<float>(1f); set => SetNative(value); }
        public int lodCount => m_LODs.Length;
        public LOD[] GetLODs() => (LOD[])m_LODs.Clone();
        public void SetLODs(LOD[] lods) => m_LODs = (LOD[])lods.Clone();
        // Reference point and size from the union of the LOD renderers' bounds, in local space.
        public void RecalculateBounds()
        {
            bool any = false; Bounds b = default;
            foreach (var lod in m_LODs)
                foreach (var r in lod.renderers ?? new Renderer[0])
                    if (r != null) { if (any) b.Encapsulate(r.bounds); else { b = r.bounds; any = true; } }
            if (!any) return;
            localReferencePoint = transform.InverseTransformPoint(b.center);
            size = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
        }
    }

    public partial class LineRenderer : Renderer
    {
        // A new line, as Unity makes one: the points (0,0,0) and (0,0,1) and the default line material.
        public LineRenderer() { m_Positions = new[] { Vector3.zero, Vector3.forward }; sharedMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Default-Line" }; }
        Vector3[] m_Positions { get => Native(new Vector3[0]); set => SetNative(value); }
        public int positionCount { get => m_Positions.Length; set { var p = m_Positions; Array.Resize(ref p, value); m_Positions = p; } }
        public bool useWorldSpace { get => Native<bool>(true); set => SetNative(value); }
        public float startWidth { get => Native<float>(1f); set => SetNative(value); }
        public float endWidth { get => Native<float>(1f); set => SetNative(value); }
        public Color startColor { get => Native<Color>(Color.white); set => SetNative(value); }
        public Color endColor { get => Native<Color>(Color.white); set => SetNative(value); }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
        /// <summary>
        /// Unlike Unity, where positionCount must be set first and SetPositions leaves it
        /// unchanged, this stub resizes the line to the array's length before copying.
        /// </summary>
        public void SetPositions(Vector3[] positions) { positionCount = positions.Length; Array.Copy(positions, m_Positions, positions.Length); }
        protected override Bounds LocalBounds
        {
            get
            {
                if (m_Positions.Length == 0) return default;
                var b = new Bounds(ToLocal(m_Positions[0]), Vector3.zero);
                foreach (var p in m_Positions) b.Encapsulate(ToLocal(p));
                return b;
            }
        }
        Vector3 ToLocal(Vector3 p) => useWorldSpace ? transform.InverseTransformPoint(p) : p;
    }

    public partial class SpriteRenderer : Renderer
    {
        public Sprite sprite { get => Native<Sprite>(default(Sprite)); set => SetNative(value); }
        public Color color { get => Native<Color>(Color.white); set => SetNative(value); }
        public Vector2 size { get => Native<Vector2>(Vector2.one); set => SetNative(value); }
        protected override Bounds LocalBounds => sprite != null ? sprite.bounds : default;
    }

    public partial class TextMesh : Component
    {
        public string text { get => Native<string>(""); set => SetNative(value); }
        public int fontSize { get => Native<int>(default(int)); set => SetNative(value); }
        public float characterSize { get => Native<float>(1f); set => SetNative(value); }
        public Color color { get => Native<Color>(Color.white); set => SetNative(value); }
    }

    public sealed partial class MaterialPropertyBlock
    {
    }
    public partial class Renderer
    {
    }

    public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, Constant = 8, Structured = 16, IndirectArguments = 256 }
    public sealed partial class ComputeBuffer : IDisposable
    {
        Array m_Data;
        /// <summary>
        /// stride and type are ignored here, whereas Unity uses stride to size the buffer.
        /// </summary>
        public ComputeBuffer(int count, int stride, ComputeBufferType type) { this.count = count; }
        public int count { get; }
        bool m_Released;
        public void SetData(Array data) => m_Data = (Array)data.Clone();
        public void Release() => m_Released = true;
        public void Dispose() => Release();
    }

    public static partial class Graphics
    {
        /// <summary>
        /// Draws nothing, where Unity queues the mesh for rendering in the current frame.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        // Unity refuses more than 1023 instances in one call.
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices)
        {
            if (matrices.Count > 1023) throw new ArgumentOutOfRangeException("matrices", "Matrix list count must be in the range of 0 to 1023.");
        }
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
        /// <summary>
        /// Leaves dest unchanged, where Unity copies source into it.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public static partial class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    public static partial class ScreenCapture
    {
        /// <summary>
        /// This list of captured file names has no Unity counterpart, and nothing here ever empties
        /// it.
        /// </summary>
        public static List<string> Captured { get; } = new List<string>();
        // Writes an empty image of the screen size, as the screen holds nothing drawn.
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        /// <summary>
        /// The file is written at once here, whereas Unity captures the screen at the end of the
        /// frame.
        /// </summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            Captured.Add(filename);
            System.IO.File.WriteAllBytes(filename, new Texture2D(Screen.width * superSize, Screen.height * superSize).EncodeToPNG());
        }
    }

    public static partial class SystemInfo
    {
        /// <summary>
        /// Fixed values here, where Unity reports the running device's limits.
        /// </summary>
        public static int graphicsMemorySize => 4096;
        public static long maxGraphicsBufferSize => 2147483648L;
    }

}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeForwardOpaque = 6, AfterForwardOpaque, BeforeImageEffects = 18, AfterImageEffects = 19, AfterEverything = 20, BeforeForwardAlpha = 12, AfterForwardAlpha = 13 }
    public partial struct RenderTargetIdentifier
    {
        readonly object m_Target;
        public RenderTargetIdentifier(Texture tex) { m_Target = tex; }
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
    }
    // Records nothing: commands are accepted and dropped.
    public partial class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";
        public void Dispose() { }
        public void Release() => Dispose();
        public void Blit(Texture source, RenderTargetIdentifier dest) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex) { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void Clear() { }
    }
}

namespace UnityEngine
{
    public partial class Camera
    {
        Dictionary<CameraEvent, List<CommandBuffer>> m_Buffers { get { var b = Native<Dictionary<CameraEvent, List<CommandBuffer>>>(null); if (b == null) SetNative(b = new Dictionary<CameraEvent, List<CommandBuffer>>()); return b; } }
        /// <summary>
        /// Buffers are only listed here and nothing ever runs them, whereas Unity executes them at
        /// the given camera event.
        /// </summary>
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (!m_Buffers.TryGetValue(evt, out var l)) m_Buffers[evt] = l = new List<CommandBuffer>(); l.Add(buffer); }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (m_Buffers.TryGetValue(evt, out var l)) l.Remove(buffer); }
    }
}
