/*
 * Reads and writes an XdeAsbScenario: a hierarchy flag, the list of step references, and three
 * booleans for looping, enabled state and activation after reset. Serialize writes version 1,
 * while Deserialize also accepts version 0 data. Version 0 stored a single boolean where version 1
 * stores enabled and activateAfterReset separately. Steps travel as component references through
 * ComponentIdSerializer. Both readers finish by calling InitialiseVisualHelpers once every field
 * is set.
 */
using UnityEngine;
using xmp;
using xsm.serialization.msgpack;
using cysario.unity.math;
using xde_types;
using xde_cs;
using RalmeTor.Core;
using XdeRendering;
using RalmeTor.Assembly;

namespace RalmeTor.Studio.SerializerV8 {
	public class XdeAsbScenarioSerializer : ComponentSerializer<XdeAsbScenario> {

		private static int version = 1;
		public override int Size(XdeAsbScenario scenario) {
			int offset = 0;

			int nb_steps = scenario.steps.Count;
			// Six fixed entries plus one per step, so a scenario with 4 steps announces 10
			// elements.
			offset += xsm.serialization.msgpack.xsm_headers.headerSize3(6 + nb_steps);
			offset += xde_int.size(ref version);
			offset += xde_bool.size(ref scenario.setStepsFromHierarchy);
			offset += xde_int.size(ref nb_steps);
			for(int i = 0; i < nb_steps; i++) {
				offset += ComponentIdSerializer.Size(scenario.steps[i]);
			}
			offset += xde_bool.size(ref scenario.loop);
			// size takes its argument by ref, so the enabled value is copied into a local first.
			bool enabled = scenario.enabled;
			offset += xde_bool.size(ref enabled);
			offset += xde_bool.size(ref scenario.activateAfterReset);

			return offset;
		}

		public override int Serialize(byte[] dest, XdeAsbScenario scenario, int offset) {

			int offsetRef = offset;

			int nb_steps = scenario.steps.Count;
			offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 6 + nb_steps, offset);
			offset += xde_int.serialize(dest, version, offset);
			offset += xde_bool.serialize(dest, scenario.setStepsFromHierarchy, offset);
			offset += xde_int.serialize(dest, nb_steps, offset);
			for(int i = 0; i < nb_steps; i++) {
				offset += ComponentIdSerializer.Serialize(dest, scenario.steps[i], offset);
			}
			offset += xde_bool.serialize(dest, scenario.loop, offset);
			offset += xde_bool.serialize(dest, scenario.enabled, offset);
			offset += xde_bool.serialize(dest, scenario.activateAfterReset, offset);
			return offset-offsetRef;
		}
		public override int Deserialize(byte[] src, XdeAsbScenario scenario, int offset) {
			int offsetRef = offset;

			int size = 0; 
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref size);
			int version = 0;
			offset += xde_int.deserialize(src, ref version, offset);
			// The version is read before the payload so that the matching field layout can be
			// chosen. Unknown versions are logged and the rest of the array is left unread.
			if(version == 0) {
				offset += DeserializeV0(src, scenario, offset);
			} else if(version == 1) {
				offset += DeserializeV1(src, scenario, offset);
			} else {
				Debug.LogError("Cannot deserialize XdeAsbScenario : version " + version + " not supported");
			}
			return offset-offsetRef;
		}

		/// <summary>
		/// The version 0 layout matches version 1 except that it lacks the trailing
		/// activateAfterReset boolean.
		/// </summary>
		private static int DeserializeV0(byte[] src, XdeAsbScenario scenario, int offset) {
			int offsetRef = offset;

			offset += xde_bool.deserialize(src, ref scenario.setStepsFromHierarchy, offset);
			int nb_steps = 0;
			offset += xde_int.deserialize(src, ref nb_steps, offset);
			for(int i = 0; i < nb_steps; i++) {
				XdeAsbStep step = null;
				offset += ComponentIdSerializer.Deserialize<XdeAsbStep>(src, ref step, offset);
				// Steps are appended to the list the scenario already holds; that list is not
				// cleared here.
				scenario.steps.Add(step);
			}
			offset += xde_bool.deserialize(src, ref scenario.loop, offset);
			bool enabled = false;
			offset += xde_bool.deserialize(src, ref enabled, offset);
			// Version 0 had a single stored flag, so both activateAfterReset and enabled take its
			// value.
			scenario.activateAfterReset = enabled;
			scenario.enabled = enabled;
			scenario.InitialiseVisualHelpers();
			return offset-offsetRef;
		}
		private static int DeserializeV1(byte[] src, XdeAsbScenario scenario, int offset) {
			int offsetRef = offset;

			offset += xde_bool.deserialize(src, ref scenario.setStepsFromHierarchy, offset);
			int nb_steps = 0;
			offset += xde_int.deserialize(src, ref nb_steps, offset);
			for(int i = 0; i < nb_steps; i++) {
				XdeAsbStep step = null;
				offset += ComponentIdSerializer.Deserialize<XdeAsbStep>(src, ref step, offset);
				scenario.steps.Add(step);
			}
			offset += xde_bool.deserialize(src, ref scenario.loop, offset);
			bool enabled = false;
			offset += xde_bool.deserialize(src, ref enabled, offset);
			scenario.enabled = enabled;
			offset += xde_bool.deserialize(src, ref scenario.activateAfterReset, offset);
			// Runs only after the steps and flags are in place, matching the version 0 reader.
			scenario.InitialiseVisualHelpers();
			return offset-offsetRef;
		}
	}
}
