/*
 * Stores an XdeCircularBeamAttach as a four-element array: version, attach mode as an integer,
 * node id, and the attached rigid body. The body goes through ComponentIdSerializer typed as
 * XdeRigidBody, as a component reference. Size, Serialize and the version 0 reader keep the same
 * field order.
 */
using UnityEngine;
using xmp;
using xsm.serialization.msgpack;
using cysario.unity.math;
using xde_types;
using xde_types.core;
using xde_cs;
using xde_cs.unity;

using RalmeTor.Core;

namespace RalmeTor.Studio.SerializerV8 {
	public class XdeCircularBeamAttachSerializer : ComponentSerializer<XdeCircularBeamAttach> {

		private static int version = 0;
		public override int Size(XdeCircularBeamAttach comp) {
			int offset = 0;

			offset += xsm.serialization.msgpack.xsm_headers.headerSize3(4) + xde_int.size(ref version);

			// The mode enum travels as its integer value, and the reader casts it back to
			// beam_attach_mode.
			int mode = (int) comp.mode;
			offset += xde_int.size(ref mode);
			offset += xde_int.size(ref comp.nodeId);
			offset += ComponentIdSerializer.Size(comp.body);

			return offset;
		}
		public override int Serialize(byte[] dest, XdeCircularBeamAttach comp, int offset) {

			int offsetRef = offset;

			offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 4, offset);
			offset += xde_int.serialize(dest, version, offset);

			int mode = (int) comp.mode;
			offset += xde_int.serialize(dest, mode, offset);
			offset += xde_int.serialize(dest, comp.nodeId, offset);
			offset += ComponentIdSerializer.Serialize<XdeRigidBody>(dest, comp.body, offset);

			return offset-offsetRef;
		}
		public override int Deserialize(byte[] src, XdeCircularBeamAttach comp, int offset) {
			int offsetRef = offset;

			int size = 0; 
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref size);
			int version = 0;
			offset += xde_int.deserialize(src, ref version, offset);
			// Only version 0 is read. Other versions are logged and the component is left
			// unchanged.
			if(version == 0) {
				offset += DeserializeV0(src, comp, offset);
			} else {
				Debug.LogError("Cannot deserialize " + comp.GetType() + " : version " + version + " not supported");
			}

			return offset-offsetRef;
		}

		private static int DeserializeV0(byte[] src, XdeCircularBeamAttach comp, int offset) {
			int offsetRef = offset;

			int mode = 0;
			offset += xde_int.deserialize(src, ref mode, offset);
			comp.mode = (beam_attach_mode) mode;
			offset += xde_int.deserialize(src, ref comp.nodeId, offset);
			// The body reference is resolved straight into comp.body.
			offset += ComponentIdSerializer.Deserialize<XdeRigidBody>(src, ref comp.body, offset);

			return offset-offsetRef;
		}
    }
}
