/*
 * Writes and reads the collision rules held by an XdeAdditionalRules component as one msgpack
 * array: a format version, a rule count, then for each rule its ScriptableObject envelope followed
 * by its content through XdeCollisionRuleSerializer. Size walks the same elements in the same
 * order as Serialize, so it predicts the bytes Serialize writes. Create reads the version and
 * picks a reader. Version 0 data is a group matrix that is turned into a single rule, while
 * version 1 data is the rule list itself. In play mode, the rules read are then merged into the
 * live rule set.
 */
using UnityEngine;
using RalmeTor.Core.Collision;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8 
{
    public class XdeAdditionalRulesSerializer : ComponentSerializer<XdeAdditionalRules>
    {
        /// <summary>
        /// Format version written at the head of every payload; Create reads 0 and 1 and logs any
        /// other value.
        /// </summary>
        static int version = 1;
        public override int Size(XdeAdditionalRules ruleSet)
        {
            int size = 0;

            var numberOfRules = ruleSet.rules.Count;                
            // Element count 2 + 2 × rules covers the version, the rule count and two entries per
            // rule, so 3 rules give 8.
            size += xsm_headers.headerSize3(2 + 2 * numberOfRules);  // Array header guard
            
            size += xde_types.xde_int.size(ref version);
            size += xde_types.xde_int.size(ref numberOfRules);
            for (int i = 0; i < numberOfRules; i++)
            {
                // Each rule costs its ScriptableObject envelope plus its own content, in the order
                // Serialize emits them.
                size += ScriptableObjectSerializer.Size<XdeCollisionRule>(ruleSet.rules[i]);
                size += XdeCollisionRuleSerializer.Size(ruleSet.rules[i]);
            }

            return size;
        }

        public override int Serialize(byte[] dest, XdeAdditionalRules ruleSet, int offset)
        {
            int start = offset;

            var numberOfRules = ruleSet.rules.Count;
            offset += xsm_headers.serializeArrayHeader(dest, 2 +  2 * numberOfRules, offset);  // Array header guard

            offset += xde_types.xde_int.serialize(dest, version, offset);

            offset += xde_types.xde_int.serialize(dest, numberOfRules, offset);
            for (int i = 0; i < numberOfRules; i++)
            {
                offset += ScriptableObjectSerializer.Serialize<XdeCollisionRule>(dest, ruleSet.rules[i], offset);
                offset += XdeCollisionRuleSerializer.Serialize(dest, ruleSet.rules[i], offset);
            }

            return offset - start;
        }

        public override int Deserialize(byte[] src, XdeAdditionalRules ruleSet, int offset)
        {
            return 0;
        }

        public override int Create(byte[] src, GameObject go, int offset)
        {             
            base.Create(src, go, offset);

            var comp = go.GetComponent<XdeAdditionalRules>();
            int start = offset;

            int count = 0;
            // The array count is read only to step past the header; the layout that follows is
            // chosen by the version.
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref count);
            
            int version = 0;
            offset += xde_types.xde_int.deserialize(src, ref version, offset);

            // An unknown version is logged and nothing after it is read, so the returned length
            // covers only the header and the version.
            if (version == 0)
                offset += DeserializeV0(src, comp, offset);
            else if (version == 1)
                offset += DeserializeV1(src, comp, offset);
            else
                Debug.LogError("Cannot deserialize XdeAdditionalRules : version " + version + " not supported");

            return offset - start;
        }

        // Obsolete : V1 is with new collision system
        private static int DeserializeV0(byte[] src, XdeAdditionalRules ruleSet, int offset)
        {
            int start = offset;

            // Version 0 stored a single group matrix, so the list is replaced by one newly created
            // rule that receives every group and pairing.
            ruleSet.rules.Clear();
            var r = ScriptableObject.CreateInstance<XdeCollisionRule>();
            r.name = ruleSet.name + " rule";
            ruleSet.rules.Add(r);

            ruleSet.rules[0].groups.Clear();
            ruleSet.rules[0].infos.Clear();
            
            int numberOfGroups = 0;
            offset += xde_types.xde_int.deserialize(src, ref numberOfGroups, offset);
            for (int i = 0; i < numberOfGroups; i++)
            {
                string groupName = "";
                offset += xde_types.xde_string.deserialize(src, ref groupName, offset);
                XdeCollisionGroup cg = ScriptableObject.CreateInstance<XdeCollisionGroup>();
                cg.name = groupName;
                ruleSet.rules[0].groups.Add(cg);
            }

            // The matrix has numberOfGroups² cells in row-major order, each an int mode and a bool
            // that is read only to advance the offset; 3 groups give 9 CGInfo entries, including
            // each group paired with itself.
            for (int i = 0; i < numberOfGroups; i++)
            {
                for (int j = 0; j < numberOfGroups; j++)
                {
                    int mode = 0;
                    bool toSkip = false;
                    offset += xde_types.xde_int.deserialize(src, ref mode, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref toSkip, offset);

                    CGInfo info = new CGInfo();
                    info.mode = (xde_types.core.collision_mode)mode;
                    info.groupA = ruleSet.rules[0].groups[i];
                    info.groupB = ruleSet.rules[0].groups[j];
                    ruleSet.rules[0].infos.Add(info);
                }
            }
  
            ruleSet.rules[0].CleanUp(false);

            // Merging into the live rule set happens only while the application is playing; in the
            // editor the rules are only stored on the component.
            if (Application.isPlaying)
                ruleSet.IntegrateToRuleSet();
 
            return offset - start;
        }

        private static int DeserializeV1(byte[] src, XdeAdditionalRules ruleSet, int offset)
        {
            int start = offset;

            // ruleSet may be null; rules are then still read to advance the offset but are not
            // kept. IntegrateToRuleSet below is then skipped.
            if (ruleSet != null)
                ruleSet.rules.Clear();

            int numberOfRules = 0; 
            offset += xde_types.xde_int.deserialize(src, ref numberOfRules, offset);
            for (int i = 0; i < numberOfRules; i++)
            {
                XdeCollisionRule rule = null;
                // The rule object is obtained through ref first and its groups and pairings are
                // read into it next, matching the two entries per rule that Serialize writes.
                offset += ScriptableObjectSerializer.Deserialize<XdeCollisionRule>(src, ref rule, offset);
                offset += XdeCollisionRuleSerializer.Deserialize(src, rule, offset);

                if (ruleSet != null)
                    ruleSet.rules.Add(rule);
            }

            if (Application.isPlaying && ruleSet != null)
                ruleSet.IntegrateToRuleSet();

            return offset - start;
        }
    }
}
