/*
 * Writes and reads assembly-scenario components. XdeAsbStepSerializer covers three step kinds that
 * share one record shape: a type tag, written by SerializeType and read by Create to add the right
 * component, then a version int and kind-specific fields, which Deserialize reads into that
 * component. References to other objects are stored as GetInstanceID values when saving and
 * resolved on load through SceneSerializer.oldUidToNewGO, so the referenced objects must already
 * be recreated and registered when Deserialize runs. XdeAsbScenarioSerializer stores scenario
 * flags and, in older files, groups of step ids, from which it rebuilds the step list and the
 * dependencies between consecutive groups.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Events;
using RalmeTor.Core;
using RalmeTor.Assembly;
using xde_types;

namespace RalmeTor.Studio.SerializerV6 { 

    public class XdeAsbStepSerializer : SerializerV8.ComponentSerializer<XdeAsbStep>
    {
        /// <summary>
        /// Tag for the step kind. Each member's int value is what SerializeType writes, so
        /// reordering the members changes the meaning of saved files. MAX has no component type.
        /// </summary>
        enum XdeAsbStepComponent
        {
            PLACING,
            ROBOTMOVE,
            TEMPO,
            MAX
        }

        /// <summary>
        /// Layout version written into every step record; Deserialize accepts only 0.
        /// </summary>
        static int version = 0;

        /// <summary>
        /// Returns null for MAX or for any value outside the three kinds, such as a corrupt tag.
        /// </summary>
        static Type GetType(XdeAsbStepComponent comp)
        {
            switch (comp)
            {
                case XdeAsbStepComponent.PLACING: return typeof(XdeAsbPlacing);
                case XdeAsbStepComponent.ROBOTMOVE: return typeof(XdeAsbRobotMove);
                case XdeAsbStepComponent.TEMPO: return typeof(XdeAsbTempo);
                default: return null;
            }
        }

        /// <summary>
        /// Uses Unity's object-to-bool conversion, so a failed as cast tests false; a step of none
        /// of the three kinds is tagged as PLACING.
        /// </summary>
        static XdeAsbStepComponent GetId(XdeAsbStep step)
        {
            if (step as XdeAsbPlacing) return XdeAsbStepComponent.PLACING;
            else if (step as XdeAsbRobotMove) return XdeAsbStepComponent.ROBOTMOVE;
            else if (step as XdeAsbTempo) return XdeAsbStepComponent.TEMPO;
            else return XdeAsbStepComponent.PLACING;
        }

        public static int SizeType(XdeAsbStep step)
        {
            int size = 0;
            int type = (int)GetId(step);
            size += xde_int.size(ref type);
            return size;
        }

        public static int SerializeType(byte[] dest, XdeAsbStep step, int offset)
        {
            int offsetEnd = offset;

            offset += xde_int.serialize(dest, (int)GetId(step), offset);

            return offset - offsetEnd;
        }

        /// <summary>
        /// Reads the tag written by SerializeType and adds that step component only if the object
        /// lacks one, so repeated loads do not duplicate it; the step's fields are read separately
        /// by Deserialize.
        /// </summary>
        public override int Create(byte[] src, GameObject go, int offset)
        {
            int offsetEnd = offset;
            int type = -1;

            offset += xde_int.deserialize(src, ref type, offset);

            if (go.GetComponent(GetType((XdeAsbStepComponent)type)) == null)
            {
                go.AddComponent(GetType((XdeAsbStepComponent)type));
            }
            
            return offset - offsetEnd;
        }

        /// <summary>
        /// Must add the same fields in the same order as Serialize, because the two together fix
        /// the record length.
        /// </summary>
        public override int Size(XdeAsbStep step)
        {
            int size = 0;

            size += xde_int.size(ref version); // XdeAsbStep version

            XdeAsbStepComponent type = GetId(step);

            switch (type)
            {
                case XdeAsbStepComponent.PLACING: //XdeAsbPlacing
                    var placing = step as XdeAsbPlacing;
                    size += xde_bool.size(ref placing.unweldParts);
                    size += xde_bool.size(ref placing.heldParts);
                    int placings = placing.keypoints.Count;
                    size += xde_int.size(ref placings);
                    for (int i = 0; i < placings; i++)
                    {
                        // A null keypoint is counted as the -1 id that Serialize writes for it.
                        int uid = (placing.keypoints[i] != null ? placing.keypoints[i].gameObject.GetInstanceID() : -1);
                        size += xde_int.size(ref uid);
                    }
                    int parts = placing.interestPoints.Count;
                    size += xde_int.size(ref parts);
                    for (int i = 0; i < parts; i++)
                    {
                        int uid = (placing.interestPoints[i] != null ? placing.interestPoints[i].gameObject.GetInstanceID() : -1);
                        size += xde_int.size(ref uid);
                    }

                    break;
                case XdeAsbStepComponent.ROBOTMOVE: //XdeAsbRobotMove
                    var move = step as XdeAsbRobotMove;
                    int coupling = -1;
                    if (move.robotCoupling)
                    {
                        //uids of other objects
                        coupling = move.robotCoupling.gameObject.GetInstanceID();
                    }
                    size += xde_int.size(ref coupling);
                    // Accounts for the constant 0 int that Serialize writes after the coupling id.
                    int c = 0;
                    size += xde_int.size(ref c);
                    int keypoints = move.keypoints.Count;
                    size += xde_int.size(ref keypoints);
                    for (int i = 0; i < keypoints; i++)
                    {
                        int uid = move.keypoints[i].gameObject.GetInstanceID();
                        size += xde_int.size(ref uid);
                    }
                    break;
                case XdeAsbStepComponent.TEMPO: //XdeAsbTempo
                    var tempo = step as XdeAsbTempo;
                    size += xde_float.size(ref tempo.tempo);
                    break;
                default: break;
            }

            return size;
        }

        public override int Serialize(byte[] dest, XdeAsbStep step, int offset)
        {
            int offsetEnd = offset;

            offset += xde_int.serialize(dest, version, offset); //serializerV6 step version

            XdeAsbStepComponent type = GetId(step);

            switch (type)
            {
                case XdeAsbStepComponent.PLACING: //XdeAsbPlacing
                    var placing = step as XdeAsbPlacing;
                    offset += xde_bool.serialize(dest, placing.unweldParts, offset);
                    offset += xde_bool.serialize(dest, placing.heldParts, offset);
                    int placings = placing.keypoints.Count;
                    offset += xde_int.serialize(dest, placings, offset);
                    for (int i = 0; i < placings; i++)
                    {
                        // -1 stands for a null keypoint. On load, an id with no map entry becomes
                        // a null list entry, which keeps list positions.
                        offset += xde_int.serialize(dest, (placing.keypoints[i] != null ? placing.keypoints[i].gameObject.GetInstanceID() : -1), offset);
                    }
                    int parts = placing.interestPoints.Count;
                    offset += xde_int.serialize(dest, parts, offset);
                    for (int i = 0; i < parts; i++)
                    {
                        offset += xde_int.serialize(dest, (placing.interestPoints[i] != null ? placing.interestPoints[i].gameObject.GetInstanceID() : -1), offset);
                    }
                    
                    break;
                case XdeAsbStepComponent.ROBOTMOVE: //XdeAsbRobotMove
                    var move = step as XdeAsbRobotMove;
                    // A missing coupling is written as -1.
                    if (move.robotCoupling)
                    {
                        //uids of other objects
                        offset += xde_int.serialize(dest, move.robotCoupling.gameObject.GetInstanceID(), offset);
                    }
                    else
                    {
                        offset += xde_int.serialize(dest, -1, offset);
                    }
                    // Always 0; the reader reads it into a local and does not use it.
                    offset += xde_int.serialize(dest, 0, offset);
                    int keypoints = move.keypoints.Count;
                    offset += xde_int.serialize(dest, keypoints, offset);
                    for (int i = 0; i < keypoints; i++)
                    {
                        offset += xde_int.serialize(dest, move.keypoints[i].gameObject.GetInstanceID(), offset);
                    }
                    break;
                case XdeAsbStepComponent.TEMPO: //XdeAsbTempo
                    var tempo = step as XdeAsbTempo;
                    offset += xde_float.serialize(dest, tempo.tempo, offset);
                    break;
                default: break;
            }

            return offset - offsetEnd;
        }

        public override int Deserialize(byte[] src, XdeAsbStep step, int offset)
        {
            int offsetEnd = offset;

            // Shadows the static field; this holds the version stored in the file.
            int version = 0;

            offset += xde_int.deserialize(src, ref version, offset); //serializerV6 step version

            if (version == 0)
            {
                offset += DeserializeV60(src, step, offset);
            }
            else
            {
                // For an unsupported version only the version int is consumed, so the step body's
                // bytes are not skipped.
                Debug.LogError("Deserialize XdeAsbStep : version " + version + " not supported");
            }
            return offset - offsetEnd;
        }

        /// <summary>
        /// The fields read are chosen by the kind of the component already on the object, not by a
        /// tag in this record, so that component must match the one Create added.
        /// </summary>
        static int DeserializeV60(byte[] src, XdeAsbStep step, int offset)
        {
            int offsetEnd = offset;
            
            XdeAsbStepComponent type = GetId(step);

            switch (type)
            {
                case XdeAsbStepComponent.PLACING: //XdeAsbPlacing
                    var placing = step as XdeAsbPlacing;
                    // The placing lists are appended to, not cleared, so entries already present
                    // stay ahead of the loaded ones.
                    offset += xde_bool.deserialize(src, ref placing.unweldParts, offset);
                    offset += xde_bool.deserialize(src, ref placing.heldParts, offset);
                    int placings = 0;
                    offset += xde_int.deserialize(src, ref placings, offset);
                    for (int i = 0; i < placings; i++)
                    {
                        int uid = -1;
                        offset += xde_int.deserialize(src, ref uid, offset);

                        if (SceneSerializer.oldUidToNewGO.ContainsKey(uid))
                            placing.keypoints.Add(SceneSerializer.oldUidToNewGO[uid].GetComponent<XdeAsbKeypoint>());
                        else
                        {
                            Debug.Log("There was a missing keypoint reference when deserializing XdeAsbPlacing " + placing.name);
                            placing.keypoints.Add(null);
                        }
                    }
                    int parts = 0;
                    offset += xde_int.deserialize(src, ref parts, offset);
                    for (int i = 0; i < parts; i++)
                    {
                        int uid = -1;
                        offset += xde_int.deserialize(src, ref uid, offset);

                        if (SceneSerializer.oldUidToNewGO.ContainsKey(uid))
                            placing.interestPoints.Add(SceneSerializer.oldUidToNewGO[uid].GetComponent<XdeAsbPart>());
                        else
                        {
                            Debug.Log("There was a missing part reference when deserializing XdeAsbPlacing " + placing.name);
                            placing.interestPoints.Add(null);
                        }
                    }
                    
                    break;
                case XdeAsbStepComponent.ROBOTMOVE: //XdeAsbRobotMove
                    var move = step as XdeAsbRobotMove;
                    int coupling = -1;
                    offset += xde_int.deserialize(src, ref coupling, offset);

                    // If the id is unknown, robotCoupling keeps whatever value it already had.
                    if (SceneSerializer.oldUidToNewGO.ContainsKey(coupling))
                        move.robotCoupling = SceneSerializer.oldUidToNewGO[coupling].GetComponent<XdeCartesianPDcoupling>();
                    else
                    {
                        Debug.Log("There was a missing coupling reference when deserializing XdeAsbRobotMove " + move.name);
                    }

                    int c = 0;
                    offset += xde_int.deserialize(src, ref c, offset);
                    int ckeypoints = 0;
                    offset += xde_int.deserialize(src, ref ckeypoints, offset);

                    // Unlike the placing lists, the robot keypoint list is replaced.
                    move.keypoints = new List<XdeAsbRobotKeypoint>();
                    for (int i = 0; i < ckeypoints; i++)
                    {
                        int uid = -1;
                        offset += xde_int.deserialize(src, ref uid, offset);

                        if (SceneSerializer.oldUidToNewGO.ContainsKey(uid))
                            move.keypoints.Add(SceneSerializer.oldUidToNewGO[uid].GetComponent<XdeAsbRobotKeypoint>());
                        else
                        {
                            move.keypoints.Add(null);
                            Debug.Log("There was a missing keypoint reference when deserializing XdeAsbRobotMove " + move.name);
                        }
                    }
                    break;
                case XdeAsbStepComponent.TEMPO: //XdeAsbTempo
                    var tempo = step as XdeAsbTempo;
                    offset += xde_float.deserialize(src, ref tempo.tempo, offset);
                    break;
                default: break;
            }

            // Every call assigns a fresh StepEvent, whatever the step kind, so any listeners on
            // the old one are dropped.
            step.updateEvent = new XdeAsbStep.StepEvent();

            return offset - offsetEnd;
        }
    }

    /// <summary>
    /// The writer produces version 1, which is the setStepsFromHierarchy bool, a step group count
    /// of zero and the loop bool, matching the layout the readers below expect.
    /// </summary>
    public class XdeAsbScenarioSerializer : SerializerV8.ComponentSerializer<XdeAsbScenario>
    {
        /// <summary>
        /// Layout version written on save; Deserialize reads versions 0 and 1.
        /// </summary>
        static int version = 1;

        public override int Size(XdeAsbScenario scenario)
        {
            int size = 0;

            size += xde_int.size(ref version); // XdeAsbScenario version
            size += xde_bool.size(ref scenario.setStepsFromHierarchy);
            // Counts a group count of zero, matching the constant that Serialize writes.
            int groups = 0;
            size += xde_int.size(ref groups);
            size += xde_bool.size(ref scenario.loop);
            return size;
        }

        public override int Serialize(byte[] dest, XdeAsbScenario scenario, int offset)
        {
            int offsetEnd = offset;

            offset += xde_int.serialize(dest, version, offset); // XdeAsbScenario version
            offset += xde_bool.serialize(dest, scenario.setStepsFromHierarchy, offset);
            offset += xde_int.serialize(dest, 0, offset);
            offset += xde_bool.serialize(dest, scenario.loop, offset);
            
            return offset - offsetEnd;
        }
        
        /// <summary>
        /// Adds the display components for a scenario object. The guiding line and the target use
        /// the colour (0x00, 0x80, 0xE6)/255, about (0, 0.50, 0.90), with the target at alpha 0.4,
        /// and the outline is red. These components are added without checking for existing ones,
        /// so each call adds another set.
        /// </summary>
        public override int Create(byte[] src, GameObject value, int offset)
        {
            XdeAsbGuidingLine gl = value.AddComponent<XdeAsbGuidingLine>();
            gl.color = new Color((float)0x00 / 255.0f, (float)0x80 / 255.0f, (float)0xE6 / 255.0f);

            XdeAsbTarget ata = value.AddComponent<XdeAsbTarget>();
            ata.durationMin = 0.0f;
            value.GetComponent<XdeAsbTarget>().color = new Color((float)0x00 / 255.0f, (float)0x80 / 255.0f, (float)0xE6 / 255.0f, 0.4f);

            XdeAsbOutline xb = value.AddComponent<XdeAsbOutline>();
            xb.LineColor = new Color((float)0xFF / 255.0f, (float)0x00 / 255.0f, (float)0x00 / 255.0f);
            XdeAsbOutlineGrab og = value.AddComponent<XdeAsbOutlineGrab>();

            // The byte count from base.Create is ignored and 0 is returned, so the caller's offset
            // does not advance here.
            base.Create(src, value, offset);

            return 0;
        }

        public override int Deserialize(byte[] src, XdeAsbScenario scenario, int offset)
        {
            int offsetEnd = offset;

            int version = 0;

            offset += xde_int.deserialize(src, ref version, offset); // XdeAsbScenario version

            // Version 0 records have no trailing loop bool; version 1 records do.
            if (version == 0)
            {
                offset += DeserializeV60(src, scenario, offset);
            }
            else if (version == 1)
            {
                offset += DeserializeV61(src, scenario, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize XdeAsbScenario : version " + version + " not supported");
            }

            return offset - offsetEnd;
        }

        /// <summary>
        /// Reads the setStepsFromHierarchy flag, then setLength groups, each holding a name that is
        /// read and discarded and a list of step ids.
        /// </summary>
        static int DeserializeV60(byte[] src, XdeAsbScenario scenario, int offset)
        {
            int offsetEnd = offset;

            offset += xde_bool.deserialize(src, ref scenario.setStepsFromHierarchy, offset);

            int setLength = 0;
            offset += xde_int.deserialize(src, ref setLength, offset);

            List<List<XdeAsbStep>> stepsGroups = new List<List<XdeAsbStep>>();

            for (int i = 0; i < setLength; i++)
            {
                List<XdeAsbStep> stepsGroup = new List<XdeAsbStep>();

                string groupName = "";
                offset += xde_string.deserialize(src, ref groupName, offset);

                int setLength2 = 0;
                offset += xde_int.deserialize(src, ref setLength2, offset);

                for (int j = 0; j < setLength2; j++)
                {
                    int uid = -1;
                    offset += xde_int.deserialize(src, ref uid, offset);

                    if (SceneSerializer.oldUidToNewGO.ContainsKey(uid))
                        stepsGroup.Add(SceneSerializer.oldUidToNewGO[uid].GetComponent<XdeAsbStep>());
                    else
                    {
                        Debug.Log("There was a missing step reference when deserializing XdeAsbScenario " + scenario.name);
                        stepsGroup.Add(null);
                    }
                    // Each step in group i depends on every entry of group i-1, null entries
                    // included; for groups [A, B] and [C], C.dependencies gains A and B.
                    if (i > 0 && stepsGroup[j] != null)
                    {
                        for (int k = 0; k < stepsGroups[i-1].Count; k++)
                        {
                            stepsGroup[j].dependencies.Add(stepsGroups[i-1][k]);
                        }
                    }
                }

                stepsGroups.Add(stepsGroup);
                // Steps are appended to scenario.steps group by group, which flattens the groups
                // in file order with null entries kept.
                for (int j = 0; j < stepsGroup.Count; j++)
                {
                    scenario.steps.Add(stepsGroup[j]);
                }
            }

            return offset - offsetEnd;
        }

        /// <summary>
        /// Same layout as version 0 plus a trailing loop bool. With zero groups, as this serializer
        /// writes, it reads only the flag, the count and loop.
        /// </summary>
        static int DeserializeV61(byte[] src, XdeAsbScenario scenario, int offset)
        {
            int offsetEnd = offset;

            offset += xde_bool.deserialize(src, ref scenario.setStepsFromHierarchy, offset);

            int setLength = 0;
            offset += xde_int.deserialize(src, ref setLength, offset);

            List<List<XdeAsbStep>> stepsGroups = new List<List<XdeAsbStep>>();

            for (int i = 0; i < setLength; i++)
            {
                List<XdeAsbStep> stepsGroup = new List<XdeAsbStep>();

                string groupName = "";
                offset += xde_string.deserialize(src, ref groupName, offset);

                int setLength2 = 0;
                offset += xde_int.deserialize(src, ref setLength2, offset);

                for (int j = 0; j < setLength2; j++)
                {
                    int uid = -1;
                    offset += xde_int.deserialize(src, ref uid, offset);

                    if (SceneSerializer.oldUidToNewGO.ContainsKey(uid))
                        stepsGroup.Add(SceneSerializer.oldUidToNewGO[uid].GetComponent<XdeAsbStep>());
                    else
                    {
                        Debug.Log("There was a missing step reference when deserializing XdeAsbScenario " + scenario.name);
                        stepsGroup.Add(null);
                    }
                    if (i > 0 && stepsGroup[j] != null)
                    {
                        for (int k = 0; k < stepsGroups[i - 1].Count; k++)
                        {
                            stepsGroup[j].dependencies.Add(stepsGroups[i - 1][k]);
                        }
                    }
                }

                stepsGroups.Add(stepsGroup);
                for (int j = 0; j < stepsGroup.Count; j++)
                {
                    scenario.steps.Add(stepsGroup[j]);
                }
            }

            // Read only after all groups, matching the order in which Serialize writes it.
            offset += xde_bool.deserialize(src, ref scenario.loop, offset);

            return offset - offsetEnd;
        }
    }
}
