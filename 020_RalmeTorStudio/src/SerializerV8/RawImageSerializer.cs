/*
 * Serializes a RawImage's colour, raycast flag, UV rectangle, texture and material into a
 * seven-element array headed by a version number, and restores them onto an existing RawImage. A
 * flag guards the texture slot. Only a non-null Texture2D is written through Texture2DSerializer;
 * anything else is written as a nil, so the element count stays at seven. Size repeats the same
 * test so that its total matches Serialize. DeserializeV0 reads the flag to decide whether to
 * expect texture data or a nil.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.SerializerV8
{
    public class RawImageSerializer : ComponentSerializer<RawImage>
    {
        private static int version = 0;
        
        public override int Size (RawImage value)
        {
            int s = 0;

            // Seven elements: version, colour, raycast flag, UV rect, texture flag, texture or
            // nil, and material.
            s += xsm.serialization.msgpack.xsm_headers.headerSize3(7);
            s += xde_types.xde_int.size(ref version);

            s += ColorSerializer.Size(value.color);
            
            
            var raycast = value.raycastTarget;
            s += xde_types.xde_bool.size(ref raycast);
            
            s += RectSerializer.Size(value.uvRect);
            
            // True only for a texture that is a Texture2D. A non-null texture of another type,
            // such as a RenderTexture, gives false and is sized as a nil.
            bool validTexture = value.texture != null && (value.texture as Texture2D) != null;
            s += xde_types.xde_bool.size(ref validTexture);
            
            if(validTexture)
            {
                Texture2D tex = value.texture as Texture2D;
                s += Texture2DSerializer.Size(tex);
            }
            else
            {
                s += xsm.serialization.msgpack.xmp_nil.size();
            }
            
            s += MaterialSerializer.Size(value.material);
            return s;
        }

        public override int Serialize (byte[] dest, RawImage value, int offset)
        {
	        int beginOffset = offset;
	        
            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 7, offset);
			
			offset += xde_types.xde_int.serialize(dest, version, offset);

			offset += ColorSerializer.Serialize(dest, value.color, offset);
			
			var raycast = value.raycastTarget;
			offset += xde_types.xde_bool.serialize(dest, raycast, offset);
			
            // The UV rect is a nested array with its own header and version (see RectSerializer).
            offset += RectSerializer.Serialize(dest, value.uvRect, offset);


            bool validTexture = value.texture != null && (value.texture as Texture2D) != null;
            offset += xde_types.xde_bool.serialize(dest, validTexture, offset);
            
            if(validTexture)
            {
                Texture2D tex = value.texture as Texture2D;
                offset += Texture2DSerializer.Serialize(dest, tex, offset);
            }
            else
            {
                // The nil keeps the slot filled when no Texture2D is written, so the reader's
                // position stays aligned with the fields that follow.
                offset += xsm.serialization.msgpack.xmp_nil.serialize(dest, offset);
            }
            
            offset += MaterialSerializer.Serialize(dest, value.material, offset);
            
            return offset - beginOffset;
        }

        public override int Deserialize(byte[] src, RawImage value, int offset)
        {
	        int beginOffset = offset;
	        
	        int numFields = 0;
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref numFields);
			
	        int version = 0;
			offset += xde_types.xde_int.deserialize(src, ref version, offset);
				
			if(version == 0)
			{
				offset += DeserializeV0(src, value, offset);
			}
			else
			{
				Debug.LogError("Cannot deserialize RawImage : version " + version + " not supported");
			}
			
			return offset - beginOffset;
        }

        static int DeserializeV0(byte[] src, RawImage comp, int offset)
        {
	        int beginOffset = offset;
	        
            Color color = Color.white;

            offset += ColorSerializer.Deserialize(src, ref color, offset);
			comp.color = color;
			
			bool raycast = false;
			offset += xde_types.xde_bool.deserialize(src, ref raycast, offset);
			comp.raycastTarget = raycast;

            // Starts as a zero rectangle; RectSerializer fills it only when the nested version is
            // 0.
            var uvRect = new Rect();
            offset += RectSerializer.Deserialize(src, ref uvRect, offset);
            comp.uvRect = uvRect;


            bool validTexture = false;
            offset += xde_types.xde_bool.deserialize(src, ref validTexture, offset);
            // When the flag is false, the nil is consumed and comp.texture is left as it was
            // rather than cleared.
            if(validTexture)
            {
                Texture2D tex = null;
                offset += Texture2DSerializer.Deserialize(src, ref tex, offset);
                comp.texture = tex;
            }
            else
            {
                offset += xsm.serialization.msgpack.xmp_nil.deserialize(src, offset);
            }

            Material mat = null;
            offset += MaterialSerializer.Deserialize(src, ref mat, offset);
            // The material is assigned whatever MaterialSerializer yields, including null.
            comp.material = mat;
            
            return offset - beginOffset;
        }
    }
}
