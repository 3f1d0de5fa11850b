/*
 * Turns a Material into a versioned byte record and builds a new Material from such a record. The
 * record holds the name, shader name, render queue, color, the main 2D texture's raw bytes with
 * scale and offset, the _Mode, _SrcBlend, _DstBlend and _ZWrite values, and three alpha keyword
 * states. Each optional part is preceded by a bool flag, so Size and Serialize must test the same
 * conditions in the same order. The caller sizes the buffer with Size before calling Serialize.
 * Deserialize reads the version, dispatches to DeserializeV0, V1 or V2, and reports the bytes
 * consumed through dsize.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using xde_types;
using RalmeTor.Studio;

namespace RalmeTor.Studio.SerializerV7
{
    public class MaterialSerializer
    {
        /// <summary>
        /// Serialize always writes the version 2 layout, which DeserializeV2 reads.
        /// </summary>
        static int version = 2;

        /// <summary>
        /// Mirrors Serialize field by field, calling the same Unity getters so that flags and
        /// lengths agree. Changing one method without the other makes Serialize write past the
        /// space Size reserved.
        /// </summary>
        public static int Size(Material mat)
        {
            int size = 0;

            size += xde_int.size(ref version);

            string matName = mat.name;
            size += xde_string.size(ref matName);

            string shader = mat.shader.name;
            size += xde_string.size(ref shader);

            int renderQueue = mat.renderQueue;
            size += xde_int.size(ref renderQueue);

            // Color is present only for shaders declaring _Color. The four floats are written in
            // a, r, g, b order, and every reader follows that order.
            bool hasColor = mat.HasProperty("_Color");
            size += xde_bool.size(ref hasColor);

            if (hasColor)
            {
                Color color = mat.color;
                size += xde_float.size(ref color.a);
                size += xde_float.size(ref color.r);
                size += xde_float.size(ref color.g);
                size += xde_float.size(ref color.b);
            }

            // Texture data is written only when a 2D main texture is actually assigned; a declared
            // but empty _MainTex slot, or one holding another texture kind, writes just the false flag.
            bool hasTexture = mat.HasProperty("_MainTex") && mat.mainTexture is Texture2D;
            size += xde_bool.size(ref hasTexture);

            if (hasTexture)
            {
                Texture2D tex = mat.mainTexture as Texture2D;
                int format = (int)tex.format;
                size += xde_int.size(ref format);

                int width = tex.width;
                size += xde_int.size(ref width);

                int height = tex.height;
                size += xde_int.size(ref height);

                // The raw data is counted twice: once as the length int and once as the bytes
                // themselves. For example, an uncompressed 4x4 RGBA32 texture without mipmaps adds
                // an int plus 64 bytes.
                byte[] texData = tex.GetRawTextureData();
                int texDataLength = texData.Length;
                size += xde_int.size(ref texDataLength);
                size += texData.Length;

                Vector2 mainTextureScale = mat.mainTextureScale;
                size += xde_vector2f.size(ref mainTextureScale);

                Vector2 mainTextureOffset = mat.mainTextureOffset;
                size += xde_vector2f.size(ref mainTextureOffset);
            }

            // Each of the four shader properties adds a flag and, only when the shader declares
            // the property, its value: a float for _Mode and ints for the other three.
            bool hasMode = mat.HasProperty("_Mode");
            size += xde_bool.size(ref hasMode);
            if (hasMode)
            {
                float mode = mat.GetFloat("_Mode");
                size += xde_float.size(ref mode);
            }

            bool hasSrcBlend = mat.HasProperty("_SrcBlend");
            size += xde_bool.size(ref hasSrcBlend);
            if (hasSrcBlend)
            {
                int srcBlend = mat.GetInt("_SrcBlend");
                size += xde_int.size(ref srcBlend);
            }

            bool hasDstBlend = mat.HasProperty("_DstBlend");
            size += xde_bool.size(ref hasDstBlend);
            if (hasDstBlend)
            {
                int dstBlend = mat.GetInt("_DstBlend");
                size += xde_int.size(ref dstBlend);
            }

            bool hasZWrite = mat.HasProperty("_ZWrite");
            size += xde_bool.size(ref hasZWrite);
            if (hasZWrite)
            {
                int zWrite = mat.GetInt("_ZWrite");
                size += xde_int.size(ref zWrite);
            }

            // The three keyword states are always written as plain bools, with no presence flag.
            bool AlphaTest = mat.IsKeywordEnabled("_ALPHATEST_ON");
            size += xde_bool.size(ref AlphaTest);

            bool AlphaBlend = mat.IsKeywordEnabled("_ALPHABLEND_ON");
            size += xde_bool.size(ref AlphaBlend);

            bool AlphaPreMultiply = mat.IsKeywordEnabled("_ALPHAPREMULTIPLY_ON");
            size += xde_bool.size(ref AlphaPreMultiply);

            return size;
        }

        /// <summary>
        /// Writes into dest starting at offset and returns the number of bytes written. dest must
        /// have at least Size(mat) bytes left. For example, a call that starts at offset 100 and
        /// ends at 180 returns 80.
        /// </summary>
        public static int Serialize(byte[] dest, Material mat, int offset)
        {
            int startOffset = offset;

            offset += xde_int.serialize(dest, version, offset);

            offset += xde_string.serialize(dest, mat.name, offset);

            Shader shader = mat.shader;
            offset += xde_string.serialize(dest, shader.name, offset);

            int renderQueue = mat.renderQueue;
            offset += xde_int.serialize(dest, renderQueue, offset);

            bool hasColor = mat.HasProperty("_Color");
            offset += xde_bool.serialize(dest, hasColor, offset);

            if (hasColor)
            {
                Color color = mat.color;
                offset += xde_float.serialize(dest, color.a, offset);
                offset += xde_float.serialize(dest, color.r, offset);
                offset += xde_float.serialize(dest, color.g, offset);
                offset += xde_float.serialize(dest, color.b, offset);
            }

            bool hasTexture = mat.HasProperty("_MainTex") && mat.mainTexture is Texture2D;
            offset += xde_bool.serialize(dest, hasTexture, offset);

            if (hasTexture)
            {
                Texture2D tex = mat.mainTexture as Texture2D;
                offset += xde_int.serialize(dest, (int)tex.format, offset);
                offset += xde_int.serialize(dest, tex.width, offset);
                offset += xde_int.serialize(dest, tex.height, offset);

                byte[] texData = tex.GetRawTextureData();
                int texDataLength = texData.Length;
                offset += xde_int.serialize(dest, texDataLength, offset);
                // Texture bytes are copied one at a time directly after their length, with no
                // further encoding.
                for (int i = 0; i < texDataLength; ++i)
                {
                    dest[offset] = texData[i];
                    ++offset;
                }
                // Scale and offset exist only inside the texture block. They are the difference
                // between the version 2 and version 1 layouts.
                offset += xde_vector2f.serialize(dest, mat.mainTextureScale, offset);
                offset += xde_vector2f.serialize(dest, mat.mainTextureOffset, offset);
            }

            bool hasMode = mat.HasProperty("_Mode");
            offset += xde_bool.serialize(dest, hasMode, offset);
            if (hasMode)
            {
                offset += xde_float.serialize(dest, mat.GetFloat("_Mode"), offset);
            }

            bool hasSrcBlend = mat.HasProperty("_SrcBlend");
            offset += xde_bool.serialize(dest, hasSrcBlend, offset);
            if (hasSrcBlend)
            {
                offset += xde_int.serialize(dest, mat.GetInt("_SrcBlend"), offset);
            }

            bool hasDstBlend = mat.HasProperty("_DstBlend");
            offset += xde_bool.serialize(dest, hasDstBlend, offset);
            if (hasDstBlend)
            {
                offset += xde_int.serialize(dest, mat.GetInt("_DstBlend"), offset);
            }

            bool hasZWrite = mat.HasProperty("_ZWrite");
            offset += xde_bool.serialize(dest, hasZWrite, offset);
            if (hasZWrite)
            {
                offset += xde_int.serialize(dest, mat.GetInt("_ZWrite"), offset);
            }

            offset += xde_bool.serialize(dest, mat.IsKeywordEnabled("_ALPHATEST_ON"), offset);
            offset += xde_bool.serialize(dest, mat.IsKeywordEnabled("_ALPHABLEND_ON"), offset);
            offset += xde_bool.serialize(dest, mat.IsKeywordEnabled("_ALPHAPREMULTIPLY_ON"), offset);

            return (offset - startOffset);
        }

        /// <summary>
        /// Returns the new Material and reports the bytes consumed through dsize. Each version
        /// reader sets dsize to its own payload length, and the size of the version int is added
        /// afterwards. For example, if the version int takes 4 bytes and the payload 150, dsize
        /// ends at 154. With an unsupported version the method returns null and only adds the
        /// header size to the value the caller passed in.
        /// </summary>
        public static Material Deserialize(byte[] src, ref int dsize, int offset)
        {
            int startOffset = offset;
            int version = 0;

            offset += xde_int.deserialize(src, ref version, offset);
            // viewOffset is the size of the version field just read. It is added to dsize after
            // the version reader has set it.
            int viewOffset = offset - startOffset;
            Material mat = null;
            if (version == 0)
            {
                mat = DeserializeV0(src, ref dsize, offset);
            }
            else if (version == 1)
            {
                mat = DeserializeV1(src, ref dsize, offset);
            }
            else if (version == 2)
            {
                mat = DeserializeV2(src, ref dsize, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize Material : version " + version + " not supported");
            }
            dsize += viewOffset;

            return mat;
        }

        /// <summary>
        /// Version 0 holds only the name, the shader name and a color with no presence flag. Render
        /// queue, texture and blend settings therefore keep the new material's defaults.
        /// </summary>
        private static Material DeserializeV0(byte[] src, ref int dsize, int offset)
        {
            int startOffset = offset;

            string matName = "";
            string shaderName = "";
            Color color = Color.white;

            offset += xde_string.deserialize(src, ref matName, offset);
            offset += xde_string.deserialize(src, ref shaderName, offset);

            offset += xde_float.deserialize(src, ref color.a, offset);
            offset += xde_float.deserialize(src, ref color.r, offset);
            offset += xde_float.deserialize(src, ref color.g, offset);
            offset += xde_float.deserialize(src, ref color.b, offset);

            // dsize is fixed before the material is built, so it counts only the bytes read,
            // whether or not the shader is found.
            dsize = (offset - startOffset);
            Material mat;
            // If Shader.Find returns null for the saved name, the material is built on Legacy
            // Shaders/Diffuse and the missing name is logged.
            Shader shader = Shader.Find(shaderName);
            if (shader != null)
            {
                mat = new Material(shader);
            }
            else
            {
                Debug.Log("Could not find shader " + shaderName + ". Using a standard shader instead.");
                mat = new Material(Shader.Find("Legacy Shaders/Diffuse"));
            }
            mat.color = color;
            mat.name = matName;
            return mat;
        }

        /// <summary>
        /// Same layout as version 2, except that the texture block has no scale or offset. All
        /// fields are read first and applied only once the material exists.
        /// </summary>
        private static Material DeserializeV1(byte[] src, ref int dsize, int offset)
        {
            int startOffset = offset;
            string matName = "";
            string shaderName = "";
            int renderQueue = 0;
            offset += xde_string.deserialize(src, ref matName, offset);
            offset += xde_string.deserialize(src, ref shaderName, offset);
            offset += xde_int.deserialize(src, ref renderQueue, offset);

            bool hasColor = true;
            Color color = Color.white;
            offset += xde_bool.deserialize(src, ref hasColor, offset);
            if(hasColor)
            {
                offset += xde_float.deserialize(src, ref color.a, offset);
                offset += xde_float.deserialize(src, ref color.r, offset);
                offset += xde_float.deserialize(src, ref color.g, offset);
                offset += xde_float.deserialize(src, ref color.b, offset);
            }

            bool hasTexture = false;
            int texureFormat = 0;
            int texWidth = 0;
            int texHeight = 0;
            int texDataLength = 0;
            byte[] texData = new byte[0];
            offset += xde_bool.deserialize(src, ref hasTexture, offset);
            if(hasTexture)
            {
                offset += xde_int.deserialize(src, ref texureFormat, offset);
                offset += xde_int.deserialize(src, ref texWidth, offset);
                offset += xde_int.deserialize(src, ref texHeight, offset);
                offset += xde_int.deserialize(src, ref texDataLength, offset);
                // The stored length sizes the new array, and then exactly that many bytes are
                // copied out of src.
                texData = new byte[texDataLength];
                for(int i = 0; i < texDataLength; ++i)
                {
                    texData[i] = src[offset];
                    ++offset;
                }
            }
            
            bool hasMode = false;
            float mode = 0f;
            offset += xde_bool.deserialize(src, ref hasMode, offset);
            if(hasMode)
            {
                offset += xde_float.deserialize(src, ref mode, offset);
            }

            bool hasSrcBlend = false;
            int srcBlend = 0;
            offset += xde_bool.deserialize(src, ref hasSrcBlend, offset);
            if(hasSrcBlend)
            {
                offset += xde_int.deserialize(src, ref srcBlend, offset);
            }

            bool hasDstBlend = false;
            int dstBlend = 0;
            offset += xde_bool.deserialize(src, ref hasDstBlend, offset);
            if(hasDstBlend)
            {
                offset += xde_int.deserialize(src, ref dstBlend, offset);
            }

            bool hasZWrite = false;
            int zWrite = 0;
            offset += xde_bool.deserialize(src, ref hasZWrite, offset);
            if(hasZWrite)
            {
                offset += xde_int.deserialize(src, ref zWrite, offset);
            }

            bool AlphaTest = false;
            offset += xde_bool.deserialize(src, ref AlphaTest, offset);

            bool AlphaBlend = false;
            offset += xde_bool.deserialize(src, ref AlphaBlend, offset);

            bool AlphaPreMultiply = false;
            offset += xde_bool.deserialize(src, ref AlphaPreMultiply, offset);

            dsize = (offset - startOffset);
            Shader shader = Shader.Find(shaderName);
            Material mat;
            if (shader != null)
            {
                mat = new Material(shader);
            }
            else
            {
                Debug.Log("Could not find shader " + shaderName + ". Using a standard shader instead.");
                mat = new Material(Shader.Find("Legacy Shaders/Diffuse"));
            }
            // Color is applied only if it was saved; otherwise the shader's default stays.
            if (hasColor)
            {
                mat.color = color;
            }            
            mat.name = matName;
            mat.renderQueue = renderQueue;

            if(hasTexture)
            {
                // The texture is rebuilt with the saved format and size and no mip chain, filled
                // with the raw bytes, and uploaded with Apply before it is assigned.
                Texture2D tex = new Texture2D(texWidth, texHeight, (TextureFormat)texureFormat, false);
                tex.LoadRawTextureData(texData);
                tex.Apply();
                mat.mainTexture = tex;
            }

            // Each property is set only if its flag was saved, so a property that was never
            // written keeps the new material's value.
            if(hasMode)
            {
                mat.SetFloat("_Mode", mode);
            }

            if(hasSrcBlend)
            {
                mat.SetInt("_SrcBlend", srcBlend);
            }

            if(hasDstBlend)
            {
                mat.SetInt("_DstBlend", dstBlend);
            }

            if(hasZWrite)
            {
                mat.SetInt("_ZWrite", zWrite);
            }

            // Each keyword is explicitly enabled or disabled, so it ends in the saved state
            // whatever the new material started with.
            if(AlphaTest)
            {
                mat.EnableKeyword("_ALPHATEST_ON");
            }
            else
            {
                mat.DisableKeyword("_ALPHATEST_ON");
            }

            if(AlphaBlend)
            {
                mat.EnableKeyword("_ALPHABLEND_ON");
            }
            else
            {
                mat.DisableKeyword("_ALPHABLEND_ON");
            }

            if(AlphaPreMultiply)
            {
                mat.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            }
            else
            {
                mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            }

            return mat;
        }

        /// <summary>
        /// Reads the layout Serialize writes. The texture data is followed by its scale and offset,
        /// which are applied together with the texture.
        /// </summary>
        private static Material DeserializeV2(byte[] src, ref int dsize, int offset)
        {
            int startOffset = offset;
            string matName = "";
            string shaderName = "";
            int renderQueue = 0;
            offset += xde_string.deserialize(src, ref matName, offset);
            offset += xde_string.deserialize(src, ref shaderName, offset);
            offset += xde_int.deserialize(src, ref renderQueue, offset);

            bool hasColor = true;
            Color color = Color.white;
            offset += xde_bool.deserialize(src, ref hasColor, offset);
            if(hasColor)
            {
                offset += xde_float.deserialize(src, ref color.a, offset);
                offset += xde_float.deserialize(src, ref color.r, offset);
                offset += xde_float.deserialize(src, ref color.g, offset);
                offset += xde_float.deserialize(src, ref color.b, offset);
            }

            bool hasTexture = false;
            int texureFormat = 0;
            int texWidth = 0;
            int texHeight = 0;
            int texDataLength = 0;
            byte[] texData = new byte[0];
            // These zero values matter only when no texture was saved, and in that case they are
            // never applied.
            Vector2 mainTextureScale = Vector2.zero;
            Vector2 mainTextureOffset = Vector2.zero;
            offset += xde_bool.deserialize(src, ref hasTexture, offset);
            if(hasTexture)
            {
                offset += xde_int.deserialize(src, ref texureFormat, offset);
                offset += xde_int.deserialize(src, ref texWidth, offset);
                offset += xde_int.deserialize(src, ref texHeight, offset);
                offset += xde_int.deserialize(src, ref texDataLength, offset);
                texData = new byte[texDataLength];
                for(int i = 0; i < texDataLength; ++i)
                {
                    texData[i] = src[offset];
                    ++offset;
                }
                offset += xde_vector2f.deserialize(src, ref mainTextureScale, offset);
                offset += xde_vector2f.deserialize(src, ref mainTextureOffset, offset);
            }
            
            bool hasMode = false;
            float mode = 0f;
            offset += xde_bool.deserialize(src, ref hasMode, offset);
            if(hasMode)
            {
                offset += xde_float.deserialize(src, ref mode, offset);
            }

            bool hasSrcBlend = false;
            int srcBlend = 0;
            offset += xde_bool.deserialize(src, ref hasSrcBlend, offset);
            if(hasSrcBlend)
            {
                offset += xde_int.deserialize(src, ref srcBlend, offset);
            }

            bool hasDstBlend = false;
            int dstBlend = 0;
            offset += xde_bool.deserialize(src, ref hasDstBlend, offset);
            if(hasDstBlend)
            {
                offset += xde_int.deserialize(src, ref dstBlend, offset);
            }

            bool hasZWrite = false;
            int zWrite = 0;
            offset += xde_bool.deserialize(src, ref hasZWrite, offset);
            if(hasZWrite)
            {
                offset += xde_int.deserialize(src, ref zWrite, offset);
            }

            bool AlphaTest = false;
            offset += xde_bool.deserialize(src, ref AlphaTest, offset);

            bool AlphaBlend = false;
            offset += xde_bool.deserialize(src, ref AlphaBlend, offset);

            bool AlphaPreMultiply = false;
            offset += xde_bool.deserialize(src, ref AlphaPreMultiply, offset);

            dsize = (offset - startOffset);
            Shader shader = Shader.Find(shaderName);
            Material mat;
            if (shader != null)
            {
                mat = new Material(shader);
            }
            else
            {
                Debug.Log("Could not find shader " + shaderName + ". Using a standard shader instead.");
                mat = new Material(Shader.Find("Legacy Shaders/Diffuse"));
            }
            if (hasColor)
            {
                mat.color = color;
            }            
            mat.name = matName;
            mat.renderQueue = renderQueue;

            if(hasTexture)
            {
                Texture2D tex = new Texture2D(texWidth, texHeight, (TextureFormat)texureFormat, false);
                tex.LoadRawTextureData(texData);
                tex.Apply();
                mat.mainTexture = tex;
                // Scale and offset are applied only alongside a texture, matching the condition
                // under which they were written.
                mat.mainTextureScale = mainTextureScale;
                mat.mainTextureOffset = mainTextureOffset;
            }

            if(hasMode)
            {
                mat.SetFloat("_Mode", mode);
            }

            if(hasSrcBlend)
            {
                mat.SetInt("_SrcBlend", srcBlend);
            }

            if(hasDstBlend)
            {
                mat.SetInt("_DstBlend", dstBlend);
            }

            if(hasZWrite)
            {
                mat.SetInt("_ZWrite", zWrite);
            }

            if(AlphaTest)
            {
                mat.EnableKeyword("_ALPHATEST_ON");
            }
            else
            {
                mat.DisableKeyword("_ALPHATEST_ON");
            }

            if(AlphaBlend)
            {
                mat.EnableKeyword("_ALPHABLEND_ON");
            }
            else
            {
                mat.DisableKeyword("_ALPHABLEND_ON");
            }

            if(AlphaPreMultiply)
            {
                mat.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            }
            else
            {
                mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            }

            return mat;
        }
    }
}
