/*
 * Writes and reads an XdeAsbInterestPoint component, storing its concrete component type so that a
 * load can first add the right component to a GameObject and then fill it. Create reads only the
 * header, version and type and makes sure the component exists. Deserialize reads the same prefix
 * again and then the fields. Parts carry two extra flags, grab and dismount, so their record has
 * six elements where other interest points have four.
 */
namespace RalmeTor.Studio.SerializerV8 {
	using System;
	using System.Collections.Generic;

	using UnityEngine;

	using Core;
	using Assembly;

	using xsm;
	using xsm.serialization;
	using xsm.serialization.msgpack;

	
	public class XdeAsbInterestPointSerializer : ComponentSerializer<XdeAsbInterestPoint> {
		
		static int version = 1;
		
		/// <summary>
		/// The types are checked in list order, so a GameObject holding an XdeAsbPart is reported
		/// as XdeAsbPart before the XdeAsbInterestPoint entry is tried.
		/// </summary>
		private List<Type> intpointTypes = new List<Type> {
			typeof(XdeAsbPart),
			typeof(XdeAsbInterestPoint)
		};
		
		/// <summary>
		/// Looks at the components on the value's GameObject, not at the value's own type. It
		/// returns the first listed type found there, or null when neither is present.
		/// </summary>
		private Type GetIntpointType(XdeAsbInterestPoint value) {
			for (int i = 0; i < intpointTypes.Count; ++i) {
				if (value.GetComponent(intpointTypes[i]) != null) {
					return intpointTypes[i];
				}
			}
			return null;
		}

		public override int Size(XdeAsbInterestPoint intpoint) {
			int size = 0;

			var part = intpoint as XdeAsbPart;
			bool hasPartFlag = part != null;

			// The four elements are version, type, hierarchy flag and part reference. A part adds
			// Grabbable and Dismountable for six.
			size += xsm_headers.headerSize3(hasPartFlag ? 6 : 4);
			size += xde_types.xde_int.size(ref version); // 01: Version
			Type intpointType = GetIntpointType(intpoint);
			size += SystemTypeSerializer.Size(intpointType);
			size += xde_types.xde_bool.size(ref intpoint.setPartFromHierarchy);
			size += ComponentIdSerializer.Size(intpoint.part);

			if (hasPartFlag) {
				// Grabbable and Dismountable are copied to locals so they can be passed by ref to
				// the size helper.
				bool allowGrasp = part.Grabbable;
				size += xde_types.xde_bool.size(ref allowGrasp);
				bool allowDismount = part.Dismountable;
				size += xde_types.xde_bool.size(ref allowDismount);
			}

			return size;
		}

		public override int Serialize(byte[] dest, XdeAsbInterestPoint intpoint, int offset) {
			int startOffset = offset;

			var part = intpoint as XdeAsbPart;
			bool hasPartFlag = part != null;

			offset += xsm_headers.serializeArrayHeader(dest, hasPartFlag ? 6 : 4, offset);
			offset += xde_types.xde_int.serialize(dest, version, offset); // 01: Version
			Type intpointType = GetIntpointType(intpoint);
			offset += SystemTypeSerializer.Serialize(dest, intpointType, offset);
			offset += xde_types.xde_bool.serialize(dest, intpoint.setPartFromHierarchy, offset);
			offset += ComponentIdSerializer.Serialize(dest, intpoint.part, offset);
			if (hasPartFlag) {
				offset += xde_types.xde_bool.serialize(dest, part.Grabbable, offset);
				offset += xde_types.xde_bool.serialize(dest, part.Dismountable, offset);
			}

			return offset - startOffset;
		}
		
		public override int Create(byte[] src, GameObject value, int offset) {
			int startOffset = offset;

			int arrayLenHeader = 0;
			offset += xsm_headers.deserializeArrayHeader(src, offset, ref arrayLenHeader);
			int version = 0;
			offset += xde_types.xde_int.deserialize(src, ref version, offset);

			// Versions 0 and 1 put the type field in the same position, so one routine builds the
			// component for both.
			if (version == 0 || version == 1) {
				offset += CreateV0(src, value, offset);
			} else {
				Debug.LogError("Deserialize XdeAsbInterestPoint : version " + version + " not supported");
			}

			return (offset - startOffset);
		}

		static int CreateV0(byte[] src, GameObject value, int offset) {
			int startOffset = offset;

			Type intpointType = null;
			offset += SystemTypeSerializer.Deserialize(src, ref intpointType, offset);
			// Reuses a component of the stored type if the GameObject already has one and adds one
			// otherwise. In either case an XdeAsbPart is left disabled.
			var intpoint = value.GetComponent(intpointType);
			if (intpoint == null) intpoint = value.AddComponent(intpointType);
			if (intpoint as XdeAsbPart != null) (intpoint as XdeAsbPart).enabled = false;

			// Only the header, version and type are consumed here, so the returned count covers
			// that prefix and not the whole record.
			return (offset - startOffset);
		}

		public override int Deserialize(byte[] src, XdeAsbInterestPoint intpoint, int offset) {
			int startOffset = offset;

			int arrayLenHeader = 0;
			offset += xsm_headers.deserializeArrayHeader(src, offset, ref arrayLenHeader);
			int version = 0;
			offset += xde_types.xde_int.deserialize(src, ref version, offset);

			if (version == 0) {
				offset += DeserializeV0(src, intpoint, offset);
			} else if (version == 1) {
				offset += DeserializeV1(src, intpoint, offset);
			} else {
				Debug.LogError("Deserialize XdeAsbInterestPoint : version " + version + " not supported");
			}

			return (offset - startOffset);
		}

		static int DeserializeV0(byte[] src, XdeAsbInterestPoint intpoint, int offset) {
			int startOffset = offset;

			Type intpointType = null;
			offset += SystemTypeSerializer.Deserialize(src, ref intpointType, offset);

			offset += xde_types.xde_bool.deserialize(src, ref intpoint.setPartFromHierarchy, offset);
			offset += ComponentIdSerializer.Deserialize(src, ref intpoint.part, offset);
			
			var part = intpoint as XdeAsbPart;
			// The grab flag is read only when the stored type is XdeAsbPart, matching Serialize,
			// which writes it only for parts. Version 0 has no dismount flag, so Dismountable
			// keeps its current value.
			if (intpointType == typeof(XdeAsbPart)) {
				bool allowGrasp = false;
				offset += xde_types.xde_bool.deserialize(src, ref allowGrasp, offset);
				part.Grabbable = allowGrasp;
			}

			return (offset - startOffset);
		}

		static int DeserializeV1(byte[] src, XdeAsbInterestPoint intpoint, int offset) {
			int startOffset = offset;

			Type intpointType = null;
			offset += SystemTypeSerializer.Deserialize(src, ref intpointType, offset);

			offset += xde_types.xde_bool.deserialize(src, ref intpoint.setPartFromHierarchy, offset);
			offset += ComponentIdSerializer.Deserialize(src, ref intpoint.part, offset);
			
			var part = intpoint as XdeAsbPart;
			if (intpointType == typeof(XdeAsbPart)) {
				bool allowGrasp = false;
				offset += xde_types.xde_bool.deserialize(src, ref allowGrasp, offset);
				part.Grabbable = allowGrasp;
				// Version 1 stores the dismount flag directly after the grab flag.
				bool allowDismount = false;
				offset += xde_types.xde_bool.deserialize(src, ref allowDismount, offset);
				part.Dismountable = allowDismount;
			}

			return (offset - startOffset);
		}
	}
}
