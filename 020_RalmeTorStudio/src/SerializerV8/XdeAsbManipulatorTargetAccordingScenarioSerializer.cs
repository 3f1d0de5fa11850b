/*
 * Writes and reads an XdeAsbManipulatorTargetAccordingScenario component as a three-element array
 * of version, scenario reference and manipulator reference. Deserialize accepts only version 0.
 */
namespace RalmeTor.Studio.SerializerV8 {
	using UnityEngine;

	using Core;
	using Assembly;

	using xsm;
	using xsm.serialization;
	using xsm.serialization.msgpack;
	
	
	public class XdeAsbManipulatorTargetAccordingScenarioSerializer : ComponentSerializer<XdeAsbManipulatorTargetAccordingScenario> {

		static int version = 0;
		
		public override int Size(XdeAsbManipulatorTargetAccordingScenario manipulatorScenario) {
			int size = 0;
			// The three elements are version, Scenario and manipulator, and Serialize writes the
			// same count.
			size += xsm_headers.headerSize3(3);
			size += xde_types.xde_int.size(ref version); // 01: Version
			size += ComponentIdSerializer.Size(manipulatorScenario.Scenario);
			size += ComponentIdSerializer.Size(manipulatorScenario.manipulator);
			return size;
		}

		public override int Serialize(byte[] dest, XdeAsbManipulatorTargetAccordingScenario manipulatorScenario, int offset) {
			int startOffset = offset;

			offset += xsm_headers.serializeArrayHeader(dest, 3, offset);
			offset += xde_types.xde_int.serialize(dest, version, offset); // 01: Version
			// The references are written in the fixed order Scenario then manipulator, and
			// DeserializeV0 reads them back by position.
			offset += ComponentIdSerializer.Serialize(dest, manipulatorScenario.Scenario, offset);
			offset += ComponentIdSerializer.Serialize(dest, manipulatorScenario.manipulator, offset);

			return offset - startOffset;
		}
		
		public override int Deserialize(byte[] src, XdeAsbManipulatorTargetAccordingScenario manipulatorScenario, int offset) {
			int startOffset = offset;
			
			int arrayLenHeader = 0;
			offset += xsm_headers.deserializeArrayHeader(src, offset, ref arrayLenHeader);
			
			int version = -1;
			offset += xde_types.xde_int.deserialize(src, ref version, offset);
			// Any other version logs an error and consumes only the header and version, leaving
			// the component unchanged.
			if (version == 0) {
				offset += DeserializeV0(src, manipulatorScenario, offset);
			} else {
				Debug.LogError("Cannot deserialize XdeAsbManipulatorTargetAccordingScenario : version " + version + " not supported");
			}
			
			return (offset - startOffset);
		}

		static int DeserializeV0(byte[] src, XdeAsbManipulatorTargetAccordingScenario manipulatorScenario, int offset) {
			int startOffset = offset;

			// The scenario goes through a local and is then assigned to Scenario, while
			// manipulator is filled directly by ref. The order of the two reads must match
			// Serialize.
			XdeAsbScenario scenario = null;
			offset += ComponentIdSerializer.Deserialize(src, ref scenario, offset);
			manipulatorScenario.Scenario = scenario;
			offset += ComponentIdSerializer.Deserialize(src, ref manipulatorScenario.manipulator, offset);

			return offset - startOffset;
		}
	}
}
