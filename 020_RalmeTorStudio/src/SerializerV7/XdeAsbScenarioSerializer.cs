/*
 * Saves and restores an XdeAsbScenario: whether steps come from the hierarchy, the ordered step
 * references as GameObject instance ids, the loop flag, the component's enabled state and the
 * enabled state of its XdeAsbOutline. Size and Serialize write only the newest layout, while
 * Deserialize dispatches on the stored version to one of four readers so that records in layouts 0
 * to 2 still load. Create sets up companion components on a new GameObject before handing over to
 * the base class. Every reader resolves step ids through SceneSerializer.oldUidToNewGO and appends
 * to scenario.steps without clearing it first.
 */
using UnityEngine;
using RalmeTor.Core;
using System.Collections.Generic;
using RalmeTor.Assembly;

using size_t = System.Int32;

namespace RalmeTor.Studio.SerializerV7 {



	public class XdeAsbScenarioSerializer : Studio.SerializerV8.ComponentSerializer<XdeAsbScenario> {
		/// <summary>
		/// Must match the newest reader in Deserialize, since Size and Serialize write only this
		/// layout.
		/// </summary>
		static int version = 3;

		/// <summary>
		/// Counts the fields in the order Serialize writes them. For example, three steps give five
		/// ints (version, count, three ids) and four bools (setStepsFromHierarchy, loop, enabled,
		/// outline).
		/// </summary>
		public override int Size(XdeAsbScenario scenario) {
            int size = 0;
            size += xde_types.xde_int.size(ref version);
			size += xde_types.xde_bool.size(ref scenario.setStepsFromHierarchy);
			int count = scenario.steps.Count;
			size += xde_types.xde_int.size(ref count);
			for (int i=0; i < count; i++) {
				// Every entry of steps must be non-null here and in Serialize, because its
				// gameObject is read directly.
				int uid = scenario.steps[i].gameObject.GetInstanceID();
				size += xde_types.xde_int.size(ref uid);
			}
			size += xde_types.xde_bool.size(ref scenario.loop);
			bool enabled = scenario.enabled;
			size += xde_types.xde_bool.size(ref enabled);
			XdeAsbOutline outline = scenario.GetComponent<XdeAsbOutline>();
			// A scenario without an XdeAsbOutline is saved as outline enabled.
			bool outlineEnabled = outline?.enabled ?? true;
			size += xde_types.xde_bool.size(ref outlineEnabled);
			return size;

		}

		public override int Serialize(byte[] dest, XdeAsbScenario scenario, int offset) {
            int offsetinit = offset;
            offset += xde_types.xde_int.serialize(dest, version, offset);
			offset += xde_types.xde_bool.serialize(dest, scenario.setStepsFromHierarchy, offset);
			int count = scenario.steps.Count;
			offset += xde_types.xde_int.serialize(dest, count, offset);
			for (int i=0; i < count; i++) {
				int uid = scenario.steps[i].gameObject.GetInstanceID();
				offset += xde_types.xde_int.serialize(dest, uid, offset);
			}
			offset += xde_types.xde_bool.serialize(dest, scenario.loop, offset);
			// The enabled state fills the slot that the V1 to V3 readers read as the activated
			// flag and apply to both activateAfterReset and enabled.
			bool enabled = scenario.enabled;
			offset += xde_types.xde_bool.serialize(dest, enabled, offset);

			XdeAsbOutline outline = scenario.GetComponent<XdeAsbOutline>();
			bool outlineEnabled = outline?.enabled ?? true;
			offset += xde_types.xde_bool.serialize(dest, outlineEnabled, offset);

			return offset - offsetinit;
		}

		/// <summary>
		/// Adds a guiding line, a target, an outline and an outline-grab component to the new
		/// object and sets their colors and the target's minimum duration before calling
		/// base.Create. The base result is not passed on; this override returns 0.
		/// </summary>
		public override int Create(byte[] src, GameObject value, int offset) {

			XdeAsbGuidingLine guideLine = value.AddComponent<XdeAsbGuidingLine>();
			guideLine.color = new Color(0, 0.5019608f, 0.9019608f, 1);
			XdeAsbTarget target = value.AddComponent<XdeAsbTarget>();
			target.durationMin = 0;
			value.GetComponent<XdeAsbTarget>().color = new Color(0, 0.5019608f, 0.9019608f, 0.4f);	

			XdeAsbOutline outline = value.AddComponent<XdeAsbOutline>();
			outline.LineColor = new Color(1, 0, 0, 1);
			XdeAsbOutlineGrab outlineGrab = value.AddComponent<XdeAsbOutlineGrab>();

			base.Create(src, value, offset);
			return 0;
			}



		/// <summary>
		/// Reads the version int and passes the rest to the matching reader. An unknown version is
		/// logged, only that int is consumed, and the scenario keeps its current state.
		/// </summary>
		public override int Deserialize(byte[] src, XdeAsbScenario scenario, int offset) {
			int offsetinit = offset;

			int version = 0;
			offset += xde_types.xde_int.deserialize(src, ref version, offset);
			if(version == 0) {
				offset += DeserializeV0(src, scenario, offset);
			} 
			else if(version == 1) {
				offset += DeserializeV1(src, scenario, offset);
			}
			else if(version == 2) {
				offset += DeserializeV2(src, scenario, offset);
			}
			else if(version == 3) {
				offset += DeserializeV3(src, scenario, offset);
			}
			else {
				Debug.LogError("Cannot deserialize XdeAsbScenario : version " + version + " not supported");
			}

			return offset - offsetinit;

		}

		/// <summary>
		/// In this version, steps were stored as an array of step arrays;
		/// each step depends on all the steps of the previous array.
		/// </summary>
		static private int DeserializeV0(byte[] src, XdeAsbScenario scenario, int offset) {
			int offsetinit = offset;
			offset += xde_types.xde_bool.deserialize(src, ref scenario.setStepsFromHierarchy, offset);
			int scenariocount = 0;
			offset += xde_types.xde_int.deserialize(src, ref scenariocount, offset);
			// Keeps each group so the next group can take its steps as dependencies, while all
			// groups are flattened into scenario.steps in order. For example, groups [A, B] and
			// [C] give steps A, B, C, with C depending on A and B.
			List<List<XdeAsbStep>> scenariostepsarray = new List<List<XdeAsbStep>>();
			for (int i=0; i < scenariocount; i++) {
				List<XdeAsbStep> scenariosteps = new List<XdeAsbStep>();
				string scenarioname = "";
				// The group name is read only to move the offset past it, then dropped.
				offset += xde_types.xde_string.deserialize(src, ref scenarioname, offset);
				int stepscount = 0;
				offset += xde_types.xde_int.deserialize(src, ref stepscount, offset);
				for (int j=0; j < stepscount; j++) {
					int stepuid = -1;
					offset += xde_types.xde_int.deserialize(src, ref stepuid, offset);
					if(SceneSerializer.oldUidToNewGO.ContainsKey(stepuid)) {
						scenariosteps.Add(SceneSerializer.oldUidToNewGO[stepuid].GetComponent<XdeAsbStep>());
					}
					else {
						Debug.Log("There was a missing step reference when deserializing XdeAsbScenario " 
							+ scenario.name);
						// The null entry keeps the step list as long as the saved id list, so
						// later positions are not shifted.
						scenariosteps.Add(null);
					}
					
					// Every step of the current group depends on all steps of the previous group;
					// a missing step added as null above gets no dependencies.
					if(i > 0 && scenariosteps[j] != null) {
						for (int k=0; k < scenariostepsarray[i-1].Count; k++) {
							scenariosteps[j].dependencies.Add(scenariostepsarray[i-1][k]);
						}
					}
				}
				scenariostepsarray.Add(scenariosteps);
				for (int j=0; j < scenariosteps.Count; j++) {
					scenario.steps.Add(scenariosteps[j]);
				}
			}
			// This layout ends with the loop flag, so enabled and activateAfterReset keep their
			// current values.
			offset += xde_types.xde_bool.deserialize(src, ref scenario.loop, offset);

			return offset - offsetinit;
		}

		/// <summary>
		/// Same grouped layout as DeserializeV0, followed by an activated flag after loop.
		/// </summary>
		static private int DeserializeV1(byte[] src, XdeAsbScenario scenario, int offset) {
			int offsetinit = offset;
			offset += xde_types.xde_bool.deserialize(src, ref scenario.setStepsFromHierarchy, offset);
			int scenariocount = 0;
			offset += xde_types.xde_int.deserialize(src, ref scenariocount, offset);
			List<List<XdeAsbStep>> scenariostepsarray = new List<List<XdeAsbStep>>();
			for (int i=0; i < scenariocount; i++) {
				List<XdeAsbStep> scenariosteps = new List<XdeAsbStep>();
				string scenarioname = "";
				offset += xde_types.xde_string.deserialize(src, ref scenarioname, offset);
				int stepscount = 0;
				offset += xde_types.xde_int.deserialize(src, ref stepscount, offset);
				for (int j=0; j < stepscount; j++) {
					int stepuid = -1;
					offset += xde_types.xde_int.deserialize(src, ref stepuid, offset);
					if(SceneSerializer.oldUidToNewGO.ContainsKey(stepuid)) {
						scenariosteps.Add(SceneSerializer.oldUidToNewGO[stepuid].GetComponent<XdeAsbStep>());
					}
					else {
						Debug.Log("There was a missing step reference when deserializing XdeAsbScenario " 
							+ scenario.name);
						scenariosteps.Add(null);
					}
					
					if(i > 0 && scenariosteps[j] != null) {
						for (int k=0; k < scenariostepsarray[i-1].Count; k++) {
							scenariosteps[j].dependencies.Add(scenariostepsarray[i-1][k]);
						}
					}
				}
				scenariostepsarray.Add(scenariosteps);
				for (int j=0; j < scenariosteps.Count; j++) {
					scenario.steps.Add(scenariosteps[j]);
				}
			}
			offset += xde_types.xde_bool.deserialize(src, ref scenario.loop, offset);
			bool activated = false;
			offset += xde_types.xde_bool.deserialize(src, ref activated, offset);
			// The single flag drives both activateAfterReset and the component's enabled state.
			scenario.activateAfterReset = activated;
			scenario.enabled = activated;

			return offset - offsetinit;
		
		}
		/// <summary>
		/// Steps are a flat list of ids with no groups, so no dependencies are created here. After
		/// loop comes the same activated flag as in V1.
		/// </summary>
		static private int DeserializeV2(byte[] src, XdeAsbScenario scenario, int offset) {
			int offsetinit = offset;

			offset += xde_types.xde_bool.deserialize(src, ref scenario.setStepsFromHierarchy, offset);
			int count = 0;
			offset += xde_types.xde_int.deserialize(src, ref count, offset);
			for (int i=0; i < count; i++) {
				int stepuid = -1;
				offset += xde_types.xde_int.deserialize(src, ref stepuid, offset);
				if(SceneSerializer.oldUidToNewGO.ContainsKey(stepuid)) {
					scenario.steps.Add(SceneSerializer.oldUidToNewGO[stepuid].GetComponent<XdeAsbStep>());
				}
				else {
					Debug.Log("There was a missing step reference when deserializing XdeAsbScenario " 
						+ scenario.name);
					scenario.steps.Add(null);
				}
			}
			offset += xde_types.xde_bool.deserialize(src, ref scenario.loop, offset);
			bool activated = false;
			offset += xde_types.xde_bool.deserialize(src, ref activated, offset);
			scenario.activateAfterReset = activated;
			scenario.enabled = activated;

			return offset - offsetinit;
		}
		/// <summary>
		/// The layout Serialize writes: the V2 layout plus a trailing outline flag.
		/// </summary>
		static private int DeserializeV3(byte[] src, XdeAsbScenario scenario, int offset) {
			int offsetinit = offset;

			offset += xde_types.xde_bool.deserialize(src, ref scenario.setStepsFromHierarchy, offset);
			int count = 0;
			offset += xde_types.xde_int.deserialize(src, ref count, offset);
			for (int i=0; i < count; i++) {
				int stepuid = -1;
				offset += xde_types.xde_int.deserialize(src, ref stepuid, offset);
				if(SceneSerializer.oldUidToNewGO.ContainsKey(stepuid)) {
					scenario.steps.Add(SceneSerializer.oldUidToNewGO[stepuid].GetComponent<XdeAsbStep>());
				}
				else {
					Debug.Log("There was a missing step reference when deserializing XdeAsbScenario " 
						+ scenario.name);
					scenario.steps.Add(null);
				}
			}
			offset += xde_types.xde_bool.deserialize(src, ref scenario.loop, offset);
			bool activated = false;
			offset += xde_types.xde_bool.deserialize(src, ref activated, offset);
			scenario.activateAfterReset = activated;
			scenario.enabled = activated;

			bool outlineEnabled = false;
			offset += xde_types.xde_bool.deserialize(src, ref outlineEnabled, offset);
			// The outline flag is always consumed, which keeps the offset correct, but it is
			// applied only when the object already has an XdeAsbOutline.
			XdeAsbOutline outline = scenario.GetComponent<XdeAsbOutline>();
			if(outline != null) {
				outline.enabled = outlineEnabled;
			}
			

			return offset - offsetinit;
		}
	}
}
