/*
 * Writes and reads an XdeAsbTaskList component as a three-element array of version, referential
 * reference and the maximum number of steps displayed. A version-0 load also sets up the task list
 * generator.
 */
namespace RalmeTor.Studio.SerializerV8 {
	using UnityEngine;

	using Core;
	using Assembly;

	using xsm;
	using xsm.serialization;
	using xsm.serialization.msgpack;
	
	
	public class XdeAsbTaskListSerializer : ComponentSerializer<XdeAsbTaskList> {

		static int version = 0;
		
		public override int Size(XdeAsbTaskList taskList) {
			int size = 0;
			// The three elements are version, referential and maxNbStepsDisplayed.
			size += xsm_headers.headerSize3(3);
			size += xde_types.xde_int.size(ref version); // 01: Version
			size += ComponentIdSerializer.Size(taskList.referential);
			size += xde_types.xde_int.size(ref taskList.maxNbStepsDisplayed);
			return size;
		}

		public override int Serialize(byte[] dest, XdeAsbTaskList taskList, int offset) {
			int startOffset = offset;

			offset += xsm_headers.serializeArrayHeader(dest, 3, offset);
			offset += xde_types.xde_int.serialize(dest, version, offset); // 01: Version
			offset += ComponentIdSerializer.Serialize(dest, taskList.referential, offset);
			offset += xde_types.xde_int.serialize(dest, taskList.maxNbStepsDisplayed, offset);

			return offset - startOffset;
		}
		
		public override int Deserialize(byte[] src, XdeAsbTaskList taskList, int offset) {
			int startOffset = offset;
			
			int arrayLenHeader = 0;
			offset += xsm_headers.deserializeArrayHeader(src, offset, ref arrayLenHeader);
			
			int version = -1;
			offset += xde_types.xde_int.deserialize(src, ref version, offset);
			// Other versions log an error, consume only the header and version, and skip the
			// generator setup done in DeserializeV0.
			if (version == 0) {
				offset += DeserializeV0(src, taskList, offset);
			} else {
				Debug.LogError("Cannot deserialize XdeAsbTaskList : version " + version + " not supported");
			}
			
			return (offset - startOffset);
		}

		static int DeserializeV0(byte[] src, XdeAsbTaskList taskList, int offset) {
			int startOffset = offset;

			offset += ComponentIdSerializer.Deserialize(src, ref taskList.referential, offset);
			offset += xde_types.xde_int.deserialize(src, ref taskList.maxNbStepsDisplayed, offset);

			// Runs on every version-0 load after both stored fields are restored. It calls
			// InstantiateTaskListGenerator and adds a SerializerCuller component to the GameObject
			// of what that call returns.
			taskList.InstantiateTaskListGenerator().gameObject.AddComponent<SerializerCuller>();
		
			return offset - startOffset;
		}
	}
}
