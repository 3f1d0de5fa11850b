/*
 * Writes a Canvas's render mode and world camera reference as a three-element array after a
 * version number, and reads them back onto an existing Canvas. Size gives the exact byte count
 * that Serialize produces. Deserialize consumes the header and version, and passes version 0 data
 * to DeserializeV0.
 */
using UnityEngine;

namespace RalmeTor.Studio.SerializerV8
{
	public class CanvasSerializer : ComponentSerializer<Canvas>
	{
		private static int version = 0;

		public override int Size (Canvas value)
		{
			int s = 0;

			s += xsm.serialization.msgpack.xsm_headers.headerSize3(0x03);
			s += xde_types.xde_int.size(ref version);
			
            // The enum is written as its integer value; DeserializeV0 casts it back to RenderMode.
            int renderMode = (int) value.renderMode;
            s += xde_types.xde_int.size(ref renderMode);
            
            s += ComponentIdSerializer.Size(value.worldCamera);
            
            return s;
		}

		public override int Serialize (byte[] dest, Canvas value, int offset)
		{
			int beginOffset = offset;
			
			offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 3, offset);

			offset += xde_types.xde_int.serialize(dest, version, offset);

			int mode = (int) value.renderMode;
			offset += xde_types.xde_int.serialize(dest, mode, offset);
			offset += ComponentIdSerializer.Serialize(dest, value.worldCamera, offset);
			
			return offset - beginOffset;
		}

		public override int Deserialize (byte[] src, Canvas value, int offset)
		{
			int beginOffset = offset;
			
			int numFields = 0;
			// The header count only advances the offset; the fields are read in the fixed V0
			// order.
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref numFields);
			
				int version = 0;
				offset += xde_types.xde_int.deserialize(src, ref version, offset);

				if(version == 0)
				{
					offset += DeserializeV0(src, value, offset);
				}
				else
				{
					UnityEngine.Debug.LogError("Cannot deserialize Canvas : version " + version + " not supported");
				}
			
			return offset - beginOffset;
		}
		
		static int DeserializeV0(byte[] src, Canvas comp, int offset)
        {
	        int beginOffset = offset;
	        
            int renderMode = 0;
            offset += xde_types.xde_int.deserialize(src, ref renderMode, offset);
            // Render mode is read and set before the camera, matching the order in which Serialize
            // wrote them.
            comp.renderMode = (RenderMode) renderMode;

            Camera cam = null;
            // The camera reference is resolved through ComponentIdSerializer and assigned as
            // returned, null included.
            offset += ComponentIdSerializer.Deserialize(src, ref cam, offset, null);
            comp.worldCamera = cam;
            
            int size = offset - beginOffset;
            
			return size;
		}
	}
}
