// Stands in for LS.XRSuite.UI.Texture2DUtils (the maker's UI library): saving a texture as a PNG file.
using System.IO;
using UnityEngine;

namespace LS.XRSuite.UI
{
    public static class Texture2DUtils
    {
        /// <summary>Writes p_texture PNG-encoded to p_path.</summary>
        public static void SaveTextureAsFile(Texture2D p_texture, string p_path)
        {
            File.WriteAllBytes(p_path, p_texture.EncodeToPNG());
        }
    }
}
