/*
 * Saves a SafetyZone as a version int, a count-prefixed list of target object ids, and a
 * count-prefixed list of (level, safety area object id) pairs. Objects are recorded by GameObject
 * instance id, with -1 for a null entry, and Size walks the lists the same way Serialize does so
 * the byte counts agree. On load, each id is resolved through SceneSerializer.oldUidToNewGO and
 * handed to AddTarget or AddLevel. Ids with no mapping, including -1, are logged and skipped, but
 * their bytes are still consumed so later fields stay aligned.
 */
using UnityEngine;

namespace RalmeTor.Studio.SerializerV7
{
    public class SafetyZoneSerializer : SerializerV8.ComponentSerializer<SafetyZone>
    {
        /// <summary>
        /// The only format version written and read.
        /// </summary>
        private static int version = 0;

        //----------------------------------------------------------------
        //                      SERIALIZATION
        //----------------------------------------------------------------

        public override int Size(SafetyZone safetyZone)
        {
            int size = 0;

            // int
            size += xde_types.xde_int.size(ref version);

            //--------- Safety Zone Targets
            int safetyZoneTargetCount = safetyZone.targets.Count;
            // One count int plus one id int per target, null or not.
            size += xde_types.xde_int.size(ref safetyZoneTargetCount);
            for (int i = 0; i < safetyZoneTargetCount; i++)
            {
                int objId = -1;
                if (safetyZone.targets[i] != null)
                {
                    objId = safetyZone.targets[i].gameObject.GetInstanceID();
                }
                size += xde_types.xde_int.size(ref objId);
            }

            //--------- Safety Zone Levels
            int safetyZoneLevelCount = safetyZone.levels.Count;
            // Each level adds two ints: its level number and the area id.
            size += xde_types.xde_int.size(ref safetyZoneLevelCount);
            for (int i = 0; i < safetyZoneLevelCount; i++)
            {
                // The level
                size += xde_types.xde_int.size(ref safetyZone.levels[i].level);

                int objId = -1;
                if (safetyZone.levels[i].safetyArea != null)
                {
                    objId = safetyZone.levels[i].safetyArea.gameObject.GetInstanceID();
                }
                size += xde_types.xde_int.size(ref objId);
            }

            return size;
        }

        public override int Serialize(byte[] dest, SafetyZone safetyZone, int offset)
        {
            int initOffset = offset;

            // The version of the serialization
            offset += xde_types.xde_int.serialize(dest, version, offset);

            //--------- Safety Zone Targets
            int safetyZoneTargetCount = safetyZone.targets.Count;
            offset += xde_types.xde_int.serialize(dest, safetyZoneTargetCount, offset);
            for (int i = 0; i < safetyZoneTargetCount; i++)
            {
                // -1 marks a null target, so the number of entries written still equals
                // targets.Count.
                int objId = -1;
                if (safetyZone.targets[i] != null)
                {
                    objId = safetyZone.targets[i].gameObject.GetInstanceID();
                }

                offset += xde_types.xde_int.serialize(dest, objId, offset);
            }

            //--------- Safety Zone Levels
            int safetyZoneLevelCount = safetyZone.levels.Count;
            offset += xde_types.xde_int.serialize(dest, safetyZoneLevelCount, offset);
            for (int i = 0; i < safetyZoneLevelCount; i++)
            {
                // The level
                offset += xde_types.xde_int.serialize(dest, safetyZone.levels[i].level, offset);
                
                // A null safety area is written as -1, the same marker used for targets.
                int objId = -1;
                if (safetyZone.levels[i].safetyArea != null)
                {
                    objId = safetyZone.levels[i].safetyArea.gameObject.GetInstanceID();
                }

                offset += xde_types.xde_int.serialize(dest, objId, offset);
            }

            return offset - initOffset;
        }

        //----------------------------------------------------------------
        //                      DESERIALIZATION
        //----------------------------------------------------------------

        public override int Deserialize(byte[] src, SafetyZone safetyZone, int offset)
        {
            int initOffset = offset;

            // The version of the serialization
            int deserializedVersion = 0;
            offset += xde_types.xde_int.deserialize(src, ref deserializedVersion, offset);

            // Other versions log an error and consume only the version bytes.
            if (deserializedVersion == 0)
            {
                offset += DeserializeV0(src, safetyZone, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize SafetyZone : version " + deserializedVersion + " not supported");
            }

            return offset - initOffset;
        }

        private static int DeserializeV0(byte[] src, SafetyZone safetyZone, int offset)
        {
            int initOffset = offset;

            //--------- Safety Zone Targets
            int safetyZoneTargetCount = 0;
            // The count comes straight from the buffer, and a count of zero or below reads no
            // entries.
            offset += xde_types.xde_int.deserialize(src, ref safetyZoneTargetCount, offset);
            for (int i = 0; i < safetyZoneTargetCount; i++)
            {
                int objId = -1;
                offset += xde_types.xde_int.deserialize(src, ref objId, offset);

                if (SceneSerializer.oldUidToNewGO.ContainsKey(objId))
                {
                    // Each resolved target is passed as the mapped object's transform, with false
                    // as the second argument, in saved order.
                    safetyZone.AddTarget(SceneSerializer.oldUidToNewGO[objId].transform, false);
                }
                else
                {
                    Debug.Log("There was a missing target reference when deserializing SafetyZone " + safetyZone.name);
                }
            }

            //--------- Safety Zone Levels
            int safetyZoneLevelCount = 0;
            offset += xde_types.xde_int.deserialize(src, ref safetyZoneLevelCount, offset);
            for (int i = 0; i < safetyZoneLevelCount; i++)
            {
                // The level
                int level = 0;
                // The level number is read before the object id, matching the write order in
                // Serialize.
                offset += xde_types.xde_int.deserialize(src, ref level, offset);

                int objId = -1;
                offset += xde_types.xde_int.deserialize(src, ref objId, offset);

                if (SceneSerializer.oldUidToNewGO.ContainsKey(objId))
                {
                    // AddLevel receives the level number and the mapped GameObject itself, not one
                    // of its components.
                    safetyZone.AddLevel(level, SceneSerializer.oldUidToNewGO[objId]);
                }
                else
                {
                    Debug.Log("There was a missing level reference when deserializing SafetyZone " + safetyZone.name);
                }
            }

            return offset - initOffset;
        }
    }
}
