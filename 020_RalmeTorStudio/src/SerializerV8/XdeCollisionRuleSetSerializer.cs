/*
 * Writes and reads the interaction modes of an XdeCollisionRuleSet as a square matrix over the
 * groups of its first rule. Size and Serialize take the group count from rules[0] only and emit
 * one int mode for each ordered pair (i, j). In the editor the mode comes from the stored pairing
 * info, or 0 when none exists. In play mode it is asked from the rule set itself. Reading always
 * consumes the whole matrix but applies the modes only at play time.
 */
using UnityEngine;
using RalmeTor.Core.Collision;
using xsm.serialization.msgpack;
using xde_types;
using xde_types.core;

namespace RalmeTor.Studio.SerializerV8 
{
    public class XdeCollisionRuleSetSerializer
    {    
        static int version = 0;
        public static int Size(XdeCollisionRuleSet ruleSet)
        {
            int size = 0;

            // An empty rule list gives zero groups, so only the version and the count are written.
            var numberOfGroups = ruleSet.rules.Count > 0 ? ruleSet.rules[0].groups.Count : 0;
            // 2 + n² elements: the version, the group count and the n × n modes; 4 groups give 18.
            size += xsm_headers.headerSize3(2 + numberOfGroups * numberOfGroups);  // Array header guard
            
            size += xde_int.size(ref version);
            size += xde_int.size(ref numberOfGroups);
            for (int i = 0; i < numberOfGroups; i++)
            {
                for (int j = 0; j < numberOfGroups; j++)
                {
                    int mode = 0;
                    // Size picks the mode the same way Serialize does, so the sized length matches
                    // the bytes written.
                    if (!Application.isPlaying)
                    {
                        var info = ruleSet.rules[0].GetInfo(i, j);
                        mode = info != null ? (int)info.mode : 0;
                    }
                    else
                    {
                        mode = (int)ruleSet.GetMode(i, j);
                    }
                    size += xde_int.size(ref mode);
                }
            }

            return size;
        }

        public static int Serialize(byte[] dest, XdeCollisionRuleSet ruleSet, int offset)
        {
            int start = offset;

            var numberOfGroups = ruleSet.rules.Count > 0 ? ruleSet.rules[0].groups.Count : 0;
            offset += xsm_headers.serializeArrayHeader(dest, 2 + numberOfGroups * numberOfGroups, offset);  // Array header guard

            offset += xde_int.serialize(dest, version, offset);

            offset += xde_int.serialize(dest, numberOfGroups, offset);
            for (int i = 0; i < numberOfGroups; i++)
            {
                for (int j = 0; j < numberOfGroups; j++)
                {
                    int mode = 0;
                    if (!Application.isPlaying)
                    {
                        var info = ruleSet.rules[0].GetInfo(i, j);
                        mode = info != null ? (int)info.mode : 0;
                    }
                    else
                    {
                        mode = (int)ruleSet.GetMode(i, j);
                    }
                    offset += xde_int.serialize(dest, mode, offset);
                }
            }

            return offset - start;
        }

        public static int Deserialize(byte[] src, XdeCollisionRuleSet ruleSet, int offset)
        {
            int start = offset;

            int count = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref count);
            
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);

            if (version == 0)
                offset += DeserializeV0(src, ruleSet, offset);
            else
                Debug.LogError("Cannot deserialize XdeCollisionRuleSet : version " + version + " not supported");

            return offset - start;
        }

            
        private static int DeserializeV0(byte[] src, XdeCollisionRuleSet ruleSet, int offset)
        {
            int start = offset;

            int numberOfGroups = 0;
            offset += xde_int.deserialize(src, ref numberOfGroups, offset);
            for (int i = 0; i < numberOfGroups; i++)
            {
                for (int j = 0; j < numberOfGroups; j++)
                {
                    int mode = 0;
                    offset += xde_int.deserialize(src, ref mode, offset);
                    
                    // Every mode is read to keep the offset aligned, but it is applied only when a
                    // rule set with at least one rule exists and the application is playing.
                    if (ruleSet == null || ruleSet.rules.Count == 0 || !Application.isPlaying)
                        continue;
                                         
                    ruleSet.SetInteractionMode(i, j, (collision_mode)mode);
                }
            }
            
            // CleanUp on the first rule runs whenever that rule exists, outside play mode as well.
            if (ruleSet != null && ruleSet.rules.Count > 0)
                ruleSet.rules[0].CleanUp(false);
            
            return offset - start;
        }
    }
}
