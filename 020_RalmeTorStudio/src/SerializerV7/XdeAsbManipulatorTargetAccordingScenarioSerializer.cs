/*
 * Saves and restores the two references of an XdeAsbManipulatorTargetAccordingScenario, its
 * Scenario and its manipulator, as GameObject instance ids after a version int. That makes the
 * whole record three ints. DeserializeV0 maps each id back through SceneSerializer.oldUidToNewGO.
 */
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Assembly;

using size_t = System.Int32;

namespace RalmeTor.Studio.SerializerV7 {
	using size_t = System.Int32;

	public class XdeAsbManipulatorTargetAccordingScenarioSerializer : Studio.SerializerV8.ComponentSerializer<XdeAsbManipulatorTargetAccordingScenario> {
	static int version = 0;

		public override int Size(XdeAsbManipulatorTargetAccordingScenario manipulatorScenario) {
            int size = 0;
            size += xde_types.xde_int.size(ref version);
 			// Both Scenario and manipulator must be assigned before saving, because here and in
 			// Serialize their gameObject is read without a check.
 			int uid = manipulatorScenario.Scenario.gameObject.GetInstanceID(); 
			size += xde_types.xde_int.size(ref uid);
			uid = manipulatorScenario.manipulator.gameObject.GetInstanceID();
			size += xde_types.xde_int.size(ref uid);
			return size;
		}

		public override int Serialize(byte[] dest, XdeAsbManipulatorTargetAccordingScenario manipulatorScenario, int offset) {
		int offsetinit = offset;
            offset += xde_types.xde_int.serialize(dest, version, offset);
			int uid = manipulatorScenario.Scenario.gameObject.GetInstanceID();
			offset += xde_types.xde_int.serialize(dest, uid, offset);
			uid = manipulatorScenario.manipulator.gameObject.GetInstanceID();
			offset += xde_types.xde_int.serialize(dest, uid, offset);
			return offset - offsetinit;
			}

		/// <summary>
		/// Any version other than 0 is logged, and only the version int is consumed.
		/// </summary>
		public override int Deserialize(byte[] src, XdeAsbManipulatorTargetAccordingScenario manipulatorScenario, int offset) {
			int offsetinit = offset;
			int version = 0;
			offset += xde_types.xde_int.deserialize(src, ref version, offset);
			if(version == 0) {
				offset += DeserializeV0(src, manipulatorScenario, offset);
			}
			else {
				Debug.LogError("Cannot deserialize XdeAsbManipulatorTargetAccordingScenario : version " + version + " not supported");
			}
			return offset - offsetinit;
			}

		static private int DeserializeV0(byte[] src, XdeAsbManipulatorTargetAccordingScenario manipulatorScenario, int offset) {
			int offsetinit = offset;
			int uid = -1;
			offset += xde_types.xde_int.deserialize(src, ref uid, offset);
			// If an id is not in the map, the existing reference is kept rather than cleared.
			if(SceneSerializer.oldUidToNewGO.ContainsKey(uid)) {
				manipulatorScenario.Scenario = SceneSerializer.oldUidToNewGO[uid].GetComponent<XdeAsbScenario>();
			}
			offset += xde_types.xde_int.deserialize(src, ref uid, offset);
			if(SceneSerializer.oldUidToNewGO.ContainsKey(uid)) {
				// The manipulator is fetched as the Core XdeVelocityBasedManipulator component of
				// the mapped object. GetComponent yields null if that object has no such
				// component.
				manipulatorScenario.manipulator = SceneSerializer.oldUidToNewGO[uid].
				GetComponent<RalmeTor.Core.XdeVelocityBasedManipulator>();
			}
			return offset - offsetinit;
			}
	}
}
