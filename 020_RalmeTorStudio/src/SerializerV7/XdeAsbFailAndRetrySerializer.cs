/*
 * Writes an XdeAsbFailAndRetry component as a flat run of ints and reads it back. Each object
 * reference is stored as its GameObject instance id and, on load, turned back into a component
 * through SceneSerializer.oldUidToNewGO. Size must walk the same fields as Serialize, in the same
 * order: version, the scenario, operatorHands, retryStep and successStep ids, a count plus ids for
 * manipulatedParts, a count plus ids for doNotTouchBodies, then nbMaxRetry. For example, two
 * manipulated parts and no bodies give ten ints. Deserialize reads the version first and passes
 * the rest to DeserializeV0, the only layout it accepts.
 */
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Assembly;

using size_t = System.Int32;

namespace RalmeTor.Studio.SerializerV7 {
	using size_t = System.Int32;

	public class XdeAsbFailAndRetrySerializer : Studio.SerializerV8.ComponentSerializer<XdeAsbFailAndRetry> {
	/// <summary>
	/// Format version written at the front of every record. Deserialize compares the stored value
	/// against 0, so any layout change needs a new number and a matching reader.
	/// </summary>
	static int version = 0;

		/// <summary>
		/// Adds up the encoded size of each int in write order. A null array still costs one count
		/// int and no ids.
		/// </summary>
		public override int Size(XdeAsbFailAndRetry failAndRetry) {
            int size = 0;
            size += xde_types.xde_int.size(ref version);
			int uid = -1;
			if(failAndRetry.scenario) {
				uid = failAndRetry.scenario.gameObject.GetInstanceID(); 	
			}
			size += xde_types.xde_int.size(ref uid);
			if(failAndRetry.operatorHands) {
				uid = failAndRetry.operatorHands.gameObject.GetInstanceID(); 	
			}
			size += xde_types.xde_int.size(ref uid);
			if(failAndRetry.retryStep) {
				uid = failAndRetry.retryStep.gameObject.GetInstanceID(); 	
			}
			size += xde_types.xde_int.size(ref uid);
			if(failAndRetry.successStep) {
				uid = failAndRetry.successStep.gameObject.GetInstanceID(); 	
			}
			size += xde_types.xde_int.size(ref uid);
			int count = 0;
			if(failAndRetry.manipulatedParts != null) {
				count = failAndRetry.manipulatedParts.Length;	
			}
			size += xde_types.xde_int.size(ref count);
			if(failAndRetry.manipulatedParts != null) {
				foreach(XdeAsbPart p in failAndRetry.manipulatedParts) {
					uid = p.gameObject.GetInstanceID(); 	
					size += xde_types.xde_int.size(ref uid);
				}
			}
			count = 0;
			if(failAndRetry.doNotTouchBodies != null) {
				count = failAndRetry.doNotTouchBodies.Length;	
			}
			size += xde_types.xde_int.size(ref count);
			if(failAndRetry.doNotTouchBodies != null) {
				foreach(XdeRigidBody b in failAndRetry.doNotTouchBodies) {
					uid = b.gameObject.GetInstanceID(); 	
					size += xde_types.xde_int.size(ref uid);
				}
			}
			int nbMaxRetry = failAndRetry.nbMaxRetry;
			size += xde_types.xde_int.size(ref nbMaxRetry);
			return size;
		}

		/// <summary>
		/// Writes the fields in the order Size counts them and returns the bytes written from
		/// offset, so the caller can advance its own cursor by that amount.
		/// </summary>
		public override int Serialize(byte[] dest, XdeAsbFailAndRetry failAndRetry, int offset) {
		int offsetinit = offset;
            offset += xde_types.xde_int.serialize(dest, version, offset);
			// The UnityEngine.Object bool conversion is false both for null and for destroyed
			// objects, so either case takes the -1 branch.
			if(failAndRetry.scenario) {
				offset += xde_types.xde_int.serialize(dest, 
					failAndRetry.scenario.gameObject.GetInstanceID(), offset);	
			}
			else {
				// -1 marks a missing reference. DeserializeV0 only assigns a field when the stored
				// id is a key of oldUidToNewGO.
				offset += xde_types.xde_int.serialize(dest, -1, offset);					
			}
			if(failAndRetry.operatorHands) {
				offset += xde_types.xde_int.serialize(dest, 
					failAndRetry.operatorHands.gameObject.GetInstanceID(), offset);	
			}
			else {
				offset += xde_types.xde_int.serialize(dest, -1, offset);					
			}
			if(failAndRetry.retryStep) {
				offset += xde_types.xde_int.serialize(dest, 
					failAndRetry.retryStep.gameObject.GetInstanceID(), offset);	
			}
			else {
				offset += xde_types.xde_int.serialize(dest, -1, offset);					
			}
			if(failAndRetry.successStep) {
				offset += xde_types.xde_int.serialize(dest, 
					failAndRetry.successStep.gameObject.GetInstanceID(), offset);	
			}
			else {
				offset += xde_types.xde_int.serialize(dest, -1, offset);					
			}
			// A null array is written as count 0 with no ids, so on load it cannot be told apart
			// from an empty one.
			if(failAndRetry.manipulatedParts != null) {
				offset += xde_types.xde_int.serialize(dest, 
					failAndRetry.manipulatedParts.Length, offset);	
			}
			else {
				offset += xde_types.xde_int.serialize(dest, 0, offset);					
			}
			if(failAndRetry.manipulatedParts != null) {
				foreach(XdeAsbPart p in failAndRetry.manipulatedParts) {
					offset += xde_types.xde_int.serialize(dest, 
						p.gameObject.GetInstanceID(), offset);	
				}
			}
			if(failAndRetry.doNotTouchBodies != null) {
				offset += xde_types.xde_int.serialize(dest, 
					failAndRetry.doNotTouchBodies.Length, offset);	
			}
			else {
				offset += xde_types.xde_int.serialize(dest, 0, offset);					
			}
			if(failAndRetry.doNotTouchBodies != null) {
				foreach(XdeRigidBody b in failAndRetry.doNotTouchBodies) {
					offset += xde_types.xde_int.serialize(dest, 
						b.gameObject.GetInstanceID(), offset);	
				}
			}
			offset += xde_types.xde_int.serialize(dest, 
				failAndRetry.nbMaxRetry, offset);	
			return offset - offsetinit;
			}

		/// <summary>
		/// Reads the version int first. For any other version only that int is consumed, and the
		/// component keeps its current values.
		/// </summary>
		public override int Deserialize(byte[] src, XdeAsbFailAndRetry failAndRetry, int offset) {
			int offsetinit = offset;
			int version = 0;
			offset += xde_types.xde_int.deserialize(src, ref version, offset);
			if(version == 0) {
				offset += DeserializeV0(src, failAndRetry, offset);
			}
			else {
				Debug.LogError("Cannot deserialize XdeAsbTaskList : version " + version + " not supported");
			}
			return offset - offsetinit;
			}

		/// <summary>
		/// The uid variable is reused for every read. An id not found in oldUidToNewGO leaves the
		/// matching reference unchanged rather than clearing it.
		/// </summary>
		static private int DeserializeV0(byte[] src, XdeAsbFailAndRetry failAndRetry, int offset) {
			int offsetinit = offset;
			int uid = -1;
			offset += xde_types.xde_int.deserialize(src, ref uid, offset);
			if(SceneSerializer.oldUidToNewGO.ContainsKey(uid)) {
				failAndRetry.scenario = SceneSerializer.oldUidToNewGO[uid].GetComponent<XdeAsbScenario>();
			}
			offset += xde_types.xde_int.deserialize(src, ref uid, offset);
			if(SceneSerializer.oldUidToNewGO.ContainsKey(uid)) {
				failAndRetry.operatorHands = SceneSerializer.oldUidToNewGO[uid].GetComponent<XdeAsbOperatorHands>();
			}
			offset += xde_types.xde_int.deserialize(src, ref uid, offset);
			if(SceneSerializer.oldUidToNewGO.ContainsKey(uid)) {
				failAndRetry.retryStep = SceneSerializer.oldUidToNewGO[uid].GetComponent<XdeAsbStep>();
			}
			offset += xde_types.xde_int.deserialize(src, ref uid, offset);
			if(SceneSerializer.oldUidToNewGO.ContainsKey(uid)) {
				failAndRetry.successStep = SceneSerializer.oldUidToNewGO[uid].GetComponent<XdeAsbStep>();
			}
			int count = 0;
			offset += xde_types.xde_int.deserialize(src, ref count, offset);
			// A count of 0 keeps whatever array the component already had. A positive count
			// allocates a new array, and any id not found in the map leaves its slot null, so
			// indexes still follow the saved order.
			if(count > 0) {
				failAndRetry.manipulatedParts=new XdeAsbPart[count];
				for(int i=0; i<count; i++) {
					offset += xde_types.xde_int.deserialize(src, ref uid, offset);
					if (SceneSerializer.oldUidToNewGO.ContainsKey(uid)) {
						failAndRetry.manipulatedParts[i] = SceneSerializer.oldUidToNewGO[uid].GetComponent<XdeAsbPart>();
					}
				}
			}	
			offset += xde_types.xde_int.deserialize(src, ref count, offset);
			if(count > 0) {
				failAndRetry.doNotTouchBodies=new XdeRigidBody[count];
				for(int i=0; i<count; i++) {
					offset += xde_types.xde_int.deserialize(src, ref uid, offset);
					if (SceneSerializer.oldUidToNewGO.ContainsKey(uid)) {
						failAndRetry.doNotTouchBodies[i] = SceneSerializer.oldUidToNewGO[uid].GetComponent<XdeRigidBody>();
					}
				}
			}	
			// contactPointRef is not part of the stream; it is reloaded from the Resources entry
			// "ContactPointArrow" on every read. The as cast yields null if that entry is missing
			// or is not a GameObject.
			offset += xde_types.xde_int.deserialize(src, ref failAndRetry.nbMaxRetry, offset);
			GameObject contactpoint = Resources.Load("ContactPointArrow") as GameObject;
			failAndRetry.contactPointRef = contactpoint;
			return offset - offsetinit;
			}
	}
}
