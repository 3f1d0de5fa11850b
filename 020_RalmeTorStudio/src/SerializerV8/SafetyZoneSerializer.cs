/*
 * Saves a SafetyZone's target transforms and its level/area pairs as Unity instance IDs. On load
 * it maps those IDs back to the scene's recreated GameObjects through
 * SceneSerializer.oldUidToNewGO. The flat array holds the version, the target count, one ID per
 * target, the level count, then a level number and an area ID for each level. Size and Serialize
 * derive the IDs the same way, so the counted bytes match the written ones.
 */
namespace RalmeTor.Studio.SerializerV8
{
    using UnityEngine;
    using RalmeTor.Studio;
    using xde_types;
    using xsm.serialization.msgpack;

    /// <summary>
    /// <see cref="SafetyZone"></see> Serialiser
    /// </summary>
    public class SafetyZoneSerializer : ComponentSerializer<SafetyZone>
    {
        static int version = 0;

        public override int Size(SafetyZone safetyZone)
        {
            int size = 0;

            int numTargets = safetyZone.targets.Count;
            // Both counts are taken once here and drive the header count and the loops. For
            // example, 2 targets and 3 levels give 3 + 2 + 2 * 3 = 11 elements: the version, the
            // two counts, two target IDs and three level/area pairs.
            int numLevels = safetyZone.levels.Count;

            // header
            size += xsm_headers.headerSize3(3 + numTargets + 2 * numLevels);

            // version
            size += xde_int.size(ref version);

            // memebers
            size += xde_int.size(ref numTargets);
            for (int i = 0; i < numTargets; ++i)
            {
                // A null target is written as -1. This keeps the number of entries equal to
                // numTargets, so later IDs keep their positions.
                int targetId = safetyZone.targets[i] != null ? safetyZone.targets[i].gameObject.GetInstanceID() : -1;
                size += xde_int.size(ref targetId);
            }

            size += xde_int.size(ref numLevels);
            for (int i = 0; i < numLevels; ++i)
            {
                size += xde_int.size(ref (safetyZone.levels[i].level));

                // A level with no safety area gets the same -1 placeholder. Its level number is
                // still written.
                int areaId = safetyZone.levels[i].safetyArea != null ?
                    safetyZone.levels[i].safetyArea.gameObject.GetInstanceID() : -1;
                size += xde_int.size(ref areaId);
            }

            return size;
        }

        public override int Serialize(byte[] dest, SafetyZone safetyZone, int offset)
        {
            int firstOffset = offset;
            
            int numTargets = safetyZone.targets.Count;
            int numLevels = safetyZone.levels.Count;

            // header
            offset += xsm_headers.serializeArrayHeader(dest, 3 + numTargets + 2 * numLevels, offset);

            // version
            offset += xde_int.serialize(dest, version, offset);

            // members
            offset += xde_int.serialize(dest, numTargets, offset);
            for (int i = 0; i < numTargets; ++i)
            {
                // The ID must be computed exactly as in Size, or the buffer size and the bytes
                // written differ.
                int targetId = safetyZone.targets[i] != null ? safetyZone.targets[i].gameObject.GetInstanceID() : -1;
                offset += xde_int.serialize(dest, targetId, offset);
            }

            offset += xde_int.serialize(dest, numLevels, offset);
            for (int i = 0; i < numLevels; ++i)
            {
                offset += xde_int.serialize(dest, safetyZone.levels[i].level, offset);

                int areaId = safetyZone.levels[i].safetyArea != null ? 
                    safetyZone.levels[i].safetyArea.gameObject.GetInstanceID() : -1;
                offset += xde_int.serialize(dest, areaId, offset);
            }

            return offset - firstOffset;
        }

        public override int Deserialize(byte[] src, SafetyZone safetyZone, int offset)
        {
            int firstOffset = offset;

            // header
            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref arraySize);

            // version
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);

            if (version == 0)
            {
                offset += DeserializeV0(src, safetyZone, offset);
            }
            else
            {
                // An unsupported version leaves targets and levels untouched and reads only the
                // header and the version.
                Debug.LogError("Cannot deserialize SafetyZone : version " + version + " not supported");
            }

            return offset - firstOffset;
        }

        // deserialize by version
        private static int DeserializeV0(byte[] src, SafetyZone safetyZone, int offset)
        {
            int firstOffset = offset;

            // members
            int numTargets = 0;
            offset += xde_int.deserialize(src, ref numTargets, offset);

            for (int i = 0; i < numTargets; ++i)
            {
                // Every stored ID is read even when it cannot be resolved, so the offset stays
                // aligned for the entries that follow.
                int targetId = -1;
                offset += xde_int.deserialize(src, ref targetId, offset);
                // IDs not found in the map are logged and dropped. That includes the -1
                // placeholder unless it is a key. The loaded zone can therefore hold fewer targets
                // than were saved.
                if (SceneSerializer.oldUidToNewGO.ContainsKey(targetId))
                    safetyZone.AddTarget(SceneSerializer.oldUidToNewGO[targetId].transform, false);
                else
                    Debug.Log("There was a missing target reference when deserializing SafetyZone " + safetyZone.name);
            }

            int numLevels = 0;
            offset += xde_int.deserialize(src, ref numLevels, offset);
            for (int i = 0; i < numLevels; ++i)
            {
                int level = 0;
                offset += xde_int.deserialize(src, ref level, offset);

                // The level number has already been consumed. If its area ID is not in the map,
                // the whole level is skipped with a log message.
                int areaId = -1;
                offset += xde_int.deserialize(src, ref areaId, offset);
                if (SceneSerializer.oldUidToNewGO.ContainsKey(areaId))
                    safetyZone.AddLevel(level, SceneSerializer.oldUidToNewGO[areaId]);
                else
                    Debug.Log("There was a missing level reference when deserializing SafetyZone " + safetyZone.name);
            }

            return offset - firstOffset;
        }
    }
}
