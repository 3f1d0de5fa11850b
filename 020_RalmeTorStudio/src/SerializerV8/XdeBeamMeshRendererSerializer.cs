/*
 * Saves and loads the display settings of an XdeBeamMeshRenderer: subdivision count, tangent
 * factor, radius override, displayed point count, nodes ignored at each end, and edge count. Size,
 * Serialize and the version 0 reader walk the same seven fields in the same order after a version
 * number. A field added to one of them must be added to all three at the same position.
 */
using UnityEngine;
using xmp;
using xsm.serialization.msgpack;
using cysario.unity.math;
using xde_types;
using xde_cs;

using XdeRendering;

namespace RalmeTor.Studio.SerializerV8 {
	public class XdeBeamMeshRendererSerializer : ComponentSerializer<XdeBeamMeshRenderer> {

		private static int version = 0;
		public override int Size(XdeBeamMeshRenderer comp) {
			int offset = 0;

			// Eight elements: the version plus the seven settings.
			offset += xsm.serialization.msgpack.xsm_headers.headerSize3(8) + xde_int.size(ref version);
			offset += xde_int.size(ref comp.subDivisions);
			offset += xde_float.size(ref comp.tangentFactor);
			offset += xde_float.size(ref comp.radiusOverride);
			offset += xde_int.size(ref comp.nbDisplayedPoints);
			offset += xde_int.size(ref comp.ignoredStartNodes);
			offset += xde_int.size(ref comp.ignoredEndNodes);
			offset += xde_int.size(ref comp.nbEdges);

			return offset;
		}
		public override int Serialize(byte[] dest, XdeBeamMeshRenderer comp, int offset) {

			int offsetRef = offset;

			// Must match the element count used in Size, since both describe the same array.
			offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 8, offset);
			offset += xde_int.serialize(dest, version, offset);

			offset += xde_int.serialize(dest, comp.subDivisions, offset);
			offset += xde_float.serialize(dest, comp.tangentFactor, offset);
			offset += xde_float.serialize(dest, comp.radiusOverride, offset);
			offset += xde_int.serialize(dest, comp.nbDisplayedPoints, offset);
			offset += xde_int.serialize(dest, comp.ignoredStartNodes, offset);
			offset += xde_int.serialize(dest, comp.ignoredEndNodes, offset);
			offset += xde_int.serialize(dest, comp.nbEdges, offset);

			return offset-offsetRef;
		}
		
		public override int Deserialize(byte[] src, XdeBeamMeshRenderer comp, int offset) {

			int offsetRef = offset;

			int size = 0; 
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref size);
			int version = 0;
			offset += xde_int.deserialize(src, ref version, offset);
			// Only version 0 is known. Other versions are logged, and the renderer's fields keep
			// their current values.
			if(version == 0) {
				offset += DeserializeV0(src, comp, offset);
			} else {
				Debug.LogError("Cannot deserialize " + comp.GetType() + " : version " + version + " not supported");
			}

			return offset-offsetRef;
		}

		/// <summary>
		/// Writes straight into the renderer's fields, so any field the data does not reach keeps
		/// its previous value.
		/// </summary>
		private static int DeserializeV0(byte[] src, XdeBeamMeshRenderer comp, int offset) {
			int offsetRef = offset;
			
			offset += xde_int.deserialize(src, ref comp.subDivisions, offset);
			offset += xde_float.deserialize(src, ref comp.tangentFactor, offset);
			offset += xde_float.deserialize(src, ref comp.radiusOverride, offset);
			offset += xde_int.deserialize(src, ref comp.nbDisplayedPoints, offset);
			offset += xde_int.deserialize(src, ref comp.ignoredStartNodes, offset);
			offset += xde_int.deserialize(src, ref comp.ignoredEndNodes, offset);
			offset += xde_int.deserialize(src, ref comp.nbEdges, offset);

			return offset-offsetRef;
		}
	}
}
