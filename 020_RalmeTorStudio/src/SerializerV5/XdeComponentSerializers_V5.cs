/*
 * Serializers that turn several scene components into a flat byte layout and back. For each one,
 * Size must count exactly the bytes Serialize writes. Create, where it is overridden, adds the
 * component to a GameObject before Deserialize fills it. References to other objects are stored as
 * the instance id of their GameObject and resolved on load through SceneSerializer.oldUidToNewGO;
 * an id with no entry is logged and left unset or stored as null. The keypoint and step
 * serializers write a separate leading subtype id, which their Create reads so that it can add the
 * matching subclass. The scenario serializer turns consecutive rows of steps into dependencies.
 */
using System;
using BulletXde;
using UnityEngine;
using System.Collections.Generic;
using RalmeTor.Core;
using RalmeTor.Core.Collision;
using RalmeTor.Core.Electrics.Sensors;
using RalmeTor.Core.Monitoring;
using RalmeTor.Studio.SerializerV8;
using Random = System.Random;
using RalmeTor.UI;
using RalmeTor.Core.Plot;

using RalmeTor.Core.Mechanics;
using RalmeTor.Core.Mechanics.Conveyor;
using RalmeTor.Core.Mechanics.Exploding;
using RalmeTor.Core.Mechanics.Hybrid;
using RalmeTor.Core.Mechanics.Pickpose;
using RalmeTor.Core.Mechanics.Radar;
using xde_types;
using xde_types.core;

using RalmeTor.Studio.Serializer.assembly;
using RalmeTor.Studio.SerializerV4;
using RalmeTor.Studio.SerializerV6b;
using RalmeTor.Studio.SerializerV7b;
using RalmeTor.Assembly;
using RalmeTor.Core.Mechanics.Generator;
using Object = UnityEngine.Object;

namespace RalmeTor.Studio.SerializerV5
{
    /// <summary>
    /// Layout: the instance id of the target joint's GameObject, followed by a bool that is always
    /// written as false.
    /// </summary>
    public class XdeMappedJointMonitorSerializer : ComponentSerializer<XdeMappedJointMonitor>
    {
        public override int Size(XdeMappedJointMonitor mapped_monitor)
        {
            int size = 0;
            // Requires targetJoint to be set, because its GameObject's instance id is the stored
            // reference.
            int targetId = mapped_monitor.targetJoint.gameObject.GetInstanceID();
            size += xde_int.size(ref targetId);
            bool value = false;
            // Counts a bool only to match the placeholder that Serialize writes.
            size += xde_bool.size(ref value);

            return size;
        }

        public override int Serialize(byte[] dest, XdeMappedJointMonitor mapped_monitor, int offset)
        {
            int start = offset;

            offset += xde_int.serialize(dest, mapped_monitor.targetJoint.gameObject.GetInstanceID(), offset);
            offset += xde_bool.serialize(dest, false, offset);

            return offset - start;
        }
        
        /// <summary>
        /// Reads one int and then one bool, the placeholder bool Serialize writes as false; the
        /// bool is read only to move the offset past it.
        /// </summary>
        public override int Deserialize(byte[] src, XdeMappedJointMonitor mapped_monitor, int offset)
        {
            int start = offset;
            int targetId = 0;
            offset += xde_int.deserialize(src, ref targetId, offset);
            // If the id has no entry, targetJoint keeps whatever value it had before.
            if (SceneSerializer.oldUidToNewGO.ContainsKey(targetId))
            {
                mapped_monitor.targetJoint = SceneSerializer.oldUidToNewGO[targetId].GetComponent<XdeMappedJoint>();
            }
            else
            {
                Debug.Log("There was a missing target reference when deserializing XdeMappedJointMonitor " + mapped_monitor.name);
            }
            
            bool value = false;
            offset += xde_bool.deserialize(src, ref value, offset);

            return offset - start;
        }
    }
    
    /// <summary>
    /// Only rules[0] is stored. The layout is the group count, then each group name, then
    /// count×count pairs of (mode int, bool) in row-major order; for example, 3 groups give 9 pairs
    /// after the 3 names.
    /// </summary>
    public class XdeAdditionalRulesSerializer : ComponentSerializer<XdeAdditionalRules>
    {
        public override int Size(XdeAdditionalRules ruleSet)
        {
            int size = 0;

            // Requires rules to hold at least one rule; any rules after the first are ignored.
            int groupCount = ruleSet.rules[0].groups.Count;
            size += xde_int.size(ref groupCount);
            for (int i = 0; i < groupCount; ++i)
            {
                string tag = ruleSet.rules[0].groups[i].name;
                size += xde_string.size(ref tag);
            }
            
            for (int i = 0; i < groupCount; i++)
            {
                for (int j = 0; j < groupCount; j++)
                {
                    int mode = (int)ruleSet.rules[0].GetInfo(i, j).mode;
                    size += xde_int.size(ref mode);
                    // The bool does not depend on the data, because Serialize always writes true
                    // for it.
                    bool collide = true;
                    size += xde_bool.size(ref collide);
                }
            }

            return size;
        }

        public override int Serialize(byte[] dest, XdeAdditionalRules ruleSet, int offset)
        {
            int start = offset;

            int groupCount = ruleSet.rules[0].groups.Count;
            offset += xde_int.serialize(dest, groupCount, offset);
            for (int i = 0; i < groupCount; ++i)
            {
                offset += xde_string.serialize(dest, ruleSet.rules[0].groups[i].name, offset);
            }

            for (int i = 0; i < groupCount; i++)
            {
                for (int j = 0; j < groupCount; j++)
                {
                    // Pair (i, j) is the info between group i and group j; the order of i then j
                    // must match the read loop in Deserialize.
                    var info = ruleSet.rules[0].GetInfo(i, j);
                    offset += xde_int.serialize(dest, (int)info.mode, offset);
                    offset += xde_bool.serialize(dest, true, offset);
                }
            }

            return offset - start;
        }

        /// <summary>
        /// Calls base.Create first, then replaces every rule with one fresh rule that has no groups
        /// and no infos. This lets Deserialize index rules[0] and append to it. Returns 0 because
        /// no bytes are read here.
        /// </summary>
        public override int Create(byte[] src, GameObject value, int offset)
        {
            base.Create(src, value, offset);
            
            XdeAdditionalRules ruleSet = value.GetComponent<XdeAdditionalRules>();
            ruleSet.rules.Clear();
            
            XdeCollisionRule rule = ScriptableObject.CreateInstance<XdeCollisionRule>();
            rule.name = ruleSet.name + " rule";
            ruleSet.rules.Add(rule);
            rule.groups.Clear();
            rule.infos.Clear();
            
            return 0;
        }

        public override int Deserialize(byte[] src, XdeAdditionalRules ruleSet, int offset)
        {
            int start = offset;
            
            int groupCount = 0;
            offset += xde_int.deserialize(src, ref groupCount, offset);
            for (int i = 0; i < groupCount; ++i)
            {
                string tag = "";
                offset += xde_string.deserialize(src, ref tag, offset);          

                // Groups that already exist at index i are renamed in place, and new ones are
                // created only beyond that count. After this class's Create, the rule starts
                // empty, so every group is created new.
                if (i < ruleSet.rules[0].groups.Count)
                {
                    ruleSet.rules[0].groups[i].name = tag;
                }
                else
                {
                    XdeCollisionGroup group = ScriptableObject.CreateInstance<XdeCollisionGroup>();
                    group.name = tag;
                    ruleSet.rules[0].groups.Add(group);
                }
            }
            

            // The groups must all exist before this loop, because each info refers to groups[i]
            // and groups[j] by index.
            for (int i = 0; i < groupCount; i++)
            {
                for (int j = 0; j < groupCount; j++)
                {
                    int mode = 0;
                    bool collide = false;
                    offset += xde_int.deserialize(src, ref mode, offset);
                    offset += xde_bool.deserialize(src, ref collide, offset);

                    // Each pair adds a new info. The infos were cleared in Create, so the list
                    // holds count² entries before CleanUp runs.
                    CGInfo newInfo = new CGInfo();
                    newInfo.mode = (collision_mode) mode;
                    newInfo.groupA = ruleSet.rules[0].groups[i];
                    newInfo.groupB = ruleSet.rules[0].groups[j];
                    ruleSet.rules[0].infos.Add(newInfo);
                }
            }
            
            ruleSet.rules[0].CleanUp(false);
            if (Application.isPlaying)
            {
                ruleSet.IntegrateToRuleSet();
            }
            return offset - start;
        }
    }

    /// <summary>
    /// A part carries no data of its own: Size, Serialize and Deserialize all use 0 bytes, and
    /// Create only makes sure the component exists.
    /// </summary>
    public class XdeAsbPartSerializer : ComponentSerializer<XdeAsbPart>
    {
        public override int Size(XdeAsbPart comp)
        {
            return 0;
        }

        public override int Serialize(byte[] dest, XdeAsbPart comp, int offset)
        {
            return 0;
        }

        public override int Create(byte[] src, GameObject value, int offset)
        {
            //Add Asb Part behavior
            if (value.GetComponent<XdeAsbPart>() == null)
            {
                // The added part starts disabled; a part that is already present is left as it is.
                value.AddComponent<XdeAsbPart>().enabled = false;
            }
            return 0;
        }
        
        public override int Deserialize(byte[] src, XdeAsbPart value, int offset)
        {
            return 0;
        }
    }

    public class XdeAsbKeypointSerializer : ComponentSerializer<XdeAsbKeypoint>
    {
        /// <summary>
        /// Subtype ids written to the stream. MAX is never returned by GetId, and GetType maps it,
        /// or any unknown value, to null.
        /// </summary>
        private enum XdeAsbKeypointComponent
        {
            BASIC,
            ROBOT,
            MAX
        }
        
        static Type GetType(XdeAsbKeypointComponent comp)
        {
            switch (comp)
            {
                case XdeAsbKeypointComponent.BASIC: return typeof(XdeAsbKeypoint);
                case XdeAsbKeypointComponent.ROBOT: return typeof(XdeAsbRobotKeypoint);
            }

            return null;
        }

        static XdeAsbKeypointComponent GetId(XdeAsbKeypoint keypoint)
        {
            // The `as` cast gives null for a basic keypoint, and Unity's object-to-bool conversion
            // turns that null into false.
            if (keypoint as XdeAsbRobotKeypoint)
                return XdeAsbKeypointComponent.ROBOT;
            return XdeAsbKeypointComponent.BASIC;
        }
        
        /// <summary>
        /// Counts the subtype id that SerializeType writes ahead of the keypoint data, which Create
        /// later reads back.
        /// </summary>
        public static int SizeType(XdeAsbKeypoint keypoint)
        {
            int size = 0;

            int type = (int)GetId(keypoint);
            size += xde_int.size(ref type);

            return size;
        }

        public static int SerializeType(byte[] dest, XdeAsbKeypoint keypoint, int offset)
        {
            int start = offset;
            
            offset += xde_int.serialize(dest, (int)GetId(keypoint), offset);

            return offset - start;
        }
        
        /// <summary>
        /// Reads the subtype id and adds that component type only if the GameObject lacks it.
        /// Returns the bytes of that one int, leaving the offset at the start of the data
        /// Deserialize reads.
        /// </summary>
        public override int Create(byte[] src, GameObject go, int offset)
        {
            int start = offset;

            int typeValue = -1;
            offset += xde_int.deserialize(src, ref typeValue, offset);
            if (go.GetComponent(GetType((XdeAsbKeypointComponent)typeValue)) == null)
            {
                go.AddComponent(GetType((XdeAsbKeypointComponent)typeValue));
            }

            return offset - start;
        }

        public override int Size(XdeAsbKeypoint keypoint)
        {
            int size = 0;

            // -1 stands for "no parent", and Deserialize checks for this value.
            int parentUID = -1;
            if (keypoint.parent)
            {
                parentUID = keypoint.parent.gameObject.GetInstanceID();
            }

            size += xde_int.size(ref parentUID);

            int mainAxis = (int)keypoint.mainAxis;
            int secondary = 0; // ! Legacy support only.
            size += xde_int.size(ref mainAxis);
            size += xde_int.size(ref secondary); // ! Legacy support only.

            size += xde_float.size(ref keypoint.distanceTolerance);
            size += xde_float.size(ref keypoint.angleToleranceAxis1);
            size += xde_float.size(ref keypoint.angleToleranceAxis2);

            size += xde_bool.size(ref keypoint.symmetryToleranceAxis1);
            size += xde_bool.size(ref keypoint.symmetryToleranceAxis2);

            // Specific case for a robot keypoint.
            if (GetId(keypoint) == XdeAsbKeypointComponent.ROBOT)
            {
                XdeAsbRobotKeypoint robotKeypoint = keypoint as XdeAsbRobotKeypoint;
                // Robot keypoints add two floats after the common fields, so Size, Serialize and
                // Deserialize must all test the subtype the same way.
                size += xde_float.size(ref robotKeypoint.linearSpeed);
                size += xde_float.size(ref robotKeypoint.angularSpeed);
            }
            
            return size;
        }

        public override int Serialize(byte[] dest, XdeAsbKeypoint keypoint, int offset)
        {
            int start = offset;

            if (keypoint.parent)
            {
                offset += xde_int.serialize(dest, keypoint.parent.gameObject.GetInstanceID(), offset);
            }
            else
            {
                offset += xde_int.serialize(dest, -1, offset);
            }
            
            // Field order: parent id, main axis, legacy 0, three tolerances, two symmetry flags,
            // then the robot speeds when the subtype is robot.
            offset += xde_int.serialize(dest, (int) keypoint.mainAxis, offset);
            offset += xde_int.serialize(dest, 0, offset); // ! Legacy support only.

            offset += xde_float.serialize(dest, keypoint.distanceTolerance, offset);
            offset += xde_float.serialize(dest, keypoint.angleToleranceAxis1, offset);
            offset += xde_float.serialize(dest, keypoint.angleToleranceAxis2, offset);

            offset += xde_bool.serialize(dest, keypoint.symmetryToleranceAxis1, offset);
            offset += xde_bool.serialize(dest, keypoint.symmetryToleranceAxis2, offset);

            // Specific case for a robot keypoint.
            if (GetId(keypoint) == XdeAsbKeypointComponent.ROBOT)
            {
                XdeAsbRobotKeypoint robotKeypoint = keypoint as XdeAsbRobotKeypoint;
                offset += xde_float.serialize(dest, robotKeypoint.linearSpeed, offset);
                offset += xde_float.serialize(dest, robotKeypoint.angularSpeed, offset);
            }

            return offset - start;
        }
        
        public override int Deserialize(byte[] src, XdeAsbKeypoint keypoint, int offset)
        {
            int start = offset;
            
            keypoint.setParentFromHierarchy = false;
            
            int parentUID = 0;
            offset += xde_int.deserialize(src, ref parentUID, offset);
            // A -1 leaves parent unchanged. An id with no entry is logged and also leaves parent
            // unchanged.
            if (parentUID != -1)
            {
                if (SceneSerializer.oldUidToNewGO.ContainsKey(parentUID))
                {
                    keypoint.parent = SceneSerializer.oldUidToNewGO[parentUID].transform;
                }
                else
                {
                    Debug.Log("There was a missing parent reference when deserializing XdeAsbKeypoint " + keypoint.name);
                }
            }
            
            int mainAxisAlignment = 0;
            offset += xde_int.deserialize(src, ref mainAxisAlignment, offset);
            // The stored int is cast straight to MainAxis, so its numbering must match the enum.
            keypoint.mainAxis = (XdeAsbKeypoint.MainAxis) mainAxisAlignment;
            
            int secondaryAxisAlignment = 0;
            offset += xde_int.deserialize(src, ref secondaryAxisAlignment, offset);
            // ! Legacy support only
            ScenarioManager.ConvertAlignment(keypoint, secondaryAxisAlignment);

            offset += xde_float.deserialize(src, ref keypoint.distanceTolerance, offset);
            offset += xde_float.deserialize(src, ref keypoint.angleToleranceAxis1, offset);
            offset += xde_float.deserialize(src, ref keypoint.angleToleranceAxis2, offset);

            offset += xde_bool.deserialize(src, ref keypoint.symmetryToleranceAxis1, offset);
            offset += xde_bool.deserialize(src, ref keypoint.symmetryToleranceAxis2, offset);
            
            keypoint.showPreview = false;

            // Specific case for a robot keypoint.
            if (GetId(keypoint) == XdeAsbKeypointComponent.ROBOT)
            {
                XdeAsbRobotKeypoint robotKeypoint = keypoint as XdeAsbRobotKeypoint;
                offset += xde_float.deserialize(src, ref robotKeypoint.linearSpeed, offset);
                offset += xde_float.deserialize(src, ref robotKeypoint.angularSpeed, offset);
            }

            return offset - start;
        }
    }

    /// <summary>
    /// A step is either placing or robot move, and each has its own layout. As with keypoints, the
    /// subtype id is written by SerializeType and read by Create.
    /// </summary>
    public class XdeAsbStepSerializer : ComponentSerializer<XdeAsbStep>
    {
        private enum XdeAsbStepComponent
        {
            PLACING,
            ROBOTMOVE,
            MAX
        }
        
        static Type GetType(XdeAsbStepComponent comp)
        {
            switch (comp)
            {
                case XdeAsbStepComponent.PLACING: return typeof(XdeAsbPlacing);
                case XdeAsbStepComponent.ROBOTMOVE: return typeof(XdeAsbRobotMove);
            }

            return null;
        }

        /// <summary>
        /// Any step that is neither subclass falls back to PLACING.
        /// </summary>
        static XdeAsbStepComponent GetId(XdeAsbStep step)
        {
            if (step as XdeAsbPlacing)
                return XdeAsbStepComponent.PLACING;
            if (step as XdeAsbRobotMove)
                return XdeAsbStepComponent.ROBOTMOVE;
            return XdeAsbStepComponent.PLACING;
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
            int start = offset;
            
            offset += xde_int.serialize(dest, (int)GetId(step), offset);

            return offset - start;
        }
        
        public override int Create(byte[] src, GameObject go, int offset)
        {
            int start = offset;

            int typeValue = -1;
            offset += xde_int.deserialize(src, ref typeValue, offset);
            if (go.GetComponent(GetType((XdeAsbStepComponent)typeValue)) == null)
            {
                go.AddComponent(GetType((XdeAsbStepComponent)typeValue));
            }

            return offset - start;
        }

        public override int Size(XdeAsbStep step)
        {
            int size = 0;

            // Placing layout: two bools, a keypoint count with one id per keypoint, then an
            // interest point count with one id each. Robot move layout: coupling id or -1, a
            // legacy 0, then a keypoint count with one id each.
            switch (GetId(step))
            {
                case XdeAsbStepComponent.PLACING:
                    XdeAsbPlacing placing = step as XdeAsbPlacing;
                    
                    size += xde_bool.size(ref placing.unweldParts);
                    size += xde_bool.size(ref placing.heldParts);

                    int keyCount = placing.keypoints.Count;
                    size += xde_int.size(ref keyCount);
                    for (int i = 0; i < keyCount; ++i)
                    {
                        // A null slot is written as -1, so the count and the position of every
                        // other entry are kept.
                        int keyUID = (placing.keypoints[i] != null ? placing.keypoints[i].gameObject.GetInstanceID() : -1);
                        size += xde_int.size(ref keyUID);
                    }

                    int interestCount = placing.interestPoints.Count;
                    size += xde_int.size(ref interestCount);
                    for (int i = 0; i < interestCount; ++i)
                    {
                        int interestUID = (placing.interestPoints[i] != null ? placing.interestPoints[i].gameObject.GetInstanceID() : -1);
                        size += xde_int.size(ref interestUID);
                    }
                    
                    break;
                    
                case XdeAsbStepComponent.ROBOTMOVE:
                    XdeAsbRobotMove robotMove = step as XdeAsbRobotMove;
                    
                    int couplingId = -1;
                    if (robotMove.robotCoupling)
                    {
                        couplingId = robotMove.robotCoupling.gameObject.GetInstanceID();
                    }
                    size += xde_int.size(ref couplingId);
                    
                    int robotAssemblyMode = 0; // ! Legacy support only.
                    size += xde_int.size(ref robotAssemblyMode);

                    int robotKeyCount = robotMove.keypoints.Count;
                    size += xde_int.size(ref robotKeyCount);
                    for (int i = 0; i < robotKeyCount; ++i)
                    {
                        int keyUID = robotMove.keypoints[i].gameObject.GetInstanceID();
                        size += xde_int.size(ref keyUID);
                    }
                    
                    break;
            }
            
            return size;
        }

        public override int Serialize(byte[] dest, XdeAsbStep step, int offset)
        {
            int start = offset;

            switch (GetId(step))
            {
                case XdeAsbStepComponent.PLACING:
                    XdeAsbPlacing placing = step as XdeAsbPlacing;

                    offset += xde_bool.serialize(dest, placing.unweldParts, offset);
                    offset += xde_bool.serialize(dest, placing.heldParts, offset);

                    int keyCount = placing.keypoints.Count;
                    offset += xde_int.serialize(dest, keyCount, offset);
                    for (int i = 0; i < keyCount; ++i)
                    {
                        offset += xde_int.serialize(dest, (placing.keypoints[i] != null ? placing.keypoints[i].gameObject.GetInstanceID() : -1), offset);
                    }

                    int interestCount = placing.interestPoints.Count;
                    offset += xde_int.serialize(dest, interestCount, offset);
                    for (int i = 0; i < interestCount; ++i)
                    {
                        offset += xde_int.serialize(dest, (placing.interestPoints[i] != null ? placing.interestPoints[i].gameObject.GetInstanceID() : -1), offset);
                    }
                    
                    break;
                case XdeAsbStepComponent.ROBOTMOVE:
                    XdeAsbRobotMove robotMove = step as XdeAsbRobotMove;

                    if (robotMove.robotCoupling)
                    {
                        offset += xde_int.serialize(dest, robotMove.robotCoupling.gameObject.GetInstanceID(), offset);
                    }
                    else
                    {
                        offset += xde_int.serialize(dest, -1, offset);
                    }
                    
                    offset += xde_int.serialize(dest, 0, offset); // ! Legacy support only.

                    int robotKeyCount = robotMove.keypoints.Count;
                    offset += xde_int.serialize(dest, robotKeyCount, offset);
                    for (int i = 0; i < robotKeyCount; ++i)
                    {
                        offset += xde_int.serialize(dest, robotMove.keypoints[i].gameObject.GetInstanceID(), offset);
                    }
                    
                    break;
            }

            return offset - start;
        }
        
        public override int Deserialize(byte[] src, XdeAsbStep step, int offset)
        {
            int start = offset;
            switch (GetId(step))
            {
                case XdeAsbStepComponent.PLACING:
                    XdeAsbPlacing placing = step as XdeAsbPlacing;

                    offset += xde_bool.deserialize(src, ref placing.unweldParts, offset);
                    offset += xde_bool.deserialize(src, ref placing.heldParts, offset);

                    // Each id is resolved as it is read, so all referenced keypoint objects must
                    // already be in the map.
                    int keyCount = 0;
                    offset += xde_int.deserialize(src, ref keyCount, offset);
                    for (int i = 0; i < keyCount; ++i)
                    {
                        int keyUID = -1;
                        offset += xde_int.deserialize(src, ref keyUID, offset);
                        // An id with no entry appends null, so each later keypoint keeps its slot
                        // index.
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(keyUID))
                        {
                            // Appends to the existing keypoints list rather than replacing it,
                            // unlike the robot move branch below.
                            placing.keypoints.Add(SceneSerializer.oldUidToNewGO[keyUID].GetComponent<XdeAsbKeypoint>());
                        }
                        else
                        {
                            Debug.Log("There was a missing keypoint reference when deserializing XdeAsbPlacing " + placing.name);
                            placing.keypoints.Add(null);
                        }
                    }

                    int interestCount = 0;
                    offset += xde_int.deserialize(src, ref interestCount, offset);
                    for (int i = 0; i < interestCount; ++i)
                    {
                        int interestUID = -1;
                        offset += xde_int.deserialize(src, ref interestUID, offset);
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(interestUID))
                        {
                            placing.interestPoints.Add((XdeAsbInterestPoint)SceneSerializer.oldUidToNewGO[interestUID].GetComponent<XdeAsbPart>());
                        }
                        else
                        {
                            Debug.Log("There was a missing part reference when deserializing XdeAsbPlacing " + placing.name);
                            placing.interestPoints.Add(null);
                        }
                    }
                    
                    break;
                case XdeAsbStepComponent.ROBOTMOVE:
                    XdeAsbRobotMove robotMove = step as XdeAsbRobotMove;

                    int couplingUID = -1;
                    offset += xde_int.deserialize(src, ref couplingUID, offset);
                    // A missing coupling id is logged, and robotCoupling keeps its previous value.
                    if (SceneSerializer.oldUidToNewGO.ContainsKey(couplingUID))
                    {
                        robotMove.robotCoupling = SceneSerializer.oldUidToNewGO[couplingUID].GetComponent<XdeCartesianPDcoupling>();
                    }
                    else
                    {
                        Debug.Log("There was a missing coupling reference when deserializing XdeAsbRobotMove " + robotMove.name);
                    }

                    int robotAssemblyMode = 0;
                    // Read only to move past the legacy int that Serialize writes as 0.
                    offset += xde_int.deserialize(src, ref robotAssemblyMode, offset);

                    int robotKeyCount = 0;
                    offset += xde_int.deserialize(src, ref robotKeyCount, offset);

                    // The robot keypoint list is replaced, so any keypoints present before
                    // deserialization are dropped.
                    robotMove.keypoints = new List<XdeAsbRobotKeypoint>();
                    for (int i = 0; i < robotKeyCount; ++i)
                    {
                        int keyUID = -1;
                        offset += xde_int.deserialize(src, ref keyUID, offset);
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(keyUID))
                        {
                            robotMove.keypoints.Add(SceneSerializer.oldUidToNewGO[keyUID].GetComponent<XdeAsbRobotKeypoint>());
                        }
                        else
                        {
                            robotMove.keypoints.Add(null);
                            Debug.Log("There was a missing keypoint reference when deserializing XdeAsbRobotMove " + robotMove.name);
                        }
                    }
                    
                    break;
            }

            // Every deserialized step of either subtype gets a fresh StepEvent.
            step.updateEvent = new XdeAsbStep.StepEvent();

            return offset - start;
        }
    }

    /// <summary>
    /// Size and Serialize write only setStepsFromHierarchy. Deserialize reads that flag and then a
    /// row count; each row holds a name, a step count and that many step ids.
    /// </summary>
    public class XdeAsbScenarioSerializer : ComponentSerializer<XdeAsbScenario>
    {
        public override int Size(XdeAsbScenario scenario)
        {
            int size = 0;
            size += xde_bool.size(ref scenario.setStepsFromHierarchy);
            return size;
        }

        public override int Serialize(byte[] dest, XdeAsbScenario scenario, int offset)
        {
            int start = offset;
            offset += xde_bool.serialize(dest, scenario.setStepsFromHierarchy, offset);
            return offset - start;
        }

        /// <summary>
        /// Adds the guiding line, target, outline and outline grab before base.Create. The blue
        /// used has components 0, 128/255 ≈ 0.502 and 230/255 ≈ 0.902, opaque for the line and at
        /// 0.4 alpha for the target. Returns 0 because nothing is read.
        /// </summary>
        public override int Create(byte[] src, GameObject value, int offset)
        {
            XdeAsbGuidingLine line;
            line = value.AddComponent<XdeAsbGuidingLine>();
            line.color = new Color(0f, 128f/255, 230f/255, 1);
            XdeAsbTarget target;
            target = value.AddComponent<XdeAsbTarget>();
            target.durationMin = 0;
            value.GetComponent<XdeAsbTarget>().color = new Color(0f, 128f/255, 230f/255, 0.4f);
            value.AddComponent<XdeAsbOutline>().LineColor = new Color(1, 0, 0, 1);
            value.AddComponent<XdeAsbOutlineGrab>();
            
            base.Create(src, value, offset);
            return 0;
        }

        public override int Deserialize(byte[] src, XdeAsbScenario scenario, int offset)
        {
            int start = offset;
            offset += xde_bool.deserialize(src, ref scenario.setStepsFromHierarchy, offset);

            int rowCount = 0;
            offset += xde_int.deserialize(src, ref rowCount, offset);

            // Keeps each finished row so that row i can reach the steps of row i-1.
            List<List<XdeAsbStep>> steps = new List<List<XdeAsbStep>>();
            for (int i = 0; i < rowCount; ++i)
            {
                List<XdeAsbStep> row = new List<XdeAsbStep>();
                
                string rowName = "";
                // The row name is read only to advance the offset; it is not stored.
                offset += xde_string.deserialize(src, ref rowName, offset);

                int stepCount = 0;
                offset += xde_int.deserialize(src, ref stepCount, offset);
                for (int j = 0; j < stepCount; ++j)
                {
                    int stepUID = -1;
                    offset += xde_int.deserialize(src, ref stepUID, offset);

                    if (SceneSerializer.oldUidToNewGO.ContainsKey(stepUID))
                    {
                        row.Add(SceneSerializer.oldUidToNewGO[stepUID].GetComponent<XdeAsbStep>());
                    }
                    else
                    {
                        Debug.Log("There was a missing step reference when deserializing XdeAsbScenario " + scenario.name);
                        row.Add(null);
                    }

                    // Every step in a row depends on all steps of the row before it; a missing
                    // step is null, so it gets no dependencies.
                    if (i > 0 && row[j] != null)
                    {
                        // With rows [A,B], [C], [D], C gains A and B, while D gains only C. A null
                        // entry in the previous row is added as a null dependency.
                        for (int k = 0; k < steps[i - 1].Count; ++k)
                        {
                            row[j].dependencies.Add(steps[i - 1][k]);
                        }
                    }
                }
                
                steps.Add(row);
                // Steps are appended to scenario.steps in row order, nulls included: the rows
                // above give [A,B,C,D].
                for (int j = 0; j < row.Count; ++j)
                {
                    scenario.steps.Add(row[j]);
                }
            }

            return offset - start;
        }
    }
}
