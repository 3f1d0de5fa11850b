/*
 * Writes and reads a camera generator's settings as one versioned binary record: a version int,
 * the mono flag, label, width, height, left, top, the parent's instance id, then local position
 * and rotation. Size must add up the same fields in the same order that Serialize writes, because
 * it is what sizes the destination buffer. Each xde_* call returns the bytes it used, so every
 * method advances offset by that amount and returns offset minus its start. Deserialize reads the
 * version first and decodes only record version 0.
 */
using UnityEngine;

namespace RalmeTor.Studio.SerializerV6
{

	public class CameraPopupGenerationSerializer : RalmeTor.Studio.SerializerV8.ComponentSerializer<CameraOpenGLGenerator>
	{
		/// <summary>
		/// Written as the first int of every record; Deserialize accepts only the value 0.
		/// </summary>
		static int version = 0;

		public override int Size(CameraOpenGLGenerator cam)
		{
			int size = 0;

			size += xde_types.xde_int.size(ref CameraPopupGenerationSerializer.version);
			bool monoGlobal = cam.Mono;
			size += xde_types.xde_bool.size(ref monoGlobal);
			size += xde_types.xde_string.size(ref cam.label);
			size += xde_types.xde_int.size(ref cam.width);
			size += xde_types.xde_int.size(ref cam.height);
			size += xde_types.xde_int.size(ref cam.left);
			size += xde_types.xde_int.size(ref cam.top);

			// Instance id of the parent's GameObject, or -1 when there is no parent; on load it is
			// mapped back through SceneSerializer.oldUidToNewGO.
			int parentId = cam.parent != null ? cam.parent.gameObject.GetInstanceID() : -1;
			size += xde_types.xde_int.size(ref parentId);

			Vector3 position = cam.LocalPosition;
			size += xde_types.xde_vector3f.size(ref position);
			Quaternion rotation = cam.LocalRotation;
			size += xde_types.xde_quaternionf.size(ref rotation);

			return size;
		}

		public override int Serialize(byte[] dest, CameraOpenGLGenerator cam, int offset)
		{
			int offsetStart = offset;

			offset += xde_types.xde_int.serialize(dest, CameraPopupGenerationSerializer.version, offset);

			bool monoGlobal = cam.Mono;
			offset += xde_types.xde_bool.serialize(dest, monoGlobal, offset);
			offset += xde_types.xde_string.serialize(dest, cam.label, offset);
			offset += xde_types.xde_int.serialize(dest, cam.width, offset);
			offset += xde_types.xde_int.serialize(dest, cam.height, offset);
			offset += xde_types.xde_int.serialize(dest, cam.left, offset);
			offset += xde_types.xde_int.serialize(dest, cam.top, offset);

			int parentId = cam.parent != null ? cam.parent.gameObject.GetInstanceID() : -1;
			offset += xde_types.xde_int.serialize(dest, parentId, offset);

			offset += xde_types.xde_vector3f.serialize(dest, cam.LocalPosition, offset);
			offset += xde_types.xde_quaternionf.serialize(dest, cam.LocalRotation, offset);

			return offset - offsetStart;
		}

		/// <summary>
		/// Returns the bytes consumed. For an unsupported version an error is logged, the camera is
		/// left unchanged and only the version int's bytes are counted.
		/// </summary>
		public override int Deserialize(byte[] src, CameraOpenGLGenerator cam, int offset)
		{
			int offsetStart = offset;

			// Version
			int cameraPopupGenerationVersion = 0;
			offset += xde_types.xde_int.deserialize(src, ref cameraPopupGenerationVersion, offset);

			if (cameraPopupGenerationVersion == 0)
			{
				offset += DeserializeV60(src, cam, offset);
			}
			else
			{
				Debug.LogError("Cannot deserialize CameraOpenGLGenerator : version " + cameraPopupGenerationVersion + " not supported");
			}

			return offset - offsetStart;
		}

		private static int DeserializeV60(byte[] src, CameraOpenGLGenerator cam, int offset)
		{
			int offsetStart = offset;

			bool mono = true;
			offset += xde_types.xde_bool.deserialize(src, ref mono, offset);
			cam.Mono = mono;

			offset += xde_types.xde_string.deserialize(src, ref cam.label, offset);
			offset += xde_types.xde_int.deserialize(src, ref cam.width, offset);
			offset += xde_types.xde_int.deserialize(src, ref cam.height, offset);
			offset += xde_types.xde_int.deserialize(src, ref cam.left, offset);
			offset += xde_types.xde_int.deserialize(src, ref cam.top, offset);

			int parentId = -1;
			offset += xde_types.xde_int.deserialize(src, ref parentId, offset);

			// When the stored id has no entry in the map, cam.parent keeps whatever value it
			// already had.
			if (SceneSerializer.oldUidToNewGO.ContainsKey(parentId))
			{
				cam.parent = SceneSerializer.oldUidToNewGO[parentId].transform;
			}

			Vector3 position = new Vector3();
			offset += xde_types.xde_vector3f.deserialize(src, ref position, offset);
			cam.LocalPosition = position;

			Quaternion rotation = Quaternion.identity;
			offset += xde_types.xde_quaternionf.deserialize(src, ref rotation, offset);
			// Rotations read while SceneSerializer.Version is 7.0 or higher pass through
			// SwapQuaternion before being applied; for lower scene versions they are applied as
			// read.
			if (SceneSerializer.Version >= 7.0f)
				SceneSerializer.SwapQuaternion(ref rotation);
			cam.LocalRotation = rotation;

			return offset - offsetStart;
		}

	}

}
