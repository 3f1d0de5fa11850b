/*
 * Writes and reads an XdeAsbGuidingLine component as a three-element array of version, enabled
 * flag and color, and Deserialize accepts only version 0.
 */
namespace RalmeTor.Studio.SerializerV8 {
	using UnityEngine;

	using Core;
	using Assembly;

	using xsm;
	using xsm.serialization;
	using xsm.serialization.msgpack;


	public class XdeAsbGuidingLineSerializer : ComponentSerializer<XdeAsbGuidingLine> {
		
		static int version = 0;

		public override int Size(XdeAsbGuidingLine assistance) {
			int size = 0;
			size += xsm_headers.headerSize3(3);
			size += xde_types.xde_int.size(ref version); // 00: Version
			// The flag is copied into a local so it can be passed by ref to the size helper.
			bool enabled = assistance.enabled;
			size += xde_types.xde_bool.size(ref enabled);
			size += ColorSerializer.Size(assistance.color);
			return size;
		}

		public override int Serialize(byte[] dest, XdeAsbGuidingLine assistance, int offset) {
			int startOffset = offset;

			// The three elements are version, enabled flag and color, matching the count used in
			// Size.
			offset += xsm_headers.serializeArrayHeader(dest, 3, offset);
			offset += xde_types.xde_int.serialize(dest, version, offset); // 00: Version
			offset += xde_types.xde_bool.serialize(dest, assistance.enabled, offset);
			offset += ColorSerializer.Serialize(dest, assistance.color, offset);

			return offset - startOffset;
		}
		
		public override int Deserialize(byte[] src, XdeAsbGuidingLine assistance, int offset) {
			int startOffset = offset;
			
			int arrayLenHeader = 0;
			offset += xsm_headers.deserializeArrayHeader(src, offset, ref arrayLenHeader);
			
			int version = -1;
			offset += xde_types.xde_int.deserialize(src, ref version, offset);
			// Any version other than 0 logs an error and consumes only the header and version,
			// leaving the component unchanged.
			if (version == 0) {
				offset += DeserializeV0(src, assistance, offset);
			} else {
				Debug.LogError("Cannot deserialize XdeAsbGuidingLine : version " + version + " not supported");
			}
			return (offset - startOffset);
		}

		static int DeserializeV0(byte[] src, XdeAsbGuidingLine assistance, int offset) {
			int startOffset = offset;

			bool enabled = false;
			// The flag is read into a local and then assigned, so the value reaches the component
			// through its enabled member rather than through a ref.
			offset += xde_types.xde_bool.deserialize(src, ref enabled, offset);
			assistance.enabled = enabled;
			offset += ColorSerializer.Deserialize(src, ref assistance.color, offset);

			return offset - startOffset;
		}
	}
}
