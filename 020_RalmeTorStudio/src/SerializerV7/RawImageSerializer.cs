/*
 * Saves and restores a UI RawImage's color, raycast flag and uvRect, plus its texture as PNG bytes
 * and its material through MaterialSerializer when either is present. Size walks the same fields
 * and conditions as Serialize so the buffer can be allocated before writing, and Deserialize
 * checks the version before DeserializeV0 reads the version-0 layout back. The hasMaterial flag is
 * written before hasTexture, while the texture block comes before the material block, and the
 * reader follows exactly this order.
 */
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Studio.SerializerV8;
using xde_types;
using RalmeTor.Studio.Serializers;

namespace RalmeTor.Studio.SerializerV7
{
    public class RawImageSerializer : ComponentSerializer<UnityEngine.UI.RawImage>
    {
        private static int version = 0;
        public override int Size(UnityEngine.UI.RawImage rawImage)
        {
            int size = 0;

            size += xde_int.size(ref version);
            // Values
            Color _color = rawImage.color;
            bool _raycastTarget = rawImage.raycastTarget;
            // Only a Texture2D counts as a texture; any other Texture type is saved as if no
            // texture were set.
            bool hasTexture = (rawImage.texture is Texture2D);
            bool hasMaterial = (rawImage.material != null);
            Vector2 _uvRectPosition = new Vector2(rawImage.uvRect.x, rawImage.uvRect.y);
            Vector2 _uvRectSize = new Vector2(rawImage.uvRect.width, rawImage.uvRect.height);

            size += xde_float.size(ref _color.r);
            size += xde_float.size(ref _color.g);
            size += xde_float.size(ref _color.b);
            size += xde_float.size(ref _color.a);
            // hasMaterial is counted before hasTexture, matching the order Serialize writes and
            // DeserializeV0 reads the flags.
            size += xde_bool.size(ref hasMaterial);
            size += xde_bool.size(ref hasTexture);
            size += xde_bool.size(ref _raycastTarget);
            size += xde_vector2f.size(ref _uvRectPosition);
            size += xde_vector2f.size(ref _uvRectSize);

            // Texture data
            if(hasTexture)
            {
                // The PNG is encoded here only to learn its length and encoded again in Serialize,
                // so both encodings must produce the same length for the buffer to fit.
                int textureDataLength = ((Texture2D)rawImage.texture).EncodeToPNG().Length;
                size += xde_int.size(ref textureDataLength);
                // One byte per PNG byte, adding textureDataLength in total; a 1500-byte PNG adds
                // 1500 plus the size of its length int.
                for (int i=0; i<textureDataLength; i++)
                {
                    size += 1;
                }
            }

            if (hasMaterial)
            {
                size += MaterialSerializer.Size(rawImage.material);
            }

            return size;
        }
        public override int Serialize(byte[] dest, UnityEngine.UI.RawImage rawImage, int offset)
        {
            int oldOffset = offset;
            offset += xde_int.serialize(dest, version, offset);
            // Values
            bool hasTexture = (rawImage.texture is Texture2D);
            bool hasMaterial = (rawImage.material != null);
            offset += xde_float.serialize(dest, rawImage.color.r, offset);
            offset += xde_float.serialize(dest, rawImage.color.g, offset);
            offset += xde_float.serialize(dest, rawImage.color.b, offset);
            offset += xde_float.serialize(dest, rawImage.color.a, offset);
            offset += xde_bool.serialize(dest, hasMaterial, offset);
            offset += xde_bool.serialize(dest, hasTexture, offset);
            offset += xde_bool.serialize(dest, rawImage.raycastTarget, offset);
            offset += xde_vector2f.serialize(dest, new Vector2(rawImage.uvRect.x, rawImage.uvRect.y), offset);
            offset += xde_vector2f.serialize(dest, new Vector2(rawImage.uvRect.width, rawImage.uvRect.height), offset);
            /*
             *  TEXTURE
             */
            // Texture data
            if (hasTexture)
            {
                // Texture block: an int length followed by the raw PNG bytes, copied one at a time
                // into dest.
                byte[] textureData = ((Texture2D)rawImage.texture).EncodeToPNG();
                int textureDataLength = textureData.Length;
                offset += xde_int.serialize(dest, textureDataLength, offset);
                for (int i = 0; i < textureDataLength; i++)
                {
                    dest[offset] = textureData[i];
                    offset += 1;
                }
            }
          

            if (hasMaterial)
            {
                // MaterialSerializer.Serialize returns the bytes it wrote, which moves offset past
                // the material block.
                offset += MaterialSerializer.Serialize(dest, rawImage.material, offset);
            }
            return offset - oldOffset;
        }
        public override int Deserialize(byte[] src, UnityEngine.UI.RawImage rawImage, int offset)
        {
            int oldOffset = offset;
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);
            if (version == 0)
            {
                offset += DeserializeV0(src, rawImage, offset);
            }
            else
            {
                // Any version other than 0 logs this error and only the version field is counted
                // as consumed.
                Debug.LogError("Cannot deserialize RawImage : version " + version.ToString() + " not supported");
            }
            return offset - oldOffset;
        }

        private static int DeserializeV0(byte[] src, UnityEngine.UI.RawImage rawImage, int offset)
        {
            int oldOffset = offset;

            // These defaults hold only until the reads below, each of which overwrites its field
            // from src.
            Color _color = Color.white;
            bool _raycastTarget = false;
            bool hasTexture = false;
            bool hasMaterial = false;
            Material _material;
            Vector2 _uvRectPosition = new Vector2(0, 0);
            Vector2 _uvRectSize = new Vector2(0, 0);

            offset += xde_float.deserialize(src, ref _color.r, offset);
            offset += xde_float.deserialize(src, ref _color.g, offset);
            offset += xde_float.deserialize(src, ref _color.b, offset);
            offset += xde_float.deserialize(src, ref _color.a, offset);
            offset += xde_bool.deserialize(src, ref hasMaterial, offset);
            offset += xde_bool.deserialize(src, ref hasTexture, offset);
            offset += xde_bool.deserialize(src, ref _raycastTarget, offset);
            offset += xde_vector2f.deserialize(src, ref _uvRectPosition, offset);
            offset += xde_vector2f.deserialize(src, ref _uvRectSize, offset);
            Rect newRect;

            
            /*
             * TEXTURE
             */
            if (hasTexture)
            {
                // The 2x2 size is provisional: LoadImage replaces the texture's size and pixels
                // with those of the decoded PNG.
                Texture2D newTexture = new Texture2D(2, 2);
                int textureDataLength = 0;
                offset += xde_int.deserialize(src, ref textureDataLength, offset);
                byte[] tdata = new byte[textureDataLength];
                for (int i=0; i< textureDataLength; i++)
                {
                    tdata[i] = src[offset];
                    offset += 1;
                }
                newTexture.LoadImage(tdata);
                rawImage.texture = newTexture;
            }
            if (hasMaterial)
            {
                int dummy = 0;
                // dummy receives the number of bytes the material block took, which then advances
                // offset; the call's return value is the material itself.
                _material = MaterialSerializer.Deserialize(src, ref dummy, offset);
                offset += dummy;
                rawImage.material = _material;
            }
            // Scalar properties are assigned after both blocks are read; the uvRect is rebuilt
            // from the stored position (x, y) and size (width, height).
            rawImage.raycastTarget = _raycastTarget;
            rawImage.color = _color;
            newRect = new Rect(_uvRectPosition, _uvRectSize);
            rawImage.uvRect = newRect;

            return offset - oldOffset;
        }
    }
}
