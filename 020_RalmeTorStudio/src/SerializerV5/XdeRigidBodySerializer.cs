/*
 * Saves an XdeRigidBody's mass, weight-on-start flag, contact material name and collision group
 * membership, and restores them onto an existing body. Each non-null collision group is written as
 * a pair. The pair holds an assembly id, which is always -1 on write, and the group's index in the
 * first rule of the XdeCollisionRuleSet on the scene's XdeScene. On load, -1 pairs resolve against
 * that scene rule set, and other ids resolve against the XdeAdditionalRules of the GameObject
 * mapped through SceneSerializer.oldUidToNewGO. Groups are created where the index runs past the
 * current list.
 */
using Brain;
using System;
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Core.Collision;
using RalmeTor.Studio.SerializerV8;
using xde_types;

namespace RalmeTor.Studio.SerializerV5
{
    public class XdeRigidBodySerializer : ComponentSerializer<XdeRigidBody> {
        public override int Size(XdeRigidBody rb) {
            int size = 0;

            double mass = rb.mass;
            size += xde_double.size(ref mass);
            bool weightEnabled = rb.weightEnabledOnStart;
            size += xde_bool.size(ref weightEnabled);
            string contactMaterial = rb.contactMaterial != null ? rb.contactMaterial.name : "";
            size += xde_string.size(ref contactMaterial);
            // Null entries are excluded from the count and skipped in the loop below, so the
            // stored count equals the number of pairs that follow. Serialize repeats the same
            // filtering.
            int collGroupChilds = rb.collisionGroups.FindAll(g => g != null).Count;
            size += xde_int.size(ref collGroupChilds);
            // Needs an XdeScene object carrying an XdeCollisionRuleSet in the scene; group indices
            // come from its first rule only.
            XdeCollisionRuleSet ruleset = UnityEngine.Object.FindObjectOfType<XdeScene>().GetComponent<XdeCollisionRuleSet>();
            for (int i = 0; i < rb.collisionGroups.Count; ++i) {
                if (rb.collisionGroups[i] == null) continue;
                int assemblyId = -1; 
                size += xde_int.size(ref assemblyId);
                int groupIdx = ruleset.rules[0].GetGroupIndex(rb.collisionGroups[i]);
                size += xde_int.size(ref groupIdx);
            }
            return size;
        }

        public override int Serialize(byte[] dest, XdeRigidBody rb, int offset) {
            int initOffset = offset;
            offset += xde_double.serialize(dest, rb.mass, offset);
            offset += xde_bool.serialize(dest, rb.weightEnabledOnStart, offset);
            string contactMaterial = rb.contactMaterial != null ? rb.contactMaterial.name : "";
            offset += xde_string.serialize(dest, contactMaterial, offset);
            int collGroupChilds = rb.collisionGroups.FindAll(g => g != null).Count;
            offset += xde_int.serialize(dest, collGroupChilds, offset);
            XdeCollisionRuleSet ruleset = UnityEngine.Object.FindObjectOfType<XdeScene>().GetComponent<XdeCollisionRuleSet>();
            for (int i = 0; i < rb.collisionGroups.Count; ++i) {                
                if (rb.collisionGroups[i] == null) continue;
                offset += xde_int.serialize(dest, -1, offset);
                offset += xde_int.serialize(dest, ruleset.rules[0].GetGroupIndex(rb.collisionGroups[i]), offset);
            }
            return offset - initOffset;
        }

        public override int Deserialize(byte[] src, XdeRigidBody rb, int offset) {
            int initOffset = offset;
            offset += xde_double.deserialize(src, ref rb.mass, offset);
            offset += xde_bool.deserialize(src, ref rb.weightEnabledOnStart, offset);
            string conMaterialName = "";
            offset += xde_string.deserialize(src, ref conMaterialName, offset);
            // The contact material is resolved by its saved name through
            // ScriptableObjectSerializer.FindOrCreate rather than rebuilt from stored fields.
            XdeContactMaterial contactMaterial = ScriptableObjectSerializer.FindOrCreate<XdeContactMaterial>(conMaterialName);
            rb.contactMaterial = contactMaterial;

            int collGroupChilds = 0;
            offset += xde_int.deserialize(src, ref collGroupChilds, offset);
            for (int i = 0; i < collGroupChilds; ++i) {
                int assemblyId = 0;
                offset += xde_int.deserialize(src, ref assemblyId, offset);
                int groupIdx = 0;
                offset += xde_int.deserialize(src, ref groupIdx, offset);                

                XdeCollisionRuleSet ruleset = null;
                XdeAdditionalRules rules = null;                
                // Both ints of the pair are read before this branch, so skipping a pair with
                // continue leaves the offset correct for the next one. If no XdeScene exists,
                // ruleset stays null and the pair adds no group.
                if (assemblyId == -1) {
                    ruleset = UnityEngine.Object.FindObjectOfType<XdeScene>()?.GetComponent<XdeCollisionRuleSet>();
                }
                else {
                    if (SceneSerializer.oldUidToNewGO.ContainsKey(assemblyId)) {
                        rules = SceneSerializer.oldUidToNewGO[assemblyId].GetComponent<XdeAdditionalRules>();
                    }
                    else {
                        Debug.Log("There was a missing XdeAdditionalRules reference when deserializing XdeRigidBody " + rb.name);
                        continue;
                    }
                }

                if (ruleset != null) {
                    // Missing groups are padded with new empty ones up to groupIdx. Example: with
                    // 2 groups and groupIdx 4, indices 2, 3 and 4 are created and groups[4] is
                    // added to the body.
                    if(groupIdx >= ruleset.rules[0].groups.Count) {
                        for(int j = ruleset.rules[0].groups.Count; j <= groupIdx; ++j) {
                            XdeCollisionGroup grp = ScriptableObject.CreateInstance<XdeCollisionGroup>();
                            ruleset.rules[0].groups.Add(grp);
                        }
                    }                    
                    // Groups are appended to the body's existing collisionGroups list, which is
                    // not cleared first.
                    rb.collisionGroups.Add(ruleset.rules[0].groups[groupIdx]);
                }
                else if(rules != null) {
                    // The same padding applies to the assembly's XdeAdditionalRules, again using
                    // only its first rule.
                    if (groupIdx >= rules.rules[0].groups.Count) {
                        for (int j = rules.rules[0].groups.Count; j <= groupIdx; ++j) {
                            XdeCollisionGroup grp = ScriptableObject.CreateInstance<XdeCollisionGroup>();
                            rules.rules[0].groups.Add(grp);
                        }
                    }
                    rb.collisionGroups.Add(rules.rules[0].groups[groupIdx]);
                }
            }
            return offset - initOffset;
        }
    }
}
