/*
 * Saves a manipulator complement as a format 3 record. The record holds the version,
 * robotConfiguration as a component id through ComponentIdSerializer, the manipulator type, camera
 * type, camera index, description and camera frame, with enums stored as ints. Size mirrors
 * Serialize field by field, so the buffer it sizes fits exactly. Deserialize dispatches on the
 * stored version to one of four readers, each matching that version's layout, so records in
 * formats 0 to 3 all load. Fields that a layout lacks either get a fixed value or are left as they
 * were.
 */
using System;
using UnityEngine;


namespace RalmeTor.Studio.SerializerV7
{
	public class XdeManipulatorComplementSerializer : RalmeTor.Studio.SerializerV8.ComponentSerializer<RalmeTor.Studio.XdeManipulatorComplement>
	{
		/// <summary>
		/// Version written by Serialize. Deserialize's branches cover versions 0 to 3, so a new
		/// layout needs its own reader and its own branch.
		/// </summary>
		static int version = 3;

		public override int Size(RalmeTor.Studio.XdeManipulatorComplement comp)
		{
			int size = 0;

			size += xde_types.xde_int.size(ref XdeManipulatorComplementSerializer.version);
			// The robot reference is written through ComponentIdSerializer and read back with its
			// Deserialize, in versions 1 to 3.
			size += ComponentIdSerializer.Size<Transform>(comp.robotConfiguration);
			int type = (int)comp.type;
			size += xde_types.xde_int.size(ref type);

			int camType = (int)comp.cameraType;
			size += xde_types.xde_int.size(ref camType);
			size += xde_types.xde_int.size(ref comp.cameraIndex);
			size += xde_types.xde_string.size(ref comp.description);
			int camFrame = (int)comp.cameraFrame;
			size += xde_types.xde_int.size(ref camFrame);

			return size;
		}

		public override int Serialize(byte[] dest, RalmeTor.Studio.XdeManipulatorComplement comp, int offset)
		{
			int offsetStart = offset;

			offset += xde_types.xde_int.serialize(dest, XdeManipulatorComplementSerializer.version, offset);
			offset += ComponentIdSerializer.Serialize<Transform>(dest, comp.robotConfiguration, offset);
			int type = (int)comp.type;
			offset += xde_types.xde_int.serialize(dest, type, offset);

			int camType = (int)comp.cameraType;
			offset += xde_types.xde_int.serialize(dest, camType, offset);
			offset += xde_types.xde_int.serialize(dest, comp.cameraIndex, offset);
			offset += xde_types.xde_string.serialize(dest, comp.description, offset);
			int camFrame = (int)comp.cameraFrame;
			offset += xde_types.xde_int.serialize(dest, camFrame, offset);

			return offset - offsetStart;
		}

		/// <summary>
		/// Returns the bytes consumed. An unknown version logs an error, leaves comp unchanged and
		/// counts only the version int.
		/// </summary>
		public override int Deserialize(byte[] src, RalmeTor.Studio.XdeManipulatorComplement comp, int offset)
		{
			int offsetStart = offset;

			// Version
			int currentVersion = 0;
			offset += xde_types.xde_int.deserialize(src, ref currentVersion, offset);

			if (currentVersion == 3)
			{
				offset += DeserializeV3(src, comp, offset);
			}
			else if (currentVersion == 2)
			{
				offset += DeserializeV2(src, comp, offset);
			}
			else if (currentVersion == 1)
			{
				offset += DeserializeV1(src, comp, offset);
			}
			else if (currentVersion == 0)
			{
				offset += DeserializeV0(src, comp, offset);
			}
			else
			{
				Debug.LogError("Cannot deserialize " + comp.GetType() + ": version " + currentVersion + " not supported");
			}

			return offset - offsetStart;
		}

		/// <summary>
		/// Version 0 records hold only the camera fields. robotConfiguration and type are not
		/// touched, and the frame is set to EYE_FRAME because no frame was stored.
		/// </summary>
		private static int DeserializeV0(byte[] src, RalmeTor.Studio.XdeManipulatorComplement comp, int offset)
		{
			int offsetStart = offset;

			// Camera
			int camType = 0;
			offset += xde_types.xde_int.deserialize(src, ref camType, offset);
			// The int is cast straight to the enum. A C# enum cast keeps values that no member
			// names, so the stored number passes through as is.
			comp.cameraType = (XdeManipulatorComplement.CAMERA_TYPE) camType;
			offset += xde_types.xde_int.deserialize(src, ref comp.cameraIndex, offset);
			offset += xde_types.xde_string.deserialize(src, ref comp.description, offset);
			comp.cameraFrame = XdeManipulatorComplement.CAMERA_FRAME.EYE_FRAME;

			return offset - offsetStart;
		}

		/// <summary>
		/// Version 1 adds the robot reference and the manipulator type before the camera fields;
		/// the frame still defaults to EYE_FRAME.
		/// </summary>
		private static int DeserializeV1(byte[] src, RalmeTor.Studio.XdeManipulatorComplement comp, int offset)
		{
			int offsetStart = offset;

			// Robot
			offset += ComponentIdSerializer.Deserialize<Transform>(src, ref comp.robotConfiguration, offset);

			// Type
			int type = 0;
			offset += xde_types.xde_int.deserialize(src, ref type, offset);
			comp.type = (ManipulatorManager.MANIPULATOR_TYPE) type;

			// Camera
			int camType = 0;
			offset += xde_types.xde_int.deserialize(src, ref camType, offset);
			comp.cameraType = (XdeManipulatorComplement.CAMERA_TYPE) camType;
			offset += xde_types.xde_int.deserialize(src, ref comp.cameraIndex, offset);
			offset += xde_types.xde_string.deserialize(src, ref comp.description, offset);
			comp.cameraFrame = XdeManipulatorComplement.CAMERA_FRAME.EYE_FRAME;

			return offset - offsetStart;
		}

		private static int DeserializeV2(byte[] src, RalmeTor.Studio.XdeManipulatorComplement comp, int offset)
		{
			int offsetStart = offset;

			// Robot
			offset += ComponentIdSerializer.Deserialize<Transform>(src, ref comp.robotConfiguration, offset);

			// Type
			int type = 0;
			offset += xde_types.xde_int.deserialize(src, ref type, offset);
			comp.type = (ManipulatorManager.MANIPULATOR_TYPE) type;

			// Camera
			int camType = 0;
			offset += xde_types.xde_int.deserialize(src, ref camType, offset);
			comp.cameraType = (XdeManipulatorComplement.CAMERA_TYPE) camType;
			offset += xde_types.xde_int.deserialize(src, ref comp.cameraIndex, offset);
			offset += xde_types.xde_string.deserialize(src, ref comp.description, offset);
			// Version 2 stores the frame as a bool: true gives EYE_FRAME and false gives
			// BASE_FRAME. The initial true is overwritten by the read.
			bool eyeFrameCam = true;
			offset += xde_types.xde_bool.deserialize(src, ref eyeFrameCam, offset);
			if(eyeFrameCam)
			{
				comp.cameraFrame = XdeManipulatorComplement.CAMERA_FRAME.EYE_FRAME;
			}
			else
			{
				comp.cameraFrame = XdeManipulatorComplement.CAMERA_FRAME.BASE_FRAME;
			}

			return offset - offsetStart;
		}

		private static int DeserializeV3(byte[] src, RalmeTor.Studio.XdeManipulatorComplement comp, int offset)
		{
			int offsetStart = offset;

			// Robot
			offset += ComponentIdSerializer.Deserialize<Transform>(src, ref comp.robotConfiguration, offset);

			// Type
			int type = 0;
			offset += xde_types.xde_int.deserialize(src, ref type, offset);
			comp.type = (ManipulatorManager.MANIPULATOR_TYPE) type;

			// Camera
			int camType = 0;
			offset += xde_types.xde_int.deserialize(src, ref camType, offset);
			comp.cameraType = (XdeManipulatorComplement.CAMERA_TYPE) camType;
			offset += xde_types.xde_int.deserialize(src, ref comp.cameraIndex, offset);
			offset += xde_types.xde_string.deserialize(src, ref comp.description, offset);
			// Version 3 stores the frame as the enum's int, which matches what Serialize writes,
			// so any CAMERA_FRAME value can be stored rather than only the two the bool mapped to.
			int camFrame = 0;
			offset += xde_types.xde_int.deserialize(src, ref camFrame, offset);
			comp.cameraFrame = (XdeManipulatorComplement.CAMERA_FRAME) camFrame;

			return offset - offsetStart;
		}
	}
}
