/*
 * Captures a RectTransform's world position, world rotation, local scale, anchors, pivot and size
 * delta in an eight-element array after a version number, and puts them back onto an existing
 * RectTransform. Size mirrors Serialize field for field. Deserialize reads the header and version
 * and passes version 0 data to DeserializeV0, which applies the values and sets the position only
 * after the layout fields.
 */
using UnityEngine;

namespace RalmeTor.Studio.SerializerV8
{
	public class RectTransformSerializer : ComponentSerializer<RectTransform>
	{
		private static int version = 0;

		public override int Size (RectTransform value)
		{
			int size = 0;
			
			// Eight elements: version, position, rotation, scale, and four two-component layout
			// vectors.
			size += xsm.serialization.msgpack.xsm_headers.headerSize3 (8);
			size += xde_types.xde_int.size(ref version);
			
			// This local holds the transform's world position, the same value Serialize writes
			// first. Locals are needed because the size helpers take ref arguments.
			var worldCorners = value.transform.position;
			var rotation = value.transform.rotation;
			var scale = value.transform.localScale;

			var anchorMin = value.anchorMin;
			var anchorMax = value.anchorMax;
			var pivot = value.pivot;
			var size2 = value.sizeDelta;
			
			size += xde_types.xde_vector3f.size(ref worldCorners);
			size += xde_types.xde_quaternionf.size(ref rotation);
			size += xde_types.xde_vector3f.size(ref scale);
			
			size += xde_types.xde_vector2f.size(ref anchorMin);
			size += xde_types.xde_vector2f.size(ref anchorMax);
			size += xde_types.xde_vector2f.size(ref pivot);
			size += xde_types.xde_vector2f.size(ref size2);

			return size;
		}

		public override int Serialize (byte[] dest, RectTransform value, int offset)
		{
			var beginOffset = offset;
			offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 8, offset);
			
			
			offset += xde_types.xde_int.serialize(dest, version, offset);

			// Position and rotation are taken in world space but scale is local, so under a
			// different parent the object keeps its world placement while its world size follows
			// the new parent.
			offset += xde_types.xde_vector3f.serialize(dest, value.transform.position, offset);
			offset += xde_types.xde_quaternionf.serialize(dest, value.transform.rotation, offset);
			offset += xde_types.xde_vector3f.serialize(dest, value.transform.localScale, offset);

			offset += xde_types.xde_vector2f.serialize(dest, value.anchorMin, offset);
			offset += xde_types.xde_vector2f.serialize(dest, value.anchorMax, offset);
			offset += xde_types.xde_vector2f.serialize(dest, value.pivot, offset);
			offset += xde_types.xde_vector2f.serialize(dest, value.sizeDelta, offset);

			return offset - beginOffset;
		}

		public override int Deserialize (byte[] src, RectTransform value, int offset)
		{
			int beginOffset = offset;
			int numFields = 0;
			// The header count only advances the offset; DeserializeV0 reads a fixed sequence.
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref numFields);
			
			
			int version = 0;
			offset += xde_types.xde_int.deserialize(src, ref version, offset);
				
			if(version == 0)
			{
				offset += DeserializeV0(src, value, offset);
			}
			else
			{
				UnityEngine.Debug.LogError("Cannot deserialize Rect Transform : version " + version + " not supported");
			}
			
			return offset - beginOffset;
		}
		
		/// <summary>
		/// Assigns rotation in world space, scale in local space, the anchors, pivot and size, then
		/// the world position, reading the fields in the order Serialize wrote them.
		/// </summary>
		static int DeserializeV0(byte[] src, RectTransform comp, int offset)
		{
			int beginOffset = offset;
			Vector3 worldCorners = Vector3.zero;
			// Read first, matching the written order, but held in this local until the anchors,
			// pivot and size delta have been applied.
			offset += xde_types.xde_vector3f.deserialize(src, ref worldCorners, offset);

			Quaternion rotation = Quaternion.identity;
			offset += xde_types.xde_quaternionf.deserialize(src, ref rotation, offset);
			comp.transform.rotation = rotation;

			Vector3 scale = Vector3.one;
			offset += xde_types.xde_vector3f.deserialize(src, ref scale, offset);
			comp.transform.localScale = scale;


			Vector2 anchorMin = Vector2.zero;
			offset += xde_types.xde_vector2f.deserialize(src, ref anchorMin, offset);
			comp.anchorMin = anchorMin;

			Vector2 anchorMax = Vector2.zero;
			offset += xde_types.xde_vector2f.deserialize(src, ref anchorMax, offset);
			comp.anchorMax = anchorMax;

			Vector2 pivot = Vector2.zero;
			offset += xde_types.xde_vector2f.deserialize(src, ref pivot, offset);
			comp.pivot = pivot;

			Vector2 sizeDelta = Vector2.zero;
			offset += xde_types.xde_vector2f.deserialize(src, ref sizeDelta, offset);
			// Size delta is measured relative to the anchors: with anchors (0,0) and (1,1), a size
			// delta of (0,0) makes the rect match its parent.
			comp.sizeDelta = sizeDelta;
			// Set last: the anchors and pivot would move it again.
			comp.transform.position = worldCorners;

			return offset - beginOffset;
		}
	}
}
