using System.IO;
using System;
using UnityEngine;

namespace XRTwin.Settings
{
    /// <summary>
    /// Keeps the logo as a PNG under the common application data folder, which is shared by all
    /// users of the machine.
    /// </summary>
    public class CompanyLogoService
    {
        private Texture2D m_cachedLogoTexture;
        public static string LogoPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "XRTwin", "CompanyLogo.png");
        public Texture2D CachedLogoTexture => m_cachedLogoTexture;


        /// <summary>
        /// Loads the persisted company logo into the cached texture. Returns false if no logo is saved.
        /// </summary>
        public bool LoadLogoTexture()
        {
            // Cleared first, so a missing or unreadable file leaves CachedLogoTexture null.
            m_cachedLogoTexture = null;

            if (!File.Exists(LogoPath))
            {
                return false;
            }

            try
            {
                byte[] png = File.ReadAllBytes(LogoPath);
                // The 2x2 size is a placeholder. LoadImage resizes the texture to the image.
                m_cachedLogoTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                m_cachedLogoTexture.wrapMode = TextureWrapMode.Clamp;
                m_cachedLogoTexture.LoadImage(png);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SettingsController] Failed to load company logo: " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Import Logo to C:/ProgramData/XRTwin/CompanyLogo.png.
        /// </summary>
        /// <param name="p_sourcePath">Path to the original file</param>
        /// <returns>true if the import was successful, false otherwise</returns>
        public bool ImportCompanyLogo(string p_sourcePath)
        {
            // Read errors from the source file are not caught here and reach the caller.
            // A file that cannot be decoded as an image makes this return false.
            byte[] data = File.ReadAllBytes(p_sourcePath);

            var rawTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!rawTexture.LoadImage(data, false))
            {
                Debug.LogWarning("[SettingsController] Failed to decode company logo: " + p_sourcePath);
                return false;
            }

            // we add a small margin to the initial texture to fit in the 512x512
            const float marginSize = 1f;
            const float paddedSize = 512f;
            // Yields 510, leaving at least one transparent pixel on each side of the 512 canvas.
            float desiredSize = paddedSize - marginSize * 2;

            // get the new size of the logo
            float ratio = desiredSize / (Mathf.Max(rawTexture.width, rawTexture.height));

            // The longer side becomes 510. For example, a 1020x510 image gives a ratio of 0.5 and
            // a size of 510x255, placed at offsets 1 and 128.
            int newWidth = (int)(ratio * rawTexture.width);
            int newHeight = (int)(ratio * rawTexture.height);
            var resizedTexture = new Texture2D(newWidth, newHeight, TextureFormat.RGBA32, false);

            // start resizing the logo
            Color[] pixels = new Color[newWidth * newHeight];
            float invWidth = 1.0f / newWidth;
            float invHeight = 1.0f / newHeight;

            for (int y = 0; y < newHeight; y++)
            {
                for (int x = 0; x < newWidth; x++)
                {
                    // UVs run from 0 up to just under 1 (x/newWidth), sampled bilinearly from the
                    // source.
                    pixels[y * newWidth + x] = rawTexture.GetPixelBilinear(x * invWidth, y * invHeight);
                }
            }

            resizedTexture.SetPixels(pixels);
            resizedTexture.Apply();

            // start padding the logo
            Texture2D paddedTexture = new Texture2D((int)paddedSize, (int)paddedSize, TextureFormat.RGBA32, false);
            Color[] transparentPixels = new Color[(int)(paddedSize * paddedSize)];

            for (int i = 0; i < transparentPixels.Length; i++)
            {
                transparentPixels[i] = Color.clear;
            }

            paddedTexture.SetPixels(transparentPixels);

            int offsetX = (int)((paddedSize - newWidth) / 2);
            int offsetY = (int)((paddedSize - newHeight) / 2);
            // The longer side is at most 510, so this block always fits inside 512x512.
            paddedTexture.SetPixels(offsetX, offsetY, newWidth, newHeight, resizedTexture.GetPixels());
            paddedTexture.Apply();
            paddedTexture.wrapMode = TextureWrapMode.Clamp;

            byte[] processedPng = paddedTexture.EncodeToPNG();

            // save logo 
            try
            {
                string dirPath = Path.GetDirectoryName(LogoPath);
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }

                File.WriteAllBytes(LogoPath, processedPng);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[SettingsController] Failed to save company logo to ProgramData: " + ex.Message);
                return false;
            }

            // The cache is replaced only after the file has been written.
            m_cachedLogoTexture = paddedTexture;
            return true;
        }
    }
}
