using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace EvteTix.ImageProcessing
{
    /// <summary>Pixel size of an encoded image.</summary>
    public readonly struct ImageInfo
    {
        public int Width { get; }
        public int Height { get; }

        public ImageInfo(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    /// <summary>Reads image headers (PNG, JPEG, BMP, TGA, ...) through StbImageSharp.</summary>
    public static class ImageDecoder
    {
        /// <summary>Width and height from the header only; null when the format is not recognised.</summary>
        public static ImageInfo? GetInfo(byte[] data)
        {
            if (data == null || data.Length == 0) return null;
            using var l_stream = new MemoryStream(data, false);
            var l_info = StbImageSharp.ImageInfo.FromStream(l_stream);
            if (!l_info.HasValue) return null;
            return new ImageInfo(l_info.Value.Width, l_info.Value.Height);
        }
    }

    /// <summary>Packs separate textures into the glTF channel layouts.</summary>
    public static class TextureCombiner
    {
        /// <summary>
        /// Builds a glTF metallic-roughness PNG: G = roughness, B = metalness (each taken from the
        /// red channel of its source), R = 0, A = 255. The result has the metalness image's size;
        /// the roughness image is sampled nearest-neighbour when the sizes differ.
        /// </summary>
        public static byte[] CombineMetallicRoughness(byte[] metalness, byte[] roughness)
        {
            var l_metal = ImageResult.FromMemory(metalness, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            var l_rough = ImageResult.FromMemory(roughness, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            int l_w = l_metal.Width, l_h = l_metal.Height;
            var l_out = new byte[l_w * l_h * 4];
            for (int y = 0; y < l_h; y++)
            {
                int l_ry = (int)((long)y * l_rough.Height / l_h);
                for (int x = 0; x < l_w; x++)
                {
                    int l_rx = (int)((long)x * l_rough.Width / l_w);
                    int o = (y * l_w + x) * 4;
                    l_out[o + 1] = l_rough.Data[(l_ry * l_rough.Width + l_rx) * 4];
                    l_out[o + 2] = l_metal.Data[o];
                    l_out[o + 3] = 255;
                }
            }

            using var l_png = new MemoryStream();
            new ImageWriter().WritePng(l_out, l_w, l_h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, l_png);
            return l_png.ToArray();
        }
    }
}
