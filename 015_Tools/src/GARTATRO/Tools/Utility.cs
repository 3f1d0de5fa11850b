using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GARTATRO.Tools
{
    public static class Utility
    {
        /// <summary>
        /// The base name when no existing name uses it, otherwise "base (n)" with the smallest n
        /// from 1 that is free, as the Unity editor names duplicated siblings.
        /// </summary>
        public static string GetIncrementalName(string p_baseName, List<string> p_existingNames)
        {
            var existing = new HashSet<string>(p_existingNames);
            if (!existing.Contains(p_baseName))
                return p_baseName;

            int index = 1;
            while (existing.Contains(p_baseName + " (" + index + ")"))
                index++;
            return p_baseName + " (" + index + ")";
        }

        /// <summary>
        /// Reads a PNG or JPG file into a new texture sized to the image; false (and no texture)
        /// when the file cannot be read or decoded.
        /// </summary>
        public static bool LoadImage(string p_path, out Texture2D p_texture)
        {
            p_texture = null;
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(p_path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                return false;
            }

            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(bytes))
            {
                UnityEngine.Object.Destroy(texture);
                return false;
            }

            texture.name = Path.GetFileNameWithoutExtension(p_path);
            p_texture = texture;
            return true;
        }
    }
}
