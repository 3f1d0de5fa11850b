/*
 * Builds small in-memory test inputs: a solid-colour RGBA PNG encoded with StbImageWriteSharp, and
 * a binary STL written straight from a GeoMesh's positions and triangle indices. Both return the
 * whole stream as a byte array, so loaders can be fed without touching disk.
 */
using System.IO;
using System.Numerics;
using EvteTix.GeoCore;

namespace EvteTix.Tests
{
    internal static class Images
    {
        /// <summary>An RGBA PNG of the given size, written with StbImageWriteSharp.</summary>
        public static byte[] Png(int width, int height, byte red = 200)
        {
            // Four bytes per pixel in R, G, B, A order. Green and blue keep the array's default
            // zero, so a 2x2 image with red 200 is four repeats of 200, 0, 0, 255.
            var l_pixels = new byte[width * height * 4];
            for (int i = 0; i < l_pixels.Length; i += 4)
            {
                l_pixels[i] = red;
                l_pixels[i + 3] = 255;
            }
            using var l_stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(l_pixels, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, l_stream);
            return l_stream.ToArray();
        }
    }

    internal static class Stl
    {
        /// <summary>Binary STL of a mesh: 80-byte header, count, 50-byte facets with face normals.</summary>
        public static byte[] Binary(GeoMesh mesh)
        {
            // Positions are copied out as Vector3 so each index can be looked up directly. Both
            // Positions and Indices must be set.
            var l_pos = mesh.Positions!.AsVector3Span().ToArray();
            int[] l_idx = mesh.Indices!;
            using var l_stream = new MemoryStream();
            using var l_writer = new BinaryWriter(l_stream);
            l_writer.Write(new byte[80]);
            // The facet count is the index count over three; for example, 36 indices give 12
            // facets.
            l_writer.Write((uint)(l_idx.Length / 3));
            for (int t = 0; t < l_idx.Length; t += 3)
            {
                Vector3 a = l_pos[l_idx[t]], b = l_pos[l_idx[t + 1]], c = l_pos[l_idx[t + 2]];
                // + 0 turns -0 into +0, so equal face normals are byte-equal.
                Vector3 n = Vector3.Normalize(Vector3.Cross(b - a, c - a)) + Vector3.Zero;
                // Each facet is four vectors of three floats: the normal, then the three corners.
                // That is 48 bytes, and with the 2-byte attribute word below it makes the 50-byte
                // record.
                foreach (var v in new[] { n, a, b, c })
                {
                    l_writer.Write(v.X);
                    l_writer.Write(v.Y);
                    l_writer.Write(v.Z);
                }
                l_writer.Write((ushort)0);
            }
            // Flushes the writer so its buffered bytes reach the stream before ToArray copies it.
            l_writer.Flush();
            return l_stream.ToArray();
        }
    }
}
