/*
 * Stores a Rect as a five-element array of version, x, y, width and height, and reads it back
 * through a ref parameter. Unlike the component serializers it is a plain static helper, used here
 * for RawImage's UV rectangle. Size mirrors Serialize's writes, and Deserialize passes version 0
 * data to DeserializeV0.
 */
using UnityEngine;

namespace RalmeTor.Studio.SerializerV8
{
    public class RectSerializer
    {
        private static int version = 0;
        
        public static int Size(Rect value)
        {
            int s = 0;

			s += xsm.serialization.msgpack.xsm_headers.headerSize3(5);
			s += xde_types.xde_int.size(ref version);
			
			// The values are copied into locals because the size helpers take their arguments by
			// ref, and a property value cannot be passed that way.
			var x = value.x;
			var y = value.y;
			var w = value.width;
			var h = value.height;
			
			s += xde_types.xde_float.size(ref x);
			s += xde_types.xde_float.size(ref y);
			s += xde_types.xde_float.size(ref w);
			s += xde_types.xde_float.size(ref h);
			
			return s;
        }

        public static int Serialize(byte[] dest, Rect value, int offset)
        {
            int beginOffset = offset;

			offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 5, offset);
			
			offset += xde_types.xde_int.serialize(dest, version, offset);
			
			offset += xde_types.xde_float.serialize(dest, value.x, offset);
			offset += xde_types.xde_float.serialize(dest, value.y, offset);
			offset += xde_types.xde_float.serialize(dest, value.width, offset);
			offset += xde_types.xde_float.serialize(dest, value.height, offset);
			
			return offset - beginOffset;
        } 

        /// <summary>
        /// The value is updated in place through ref. On an unsupported version the error is logged
        /// and the value is returned untouched.
        /// </summary>
        public static int Deserialize(byte[] src, ref Rect value, int offset)
        {
            int beginOffset = offset;

	        int numFields = 0;
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref numFields);
			  
	        int version = 0;
			offset += xde_types.xde_int.deserialize(src, ref version, offset);
				
			if(version == 0)
			{
		        offset += DeserializeV0(src, ref value, offset);
			}
			else
			{
		        Debug.LogError("Cannot deserialize Rect : version " + version + " not supported");
			}
			
			return offset - beginOffset;
		}
        
        static int DeserializeV0(byte[] src, ref Rect value, int offset)
        {
            int beginOffset = offset;

            // All four floats are read before any is assigned, in the x, y, width, height order
            // that Serialize used.
            float x = 0.0f;
            float y = 0.0f;
            float w = 0.0f;
            float h = 0.0f;
            
            offset += xde_types.xde_float.deserialize(src, ref x, offset);
            offset += xde_types.xde_float.deserialize(src, ref y, offset);
            offset += xde_types.xde_float.deserialize(src, ref w, offset);
            offset += xde_types.xde_float.deserialize(src, ref h, offset);
            
            value.x = x;
            value.y = y;
            value.width = w;
            value.height = h;
			
			return offset - beginOffset;
        }
    }
}
