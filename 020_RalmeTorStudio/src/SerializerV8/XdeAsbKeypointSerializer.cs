/*
 * Writes and reads an XdeAsbKeypoint component and records its concrete type. A load can then use
 * Create to add the right component to a GameObject, and Deserialize, which reads the same header,
 * version and type again, to fill it. The record holds the parent settings, five enum values
 * stored as ints, three tolerances, three flags and, for robot keypoints, two speeds. Version 1
 * stores position, orientation and symmetry alignment as separate values, while version 0 records
 * carry a single alignment value that is handed to ScenarioManager.ConvertAlignment. Size and
 * Serialize list the fields in the same order and must stay in step with DeserializeV1.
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
	
	
	public class XdeAsbKeypointSerializer : ComponentSerializer<XdeAsbKeypoint> {
		
		static int version = 1;
		
		/// <summary>
		/// The types are searched in list order, so a GameObject with an XdeAsbRobotKeypoint is
		/// reported as that type before the XdeAsbKeypoint entry is tried.
		/// </summary>
		private List<Type> keypointTypes = new List<Type> {
			typeof(XdeAsbRobotKeypoint),
			typeof(XdeAsbKeypoint)
		};
		
		/// <summary>
		/// Inspects the components of the value's GameObject and returns the first listed type
		/// present, or null when neither is found.
		/// </summary>
		private Type GetKeypointType(XdeAsbKeypoint value) {
			for (int i = 0; i < keypointTypes.Count; ++i) {
				if (value.GetComponent(keypointTypes[i]) != null) {
					return keypointTypes[i];
				}
			}
			return null;
		}

		public override int Size(XdeAsbKeypoint keypoint) {
			int size = 0;

			var robotKeypoint = keypoint as XdeAsbRobotKeypoint;
			bool hasRobotFlag = robotKeypoint != null;

			// The fifteen elements are version, type, hierarchy flag, parent, five enums, three
			// floats and three flags. A robot keypoint appends linear and angular speed for
			// seventeen.
			size += xsm_headers.headerSize3(hasRobotFlag ? 17 : 15);
			size += xde_types.xde_int.size(ref version); // 01: Version
			Type keypointType = GetKeypointType(keypoint);
			size += SystemTypeSerializer.Size(keypointType);
			size += xde_types.xde_bool.size(ref keypoint.setParentFromHierarchy);
			size += ComponentIdSerializer.Size(keypoint.parent);
			// The enums are copied to int locals because the size helper takes an int by ref. The
			// value measured is the enum's underlying integer.
			int mainAxis = (int)keypoint.mainAxis;
			int positionAlignment = (int)keypoint.positionAlignment;
			int orientationAlignment = (int)keypoint.orientationAlignment;
			int symmetryAlignment = (int)keypoint.symmetryAlignment;
			int welding = (int)keypoint.welding;
			size += xde_types.xde_int.size(ref mainAxis);
			size += xde_types.xde_int.size(ref positionAlignment);
			size += xde_types.xde_int.size(ref orientationAlignment);
			size += xde_types.xde_int.size(ref symmetryAlignment);
			size += xde_types.xde_int.size(ref welding);
			size += xde_types.xde_float.size(ref keypoint.distanceTolerance);
			size += xde_types.xde_float.size(ref keypoint.angleToleranceAxis1);
			size += xde_types.xde_float.size(ref keypoint.angleToleranceAxis2);
			size += xde_types.xde_bool.size(ref keypoint.symmetryToleranceAxis1);
			size += xde_types.xde_bool.size(ref keypoint.symmetryToleranceAxis2);
			size += xde_types.xde_bool.size(ref keypoint.showPreview);
			// The speed fields are counted only when the instance itself is an
			// XdeAsbRobotKeypoint, the same check Serialize uses.
			if (hasRobotFlag) {
				size += xde_types.xde_float.size(ref robotKeypoint.linearSpeed);
				size += xde_types.xde_float.size(ref robotKeypoint.angularSpeed);
			}

			return size;
		}

		public override int Serialize(byte[] dest, XdeAsbKeypoint keypoint, int offset) {
			int startOffset = offset;

			var robotKeypoint = keypoint as XdeAsbRobotKeypoint;
			bool hasRobotFlag = robotKeypoint != null;

			offset += xsm_headers.serializeArrayHeader(dest, hasRobotFlag ? 17 : 15, offset);
			offset += xde_types.xde_int.serialize(dest, version, offset); // 01: Version
			Type keypointType = GetKeypointType(keypoint);
			offset += SystemTypeSerializer.Serialize(dest, keypointType, offset);
			offset += xde_types.xde_bool.serialize(dest, keypoint.setParentFromHierarchy, offset);
			offset += ComponentIdSerializer.Serialize(dest, keypoint.parent, offset);
			// Enums are written as their integer values, so renumbering or reordering an enum
			// changes how existing records read back.
			offset += xde_types.xde_int.serialize(dest, (int)keypoint.mainAxis, offset);
			offset += xde_types.xde_int.serialize(dest, (int)keypoint.positionAlignment, offset);
			offset += xde_types.xde_int.serialize(dest, (int)keypoint.orientationAlignment, offset);
			offset += xde_types.xde_int.serialize(dest, (int)keypoint.symmetryAlignment, offset);
			offset += xde_types.xde_int.serialize(dest, (int)keypoint.welding, offset);
			offset += xde_types.xde_float.serialize(dest, keypoint.distanceTolerance, offset);
			offset += xde_types.xde_float.serialize(dest, keypoint.angleToleranceAxis1, offset);
			offset += xde_types.xde_float.serialize(dest, keypoint.angleToleranceAxis2, offset);
			offset += xde_types.xde_bool.serialize(dest, keypoint.symmetryToleranceAxis1, offset);
			offset += xde_types.xde_bool.serialize(dest, keypoint.symmetryToleranceAxis2, offset);
			offset += xde_types.xde_bool.serialize(dest, keypoint.showPreview, offset);
			if (hasRobotFlag) {
				offset += xde_types.xde_float.serialize(dest, robotKeypoint.linearSpeed, offset);
				offset += xde_types.xde_float.serialize(dest, robotKeypoint.angularSpeed, offset);
			}
			
			return offset - startOffset;
		}
		
		public override int Create(byte[] src, GameObject value, int offset) {
			int startOffset = offset;

			int arrayLenHeader = 0;
			offset += xsm_headers.deserializeArrayHeader(src, offset, ref arrayLenHeader);
			int version = 0;
			offset += xde_types.xde_int.deserialize(src, ref version, offset);

			// Both known versions place the type right after the version, so CreateV0 serves both.
			if (version == 0 || version == 1) {
				offset += CreateV0(src, value, offset);
			} else {
				Debug.LogError("Deserialize XdeAsbKeypoint : version " + version + " not supported");
			}
			
			return (offset - startOffset);
		}
		
		static int CreateV0(byte[] src, GameObject value, int offset) {
			int startOffset = offset;

			Type keypointType = null;
			offset += SystemTypeSerializer.Deserialize(src, ref keypointType, offset);
			// Adds a component of the stored type only when the GameObject lacks one. Only the
			// header, version and type are consumed, so the returned count covers that prefix
			// alone.
			if (value.GetComponent(keypointType) == null) value.AddComponent(keypointType);

			return (offset - startOffset);
		}

		public override int Deserialize(byte[] src, XdeAsbKeypoint keypoint, int offset) {
			int startOffset = offset;

			int arrayLenHeader = 0;
			offset += xsm_headers.deserializeArrayHeader(src, offset, ref arrayLenHeader);
			int version = 0;
			offset += xde_types.xde_int.deserialize(src, ref version, offset);

			// Unknown versions log an error and consume just the header and version, leaving the
			// keypoint unchanged.
			if (version == 0) {
				offset += DeserializeV0(src, keypoint, offset);
			} else if (version == 1) {
				offset += DeserializeV1(src, keypoint, offset);
			} else {
				Debug.LogError("Deserialize XdeAsbKeypoint : version " + version + " not supported");
			}

			return (offset - startOffset);
		}

		static int DeserializeV0(byte[] src, XdeAsbKeypoint keypoint, int offset) {
			int startOffset = offset;

			Type keypointType = null;
			offset += SystemTypeSerializer.Deserialize(src, ref keypointType, offset);
			
			// From here the version 0 layout matches version 1 except that one alignment int
			// stands where version 1 has three.
			offset += xde_types.xde_bool.deserialize(src, ref keypoint.setParentFromHierarchy, offset);
			offset += ComponentIdSerializer.Deserialize(src, ref keypoint.parent, offset);
			int mainAxis = 0;
			offset += xde_types.xde_int.deserialize(src, ref mainAxis, offset);
			// The int is cast back to the enum without a range check, so an out-of-range number
			// becomes an undefined enum value rather than an error.
			keypoint.mainAxis = (XdeAsbKeypoint.MainAxis)mainAxis;
			int alignment = 0;
			// The single version-0 alignment integer goes to ScenarioManager.ConvertAlignment. The
			// three separate alignment fields are not read from the stream here.
			offset += xde_types.xde_int.deserialize(src, ref alignment, offset);
			ScenarioManager.ConvertAlignment(keypoint, alignment);
			int welding = 0;
			offset += xde_types.xde_int.deserialize(src, ref welding, offset);
			keypoint.welding = (XdeAsbKeypoint.Welding)welding;
			offset += xde_types.xde_float.deserialize(src, ref keypoint.distanceTolerance, offset);
			offset += xde_types.xde_float.deserialize(src, ref keypoint.angleToleranceAxis1, offset);
			offset += xde_types.xde_float.deserialize(src, ref keypoint.angleToleranceAxis2, offset);
			offset += xde_types.xde_bool.deserialize(src, ref keypoint.symmetryToleranceAxis1, offset);
			offset += xde_types.xde_bool.deserialize(src, ref keypoint.symmetryToleranceAxis2, offset);
			offset += xde_types.xde_bool.deserialize(src, ref keypoint.showPreview, offset);

			var robotKeypoint = keypoint as XdeAsbRobotKeypoint;
			// The speeds are read only when the stored type is XdeAsbRobotKeypoint, the same
			// condition under which they were written.
			if (keypointType == typeof(XdeAsbRobotKeypoint)) {
				offset += xde_types.xde_float.deserialize(src, ref robotKeypoint.linearSpeed, offset);
				offset += xde_types.xde_float.deserialize(src, ref robotKeypoint.angularSpeed, offset);
			}

			return (offset - startOffset);
		}

		static int DeserializeV1(byte[] src, XdeAsbKeypoint keypoint, int offset) {
			int startOffset = offset;

			Type keypointType = null;
			offset += SystemTypeSerializer.Deserialize(src, ref keypointType, offset);
			
			offset += xde_types.xde_bool.deserialize(src, ref keypoint.setParentFromHierarchy, offset);
			offset += ComponentIdSerializer.Deserialize(src, ref keypoint.parent, offset);
			int mainAxis = 0;
			offset += xde_types.xde_int.deserialize(src, ref mainAxis, offset);
			keypoint.mainAxis = (XdeAsbKeypoint.MainAxis)mainAxis;
			int positionAlignment = 0;
			offset += xde_types.xde_int.deserialize(src, ref positionAlignment, offset);
			keypoint.positionAlignment = (XdeAsbKeypoint.PositionAlignment)positionAlignment;
			int orientationAlignment = 0;
			offset += xde_types.xde_int.deserialize(src, ref orientationAlignment, offset);
			keypoint.orientationAlignment = (XdeAsbKeypoint.OrientationAlignment)orientationAlignment;
			int symmetryAlignment = 0;
			offset += xde_types.xde_int.deserialize(src, ref symmetryAlignment, offset);
			keypoint.symmetryAlignment = (XdeAsbKeypoint.OrientationAlignment)symmetryAlignment;
			// Because version 1 stores each alignment separately, the alignment member is set to
			// Custom once the three values are in place.
			keypoint.alignment = XdeAsbKeypoint.Alignment.Custom;
			int welding = 0;
			offset += xde_types.xde_int.deserialize(src, ref welding, offset);
			keypoint.welding = (XdeAsbKeypoint.Welding)welding;
			offset += xde_types.xde_float.deserialize(src, ref keypoint.distanceTolerance, offset);
			offset += xde_types.xde_float.deserialize(src, ref keypoint.angleToleranceAxis1, offset);
			offset += xde_types.xde_float.deserialize(src, ref keypoint.angleToleranceAxis2, offset);
			offset += xde_types.xde_bool.deserialize(src, ref keypoint.symmetryToleranceAxis1, offset);
			offset += xde_types.xde_bool.deserialize(src, ref keypoint.symmetryToleranceAxis2, offset);
			offset += xde_types.xde_bool.deserialize(src, ref keypoint.showPreview, offset);
			// As in version 0, two speed floats follow only for a stored XdeAsbRobotKeypoint.
			var robotKeypoint = keypoint as XdeAsbRobotKeypoint;
			if (keypointType == typeof(XdeAsbRobotKeypoint)) {
				offset += xde_types.xde_float.deserialize(src, ref robotKeypoint.linearSpeed, offset);
				offset += xde_types.xde_float.deserialize(src, ref robotKeypoint.angularSpeed, offset);
			}
			
			return (offset - startOffset);
		}
	}
}
