// Stands in for UnityEngine.Texture, Texture2D, RenderTexture, Sprite and ImageConversion: pixels held
// in memory as Color32; PNG/JPG decoding and encoding through StbImageSharp / StbImageWriteSharp.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        /// <summary>
        /// U and V share one field here, so setting either changes both, where Unity keeps them
        /// apart.
        /// </summary>
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
    }

    public sealed partial class Texture2D : Texture
    {
        Color32[] m_Pixels;
        int m_W, m_H;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored: only one pixel level is held, where Unity allocates a
        /// mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { Reinitialize(width, height); format = textureFormat; name = ""; }

        public override int width { get => m_W; set { } }
        public override int height { get => m_H; set { } }

        /// <summary>
        /// This builds a fresh texture on every read, where Unity returns one shared built-in
        /// texture.
        /// </summary>
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); t.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); return t; } }
        public static Texture2D blackTexture { get { var t = new Texture2D(4, 4); t.SetPixels32(Enumerable.Repeat(new Color32(0, 0, 0, 255), 16).ToArray()); return t; } }

        public bool Reinitialize(int width, int height) { m_W = width; m_H = height; m_Pixels = new Color32[width * height]; return true; }

        public Color GetPixel(int x, int y) => m_Pixels[Clamp(y, m_H) * m_W + Clamp(x, m_W)];
        /// <summary>
        /// Takes the single nearest pixel instead of blending neighbours as Unity does; with
        /// Repeat, u = 1.0 gives x = width, which wraps to column 0.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * m_W), (int)(v * m_H));
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < m_W && y < m_H) m_Pixels[y * m_W + x] = c; }
        int Clamp(int v, int size) => wrapMode == TextureWrapMode.Repeat ? ((v % size) + size) % size : Math.Max(0, Math.Min(size - 1, v));
        public Color[] GetPixels() => m_Pixels.Select(c => (Color)c).ToArray();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = m_Pixels[(y + j) * m_W + x + i];
            return r;
        }
        public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();
        public void SetPixels(Color[] colors) { for (int i = 0; i < m_Pixels.Length && i < colors.Length; i++) m_Pixels[i] = colors[i]; }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) m_Pixels[(y + j) * m_W + x + i] = colors[j * blockWidth + i];
        }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < m_Pixels.Length && i < colors.Length; i++) m_Pixels[i] = colors[i]; }
        // Nothing is rendered, so what is read is transparent black.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, Color.clear);
        }
        internal override Object CloneObject() { var t = (Texture2D)base.CloneObject(); t.m_Pixels = (Color32[])m_Pixels.Clone(); return t; }
        /// <summary>
        /// Does nothing because reads and writes use the array directly, where Unity uploads the
        /// pixels to the GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>
        /// Any format other than RGB24, Alpha8 and R8 is laid out as four 8-bit channels here, so
        /// half, float, 16-bit and compressed formats differ in size and layout from Unity's raw
        /// data.
        /// </summary>
        int BytesPerPixel => format == TextureFormat.RGB24 ? 3 : format == TextureFormat.Alpha8 || format == TextureFormat.R8 ? 1 : 4;
        public byte[] GetRawTextureData()
        {
            int bpp = BytesPerPixel; var b = new byte[m_Pixels.Length * bpp];
            for (int i = 0; i < m_Pixels.Length; i++)
            {
                Color32 c = m_Pixels[i];
                if (bpp == 1) b[i] = format == TextureFormat.Alpha8 ? c.a : c.r;
                else if (format == TextureFormat.ARGB32) { b[i * 4] = c.a; b[i * 4 + 1] = c.r; b[i * 4 + 2] = c.g; b[i * 4 + 3] = c.b; }
                else if (format == TextureFormat.BGRA32) { b[i * 4] = c.b; b[i * 4 + 1] = c.g; b[i * 4 + 2] = c.r; b[i * 4 + 3] = c.a; }
                else { b[i * bpp] = c.r; b[i * bpp + 1] = c.g; b[i * bpp + 2] = c.b; if (bpp == 4) b[i * 4 + 3] = c.a; }
            }
            return b;
        }
        public void LoadRawTextureData(byte[] data)
        {
            int bpp = BytesPerPixel;
            if (data.Length < m_Pixels.Length * bpp) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < m_Pixels.Length; i++)
            {
                if (bpp == 1) m_Pixels[i] = format == TextureFormat.Alpha8 ? new Color32(255, 255, 255, data[i]) : new Color32(data[i], 0, 0, 255);
                else if (format == TextureFormat.ARGB32) m_Pixels[i] = new Color32(data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3], data[i * 4]);
                else if (format == TextureFormat.BGRA32) m_Pixels[i] = new Color32(data[i * 4 + 2], data[i * 4 + 1], data[i * 4], data[i * 4 + 3]);
                else m_Pixels[i] = new Color32(data[i * bpp], data[i * bpp + 1], data[i * bpp + 2], bpp == 4 ? data[i * 4 + 3] : (byte)255);
            }
        }

        // Rows are stored bottom-up, as in Unity; image files are top-down.
        internal bool Decode(byte[] data)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { Reinitialize(8, 8); for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = ((i / 8 + i) & 1) == 0 ? new Color32(255, 0, 255, 255) : new Color32(0, 0, 0, 255); return false; }
            Reinitialize(img.Width, img.Height);
            if (format != TextureFormat.RGB24) format = TextureFormat.RGBA32;
            for (int y = 0; y < m_H; y++)
                for (int x = 0; x < m_W; x++)
                {
                    int s = ((m_H - 1 - y) * m_W + x) * 4;
                    m_Pixels[y * m_W + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            return true;
        }
        internal byte[] Encode(bool png, int quality)
        {
            var rgba = new byte[m_W * m_H * 4];
            for (int y = 0; y < m_H; y++)
                for (int x = 0; x < m_W; x++)
                {
                    Color32 c = m_Pixels[(m_H - 1 - y) * m_W + x]; int d = (y * m_W + x) * 4;
                    rgba[d] = c.r; rgba[d + 1] = c.g; rgba[d + 2] = c.b; rgba[d + 3] = c.a;
                }
            using (var ms = new MemoryStream())
            {
                var w = new StbImageWriteSharp.ImageWriter();
                if (png) w.WritePng(rgba, m_W, m_H, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
                else w.WriteJpg(rgba, m_W, m_H, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
                return ms.ToArray();
            }
        }
    }

    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Decode(data);
        /// <summary>
        /// markNonReadable is ignored, so the pixels stay readable, where Unity frees the CPU copy
        /// when it is true.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.Decode(data);
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.Encode(true, 0);
    }

    public partial class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, RFloat = 14, R8 = 16 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { this.format = format; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public static RenderTexture active { get; set; }
        public bool Create() => true;
        public void Release() { }
        /// <summary>
        /// Always a new texture, and ReleaseTemporary does nothing, where Unity reuses pooled
        /// textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        /// <summary>
        /// Centered at the origin whatever the pivot, where Unity's sprite bounds shift with the
        /// pivot.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
    }
}
