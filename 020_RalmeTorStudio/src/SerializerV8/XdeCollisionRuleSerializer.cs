/*
 * Encodes one collision rule as a msgpack array. The array holds a version, the group count, each
 * group as a ScriptableObject reference, the pairing count, and each pairing as a nested
 * three-element array of group A, group B and collision mode. The two Size overloads mirror the
 * two Serialize overloads element by element, so Size gives the byte count Serialize writes. On
 * reading, Deserialize checks the version and rebuilds the group and pairing lists in place. It
 * drops groups or pairings whose groups come back null, then calls CleanUp on the rule.
 */
using UnityEngine;
using RalmeTor.Core.Collision;
using xsm.serialization.msgpack;
using xde_types;
using xde_types.core;

namespace RalmeTor.Studio.SerializerV8 
{
    public class XdeCollisionRuleSerializer
    {    
        /// <summary>
        /// Version written by Serialize; Deserialize reads only version 0 and logs any other.
        /// </summary>
        static int version = 0;

        public static int Size(XdeCollisionRule rule)
        {
            int size = 0;

            var numberOfGroups = rule.groups.Count;
            var numberOfInfos = rule.infos.Count;
            // Element count 3 + groups + pairings covers the version, the group count, each group,
            // the pairing count and each pairing; 2 groups and 1 pairing give 6.
            size += xsm_headers.headerSize3(3 + numberOfGroups + numberOfInfos);  // Array header guard
            
            size += xde_int.size(ref version);
            size += xde_int.size(ref numberOfGroups);
            for (int i = 0; i < numberOfGroups; i++)
            {
                size += ScriptableObjectSerializer.Size<XdeCollisionGroup>(rule.groups[i]);
            }

            size += xde_int.size(ref numberOfInfos);
            for (int i = 0; i < numberOfInfos; i++)
            {
                size += Size(rule.infos[i]);
            }

            return size;
        }

        public static int Size(CGInfo info)
        {
            int size = 0;

            // Each pairing is its own three-element array: two group references and the mode.
            size += xsm_headers.headerSize3(3);  // Array header guard
            size += ScriptableObjectSerializer.Size<XdeCollisionGroup>(info.groupA);
            size += ScriptableObjectSerializer.Size<XdeCollisionGroup>(info.groupB);
            
            // The mode is sized from the same int value that Serialize writes, so both agree on
            // its encoded length.
            int mode = (int)info.mode;
            size += xde_int.size(ref mode);

            return size;
        }

        public static int Serialize(byte[] dest, XdeCollisionRule rule, int offset)
        {
            int start = offset;

            var numberOfGroups = rule.groups.Count;
            var numberOfInfos = rule.infos.Count;            
            offset += xsm_headers.serializeArrayHeader(dest, 3 + numberOfGroups + numberOfInfos, offset);  // Array header guard

            offset += xde_int.serialize(dest, version, offset);

            offset += xde_int.serialize(dest, numberOfGroups, offset);
            for (int i = 0; i < numberOfGroups; i++)
            {
                offset += ScriptableObjectSerializer.Serialize<XdeCollisionGroup>(dest, rule.groups[i], offset);
            }

            offset += xde_int.serialize(dest, numberOfInfos, offset);
            for (int i = 0; i < numberOfInfos; i++)
            {
                offset += Serialize(dest, rule.infos[i], offset);
            }
 
            return offset - start;
        }

        public static int Serialize(byte[] dest, CGInfo info, int offset)
        {
            int start = offset;

            offset += xsm_headers.serializeArrayHeader(dest, 3, offset);  // Array header guard
            offset += ScriptableObjectSerializer.Serialize<XdeCollisionGroup>(dest, info.groupA, offset);
            offset += ScriptableObjectSerializer.Serialize<XdeCollisionGroup>(dest, info.groupB, offset);
            int mode = (int)info.mode;
            offset += xde_int.serialize(dest, mode, offset);

            return offset - start;
        }

        public static int Deserialize(byte[] src, XdeCollisionRule rule, int offset)
        {
            int start = offset;

            int count = 0;
            // The count is only consumed; the version decides the layout.
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref count);
            
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);

            if (version == 0)
                offset += DeserializeV0(src, rule, offset);
            else
                Debug.LogError("Cannot deserialize XdeCollisionRule : version " + version + " not supported");

            return offset - start;
        }

        private static int DeserializeV0(byte[] src, XdeCollisionRule rule, int offset)
        {
            int start = offset;

            int numberOfGroups = 0;
            offset += xde_int.deserialize(src, ref numberOfGroups, offset);
            
            // The list is cleared only after the count is read, and groups that come back null are
            // skipped, so the list can end up shorter than the stored count.
            rule.groups.Clear();
            for (int i = 0; i < numberOfGroups; i++)
            {
                XdeCollisionGroup cg = null;
                offset += ScriptableObjectSerializer.Deserialize<XdeCollisionGroup>(src, ref cg, offset);
                if (cg != null)
                    rule.groups.Add(cg);
            }

            int numberOfInfos = 0;
            offset += xde_int.deserialize(src, ref numberOfInfos, offset);

            rule.infos.Clear();
            // A pairing is added only when both of its groups were resolved; otherwise it is
            // dropped rather than kept with a null end.
            for (int i = 0; i < numberOfInfos; i++)
            {
                CGInfo info = new CGInfo();
                offset += Deserialize(src, ref info, offset);

                if (info.groupA != null && info.groupB != null)
                    rule.infos.Add(info);
            }
            rule.CleanUp(false);

            return offset - start;
        }

        public static int Deserialize(byte[] src, ref CGInfo info, int offset)
        {
            int start = offset;

            int count = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref count);
            
            XdeCollisionGroup groupA = null;
            XdeCollisionGroup groupB = null;
            offset += ScriptableObjectSerializer.Deserialize<XdeCollisionGroup>(src, ref groupA, offset);
            offset += ScriptableObjectSerializer.Deserialize<XdeCollisionGroup>(src, ref groupB, offset);
            int mode = 0;
            // Group A, group B and the mode are all read every time, so the offset stays in step
            // even when a group is missing.
            offset += xde_int.deserialize(src, ref mode, offset);

            // The info is filled in only when both groups resolved; otherwise it keeps its default
            // fields and DeserializeV0 discards it.
            if (groupA != null && groupB != null)
            {
                info.groupA = groupA;
                info.groupB = groupB;
                info.mode = (collision_mode)mode;
            }
            
            return offset - start;
        }
    }
}
