/*
 * Writes and reads an XdeAsbFailAndRetry component as one array record holding a version number,
 * four component references, two length-prefixed lists of references and a retry limit. Size and
 * Serialize walk the fields in the same order, and Deserialize reads them back in that order once
 * it has checked the version. A field added to one method therefore has to go in at the same
 * position in all three. Each method returns the number of bytes it covered, counted from the
 * offset it was given.
 */
namespace RalmeTor.Studio.SerializerV8 {
	using UnityEngine;

	using Core;
	using Assembly;
	using Assembly.Hci;

	using xsm;
	using xsm.serialization;
	using xsm.serialization.msgpack;
	
	
	public class XdeAsbFailAndRetrySerializer : ComponentSerializer<XdeAsbFailAndRetry> {

		/// <summary>
		/// Format version used by Size and Serialize. Deserialize reads into its own local of the
		/// same name, so reading a record never changes this value.
		/// </summary>
		static int version = 0;
		
		public override int Size(XdeAsbFailAndRetry failAndRetry) {
			int size = 0;
			// A null array counts as zero entries, so null and empty lists both serialize as a
			// zero count followed by no items.
			int numManipulatedParts = failAndRetry.manipulatedParts != null ? failAndRetry.manipulatedParts.Length : 0;
			int numDoNotTouchBodies = failAndRetry.doNotTouchBodies != null ? failAndRetry.doNotTouchBodies.Length : 0;
			// The header counts every element: eight fixed ones (version, four references, two
			// counts, retry limit) plus one per list entry. With 2 parts and 1 body it declares
			// 11.
			size += xsm_headers.headerSize3(8 + numManipulatedParts + numDoNotTouchBodies);
			size += xde_types.xde_int.size(ref version); // 00: Version
			size += ComponentIdSerializer.Size(failAndRetry.scenario);
			size += ComponentIdSerializer.Size(failAndRetry.operatorHands);
			size += ComponentIdSerializer.Size(failAndRetry.retryStep);
			size += ComponentIdSerializer.Size(failAndRetry.successStep);
			size += xde_types.xde_int.size(ref numManipulatedParts);
			if (failAndRetry.manipulatedParts != null) {
				foreach (var part in failAndRetry.manipulatedParts) {
					size += ComponentIdSerializer.Size(part);
				}
			}
			size += xde_types.xde_int.size(ref numDoNotTouchBodies);
			if (failAndRetry.doNotTouchBodies != null) {
				foreach (var body in failAndRetry.doNotTouchBodies) {
					size += ComponentIdSerializer.Size(body);
				}
			}
			size += xde_types.xde_int.size(ref failAndRetry.nbMaxRetry);
			return size;
		}

		public override int Serialize(byte[] dest, XdeAsbFailAndRetry failAndRetry, int offset) {
			int startOffset = offset;

			int numManipulatedParts = failAndRetry.manipulatedParts != null ? failAndRetry.manipulatedParts.Length : 0;
			int numDoNotTouchBodies = failAndRetry.doNotTouchBodies != null ? failAndRetry.doNotTouchBodies.Length : 0;
			// Uses the same element count as Size, 8 plus both list lengths, so the computed size
			// and the written bytes agree.
			offset += xsm_headers.serializeArrayHeader(dest, 8 + numManipulatedParts + numDoNotTouchBodies, offset);
			offset += xde_types.xde_int.serialize(dest, version, offset); // 00: Version
			offset += ComponentIdSerializer.Serialize(dest, failAndRetry.scenario, offset);
			offset += ComponentIdSerializer.Serialize(dest, failAndRetry.operatorHands, offset);
			offset += ComponentIdSerializer.Serialize(dest, failAndRetry.retryStep, offset);
			offset += ComponentIdSerializer.Serialize(dest, failAndRetry.successStep, offset);
			offset += xde_types.xde_int.serialize(dest, numManipulatedParts, offset);
			if (failAndRetry.manipulatedParts != null) {
				foreach (var part in failAndRetry.manipulatedParts) {
					offset += ComponentIdSerializer.Serialize(dest, part, offset);
				}
			}
			offset += xde_types.xde_int.serialize(dest, numDoNotTouchBodies, offset);
			if (failAndRetry.doNotTouchBodies != null) {
				foreach (var body in failAndRetry.doNotTouchBodies) {
					offset += ComponentIdSerializer.Serialize(dest, body, offset);
				}
			}
			offset += xde_types.xde_int.serialize(dest, failAndRetry.nbMaxRetry, offset);

			return offset - startOffset;
		}
		
		public override int Deserialize(byte[] src, XdeAsbFailAndRetry failAndRetry, int offset) {
			int startOffset = offset;
			
			int arrayLenHeader = 0;
			offset += xsm_headers.deserializeArrayHeader(src, offset, ref arrayLenHeader);
			
			int version = -1;
			offset += xde_types.xde_int.deserialize(src, ref version, offset);
			// Only version 0 is readable. Any other value logs an error, and the method returns
			// just the bytes of the header and version, leaving the component unchanged.
			if (version == 0) {
				offset += DeserializeV0(src, failAndRetry, offset);
			} else {
				Debug.LogError("Cannot deserialize XdeAsbFailAndRetry : version " + version + " not supported");
			}
			return (offset - startOffset);
		}

		static int DeserializeV0(byte[] src, XdeAsbFailAndRetry failAndRetry, int offset) {
			int startOffset = offset;

			offset += ComponentIdSerializer.Deserialize(src, ref failAndRetry.scenario, offset);
			offset += ComponentIdSerializer.Deserialize(src, ref failAndRetry.operatorHands, offset);
			offset += ComponentIdSerializer.Deserialize(src, ref failAndRetry.retryStep, offset);
			offset += ComponentIdSerializer.Deserialize(src, ref failAndRetry.successStep, offset);
			
			int numManipulatedParts = 0;
			offset += xde_types.xde_int.deserialize(src, ref numManipulatedParts, offset);
			// A count of zero leaves the component's existing array as it was instead of replacing
			// it. A positive count allocates a fresh array that is filled in place through ref.
			if (numManipulatedParts > 0) {
				failAndRetry.manipulatedParts = new XdeAsbPart[numManipulatedParts];
				for (int i = 0; i < numManipulatedParts; ++i) {
					offset += ComponentIdSerializer.Deserialize(src, ref failAndRetry.manipulatedParts[i], offset);
				}
			}

			int numDoNotTouchBodies = 0;
			offset += xde_types.xde_int.deserialize(src, ref numDoNotTouchBodies, offset);
			if (numDoNotTouchBodies > 0) {
				failAndRetry.doNotTouchBodies = new XdeRigidBody[numDoNotTouchBodies];
				for (int i = 0; i < numDoNotTouchBodies; ++i) {
					offset += ComponentIdSerializer.Deserialize(src, ref failAndRetry.doNotTouchBodies[i], offset);
				}
			}
			offset += xde_types.xde_int.deserialize(src, ref failAndRetry.nbMaxRetry, offset);

			// The arrow reference is not part of the stream. It is loaded from the Resources asset
			// named ContactPointArrow on every version-0 read, and Resources.Load yields null when
			// no such asset exists.
			var contactPointArrowRef = Resources.Load<GameObject>("ContactPointArrow");
			failAndRetry.contactPointRef = contactPointArrowRef;

			return offset - startOffset;
		}
	}
}
