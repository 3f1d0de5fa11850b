/*
 * Writes a material as its name, its shader name and its color (alpha first, then red, green,
 * blue), and builds a new Material from those fields on load. Textures and other properties are
 * not stored. Size, Serialize and Deserialize must keep this field order in step, because the
 * stream carries no tags.
 */
using UnityEngine;
using xde_types;

namespace RalmeTor.Studio.SerializerV5 {
    public class MaterialSerializer {

        public MaterialSerializer() {

        }

        public static int Size(Material mat) {
            int size = 0;
            string matName = mat.name;
            size += xde_string.size(ref matName);
            string shaderName = mat.shader.name;
            size += xde_string.size(ref shaderName);
            Color col = mat.color;
            size += xde_float.size(ref col.a);
            size += xde_float.size(ref col.r);
            size += xde_float.size(ref col.g);
            size += xde_float.size(ref col.b);
            return size;
        }

        public static int Serialize(byte[] dest, Material mat, int offset) {
            int initOffset = offset;            
            offset += xde_string.serialize(dest, mat.name, offset);             
            Shader shader = mat.shader;
            offset += xde_string.serialize(dest, shader.name, offset);            
            Color col = mat.color;
            offset += xde_float.serialize(dest, col.a, offset);
            offset += xde_float.serialize(dest, col.r, offset);
            offset += xde_float.serialize(dest, col.g, offset);
            offset += xde_float.serialize(dest, col.b, offset);            
            return offset - initOffset;
        }

        /// <summary>
        /// The number of bytes consumed goes out through dsize, which is set before the shader
        /// lookup, so the caller can advance its offset whatever shader is found. Every call
        /// creates a fresh Material, so renderers that shared one material before saving each get
        /// their own after loading.
        /// </summary>
        public static Material Deserialize(byte[] src, ref int dsize, int offset) {
            int initOffset = offset;
            string matName = "";
            string shader = "";
            Color mColor = Color.white;
            offset += xde_string.deserialize(src, ref matName, offset);            
            offset += xde_string.deserialize(src, ref shader, offset);
            offset += xde_float.deserialize(src, ref mColor.a, offset);
            offset += xde_float.deserialize(src, ref mColor.r, offset);
            offset += xde_float.deserialize(src, ref mColor.g, offset);
            offset += xde_float.deserialize(src, ref mColor.b, offset);
            dsize = offset - initOffset;
            Material mat;
            // Shader.Find returns null for a shader name that is not loaded or included in the
            // build. The fallback is then Legacy Shaders/Diffuse, which keeps only the saved name
            // and color.
            Shader finalShader = Shader.Find(shader);
            if (finalShader != null) {
                mat = new Material(finalShader);
            } else {
                Debug.Log("Could not find shader " + shader + ". Using a standard shader instead.");
                mat = new Material(Shader.Find("Legacy Shaders/Diffuse"));
            }
            mat.color = mColor;
            mat.name = matName;
            return mat;
        }
    }
}
