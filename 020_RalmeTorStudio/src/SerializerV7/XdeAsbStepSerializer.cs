/*
 * Converts assembly step components to and from byte buffers, keeping the kind id apart from the
 * step body. SizeType, SerializeType and Create handle the id: GetId maps a step to an
 * XdeAsbStepComponent value, and Create maps that value back through GetType to put the matching
 * component on a GameObject. Size and Serialize produce the current layout: the version integer,
 * the dependency ids, an empty preceding list, then fields for the step's kind. Each size term
 * must match one write in the same order. Deserialize reads the version and hands the rest to one
 * of DeserializeV0 to DeserializeV4. These readers turn saved instance ids back into objects
 * through SceneSerializer.oldUidToNewGO, so references resolve only to GameObjects already
 * recorded in that map.
 */
using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Assembly;
using RalmeTor.Core;
using RalmeTor.Studio;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio.SerializerV7
{
    /// <summary>
    /// Serializer for XdeAsbStep and the step kinds told apart by GetId. It declares no instance
    /// fields. Every method reads only the passed step and buffer, the static version and
    /// SceneSerializer.oldUidToNewGO, so a single instance can process any number of steps one
    /// after another.
    /// </summary>
    public class XdeAsbStepSerializer : ComponentSerializer<XdeAsbStep>
    {
        /// <summary>
        /// Layout number written at the head of every body by Serialize and matched against the
        /// file_version branches in Deserialize. Its value is 4, so data written now is read back
        /// by DeserializeV4. If this is raised without adding a matching branch, Deserialize logs
        /// an error and reads no body fields.
        /// </summary>
        private static int version = 4;

        /// <summary>
        /// Step kinds whose integer values are what SerializeType writes and Create reads back.
        /// Changing a value makes saved ids map to a different component type on load. MAX has no
        /// case in GetType and no branch in GetId.
        /// </summary>
        private enum XdeAsbStepComponent
        {
            PLACING = 0,
            ROBOTMOVE = 1,
            TEMPO = 2,
            ROBOT = 3,
            ENDLESS_PLACING = 4,

            /// <summary>
            /// MANAGEMENT stands apart from the consecutive kind numbers 0 to 4, and GetType maps
            /// it to XdeAsbActionStep.
            /// </summary>
            MANAGEMENT = 100,
            MAX = 101,
        };

        /// <summary>
        /// Return the type to deserialize based on the id
        /// </summary>
        /// <param name="comp">The XdeAsbStepComponent to serialize</param>
        /// <returns></returns>
        private static System.Type GetType(XdeAsbStepComponent comp)
        {
            // Inverse of GetId for the six mapped kinds. For example, id 4 gives
            // XdeAsbEndlessPlacing and id 100 gives XdeAsbActionStep. Any other integer, MAX
            // included, matches no case and falls through to the null return.
            switch (comp)
            {
                case XdeAsbStepComponent.ENDLESS_PLACING:
                    return typeof(XdeAsbEndlessPlacing);
                case XdeAsbStepComponent.PLACING:
                    return typeof(XdeAsbPlacing);
                case XdeAsbStepComponent.ROBOTMOVE:
                    return typeof(XdeAsbRobotMove);
                case XdeAsbStepComponent.ROBOT:
                    return typeof(XdeAsbRobotStep);
                case XdeAsbStepComponent.TEMPO:
                    return typeof(XdeAsbTempo);
                case XdeAsbStepComponent.MANAGEMENT:
                    return typeof(XdeAsbActionStep);
            }

            // Create passes this result straight to GetComponent and AddComponent, so an
            // unrecognized id reaches those calls as null.
            return null;
        }

		/// <summary>
		/// Return the id associated to the step type
		/// </summary>
		/// <param name="step">The XdeAsbStep to convert</param>
		/// <returns></returns>
		private static XdeAsbStepComponent GetId(XdeAsbStep step)
		{
			// The as cast yields null when the step is not of that type, and Unity's bool
			// conversion on an object is false for null or destroyed objects. The tests run in
			// this order and the first match returns, so endless placing is tried before placing.
			// Reordering them changes the id of any step that passes more than one test.
			if (step as XdeAsbEndlessPlacing)
				return XdeAsbStepComponent.ENDLESS_PLACING;
			if (step as XdeAsbPlacing)
				return XdeAsbStepComponent.PLACING;
			if (step as XdeAsbRobotMove)
				return XdeAsbStepComponent.ROBOTMOVE;
			if (step as XdeAsbRobotStep)
				return XdeAsbStepComponent.ROBOT;
			if (step as XdeAsbTempo)
				return XdeAsbStepComponent.TEMPO;
			if (step as XdeAsbActionStep)
				return XdeAsbStepComponent.MANAGEMENT;

			// A step that matches none of the listed types, including a null or destroyed one, is
			// reported as PLACING. Size, Serialize and the readers then follow the placing path
			// for it.
			return XdeAsbStepComponent.PLACING;
		}

        /// <summary>
        /// Returns the length in bytes to serialize the step identifier
        /// </summary>
        /// <param name="step"></param>
        /// <returns></returns>
        public static int SizeType(XdeAsbStep step)
        {
            // Counts only the bytes of the kind id, using the same integer helper that
            // SerializeType writes with, so the two agree. The body is counted separately by Size.
            int size = 0;

            // Example: an XdeAsbTempo step gives id 2, and the length of that integer is the whole
            // result.
            int id = (int)GetId(step);
            size += xde_types.xde_int.size(ref id);

            return size;
        }

        /// <summary>
        /// Serializes the XdeAsbStepType of the XdeAsbStep object in the given byte buffer.
        /// </summary>
        /// <param name="dest">The buffer to put the data into.</param>
        /// <param name="step">The XdeAsbStep object to serialize.</param>
        /// <param name="offset">The offset in the buffer at which to start writing the data.</param>
        /// <returns>The number of bytes written to the buffer.</returns>
        public static int SerializeType(byte[] dest, XdeAsbStep step, int offset)
        {
            // Writes GetId(step) as one integer at offset and returns the end offset minus the
            // start. A caller adds that count to its own offset to reach the next free byte.
            int initial_offset = offset;

            // Uses the same id GetId gives for Size, so a later Create reading this integer picks
            // the component type that Serialize wrote fields for.
            offset += xde_types.xde_int.serialize(dest, (int)GetId(step), offset);

            return offset - initial_offset;
        }

        /// <summary>
        /// Create the object from a byte buffer and a starting position
        /// </summary>
        /// <param name="src">Byte buffer to deserialize</param>
        /// <param name="go">go to add the step to</param>
        /// <param name="offset">Starting position in the byte buffer</param>
        /// <returns>The size of the object</returns>
        public override int Create(byte[] src, GameObject go, int offset)
        {
            // Reads the id that SerializeType wrote and makes sure the GameObject carries the
            // component of that kind. Only the id bytes are consumed, and the step's fields are
            // left for Deserialize to fill.
            int initial_offset = offset;
            // -1 is overwritten by the read, and it has no case in GetType.
            int step_type = -1;

            offset += xde_types.xde_int.deserialize(src, ref step_type, offset);

            // Example: a stored 3 becomes ROBOT and gives typeof(XdeAsbRobotStep).
            System.Type type = GetType((XdeAsbStepComponent)step_type);

            // When the GameObject already has a component of this type, it is reused and no second
            // one is added. This lets Create run on an object that already holds the step.
            if (go.GetComponent(type) == null)
                go.AddComponent(type);

            return offset - initial_offset;
        }

        /// <summary>
        /// Return the size in byte of the serialized object
        /// </summary>
        /// <param name="step">The object to save</param>
        /// <returns>Size in byte</returns>
        public override int Size(XdeAsbStep step)
        {
            // Mirrors Serialize field by field, so the result equals the bytes Serialize will
            // write for the same step. Example: a TEMPO step with two dependencies adds up the
            // version, the dependency count, two ids and the preceding count, all integers, plus
            // one float for the tempo.
            int size;
            int nb;
            int gameObjectID;

            size = 0;

			// The version is passed by ref because the integer size helper takes a ref argument,
			// as do all the size calls below.
			size += xde_types.xde_int.size(ref version);

			// dependencies
			nb = step.dependencies.Count;
			// Dependencies take a count followed by one GameObject instance id per entry, the same
			// as Serialize's loop. With three dependencies that is four integers.
			size += xde_types.xde_int.size(ref nb);
			for (int i = 0; i < nb; i++)
			{
				// Each entry's gameObject is read directly, so every dependency must be non-null
				// when sizing. Serialize relies on the same condition.
				gameObjectID = step.dependencies[i].gameObject.GetInstanceID();
				size += xde_types.xde_int.size(ref gameObjectID);
			}
			int preceedingStepNb = 0;	// empty preceding step list, read by DeserializeV4
			size += xde_types.xde_int.size(ref preceedingStepNb);

			// Branches on the kind reported by GetId. ENDLESS_PLACING shares the placing layout,
			// and ROBOTMOVE extends the robot layout, so both this switch and the one in Serialize
			// group those cases together.
			XdeAsbStepComponent type = SerializerV7.XdeAsbStepSerializer.GetId(step);
            switch (type)
            {
                case XdeAsbStepComponent.ENDLESS_PLACING:
                case XdeAsbStepComponent.PLACING:
                    {
                        XdeAsbPlacing comp = step as XdeAsbPlacing;
                        // The placing body is two flags, then the keypoint list and the interest
                        // point list, each as a count plus one integer per entry.
                        size += xde_types.xde_bool.size(ref comp.unweldParts);
                        size += xde_types.xde_bool.size(ref comp.heldParts);

                        nb = comp.keypoints.Count;
                        size += xde_types.xde_int.size(ref nb);
                        for (int i = 0; i < nb; i++)
                        {
                            // A null slot is counted as -1, the same value Serialize writes, so
                            // the list keeps its length and order when it is reloaded.
                            gameObjectID = (comp.keypoints[i] != null ? comp.keypoints[i].gameObject.GetInstanceID() : -1);
                            size += xde_types.xde_int.size(ref gameObjectID);
                        }

                        nb = comp.interestPoints.Count;
                        size += xde_types.xde_int.size(ref nb);
                        for (int i = 0; i < nb; i++)
                        {
                            gameObjectID = (comp.interestPoints[i] != null ? comp.interestPoints[i].gameObject.GetInstanceID() : -1);
                            size += xde_types.xde_int.size(ref gameObjectID);
                        }
                    }
                    break;
                case XdeAsbStepComponent.ROBOTMOVE:
                case XdeAsbStepComponent.ROBOT:
                    {
                        // A robot move is sized through the robot step fields first: the coupling
                        // id, or -1, followed by the mode as an integer.
                        XdeAsbRobotStep comp = step as XdeAsbRobotStep;
                        gameObjectID = -1;
                        // Unity's bool conversion treats a destroyed coupling like a missing one,
                        // so it is counted as the -1 placeholder.
                        if (comp.robotCoupling)
                            gameObjectID = comp.robotCoupling.gameObject.GetInstanceID();
                        size += xde_types.xde_int.size(ref gameObjectID);

                        int mode = (int)comp.robotMode;
                        size += xde_types.xde_int.size(ref mode);

                        // Only a move adds a keypoint list after the mode. A plain robot step ends
                        // with the mode.
                        if (SerializerV7.XdeAsbStepSerializer.GetId(step) == XdeAsbStepComponent.ROBOTMOVE)
                        {
                            var cpos = step as XdeAsbRobotMove;

                            nb = cpos.keypoints.Count;
                            size += xde_types.xde_int.size(ref nb);
                            for (int i = 0; i < nb; i++)
                            {
                                // Unlike the placing lists, these keypoints get no -1 substitute,
                                // so every entry must be set when sizing or serializing.
                                gameObjectID = cpos.keypoints[i].gameObject.GetInstanceID();
                                size += xde_types.xde_int.size(ref gameObjectID);
                            }
                        }
                    }
                    break;
                case XdeAsbStepComponent.TEMPO:
                    {
                        XdeAsbTempo pause = step as XdeAsbTempo;
                        // A pause stores nothing but its tempo as a float.
                        size += xde_types.xde_float.size(ref pause.tempo);
                    }
                    break;
                case XdeAsbStepComponent.MANAGEMENT:
                    // An action step stores its type as an integer, then the scenario's GameObject
                    // instance id, or -1 when no scenario is set. That is always two integers.
                    XdeAsbActionStep peripheralsCtrlStep = step as XdeAsbActionStep;

                    int scenarioManagement = (int)(peripheralsCtrlStep.type);
                    size += xde_types.xde_int.size(ref scenarioManagement);
                    gameObjectID = -1;
                    if (peripheralsCtrlStep.scenario != null)
                    {
                        gameObjectID = peripheralsCtrlStep.scenario.gameObject.GetInstanceID();
                    }
                    size += xde_types.xde_int.size(ref gameObjectID);

                    break;
            }

            return size;
        }

        /// <summary>
        /// Serialize the object in the byte buffer and return the offset
        /// </summary>
        /// <param name="dest">Byte buffer</param>
        /// <param name="step">Object to serialize</param>
        /// <param name="offset">Position in the byte buffer</param>
        /// <returns>Offset to the end of the object in the byte buffer</returns>
        public override int Serialize(byte[] dest, XdeAsbStep step, int offset)
        {
            // Writes the version-4 layout that DeserializeV4 reads, advancing offset by the count
            // each helper returns. The buffer must hold at least Size(step) bytes from offset on.
            // The return value is the number of bytes written, that is, end minus start.
            int initial_offset = offset;
            int nb;

            // The version comes first so Deserialize can choose the matching reader before it
            // interprets any other byte.
            offset += xde_types.xde_int.serialize(dest, version, offset);

			// dependencies
			nb = step.dependencies.Count;
			// Dependency count, then one instance id per dependency. On load, each id is looked up
			// in SceneSerializer.oldUidToNewGO to find the recreated step.
			offset += xde_types.xde_int.serialize(dest, nb, offset);
			for (int i = 0; i < nb; i++)
			{
				offset += xde_types.xde_int.serialize(dest, step.dependencies[i].gameObject.GetInstanceID(), offset);
			}
			offset += xde_types.xde_int.serialize(dest, 0, offset);	// empty preceding step list, read by DeserializeV4

			// Uses the same grouping of kinds as Size. A field added to any case must also be
			// added to Size and read by DeserializeV4 at the same position, or every later field
			// in the stream is misread.
			XdeAsbStepComponent type = SerializerV7.XdeAsbStepSerializer.GetId(step);
            switch (type)
            {
                case XdeAsbStepComponent.ENDLESS_PLACING:
                case XdeAsbStepComponent.PLACING:
                    {
                        XdeAsbPlacing comp = step as XdeAsbPlacing;
                        // Flags first, then keypoints and interest points, each as a count plus
                        // ids. DeserializeV4 reads them in exactly this order.
                        offset += xde_types.xde_bool.serialize(dest, comp.unweldParts, offset);
                        offset += xde_types.xde_bool.serialize(dest, comp.heldParts, offset);

                        nb = comp.keypoints.Count;
                        offset += xde_types.xde_int.serialize(dest, nb, offset);
                        for (int i = 0; i < nb; i++)
                        {
                            // -1 marks a null keypoint so the slot survives. On reload an id with
                            // no entry in the map gives back null at that position.
                            offset += xde_types.xde_int.serialize(dest, (comp.keypoints[i] != null ? comp.keypoints[i].gameObject.GetInstanceID() : -1), offset);
                        }

                        nb = comp.interestPoints.Count;
                        offset += xde_types.xde_int.serialize(dest, nb, offset);
                        for (int i = 0; i < nb; i++)
                        {
                            offset += xde_types.xde_int.serialize(dest, (comp.interestPoints[i] != null ? comp.interestPoints[i].gameObject.GetInstanceID() : -1), offset);
                        }
                    }
                    break;
                case XdeAsbStepComponent.ROBOTMOVE:
                case XdeAsbStepComponent.ROBOT:
                    {
                        XdeAsbRobotStep comp = step as XdeAsbRobotStep;
                        // Writes the coupling instance id, or -1 when the coupling is null or
                        // destroyed, then the mode cast to int.
                        if (comp.robotCoupling)
                            offset += xde_types.xde_int.serialize(dest, comp.robotCoupling.gameObject.GetInstanceID(), offset);
                        else
                            offset += xde_types.xde_int.serialize(dest, -1, offset);

                        offset += xde_types.xde_int.serialize(dest, (int)comp.robotMode, offset);

                        // A move appends a keypoint count and ids. DeserializeV4 reads this list
                        // only in its ROBOTMOVE case, so a plain robot step never expects it.
                        if (SerializerV7.XdeAsbStepSerializer.GetId(step) == XdeAsbStepComponent.ROBOTMOVE)
                        {
                            var cpos = step as XdeAsbRobotMove;

                            nb = cpos.keypoints.Count;
                            offset += xde_types.xde_int.serialize(dest, nb, offset);
                            for (int i = 0; i < nb; i++)
                            {
                                offset += xde_types.xde_int.serialize(dest, cpos.keypoints[i].gameObject.GetInstanceID(), offset);
                            }
                        }
                    }
                    break;
                case XdeAsbStepComponent.TEMPO:
                    {
                        XdeAsbTempo pause = step as XdeAsbTempo;
                        // Writes the tempo float directly, with nothing else for this kind.
                        offset += xde_types.xde_float.serialize(dest, pause.tempo, offset);
                    }
                    break;
                case XdeAsbStepComponent.MANAGEMENT:
                    {
                        XdeAsbActionStep peripheralsCtrlStep = step as XdeAsbActionStep;
                        // Writes the action type as an integer, followed by the scenario's
                        // instance id. From version 4 on, the scenario is found by that id on load
                        // instead of by its position among the scenarios in the scene.
                        offset += xde_types.xde_int.serialize(dest, (int)(peripheralsCtrlStep.type), offset);

                        // -1 stands in for a missing scenario, so the reader always finds an
                        // integer in this slot.
                        int soID = -1;
                        if (peripheralsCtrlStep.scenario != null)
                        {
                            soID = peripheralsCtrlStep.scenario.gameObject.GetInstanceID();
                        }
                        offset += xde_types.xde_int.serialize(dest, soID, offset);
                    }
                    break;
            }

            // For the same step this equals Size(step), which is how a caller can size the buffer
            // before writing.
            return offset - initial_offset;
        }

        /// <summary>
        /// Returns the list of scenarios found under the given object.
        /// </summary>
        /// <returns>List of scenarios</returns>
        List<XdeAsbScenario> GetRelevantScenarios(GameObject sceneObjects)
        {
            // Collects the XdeAsbScenario components on sceneObjects and all its descendants, in
            // the order GetComponentsInChildren returns them, which by default skips inactive
            // objects. Versions 0 to 3 store an index into this list, so a saved index resolves to
            // the intended scenario only when the loaded hierarchy produces the same order.
            List<XdeAsbScenario> scenarios = new List<XdeAsbScenario>();

            /// Get scenarios
            scenarios.AddRange(sceneObjects.GetComponentsInChildren<XdeAsbScenario>());

            return scenarios;
        }
        /// <summary>
        /// Deserialize the object from a byte buffer and a starting position
        /// </summary>
        /// <param name="src">Byte buffer to deserialize</param>
        /// <param name="step">Object to deserialize into</param>
        /// <param name="offset">Starting position in the byte buffer</param>
        /// <returns>The size of the object</returns>
        public override int Deserialize(byte[] src, XdeAsbStep step, int offset)
        {
            // Reads the leading version integer and passes the rest to the matching reader. Each
            // reader returns its own byte count, which is added here so the result covers the
            // version plus the body. Example: a stored 2 sends the body to DeserializeV2.
            int initial_offset = offset;
            int file_version = 0;

            offset += xde_types.xde_int.deserialize(src, ref file_version, offset);
            if (file_version == 0)
            {
                offset += DeserializeV0(src, step, offset);

            }
            else if (file_version == 1)
            {
                offset += DeserializeV1(src, step, offset);
            }
            else if (file_version == 2)
            {
                offset += DeserializeV2(src, step, offset);
            }
            else if (file_version == 3)
            {
                offset += DeserializeV3(src, step, offset);
            }
            else if (file_version == 4)
            {
                offset += DeserializeV4(src, step, offset);
            }
            else
            {
                // An unknown version logs an error and consumes only the version integer, so the
                // returned size leaves the body bytes unread.
                Debug.LogError("Deserialize XdeAsbStep : version " + file_version + " not supported");
            }

            return offset - initial_offset;
        }

        /// <summary>
        /// Oldest layout, with no dependency or preceding lists: the kind fields start right after
        /// the version. Only PLACING, ROBOTMOVE, TEMPO and MANAGEMENT have cases, so a step whose
        /// GetId is ENDLESS_PLACING or ROBOT reads nothing here.
        /// </summary>
        int DeserializeV0(byte[] src, XdeAsbStep step, int offset)
        {
            int initial_offset = offset;

            XdeAsbStepComponent type = SerializerV7.XdeAsbStepSerializer.GetId(step);
            switch (type)
            {
                case XdeAsbStepComponent.PLACING:
                    {
                        XdeAsbPlacing comp = step as XdeAsbPlacing;
                        // The flags are read by ref straight into the component's fields.
                        offset += xde_types.xde_bool.deserialize(src, ref comp.unweldParts, offset);
                        offset += xde_types.xde_bool.deserialize(src, ref comp.heldParts, offset);

                        int keypointsNb = 0;
                        offset += xde_types.xde_int.deserialize(src, ref keypointsNb, offset);

                        // Each saved id is looked up in SceneSerializer.oldUidToNewGO. A found id
                        // gives the keypoint component of the recreated GameObject, and a missing
                        // one logs and adds null, so position i still matches saved entry i.
                        // Entries are appended to the component's current list.
                        for (int i = 0; i < keypointsNb; i++)
                        {
                            int newguid = -1;
                            offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
                            if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
                            {
                                // If the mapped GameObject has no XdeAsbKeypoint, GetComponent
                                // yields null and that null is appended.
                                comp.keypoints.Add(SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeAsbKeypoint>());
                            }
                            else
                            {
                                UnityEngine.Debug.Log("There was a missing keypoint reference when deserializing XdeAsbPlacing " + comp.name);
                                comp.keypoints.Add(null);
                            }
                        }

                        int interestpointNb = 0;
                        offset += xde_types.xde_int.deserialize(src, ref interestpointNb, offset);

                        for (int i = 0; i < interestpointNb; i++)
                        {
                            int newguid = -1;
                            offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
                            if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
                            {
                                comp.interestPoints.Add(SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeAsbInterestPoint>());
                            }
                            else
                            {
                                UnityEngine.Debug.Log("There was a missing part reference when deserializing XdeAsbPlacing " + comp.name);
                                comp.interestPoints.Add(null);
                            }
                        }
                    }
                    break;
                // The ROBOTMOVE body is the coupling id, then the mode, then the keypoint count
                // and ids.
                case XdeAsbStepComponent.ROBOTMOVE:
                    {
                        XdeAsbRobotMove comp = step as XdeAsbRobotMove;

                        int newguid = -1;
                        offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
                        // An id that is missing from the map only logs a message, and
                        // robotCoupling keeps whatever value it already had.
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
                        {
                            comp.robotCoupling = SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeCartesianPDcoupling>();
                        }
                        else
                        {
                            UnityEngine.Debug.Log("There was a missing coupling reference when deserializing XdeAsbRobotMove " + comp.name);
                        }

                        // Consumes the mode integer, keeping the offset in step with what was
                        // written.
                        int mode = 0;
                        offset += xde_types.xde_int.deserialize(src, ref mode, offset);

                        int keypointsNb = 0;
                        offset += xde_types.xde_int.deserialize(src, ref keypointsNb, offset);

                        // The keypoint list is replaced by a new one before filling, so entries
                        // already on the component are dropped. An unresolved id adds null to hold
                        // its position.
                        comp.keypoints = new List<XdeAsbRobotKeypoint>();
                        for (int i = 0; i < keypointsNb; i++)
                        {
                            int newguid2 = -1;
                            offset += xde_types.xde_int.deserialize(src, ref newguid2, offset);
                            if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid2))
                            {
                                comp.keypoints.Add(SceneSerializer.oldUidToNewGO[newguid2].GetComponent<XdeAsbRobotKeypoint>());
                            }
                            else
                            {
                                comp.keypoints.Add(null);
                                UnityEngine.Debug.Log("There was a missing keypoint reference when deserializing XdeAsbRobotMove " + comp.name);
                            }
                        }
                    }
                    break;
                case XdeAsbStepComponent.TEMPO:
                    {
                        XdeAsbTempo pause = step as XdeAsbTempo;
                        // A pause reads back its single tempo float.
                        offset += xde_types.xde_float.deserialize(src, ref pause.tempo, offset);
                    }
                    break;
                case XdeAsbStepComponent.MANAGEMENT:
                    {
                        XdeAsbActionStep sCtrl = step as XdeAsbActionStep;
                        // The action type is read as an integer and cast. A C# enum cast does no
                        // range check, so an unknown number becomes an unnamed enum value.
                        int type2 = 0;
                        offset += xde_types.xde_int.deserialize(src, ref type2, offset);
                        sCtrl.type = (XdeAsbActionStep.XdeAsbActionType)type2;

                        // Versions before 4 store the scenario as an index into
                        // GetRelevantScenarios of the step's root object. Example: index 1 picks
                        // the second scenario found under the root. An index outside the list
                        // makes the List indexer throw ArgumentOutOfRangeException.
                        int index = 0;
                        offset += xde_types.xde_int.deserialize(src, ref index, offset);

                        sCtrl.scenario = GetRelevantScenarios(sCtrl.gameObject.transform.root.gameObject)[index];
                    }
                    break;
            }

            // A new StepEvent replaces whatever event object the step had, so it is set once
            // loading returns. Listeners added to an earlier instance are not carried over.
            step.updateEvent = new XdeAsbStep.StepEvent();

            return offset - initial_offset;
        }

        /// <summary>
        /// Adds the dependency list and the preceding list ahead of the kind fields. The kind cases
        /// match V0, with still no case for ENDLESS_PLACING or ROBOT.
        /// </summary>
        int DeserializeV1(byte[] src, XdeAsbStep step, int offset)
        {
            int initial_offset = offset;

			int dependencyNb = 0;
			offset += xde_types.xde_int.deserialize(src, ref dependencyNb, offset);

			// Each dependency id resolves through SceneSerializer.oldUidToNewGO to the XdeAsbStep
			// on the recreated GameObject. Unresolved ids log and add null, so the dependency
			// count is kept.
			for (int i = 0; i < dependencyNb; i++)
			{
				int newguid = -1;
				offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
				if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
				{
					step.dependencies.Add(SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeAsbStep>());
				}
				else
				{
					UnityEngine.Debug.Log("There was a missing step reference when deserializing XdeAsbStep " + step.name);
					step.dependencies.Add(null);
				}
			}

            // Workaround for bad designed dependencies
            int preceedingStepNb = 0;
            // The preceding ids are read one by one and discarded, which only advances the offset.
            // Serialize always writes this list with a count of 0.
            offset += xde_types.xde_int.deserialize(src, ref preceedingStepNb, offset);

            for (int i = 0; i < preceedingStepNb; i++)
            {
                int newguid = -1;
                offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
            }

            XdeAsbStepComponent type = SerializerV7.XdeAsbStepSerializer.GetId(step);
            switch (type)
            {
                // Same placing layout as V0: two flags, then keypoints and interest points
                // appended to the component's lists, with null for unresolved ids.
                case XdeAsbStepComponent.PLACING:
                    {
                        XdeAsbPlacing comp = step as XdeAsbPlacing;
                        offset += xde_types.xde_bool.deserialize(src, ref comp.unweldParts, offset);
                        offset += xde_types.xde_bool.deserialize(src, ref comp.heldParts, offset);

                        int keypointsNb = 0;
                        offset += xde_types.xde_int.deserialize(src, ref keypointsNb, offset);

                        for (int i = 0; i < keypointsNb; i++)
                        {
                            int newguid = -1;
                            offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
                            if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
                            {
                                comp.keypoints.Add(SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeAsbKeypoint>());
                            }
                            else
                            {
                                UnityEngine.Debug.Log("There was a missing keypoint reference when deserializing XdeAsbPlacing " + comp.name);
                                comp.keypoints.Add(null);
                            }
                        }

                        int interestpointNb = 0;
                        offset += xde_types.xde_int.deserialize(src, ref interestpointNb, offset);

                        for (int i = 0; i < interestpointNb; i++)
                        {
                            int newguid = -1;
                            offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
                            if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
                            {
                                comp.interestPoints.Add(SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeAsbInterestPoint>());
                            }
                            else
                            {
                                UnityEngine.Debug.Log("There was a missing part reference when deserializing XdeAsbPlacing " + comp.name);
                                comp.interestPoints.Add(null);
                            }
                        }
                    }
                    break;
                // Same coupling, mode and keypoint layout as in V0, including replacing the
                // keypoint list.
                case XdeAsbStepComponent.ROBOTMOVE:
                    {
                        XdeAsbRobotMove comp = step as XdeAsbRobotMove;

                        int newguid = -1;
                        offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
                        {
                            comp.robotCoupling = SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeCartesianPDcoupling>();
                        }
                        else
                        {
                            UnityEngine.Debug.Log("There was a missing coupling reference when deserializing XdeAsbRobotMove " + comp.name);
                        }

                        int mode = 0;
                        offset += xde_types.xde_int.deserialize(src, ref mode, offset);

                        int keypointsNb = 0;
                        offset += xde_types.xde_int.deserialize(src, ref keypointsNb, offset);
                        comp.keypoints = new List<XdeAsbRobotKeypoint>();
                        for (int i = 0; i < keypointsNb; i++)
                        {
                            int newguid2 = -1;
                            offset += xde_types.xde_int.deserialize(src, ref newguid2, offset);
                            if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid2))
                            {
                                comp.keypoints.Add(SceneSerializer.oldUidToNewGO[newguid2].GetComponent<XdeAsbRobotKeypoint>());
                            }
                            else
                            {
                                comp.keypoints.Add(null);
                                UnityEngine.Debug.Log("There was a missing keypoint reference when deserializing XdeAsbRobotMove " + comp.name);
                            }
                        }
                    }
                    break;
                case XdeAsbStepComponent.TEMPO:
                    {
                        XdeAsbTempo pause = step as XdeAsbTempo;
                        offset += xde_types.xde_float.deserialize(src, ref pause.tempo, offset);
                    }
                    break;
                case XdeAsbStepComponent.MANAGEMENT:
                    {
                        XdeAsbActionStep sCtrl = step as XdeAsbActionStep;
                        int type2 = 0;
                        offset += xde_types.xde_int.deserialize(src, ref type2, offset);
                        sCtrl.type = (XdeAsbActionStep.XdeAsbActionType)type2;

                        int index = 0;
                        offset += xde_types.xde_int.deserialize(src, ref index, offset);

                        // The scenario is still found by its index among the root's scenarios, as
                        // in V0, with the same ordering requirement.
                        sCtrl.scenario = GetRelevantScenarios(sCtrl.gameObject.transform.root.gameObject)[index];
                    }
                    break;
            }

            // As in every reader, the step ends with a new StepEvent.
            step.updateEvent = new XdeAsbStep.StepEvent();

            return offset - initial_offset;
        }
        /// <summary>
        /// Extends the V1 layout with a ROBOT case, so a plain robot step now reads its coupling id
        /// and mode. ENDLESS_PLACING still has no case and reads nothing beyond the lists.
        /// </summary>
        int DeserializeV2(byte[] src, XdeAsbStep step, int offset)
        {
            int initial_offset = offset;

			int dependencyNb = 0;
			offset += xde_types.xde_int.deserialize(src, ref dependencyNb, offset);

			for (int i = 0; i < dependencyNb; i++)
			{
				int newguid = -1;
				offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
				if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
				{
					step.dependencies.Add(SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeAsbStep>());
				}
				else
				{
					UnityEngine.Debug.Log("There was a missing step reference when deserializing XdeAsbStep " + step.name);
					step.dependencies.Add(null);
				}
			}


            // Workaround for bad designed dependencies
            int preceedingStepNb = 0;
            offset += xde_types.xde_int.deserialize(src, ref preceedingStepNb, offset);

            for (int i = 0; i < preceedingStepNb; i++)
            {
                int newguid = -1;
                offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
            }

            XdeAsbStepComponent type = SerializerV7.XdeAsbStepSerializer.GetId(step);
            switch (type)
            {
                case XdeAsbStepComponent.PLACING:
                    {
                        XdeAsbPlacing comp = step as XdeAsbPlacing;
                        offset += xde_types.xde_bool.deserialize(src, ref comp.unweldParts, offset);
                        offset += xde_types.xde_bool.deserialize(src, ref comp.heldParts, offset);

                        int keypointsNb = 0;
                        offset += xde_types.xde_int.deserialize(src, ref keypointsNb, offset);

                        for (int i = 0; i < keypointsNb; i++)
                        {
                            int newguid = -1;
                            offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
                            if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
                            {
                                comp.keypoints.Add(SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeAsbKeypoint>());
                            }
                            else
                            {
                                UnityEngine.Debug.Log("There was a missing keypoint reference when deserializing XdeAsbPlacing " + comp.name);
                                comp.keypoints.Add(null);
                            }
                        }

                        int interestpointNb = 0;
                        offset += xde_types.xde_int.deserialize(src, ref interestpointNb, offset);

                        for (int i = 0; i < interestpointNb; i++)
                        {
                            int newguid = -1;
                            offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
                            if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
                            {
                                comp.interestPoints.Add(SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeAsbInterestPoint>());
                            }
                            else
                            {
                                UnityEngine.Debug.Log("There was a missing part reference when deserializing XdeAsbPlacing " + comp.name);
                                comp.interestPoints.Add(null);
                            }
                        }
                    }
                    break;
                // The plain robot step body is the coupling id and the mode, with no keypoint list
                // after them.
                case XdeAsbStepComponent.ROBOT:
                    {
                        XdeAsbRobotStep comp = step as XdeAsbRobotStep;

                        int newguid = -1;
                        offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
                        {
                            comp.robotCoupling = SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeCartesianPDcoupling>();
                        }
                        else
                        {
                            UnityEngine.Debug.Log("There was a missing coupling reference when deserializing XdeAsbRobotStep " + comp.name);
                        }

                        int mode = 0;
                        offset += xde_types.xde_int.deserialize(src, ref mode, offset);
                        // The mode integer is stored as robotMode, and the cast does not check its
                        // range.
                        comp.robotMode = (XdeAsbRobotStep.RobotMode)mode;
                    }
                    break;
                // Same move layout as V1: coupling, mode integer, then a new keypoint list.
                case XdeAsbStepComponent.ROBOTMOVE:
                    {
                        XdeAsbRobotMove comp = step as XdeAsbRobotMove;

                        int newguid = -1;
                        offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
                        {
                            comp.robotCoupling = SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeCartesianPDcoupling>();
                        }
                        else
                        {
                            UnityEngine.Debug.Log("There was a missing coupling reference when deserializing XdeAsbRobotMove " + comp.name);
                        }

                        int mode = 0;
                        offset += xde_types.xde_int.deserialize(src, ref mode, offset);

                        int keypointsNb = 0;
                        offset += xde_types.xde_int.deserialize(src, ref keypointsNb, offset);

                        comp.keypoints = new List<XdeAsbRobotKeypoint>();
                        for (int i = 0; i < keypointsNb; i++)
                        {
                            int newguid2 = -1;
                            offset += xde_types.xde_int.deserialize(src, ref newguid2, offset);
                            if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid2))
                            {
                                comp.keypoints.Add(SceneSerializer.oldUidToNewGO[newguid2].GetComponent<XdeAsbRobotKeypoint>());
                            }
                            else
                            {
                                comp.keypoints.Add(null);
                                UnityEngine.Debug.Log("There was a missing keypoint reference when deserializing XdeAsbRobotMove " + comp.name);
                            }
                        }
                    }
                    break;
                case XdeAsbStepComponent.TEMPO:
                    {
                        XdeAsbTempo pause = step as XdeAsbTempo;
                        offset += xde_types.xde_float.deserialize(src, ref pause.tempo, offset);
                    }
                    break;
                case XdeAsbStepComponent.MANAGEMENT:
                    {
                        XdeAsbActionStep sCtrl = step as XdeAsbActionStep;
                        int type2 = 0;
                        offset += xde_types.xde_int.deserialize(src, ref type2, offset);
                        sCtrl.type = (XdeAsbActionStep.XdeAsbActionType)type2;

                        int index = 0;
                        offset += xde_types.xde_int.deserialize(src, ref index, offset);

                        // The scenario is still resolved by its index among the scenarios under
                        // the root.
                        sCtrl.scenario = GetRelevantScenarios(sCtrl.gameObject.transform.root.gameObject)[index];
                    }
                    break;
            }

            step.updateEvent = new XdeAsbStep.StepEvent();

            return offset - initial_offset;
        }

        /// <summary>
        /// Same as V2, except that ENDLESS_PLACING now shares the placing case, so endless placing
        /// steps read the flags and both point lists.
        /// </summary>
        int DeserializeV3(byte[] src, XdeAsbStep step, int offset)
        {
            int initial_offset = offset;

			int dependencyNb = 0;
			offset += xde_types.xde_int.deserialize(src, ref dependencyNb, offset);

			for (int i = 0; i < dependencyNb; i++)
			{
				int newguid = -1;
				offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
				if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
				{
					step.dependencies.Add(SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeAsbStep>());
				}
				else
				{
					UnityEngine.Debug.Log("There was a missing step reference when deserializing XdeAsbStep " + step.name);
					step.dependencies.Add(null);
				}
			}

            // Workaround for bad designed dependencies
            int preceedingStepNb = 0;
            offset += xde_types.xde_int.deserialize(src, ref preceedingStepNb, offset);

            for (int i = 0; i < preceedingStepNb; i++)
            {
                int newguid = -1;
                offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
            }

            XdeAsbStepComponent type = SerializerV7.XdeAsbStepSerializer.GetId(step);
            switch (type)
            {
                // Both placing kinds read the same fields, in the same order as Serialize writes
                // them.
                case XdeAsbStepComponent.ENDLESS_PLACING:
                case XdeAsbStepComponent.PLACING:
                    {
                        XdeAsbPlacing comp = step as XdeAsbPlacing;
                        offset += xde_types.xde_bool.deserialize(src, ref comp.unweldParts, offset);
                        offset += xde_types.xde_bool.deserialize(src, ref comp.heldParts, offset);

                        int keypointsNb = 0;
                        offset += xde_types.xde_int.deserialize(src, ref keypointsNb, offset);

                        for (int i = 0; i < keypointsNb; i++)
                        {
                            int newguid = -1;
                            offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
                            if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
                            {
                                comp.keypoints.Add(SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeAsbKeypoint>());
                            }
                            else
                            {
                                UnityEngine.Debug.Log("There was a missing keypoint reference when deserializing XdeAsbPlacing " + comp.name);
                                comp.keypoints.Add(null);
                            }
                        }

                        int interestpointNb = 0;
                        offset += xde_types.xde_int.deserialize(src, ref interestpointNb, offset);

                        for (int i = 0; i < interestpointNb; i++)
                        {
                            int newguid = -1;
                            offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
                            if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
                            {
                                comp.interestPoints.Add(SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeAsbInterestPoint>());
                            }
                            else
                            {
                                UnityEngine.Debug.Log("There was a missing part reference when deserializing XdeAsbPlacing " + comp.name);
                                comp.interestPoints.Add(null);
                            }
                        }
                    }
                    break;
                case XdeAsbStepComponent.ROBOT:
                    {
                        XdeAsbRobotStep comp = step as XdeAsbRobotStep;

                        int newguid = -1;
                        offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
                        {
                            comp.robotCoupling = SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeCartesianPDcoupling>();
                        }
                        else
                        {
                            UnityEngine.Debug.Log("There was a missing coupling reference when deserializing XdeAsbRobotStep " + comp.name);
                        }

                        int mode = 0;
                        offset += xde_types.xde_int.deserialize(src, ref mode, offset);
                        comp.robotMode = (XdeAsbRobotStep.RobotMode)mode;
                    }
                    break;
                case XdeAsbStepComponent.ROBOTMOVE:
                    {
                        XdeAsbRobotMove comp = step as XdeAsbRobotMove;

                        int newguid = -1;
                        offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
                        {
                            comp.robotCoupling = SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeCartesianPDcoupling>();
                        }
                        else
                        {
                            UnityEngine.Debug.Log("There was a missing coupling reference when deserializing XdeAsbRobotMove " + comp.name);
                        }

                        int mode = 0;
                        offset += xde_types.xde_int.deserialize(src, ref mode, offset);

                        int keypointsNb = 0;
                        offset += xde_types.xde_int.deserialize(src, ref keypointsNb, offset);

                        comp.keypoints = new List<XdeAsbRobotKeypoint>();
                        for (int i = 0; i < keypointsNb; i++)
                        {
                            int newguid2 = -1;
                            offset += xde_types.xde_int.deserialize(src, ref newguid2, offset);
                            if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid2))
                            {
                                comp.keypoints.Add(SceneSerializer.oldUidToNewGO[newguid2].GetComponent<XdeAsbRobotKeypoint>());
                            }
                            else
                            {
                                comp.keypoints.Add(null);
                                UnityEngine.Debug.Log("There was a missing keypoint reference when deserializing XdeAsbRobotMove " + comp.name);
                            }
                        }
                    }
                    break;
                case XdeAsbStepComponent.TEMPO:
                    {
                        XdeAsbTempo pause = step as XdeAsbTempo;
                        offset += xde_types.xde_float.deserialize(src, ref pause.tempo, offset);
                    }
                    break;
                case XdeAsbStepComponent.MANAGEMENT:
                    {
                        XdeAsbActionStep sCtrl = step as XdeAsbActionStep;
                        int type2 = 0;
                        offset += xde_types.xde_int.deserialize(src, ref type2, offset);
                        sCtrl.type = (XdeAsbActionStep.XdeAsbActionType)type2;

                        int index = 0;
                        offset += xde_types.xde_int.deserialize(src, ref index, offset);

                        sCtrl.scenario = GetRelevantScenarios(sCtrl.gameObject.transform.root.gameObject)[index];
                    }
                    break;
            }

            step.updateEvent = new XdeAsbStep.StepEvent();

            return offset - initial_offset;
        }
        /// <summary>
        /// Reader for the layout Serialize writes today. It is static because it calls no instance
        /// member. It differs from V3 only in the MANAGEMENT case, which resolves the scenario by
        /// instance id instead of by list index.
        /// </summary>
        static int DeserializeV4(byte[] src, XdeAsbStep step, int offset)
        {
            int initial_offset = offset;

			int dependencyNb = 0;
			// Dependency count and ids, in the order Serialize writes them at the start of the
			// body.
			offset += xde_types.xde_int.deserialize(src, ref dependencyNb, offset);

			for (int i = 0; i < dependencyNb; i++)
			{
				int newguid = -1;
				offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
				if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
				{
					step.dependencies.Add(SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeAsbStep>());
				}
				else
				{
					UnityEngine.Debug.Log("There was a missing step reference when deserializing XdeAsbStep " + step.name);
					step.dependencies.Add(null);
				}
			}

            // Workaround for bad designed dependencies
            int preceedingStepNb = 0;
            // Newly written data has a count of 0 here, so the discard loop does not run. Nonzero
            // counts are still skipped id by id.
            offset += xde_types.xde_int.deserialize(src, ref preceedingStepNb, offset);

            for (int i = 0; i < preceedingStepNb; i++)
            {
                int newguid = -1;
                offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
            }

            XdeAsbStepComponent type = SerializerV7.XdeAsbStepSerializer.GetId(step);
            switch (type)
            {
                // Placing and endless placing share this body: flags, keypoints, then interest
                // points.
                case XdeAsbStepComponent.ENDLESS_PLACING:
                case XdeAsbStepComponent.PLACING:
                    {
                        XdeAsbPlacing comp = step as XdeAsbPlacing;
                        offset += xde_types.xde_bool.deserialize(src, ref comp.unweldParts, offset);
                        offset += xde_types.xde_bool.deserialize(src, ref comp.heldParts, offset);

                        int keypointsNb = 0;
                        offset += xde_types.xde_int.deserialize(src, ref keypointsNb, offset);

                        for (int i = 0; i < keypointsNb; i++)
                        {
                            int newguid = -1;
                            offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
                            if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
                            {
                                comp.keypoints.Add(SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeAsbKeypoint>());
                            }
                            else
                            {
                                UnityEngine.Debug.Log("There was a missing keypoint reference when deserializing XdeAsbPlacing " + comp.name);
                                comp.keypoints.Add(null);
                            }
                        }

                        int interestpointNb = 0;
                        offset += xde_types.xde_int.deserialize(src, ref interestpointNb, offset);

                        for (int i = 0; i < interestpointNb; i++)
                        {
                            int newguid = -1;
                            offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
                            if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
                            {
                                comp.interestPoints.Add(SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeAsbInterestPoint>());
                            }
                            else
                            {
                                UnityEngine.Debug.Log("There was a missing part reference when deserializing XdeAsbPlacing " + comp.name);
                                comp.interestPoints.Add(null);
                            }
                        }
                    }
                    break;
                // A plain robot step reads its coupling id, which may be the -1 placeholder, and
                // then its mode, which is stored as robotMode.
                case XdeAsbStepComponent.ROBOT:
                    {
                        XdeAsbRobotStep comp = step as XdeAsbRobotStep;

                        int newguid = -1;
                        offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
                        {
                            comp.robotCoupling = SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeCartesianPDcoupling>();
                        }
                        else
                        {
                            UnityEngine.Debug.Log("There was a missing coupling reference when deserializing XdeAsbRobotStep " + comp.name);
                        }

                        int mode = 0;
                        offset += xde_types.xde_int.deserialize(src, ref mode, offset);
                        comp.robotMode = (XdeAsbRobotStep.RobotMode)mode;
                    }
                    break;
                // A move reads coupling, mode and keypoints, mirroring the ROBOTMOVE branch of
                // Serialize.
                case XdeAsbStepComponent.ROBOTMOVE:
                    {
                        XdeAsbRobotMove comp = step as XdeAsbRobotMove;

                        int newguid = -1;
                        offset += xde_types.xde_int.deserialize(src, ref newguid, offset);
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid))
                        {
                            comp.robotCoupling = SceneSerializer.oldUidToNewGO[newguid].GetComponent<XdeCartesianPDcoupling>();
                        }
                        else
                        {
                            UnityEngine.Debug.Log("There was a missing coupling reference when deserializing XdeAsbRobotMove " + comp.name);
                        }

                        int mode = 0;
                        // Consumes the mode integer written after the coupling, keeping the offset
                        // aligned for the keypoint count.
                        offset += xde_types.xde_int.deserialize(src, ref mode, offset);

                        int keypointsNb = 0;
                        offset += xde_types.xde_int.deserialize(src, ref keypointsNb, offset);

                        comp.keypoints = new List<XdeAsbRobotKeypoint>();
                        for (int i = 0; i < keypointsNb; i++)
                        {
                            int newguid2 = -1;
                            offset += xde_types.xde_int.deserialize(src, ref newguid2, offset);
                            if (SceneSerializer.oldUidToNewGO.ContainsKey(newguid2))
                            {
                                comp.keypoints.Add(SceneSerializer.oldUidToNewGO[newguid2].GetComponent<XdeAsbRobotKeypoint>());
                            }
                            else
                            {
                                comp.keypoints.Add(null);
                                UnityEngine.Debug.Log("There was a missing keypoint reference when deserializing XdeAsbRobotMove " + comp.name);
                            }
                        }
                    }
                    break;
                // Reads the tempo float, the only field written for a pause.
                case XdeAsbStepComponent.TEMPO:
                    {
                        XdeAsbTempo pause = step as XdeAsbTempo;
                        offset += xde_types.xde_float.deserialize(src, ref pause.tempo, offset);
                    }
                    break;
                // Reads the type integer, then the scenario instance id. The -1 that Serialize
                // writes for no scenario is looked up like any other id. When an id has no entry
                // in the map, the scenario field keeps its value and a message is logged.
                case XdeAsbStepComponent.MANAGEMENT:
					{
						XdeAsbActionStep comp = step as XdeAsbActionStep;
						int type2 = 0;
						offset += xde_types.xde_int.deserialize(src, ref type2, offset);
						comp.type = (XdeAsbActionStep.XdeAsbActionType)type2;
						int newGuid = 0;
						offset += xde_types.xde_int.deserialize(src, ref newGuid, offset);
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(newGuid))
                        {
                            // GetComponent yields null if the mapped GameObject carries no
                            // XdeAsbScenario.
                            comp.scenario = SceneSerializer.oldUidToNewGO[newGuid].GetComponent<XdeAsbScenario>();
                        }
                        else
                        {
                            UnityEngine.Debug.Log("There was a missing scenario reference when deserializing ScenarioManagementStep " + comp.name);
                        }
					}
                    break;
            }

            // A new StepEvent is set here as in the older readers, so every version leaves the
            // step with its own event object.
            step.updateEvent = new XdeAsbStep.StepEvent();

            return offset - initial_offset;
        }
    }
}
