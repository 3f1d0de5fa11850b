/*
 * Saves and restores the collision groups of the first rule of an XdeAdditionalRules component.
 * Size must count exactly the bytes Serialize writes: a group count N, then N group names, then
 * N×N entries of an int mode and a bool, row by row. Create replaces the rule list with one fresh,
 * empty XdeCollisionRule so that Deserialize can index rules[0]. Deserialize then rebuilds the
 * groups and the pairwise infos from the stream. Each method returns the number of bytes it moved
 * past offset.
 */
using RalmeTor.Core.Collision;
using RalmeTor.Core.Joint;
using RalmeTor.Studio;
using xde_types;
using UnityEngine;

namespace RalmeTor.Studio.SerializerV4
{
    public class XdeAdditionalRulesSerializer : SerializerV8.ComponentSerializer<XdeAdditionalRules>
    {
        /// <summary>
        /// Only rules[0] is read, so the rule list must hold at least one rule. The size calls take
        /// ref arguments, which is why the values are copied into locals first.
        /// </summary>
        public override int Size(XdeAdditionalRules ruleSet)
        {
            int size = 0;
            // version 0.3.24
            {
                int num = ruleSet.rules[0].groups.Count;
                size += xde_int.size(ref num);

                for (int i = 0; i < num; i++)
                {
                    var name = ruleSet.rules[0].groups[i].name;
                    size += xde_string.size(ref name);
                }

                // Every ordered pair is counted, the diagonal included, so N = 3 gives 9 entries;
                // this matches the nested loops in Serialize and Deserialize.
                for (int i = 0; i < num; i++)
                {
                    for (int j = 0; j < num; j++)
                    {
                        int mode = (int)ruleSet.rules[0].GetInfo(i, j).mode;
                        size += xde_int.size(ref mode);

                        bool dummy = true;
                        size += xde_bool.size(ref dummy);
                    }
                }
            }
            return size;
        }
        public override int Serialize(byte[] dest, XdeAdditionalRules ruleSet, int offset)
        {
            int startOffset = offset;

            // version 0.3.24
            {
                int num = ruleSet.rules[0].groups.Count;
                offset += xde_int.serialize(dest, num, offset);

                for (int i = 0; i < num; i++)
                {
                    offset += xde_string.serialize(dest, ruleSet.rules[0].groups[i].name, offset);
                }

                for (int i = 0; i < num; i++)
                {
                    for (int j = 0; j < num; j++)
                    {
                        offset += xde_int.serialize(dest, (int)ruleSet.rules[0].GetInfo(i, j).mode, offset);
                        // The bool is always written as true. Deserialize reads it and does not
                        // use it, but it has to stay so that the byte layout still lines up.
                        offset += xde_bool.serialize(dest, true, offset);
                    }
                }
            }
            return offset - startOffset;
        }
        public override int Create(byte[] src, GameObject value, int offset)
        {
            base.Create(src, value, offset);
            var ruleSet = value.GetComponent<XdeAdditionalRules>();
            // This leaves exactly one rule with no groups or infos. Create consumes no bytes,
            // which is why it returns 0.
            ruleSet.rules.Clear();
            var rule = ScriptableObject.CreateInstance<XdeCollisionRule>();
            rule.name = ruleSet.name + " rule";
            ruleSet.rules.Add(rule);
            rule.groups.Clear();
            rule.infos.Clear();

            return 0;
        }
        public override int Deserialize(byte[] src, XdeAdditionalRules ruleSet, int offset)
        {
            int startOffset = offset;

            // version 0.3.24
            {
                int num = 0;
                offset += xde_int.deserialize(src, ref num, offset);

                for (int i = 0; i < num; i++)
                {
                    string name = "";
                    offset += xde_string.deserialize(src, ref name, offset);
                    // A group already present at index i is renamed in place, and any further
                    // names create new XdeCollisionGroup instances, so there are at least num
                    // groups after the loop.
                    if (i < ruleSet.rules[0].groups.Count)
                    {
                        ruleSet.rules[0].groups[i].name = name;
                    }
                    else
                    {
                        var group = ScriptableObject.CreateInstance<XdeCollisionGroup>();
                        group.name = name;
                        ruleSet.rules[0].groups.Add(group);
                    }
                }
                for (int i = 0; i < num; i++)
                {
                    for (int j = 0; j < num; j++)
                    {
                        int mode = 0;
                        bool dummy = false;
                        offset += xde_int.deserialize(src, ref mode, offset);
                        offset += xde_bool.deserialize(src, ref dummy, offset);
                        // Each (i, j) pair read appends a new CGInfo to infos, and entries already
                        // in infos stay.
                        CGInfo newinfo = new CGInfo();
                        newinfo.mode = (xde_types.core.collision_mode)mode;
                        newinfo.groupA = ruleSet.rules[0].groups[i];
                        newinfo.groupB = ruleSet.rules[0].groups[j];
                        ruleSet.rules[0].infos.Add(newinfo);
                    }
                }
            }
            ruleSet.rules[0].CleanUp(false);
            // IntegrateToRuleSet runs only while the application is playing, and only after
            // CleanUp.
            if (Application.isPlaying)
			{
                ruleSet.IntegrateToRuleSet();
            }
            return offset - startOffset;
        }
    }
}
