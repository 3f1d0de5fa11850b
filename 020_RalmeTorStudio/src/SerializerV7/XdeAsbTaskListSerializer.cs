/*
 * Saves and restores an XdeAsbTaskList's referential transform, as a GameObject instance id, and
 * its maxNbStepsDisplayed after a version int. After reading both fields, DeserializeV0 asks the
 * task list to instantiate its generator and adds a SerializerCuller to that generator's
 * GameObject.
 */
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Assembly;

using size_t = System.Int32;

namespace RalmeTor.Studio.SerializerV7 {
	using size_t = System.Int32;

	public class XdeAsbTaskListSerializer : Studio.SerializerV8.ComponentSerializer<XdeAsbTaskList> {
	static int version = 0;

		public override int Size(XdeAsbTaskList taskList) {
            int size = 0;
            size += xde_types.xde_int.size(ref version);
 			// referential must be assigned before saving, because here and in Serialize its
 			// gameObject is read without a check.
 			int uid = taskList.referential.gameObject.GetInstanceID(); 
			size += xde_types.xde_int.size(ref uid);
			int maxNbStepsDisplayed = taskList.maxNbStepsDisplayed;
			size += xde_types.xde_int.size(ref maxNbStepsDisplayed);
			return size;
		}

		public override int Serialize(byte[] dest, XdeAsbTaskList taskList, int offset) {
		int offsetinit = offset;
            offset += xde_types.xde_int.serialize(dest, version, offset);
			int uid = taskList.referential.gameObject.GetInstanceID();
			offset += xde_types.xde_int.serialize(dest, uid, offset);
			offset += xde_types.xde_int.serialize(dest, taskList.maxNbStepsDisplayed, offset);
			return offset - offsetinit;
			}

		/// <summary>
		/// For any version other than 0, only the version int is consumed and no generator is
		/// created.
		/// </summary>
		public override int Deserialize(byte[] src, XdeAsbTaskList taskList, int offset) {
			int offsetinit = offset;
			int version = 0;
			offset += xde_types.xde_int.deserialize(src, ref version, offset);
			if(version == 0) {
				offset += DeserializeV0(src, taskList, offset);
			}
			else {
				Debug.LogError("Cannot deserialize XdeAsbTaskList : version " + version + " not supported");
			}
			return offset - offsetinit;
			}

		static private int DeserializeV0(byte[] src, XdeAsbTaskList taskList, int offset) {
			int offsetinit = offset;
			int uid = -1;
			offset += xde_types.xde_int.deserialize(src, ref uid, offset);
			// An id not found in the map leaves referential unchanged.
			if(SceneSerializer.oldUidToNewGO.ContainsKey(uid)) {
				taskList.referential = SceneSerializer.oldUidToNewGO[uid].GetComponent<Transform>();
			}
			offset += xde_types.xde_int.deserialize(src, ref taskList.maxNbStepsDisplayed, offset);

			// The generator is created only on a version 0 read, after referential and
			// maxNbStepsDisplayed have been set.
			GameObject spawnedTaskListSpawnGeneratorGo = taskList.InstantiateTaskListGenerator().gameObject;
			spawnedTaskListSpawnGeneratorGo.AddComponent<SerializerCuller>();

			return offset - offsetinit;
			}
	}
}
