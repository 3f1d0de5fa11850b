/*
 * Stores an XdeAsbPlacing as two flags, then its keypoints and its interest points as counted
 * lists of GameObject instance IDs, with -1 for a null entry. Size must mirror Serialize byte for
 * byte. Deserialize reads the same layout and turns each ID back into a component through
 * SceneSerializer.oldUidToNewGO. The referenced objects must therefore already be in that map when
 * this runs, or the entries become null.
 */
using RalmeTor.Core;
using RalmeTor.Studio;
using RalmeTor.Studio.SerializerV8;
using RalmeTor.Assembly;
using xde_types;
using UnityEngine;
using RalmeTor.Core.Joint;

namespace RalmeTor.Studio.SerializerV4
{
    public class XdeAsbPlacingSerializer : ComponentSerializer<XdeAsbPlacing>
    {
        public override int Size(XdeAsbPlacing placing)
        {
            int size = 0;

            // version 0.5.0
            {
                size += xde_bool.size(ref placing.unweldParts);
                size += xde_bool.size(ref placing.heldParts);

                // The count is written before the IDs so that Deserialize knows how many to read;
                // an empty list writes only the count.
                int numberKeypoints = placing.keypoints.Count;
                size += xde_int.size(ref numberKeypoints);

                for (int i = 0; i < numberKeypoints; i++)
                {
                    // A null keypoint in the list is written as -1.
                    int keypoint_id = placing.keypoints[i] != null ? placing.keypoints[i].gameObject.GetInstanceID() : -1;
                    size += xde_int.size(ref keypoint_id);
                }

                // Interest points are counted separately from keypoints. With 2 keypoints and 3
                // parts, the block is two bools, then 1 + 2 ints, then 1 + 3 ints.
                int numberParts = placing.interestPoints.Count;
                size += xde_int.size(ref numberParts);

                for (int i = 0; i < numberParts; i++)
                {
                    int part_id = placing.interestPoints[i] != null ? placing.interestPoints[i].gameObject.GetInstanceID() : -1;
                    size += xde_int.size(ref part_id);
                }

            }

            return size;
        }
        public override int Serialize(byte[] dest, XdeAsbPlacing placing, int offset)
        {
            int startoffset = offset;

            // version 0.5.0
            {
                offset += xde_bool.serialize(dest, placing.unweldParts, offset);
                offset += xde_bool.serialize(dest, placing.heldParts, offset);

                int numberKeypoints = placing.keypoints.Count;
                offset += xde_int.serialize(dest, numberKeypoints, offset);

                for (int i = 0; i < numberKeypoints; i++)
                {
                    // This uses the same ID choice as Size, so the two stay in step.
                    offset += xde_int.serialize(dest, placing.keypoints[i] != null ? placing.keypoints[i].gameObject.GetInstanceID() : -1, offset);
                }

                int numberParts = placing.interestPoints.Count;
                offset += xde_int.serialize(dest, numberParts, offset);

                for (int i = 0; i < numberParts; i++)
                {
                    offset += xde_int.serialize(dest, placing.interestPoints[i] != null ? placing.interestPoints[i].gameObject.GetInstanceID() : -1, offset);
                }
            }

            return offset - startoffset;
        }
        public override int Deserialize(byte[] src, XdeAsbPlacing placing, int offset)
        {
            int startoffset = offset;

            {
                offset += xde_bool.deserialize(src, ref placing.unweldParts, offset);
                offset += xde_bool.deserialize(src, ref placing.heldParts, offset);
            }

            {
                // Resolved entries are appended to placing.keypoints. The list is not cleared
                // first, so any items already in it stay ahead of the new ones.
                int numberKeypoints = 0;
                offset += xde_int.deserialize(src, ref numberKeypoints, offset);

                for (int i = 0; i < numberKeypoints; i++)
                {
                    int id = -1;
                    offset += xde_int.deserialize(src, ref id, offset);
                    // A -1 saved for a null keypoint goes through the same lookup. When no mapping
                    // exists, it is logged and null is added, so each ID read keeps its position
                    // in the list.
                    if (SceneSerializer.oldUidToNewGO.ContainsKey(id))
                    {
                        // GetComponent yields null when the mapped object has no XdeAsbKeypoint.
                        placing.keypoints.Add(SceneSerializer.oldUidToNewGO[id].GetComponent<XdeAsbKeypoint>());
                    }
                    else
                    {
                        UnityEngine.Debug.Log("There was a missing keypoint reference when deserializing XdeAsbPlacing " + placing.name);
                        placing.keypoints.Add(null);
                    }
                }
            }

            {
                int numberParts = 0;
                offset += xde_int.deserialize(src, ref numberParts, offset);

                for (int i = 0; i < numberParts; i++)
                {
                    int id = -1;
                    offset += xde_int.deserialize(src, ref id, offset);
                    // Interest points follow the same rule: an unmapped ID is logged and becomes a
                    // null entry, and a mapped ID is read back as the object's XdeAsbPart.
                    if (SceneSerializer.oldUidToNewGO.ContainsKey(id))
                    {
                        placing.interestPoints.Add(SceneSerializer.oldUidToNewGO[id].GetComponent<XdeAsbPart>());
                    }
                    else
                    {
                        UnityEngine.Debug.Log("There was a missing part reference when deserializing XdeAsbPlacing " + placing.name);
                        placing.interestPoints.Add(null);
                    }
                }
            }

            return offset - startoffset;
        }
    }
}
