/*
 * Stores an XdeAsbKeypoint as a sequence of fields in a fixed order. It writes the parent's
 * GameObject instance ID, the main axis, an int always written as 0, a distance tolerance, two
 * angle tolerances and two symmetry flags. Size, Serialize and Deserialize must walk these fields
 * identically, or the offsets of every later component drift. On load, the saved parent ID is
 * resolved through SceneSerializer.oldUidToNewGO, which maps the IDs written at save time to the
 * newly created GameObjects.
 */
using RalmeTor.Core;
using RalmeTor.Studio;
using RalmeTor.Studio.SerializerV8;
using RalmeTor.Assembly;
using xde_types;
using UnityEngine;
using RalmeTor.Core.Joint;
using static RalmeTor.Assembly.XdeAsbKeypoint;

namespace RalmeTor.Studio.SerializerV4
{
    public class XdeAsbKeypointSerializer : ComponentSerializer<XdeAsbKeypoint>
    {
        public override int Size(XdeAsbKeypoint keypoint)
        {
            int size = 0;

            // version 0.5.0
            {
                {
                    // A missing parent is counted as -1, which matches what Serialize writes.
                    int dummy = keypoint.parent ? keypoint.parent.gameObject.GetInstanceID() : -1;
                    size += xde_int.size(ref dummy);
                }
                int dummy2 = (int)keypoint.mainAxis;
                int dummy3 = 0;
                size += xde_int.size(ref dummy2) + xde_int.size(ref dummy3);
                size += xde_float.size(ref keypoint.distanceTolerance);
                size += xde_float.size(ref keypoint.angleToleranceAxis1) + xde_float.size(ref keypoint.angleToleranceAxis2);
                size += xde_bool.size(ref keypoint.symmetryToleranceAxis1) + xde_bool.size(ref keypoint.symmetryToleranceAxis2);
            }

            return size;
        }
        public override int Serialize(byte[] dest, XdeAsbKeypoint keypoint, int offset)
        {
            int startoffset = offset;

            // version 0.5.0
            {
                // The parent is stored by GetInstanceID, which Deserialize later looks up in
                // oldUidToNewGO; -1 marks that there is no parent.
                if (keypoint.parent)
                {
                    offset += xde_int.serialize(dest, keypoint.parent.gameObject.GetInstanceID(), offset);
                }
                else
                {
                    offset += xde_int.serialize(dest, -1, offset);
                }

                offset += xde_int.serialize(dest, (int)keypoint.mainAxis, offset);

                int dummy3 = 0;
                offset += xde_int.serialize(dest, dummy3, offset);
                offset += xde_float.serialize(dest, keypoint.distanceTolerance, offset);
                offset += xde_float.serialize(dest, keypoint.angleToleranceAxis1, offset);
                offset += xde_float.serialize(dest, keypoint.angleToleranceAxis2, offset);
                offset += xde_bool.serialize(dest, keypoint.symmetryToleranceAxis1, offset);
                offset += xde_bool.serialize(dest, keypoint.symmetryToleranceAxis2, offset);
            }

            return offset - startoffset;
        }
        public override int Deserialize(byte[] src, XdeAsbKeypoint keypoint, int offset)
        {
            int startoffset = offset;

            // This flag is turned off on every load, even when the saved parent is -1 or cannot be
            // resolved.
            keypoint.setParentFromHierarchy = false;
            {
                int id = 0;
                offset += xde_int.deserialize(src, ref id, offset);

                // For -1, or for an ID with no mapping, keypoint.parent is left as it was; only
                // the unmapped case is logged.
                if (id != -1)
                {
                    if (SceneSerializer.oldUidToNewGO.ContainsKey(id))
                    {
                        keypoint.parent = SceneSerializer.oldUidToNewGO[id].transform;
                    }
                    else
                    {
                        UnityEngine.Debug.Log("There was a missing parent reference when deserializing XdeAsbKeypoint " + keypoint.name);
                    }
                }
            }

            {
                int dummy = 0;
                offset += xde_int.deserialize(src, ref dummy, offset);
                keypoint.mainAxis = (XdeAsbKeypoint.MainAxis)dummy;

                int dummy2 = 0;
                // This int is written as 0 by Serialize. It is passed to
                // ScenarioManager.ConvertAlignment together with the keypoint rather than stored
                // in a field.
                offset += xde_int.deserialize(src, ref dummy2, offset);
                ScenarioManager.ConvertAlignment(keypoint, dummy2);

                offset += xde_float.deserialize(src, ref keypoint.distanceTolerance, offset);
                offset += xde_float.deserialize(src, ref keypoint.angleToleranceAxis1, offset);
                offset += xde_float.deserialize(src, ref keypoint.angleToleranceAxis2, offset);
                offset += xde_bool.deserialize(src, ref keypoint.symmetryToleranceAxis1, offset);
                offset += xde_bool.deserialize(src, ref keypoint.symmetryToleranceAxis2, offset);
            }

            // The preview is switched off after every load, whatever state it had before.
            keypoint.showPreview = false;
            return offset - startoffset;
        }
    }
}
