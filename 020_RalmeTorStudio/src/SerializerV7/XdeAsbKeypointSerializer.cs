/*
 * Writes and reads one assembly keypoint component, plain or robot, as a flat byte sequence and
 * reads back three historical layouts of its fields. Saving pairs SizeType and SerializeType,
 * which store the class id, with Size and Serialize, which store the fields in the current
 * version-2 layout. Loading calls Create first, which always reads a class id and adds the
 * matching component, then Deserialize, which reads the version int and passes control to
 * DeserializeV0, V1 or V2. The three readers differ only in where they start and which fields
 * exist. Version 0 has no hierarchy flag, version 1 adds that flag, and version 2 adds the welding
 * mode after the alignment value. Parent references are stored as GameObject instance IDs and
 * resolved through SceneSerializer.oldUidToNewGO, and the speed fields appear only for robot
 * keypoints.
 */
using System;

using UnityEngine;

using RalmeTor.Assembly;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio.SerializerV7
{
    public class XdeAsbKeypointSerializer : ComponentSerializer<XdeAsbKeypoint>
    {
        /// <summary>
        /// Stored numerically as the class id; the values must stay fixed for saved data to keep
        /// loading as the same type.
        /// </summary>
        enum XdeAsbKeypointComponent
        {
            BASIC = 0,
            ROBOT = 1,

            MAX
        };
        /// <summary>
        /// Layout version stamped by Serialize, which always writes the version-2 layout;
        /// Deserialize also accepts 0 and 1.
        /// </summary>
        static int version = 2;
        /// <summary>
        /// Returns null for any id without a case, including MAX.
        /// </summary>
        static Type GetType(XdeAsbKeypointComponent comp)
        {
            switch (comp)
            {
                case XdeAsbKeypointComponent.BASIC:
                    return typeof(XdeAsbKeypoint);

                case XdeAsbKeypointComponent.ROBOT:
                    return typeof(XdeAsbRobotKeypoint);
            }

            return null;
        }
        /// <summary>
        /// Uses Unity's object-to-bool conversion, so only a live XdeAsbRobotKeypoint counts as
        /// ROBOT.
        /// </summary>
        static XdeAsbKeypointComponent GetId(XdeAsbKeypoint keypoint)
        {
            if (keypoint as XdeAsbRobotKeypoint)
            {
                return XdeAsbKeypointComponent.ROBOT;
            }

            return XdeAsbKeypointComponent.BASIC;
        }

        /// <summary>
        /// Must equal the byte count that SerializeType writes for the same keypoint.
        /// </summary>
        public static int SizeType(XdeAsbKeypoint keypoint)
        {
            int size = 0;

            int keypointType = (int)GetId(keypoint);
            size += xde_types.xde_int.size(ref keypointType);

            return size;
        }
        public static int SerializeType(byte[] dest, XdeAsbKeypoint keypoint, int offset)
        {
            int begining = offset;

            int keypointType = (int)GetId(keypoint);
            offset += xde_types.xde_int.serialize(dest, keypointType, offset);

            return offset - begining;
        }

        /// <summary>
        /// Unlike the interest point serializer, no legacy check is made here: a class id is always
        /// read from the stream before the component is added.
        /// </summary>
        public override int Create(byte[] src, GameObject go, int offset)
        {
            int begining = offset;

            // The -1 default is replaced by the stored id; the component is added only if the
            // object does not already carry one of that type.
            int keypointType = -1;
            offset += xde_types.xde_int.deserialize(src, ref keypointType, offset);
            if (go.GetComponent(GetType((XdeAsbKeypointComponent)keypointType)) == null)
            {
                go.AddComponent(GetType((XdeAsbKeypointComponent)keypointType));
            }

            return offset - begining;
        }

        /// <summary>
        /// Mirrors Serialize field by field, including the placeholder alignment int and the
        /// robot-only speeds, so the buffer size matches the bytes written.
        /// </summary>
        public override int Size(XdeAsbKeypoint keypoint)
        {
            int size = 0;

            size += xde_types.xde_int.size(ref version);
            size += xde_types.xde_bool.size(ref keypoint.setParentFromHierarchy);
            int parentGOid = -1;
            if(keypoint.parent)
            {
                parentGOid = keypoint.parent.gameObject.GetInstanceID();
            }
            size += xde_types.xde_int.size(ref parentGOid);

            int mainAxis = (int)keypoint.mainAxis;
            // The alignment slot is always counted as a zero int, which matches the constant 0
            // that Serialize writes, so the layout keeps its slot.
            int alignmentGuided = 0;
            int welding = (int)keypoint.welding;
            size += xde_types.xde_int.size(ref mainAxis);
            size += xde_types.xde_int.size(ref alignmentGuided);
            size += xde_types.xde_int.size(ref welding);

            size += xde_types.xde_float.size(ref keypoint.distanceTolerance);
            size += xde_types.xde_float.size(ref keypoint.angleToleranceAxis1);
            size += xde_types.xde_float.size(ref keypoint.angleToleranceAxis2);
            size += xde_types.xde_bool.size(ref keypoint.symmetryToleranceAxis1);
            size += xde_types.xde_bool.size(ref keypoint.symmetryToleranceAxis2);

            if (GetId(keypoint) == XdeAsbKeypointComponent.ROBOT)
            {
                XdeAsbRobotKeypoint rkeypoint = keypoint as XdeAsbRobotKeypoint;
                size += xde_types.xde_float.size(ref rkeypoint.linearSpeed);
                size += xde_types.xde_float.size(ref rkeypoint.angularSpeed);
            }

            return size;
        }

        /// <summary>
        /// Writes the version-2 layout in this order: version, hierarchy flag, parent ID, main
        /// axis, alignment, welding, three float tolerances, two symmetry flags, then linear and
        /// angular speed for robot keypoints only.
        /// </summary>
        public override int Serialize(byte[] dest, XdeAsbKeypoint keypoint, int offset)
        {
            int begining = offset;

            offset += xde_types.xde_int.serialize(dest, version, offset);
            offset += xde_types.xde_bool.serialize(dest, keypoint.setParentFromHierarchy, offset);
            // A missing parent is written as -1, which each DeserializeV* reader skips rather than
            // looking it up.
            if(keypoint.parent)
            {
                offset += xde_types.xde_int.serialize(dest, keypoint.parent.gameObject.GetInstanceID(), offset);
            }
            else
            {
                offset += xde_types.xde_int.serialize(dest, -1, offset);
            }

            offset += xde_types.xde_int.serialize(dest, (int)keypoint.mainAxis, offset);
            // A constant 0 fills the alignment slot, so files in this layout always pass 0 to
            // ScenarioManager.ConvertAlignment when loaded.
            offset += xde_types.xde_int.serialize(dest, 0 /*alignmentGuided*/, offset);
            offset += xde_types.xde_int.serialize(dest, (int)keypoint.welding, offset);

            offset += xde_types.xde_float.serialize(dest, keypoint.distanceTolerance, offset);
            offset += xde_types.xde_float.serialize(dest, keypoint.angleToleranceAxis1, offset);
            offset += xde_types.xde_float.serialize(dest, keypoint.angleToleranceAxis2, offset);
            offset += xde_types.xde_bool.serialize(dest, keypoint.symmetryToleranceAxis1, offset);
            offset += xde_types.xde_bool.serialize(dest, keypoint.symmetryToleranceAxis2, offset);

            // The class id decides whether the two speed floats follow, so Create must have built
            // the same class for a reader to find them.
            if (GetId(keypoint) == XdeAsbKeypointComponent.ROBOT)
            {
                XdeAsbRobotKeypoint rkeypoint = keypoint as XdeAsbRobotKeypoint;
                offset += xde_types.xde_float.serialize(dest, rkeypoint.linearSpeed, offset);
                offset += xde_types.xde_float.serialize(dest, rkeypoint.angularSpeed, offset);
            }

            return offset - begining;
        }

        /// <summary>
        /// Returns bytes consumed; for an unknown version only the version int is consumed and an
        /// error is logged.
        /// </summary>
        public override int Deserialize(byte[] src, XdeAsbKeypoint keypoint, int offset)
        {
            int begining = offset;

            int vers = 0;
            offset += xde_types.xde_int.deserialize(src, ref vers, offset);

            // Example: a stream stamped 1 goes to DeserializeV1, which reads the hierarchy flag
            // but no welding field, so welding keeps the value the component already had.
            if (vers == 0)
            {
                offset += DeserializeV0(src, keypoint, offset);
            }
            else if(vers == 1)
            {
                offset += DeserializeV1(src, keypoint, offset);
            }
            else if (vers == 2)
            {
                offset += DeserializeV2(src, keypoint, offset);
            }
            else
            {
                Debug.LogError("Deserialize XdeAsbKeypoint : version " + vers + " not supported");
            }

            return offset - begining;
        }

        /// <summary>
        /// Version-0 layout: no hierarchy flag is stored, so setParentFromHierarchy is forced false
        /// before the parent ID is read.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeAsbKeypoint keypoint, int offset)
        {
            int begining = offset;

            // parent object
            keypoint.setParentFromHierarchy = false;
            int parentOldGOId = 0;
            offset += xde_types.xde_int.deserialize(src, ref parentOldGOId, offset);
            if (parentOldGOId != -1)
            {
                // An unmapped ID only logs a message; keypoint.parent keeps its prior value.
                if (SceneSerializer.oldUidToNewGO.ContainsKey(parentOldGOId))
                {
                    keypoint.parent = SceneSerializer.oldUidToNewGO[parentOldGOId].transform;
                }
                else
                {
                    Debug.Log("There was a missing parent reference when deserializing XdeAsbKeypoint " + keypoint.name);
                }
            }

            int mainAxis = 0;
            offset += xde_types.xde_int.deserialize(src, ref mainAxis, offset);
            // The stored int is cast straight to MainAxis with no range check.
            keypoint.mainAxis = (XdeAsbKeypoint.MainAxis) mainAxis;

            int alignmentGuided = 0;
            offset += xde_types.xde_int.deserialize(src, ref alignmentGuided, offset);
            // The stored alignment int is not kept as a field; ScenarioManager.ConvertAlignment
            // applies it to the keypoint instead.
            ScenarioManager.ConvertAlignment(keypoint, alignmentGuided);

            offset += xde_types.xde_float.deserialize(src, ref keypoint.distanceTolerance, offset);
            offset += xde_types.xde_float.deserialize(src, ref keypoint.angleToleranceAxis1, offset);
            offset += xde_types.xde_float.deserialize(src, ref keypoint.angleToleranceAxis2, offset);
            offset += xde_types.xde_bool.deserialize(src, ref keypoint.symmetryToleranceAxis1, offset);
            offset += xde_types.xde_bool.deserialize(src, ref keypoint.symmetryToleranceAxis2, offset);

            // Every reader forces showPreview off, because the preview setting is not part of any
            // stored layout.
            keypoint.showPreview = false;

            if (GetId(keypoint) == XdeAsbKeypointComponent.ROBOT)
            {
                XdeAsbRobotKeypoint rkeypoint = keypoint as XdeAsbRobotKeypoint;
                offset += xde_types.xde_float.deserialize(src, ref rkeypoint.linearSpeed, offset);
                offset += xde_types.xde_float.deserialize(src, ref rkeypoint.angularSpeed, offset);
            }

            return offset - begining;
        }

        /// <summary>
        /// Version-1 layout, which equals version 0 with the hierarchy flag stored in front of the
        /// parent ID.
        /// </summary>
        static int DeserializeV1(byte[] src, XdeAsbKeypoint keypoint, int offset)
        {
            int begining = offset;

            // parent object
            offset += xde_types.xde_bool.deserialize(src, ref keypoint.setParentFromHierarchy, offset);
            int parentOldGOId = 0;
            offset += xde_types.xde_int.deserialize(src, ref parentOldGOId, offset);
            if (parentOldGOId != -1)
            {
                if (SceneSerializer.oldUidToNewGO.ContainsKey(parentOldGOId))
                {
                    keypoint.parent = SceneSerializer.oldUidToNewGO[parentOldGOId].transform;
                }
                else
                {
                    Debug.Log("There was a missing parent reference when deserializing XdeAsbKeypoint " + keypoint.name);
                }
            }

            int mainAxis = 0;
            offset += xde_types.xde_int.deserialize(src, ref mainAxis, offset);
            keypoint.mainAxis = (XdeAsbKeypoint.MainAxis)mainAxis;

            // Version 1 has no welding field after the alignment int, which is the only difference
            // from version 2.
            int alignmentGuided = 0;
            offset += xde_types.xde_int.deserialize(src, ref alignmentGuided, offset);
            ScenarioManager.ConvertAlignment(keypoint, alignmentGuided);

            offset += xde_types.xde_float.deserialize(src, ref keypoint.distanceTolerance, offset);
            offset += xde_types.xde_float.deserialize(src, ref keypoint.angleToleranceAxis1, offset);
            offset += xde_types.xde_float.deserialize(src, ref keypoint.angleToleranceAxis2, offset);
            offset += xde_types.xde_bool.deserialize(src, ref keypoint.symmetryToleranceAxis1, offset);
            offset += xde_types.xde_bool.deserialize(src, ref keypoint.symmetryToleranceAxis2, offset);

            keypoint.showPreview = false;

            if (GetId(keypoint) == XdeAsbKeypointComponent.ROBOT)
            {
                XdeAsbRobotKeypoint rkeypoint = keypoint as XdeAsbRobotKeypoint;
                offset += xde_types.xde_float.deserialize(src, ref rkeypoint.linearSpeed, offset);
                offset += xde_types.xde_float.deserialize(src, ref rkeypoint.angularSpeed, offset);
            }

            return offset - begining;
        }


        /// <summary>
        /// Version-2 layout, the one Serialize writes now; its reads must stay in the same order as
        /// the writes in Serialize.
        /// </summary>
        static int DeserializeV2(byte[] src, XdeAsbKeypoint keypoint, int offset)
        {
            int begining = offset;

            // parent object
            offset += xde_types.xde_bool.deserialize(src, ref keypoint.setParentFromHierarchy, offset);
            int parentOldGOId = 0;
            offset += xde_types.xde_int.deserialize(src, ref parentOldGOId, offset);
            if (parentOldGOId != -1)
            {
                if (SceneSerializer.oldUidToNewGO.ContainsKey(parentOldGOId))
                {
                    keypoint.parent = SceneSerializer.oldUidToNewGO[parentOldGOId].transform;
                }
                else
                {
                    Debug.Log("There was a missing parent reference when deserializing XdeAsbKeypoint " + keypoint.name);
                }
            }

            int mainAxis = 0;
            offset += xde_types.xde_int.deserialize(src, ref mainAxis, offset);
            keypoint.mainAxis = (XdeAsbKeypoint.MainAxis)mainAxis;

            int alignmentGuided = 0;
            offset += xde_types.xde_int.deserialize(src, ref alignmentGuided, offset);
            ScenarioManager.ConvertAlignment(keypoint, alignmentGuided);

            // Welding sits after the alignment int and before the tolerances, and the stored int
            // is cast straight to the Welding enum.
            int welding = 0;
            offset += xde_types.xde_int.deserialize(src, ref welding, offset);
            keypoint.welding = (XdeAsbKeypoint.Welding)welding;

            offset += xde_types.xde_float.deserialize(src, ref keypoint.distanceTolerance, offset);
            offset += xde_types.xde_float.deserialize(src, ref keypoint.angleToleranceAxis1, offset);
            offset += xde_types.xde_float.deserialize(src, ref keypoint.angleToleranceAxis2, offset);
            offset += xde_types.xde_bool.deserialize(src, ref keypoint.symmetryToleranceAxis1, offset);
            offset += xde_types.xde_bool.deserialize(src, ref keypoint.symmetryToleranceAxis2, offset);

            keypoint.showPreview = false;

            // The speed floats are read only for robot keypoints, matching the condition under
            // which Serialize and Size include them.
            if (GetId(keypoint) == XdeAsbKeypointComponent.ROBOT)
            {
                XdeAsbRobotKeypoint rkeypoint = keypoint as XdeAsbRobotKeypoint;
                offset += xde_types.xde_float.deserialize(src, ref rkeypoint.linearSpeed, offset);
                offset += xde_types.xde_float.deserialize(src, ref rkeypoint.angularSpeed, offset);
            }

            return offset - begining;
        }
    }
}
