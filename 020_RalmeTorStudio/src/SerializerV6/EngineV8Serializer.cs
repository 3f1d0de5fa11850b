#pragma warning disable CS0108, CS0114  
using UnityEngine;
using RalmeTor.Core;
using cysario.unity.utils;
using System;
using UnityEngine.UI;
using RalmeTor.Core.Collision;
using xde_types;
using RalmeTor.Studio.SerializerV8;

using System.Linq;
namespace RalmeTor.Studio.SerializerV6
{
    /// <summary>
    /// Stores each LOD's screen-relative transition height and its renderers, written as the
    /// instance IDs of the renderers' GameObjects, with -1 for empty slots.
    /// </summary>
    public class LODGroupSerializer : ComponentSerializer<LODGroup>
    {
        static int version = 0;
        /// <summary>
        /// Must match Serialize byte for byte; every renderer slot costs one int whether it is
        /// filled or not.
        /// </summary>
        override public int Size(LODGroup lodGroup)
        {
            int sz = 0;

            sz += xde_int.size(ref version);
            int lodCount = lodGroup.lodCount;
            sz += xde_int.size(ref lodCount);

            // GetLODs returns the levels in order, and SetLODs restores them in that same order on
            // load.
            LOD[] LODs = lodGroup.GetLODs();
            for(int i = 0; i < LODs.Length; i++)
            {
                {
                    float val = LODs[i].screenRelativeTransitionHeight;
                    sz += xde_float.size(ref val);
                }
              
                int count = LODs[i].renderers.Length;
                sz += xde_int.size(ref count);
                for (int j = 0; j < count; ++j)
                {
                    int instanceID = -1;
                    // Unity's bool conversion also treats destroyed renderers as missing, so those
                    // slots are written as -1 too.
                    if (LODs[i].renderers[j])
                    {
                        instanceID = LODs[i].renderers[j].gameObject.GetInstanceID();
                    }
                    
                    sz += xde_int.size(ref instanceID);
                }
            }
            
            return sz;
        }

        /// <summary>
        /// Layout is version, LOD count, then for each LOD its height, its renderer count and that
        /// many renderer IDs.
        /// </summary>
        override public int Serialize(byte[] dest, LODGroup lodGroup, int offset)
        {
            int _offset = offset;
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_int.serialize(dest, lodGroup.lodCount, offset);

            LOD[] LODs = lodGroup.GetLODs();
            for(int i = 0; i < LODs.Length; i++)
            {
                offset += xde_float.serialize(dest, LODs[i].screenRelativeTransitionHeight, offset);
                offset += xde_int.serialize(dest, LODs[i].renderers.Length, offset);
                for (int j = 0; j < LODs[i].renderers.Length; j++)
                {
                    if(LODs[i].renderers[j])
                    {
                        offset += xde_int.serialize(dest, LODs[i].renderers[j].gameObject.GetInstanceID(), offset);
                    }
                    else
                    {
                        offset += xde_int.serialize(dest, -1, offset);
                    }
                }
            }

            return offset - _offset;
        }

        /// <summary>
        /// Fills an existing LODGroup rather than creating one; for an unknown version only the
        /// version int is consumed.
        /// </summary>
        override public int Deserialize(byte[] src, LODGroup lodGroup, int offset)
        {
            int _offset = offset;
            int v = 0;
            offset += xde_int.deserialize(src, ref v, offset);
            
            if(v == 0)
            {
                offset += DeserializeV60(src, lodGroup, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize LODGroup : version " + v + " not supported");
            }

            return offset - _offset;
        }

        static int DeserializeV60(byte[] src, LODGroup lodGroup, int offset)
        {
            int _offset = offset;
            int count = 0;
            offset += xde_int.deserialize(src, ref count, offset);

            // Guards the LOD count against negatives and values larger than the bytes left before
            // allocating; the renderer count below is checked the same way.
            if (count < 0 || count > src.Length - offset)
            {
                throw new ArgumentOutOfRangeException(nameof(src), "Cannot deserialize LODGroup : invalid LOD count " + count);
            }
            
            LOD[] LODs = new LOD[count];
            for(int i = 0; i < count; i++)
            {
                float val = 0;
                offset += xde_float.deserialize(src, ref val, offset);
                
                int rcount = 0;
                offset += xde_int.deserialize(src, ref rcount, offset);

                if (rcount < 0 || rcount > src.Length - offset)
                {
                    throw new ArgumentOutOfRangeException(nameof(src), "Cannot deserialize LODGroup : invalid renderer count " + rcount);
                }

                Renderer[] renderers = new Renderer[rcount];
                for(int j = 0; j < rcount; j++)
                {
                    int refUid = 0;
                    offset += xde_int.deserialize(src, ref refUid, offset);
                    
                    // -1 marks an empty slot. Any other id must be a key of oldUidToNewGO, which
                    // maps the instance ID a GameObject had when saved to the GameObject recreated
                    // from it. A GameObject without a Renderer leaves the slot null through
                    // GetComponent.
                    if(refUid != -1)
                    {
                        renderers[j] = SceneSerializer.oldUidToNewGO[refUid].GetComponent<Renderer>();
                    }
                    else
                    {
                        renderers[j] = null;
                    }
                }
                LODs[i] = new LOD(val, renderers);
            }
            // SetLODs replaces all levels at once, and RecalculateBounds then refits the group's
            // bounds to the new renderers.
            lodGroup.SetLODs(LODs); 
            lodGroup.RecalculateBounds();

            return offset - _offset;
        }
    }
    
    /// <summary>
    /// Version 1 layout: mass, weight-on-start flag, centre-of-gravity flag with an optional
    /// vector, custom-inertia flag with optional moments, a full-matrix flag and then either the
    /// axes or the full matrix, the mesh collider persistence flag, the contact material name, and
    /// finally (owner id, group index) pairs. Version 0 has only mass, the weight flag, the
    /// material name and the pairs.
    /// </summary>
    public class XdeRigidBodySerializer : ComponentSerializer<XdeRigidBody>
    {
        static int version = 1;

        /// <summary>
        /// Follows Serialize; the optional blocks are counted only under the same flags, so the two
        /// methods must branch identically.
        /// </summary>
        override public int Size(XdeRigidBody rb)
        {
            int sz = 0;

            sz += xde_int.size(ref version);

            double mass = rb.mass;
            sz += xde_double.size(ref mass);

            bool weightEnabled = rb.weightEnabledOnStart;
            sz += xde_bool.size(ref weightEnabled);

            bool overwriteCOG = rb.overwriteCOG;
            sz += xde_bool.size(ref overwriteCOG);

            if(overwriteCOG)
            {
                sz += xde_vector3f.size(ref rb.centerOfGravity);
            }
            bool customInertia = rb.customMomentsOfInertia;
            sz += xde_bool.size(ref customInertia);

            if(customInertia)
            {
                sz += xde_vector3f.size(ref rb.momentsOfInertia);

                bool fullInertia = rb.defineFullInertiaMatrix;
                sz += xde_bool.size(ref fullInertia);

                if(fullInertia == false)
                {
                    xde_types.matrix_double inertiaAxes = rb.inertiaAxes.getAsXsmMatrix();
                    sz += xde_matrix_double.size(ref inertiaAxes);
                }
                else
                {
                    xde_types.matrix_double inertiaMatrix = rb.inertiaMatrix.getAsXsmMatrix();
                    sz += xde_matrix_double.size(ref inertiaMatrix);
                }
            }

            bool useComp = rb.useMeshColliderPersistence;
            sz += xde_bool.size(ref useComp);

            // A missing contact material is stored as an empty string.
            string matName = rb.contactMaterial != null ? rb.contactMaterial.name : "";
            sz += xde_string.size(ref matName);

            // Null entries are left out of the count and skipped in the loop, so the count matches
            // the number of pairs written.
            int count = rb.collisionGroups.FindAll(g => g != null).Count;
            sz += xde_int.size(ref count);
            XdeCollisionRuleSet ruleSet = UnityEngine.Object.FindObjectOfType<XdeScene>().GetComponent<XdeCollisionRuleSet>();
            for(int i = 0; i < rb.collisionGroups.Count; i++)
            {
                if (rb.collisionGroups[i] == null) continue;
                int refUid = -1;
                sz += xde_int.size(ref refUid);

                // The group index comes from the first rule of the scene's XdeCollisionRuleSet,
                // the same lookup Serialize uses.
                int groupId = ruleSet.rules[0].GetGroupIndex(rb.collisionGroups[i]);
                sz += xde_int.size(ref groupId);
            }

            return sz;
        }

        override public int Serialize(byte[] dest, XdeRigidBody rb, int offset)
        {
            int _offset = offset;
            
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_double.serialize(dest, rb.mass, offset);
            offset += xde_bool.serialize(dest, rb.weightEnabledOnStart, offset);

            bool overwriteCOG = rb.overwriteCOG;
            offset += xde_bool.serialize(dest, overwriteCOG, offset);
            if (overwriteCOG)
            {
                offset += xde_vector3f.serialize(dest, rb.centerOfGravity, offset);
            }

            bool customMomentsOfInertia = rb.customMomentsOfInertia;
            offset += xde_bool.serialize(dest, customMomentsOfInertia, offset);
            if(customMomentsOfInertia)
            {
                offset += xde_vector3f.serialize(dest, rb.momentsOfInertia, offset);
                bool defineFullInertiaMatrix = rb.defineFullInertiaMatrix;
                offset += xde_bool.serialize(dest, defineFullInertiaMatrix, offset);

                if(defineFullInertiaMatrix == false)
                {
                    xde_types.matrix_double intertiaAxes = rb.inertiaAxes.getAsXsmMatrix();
                    offset += xde_matrix_double.serialize(dest, intertiaAxes, offset);
                }
                else
                {
                    xde_types.matrix_double intertiaMatrix = rb.inertiaMatrix.getAsXsmMatrix();
                    offset += xde_matrix_double.serialize(dest, intertiaMatrix, offset);
                }
            }

            bool useComp = rb.useMeshColliderPersistence;
            offset += xde_bool.serialize(dest, useComp, offset);

            string matName = rb.contactMaterial != null ? rb.contactMaterial.name : "";
            offset += xde_string.serialize(dest, matName, offset);

            int count = rb.collisionGroups.FindAll(g => g != null).Count;
            offset += xde_int.serialize(dest, count, offset);
            XdeCollisionRuleSet ruleSet = UnityEngine.Object.FindObjectOfType<XdeScene>().GetComponent<XdeCollisionRuleSet>();
            for (int i = 0; i < rb.collisionGroups.Count; i++)
            {
                if (rb.collisionGroups[i] == null) continue;
                // The owner id is always -1 here, so every group is saved as belonging to the
                // scene rule set rather than to an XdeAdditionalRules object.
                offset += xde_int.serialize(dest, -1, offset);

                offset += xde_int.serialize(dest, ruleSet.rules[0].GetGroupIndex(rb.collisionGroups[i]), offset);
            }

            return offset - _offset;
        }

        /// <summary>
        /// Fills the existing component in place; for an unknown version only the version int is
        /// consumed.
        /// </summary>
        override public int Deserialize(byte[] src, XdeRigidBody rb, int offset)
        {
            int _offset = offset;
            int v = 0;
            offset += xde_int.deserialize(src, ref v, offset);
            
            if(v == 1)
            {
                offset += DeserializeV61(src, rb, offset);
            }
            else if(v == 0)
            {
                offset += DeserializeV60(src, rb, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize XdeRigidBody : version " + v + " not supported");
            }
            
          
            return offset - _offset;
        }

        /// <summary>
        /// Reads straight into the rigid body's fields by ref, so each flag just read decides which
        /// optional block follows, exactly as Serialize wrote them.
        /// </summary>
        static int DeserializeV61(byte[] src, XdeRigidBody rb, int offset)
        {
            int _offset = offset;
            
            offset += xde_double.deserialize(src, ref rb.mass, offset);
            offset += xde_bool.deserialize(src, ref rb.weightEnabledOnStart, offset);
            offset += xde_bool.deserialize(src, ref rb.overwriteCOG, offset);
            if(rb.overwriteCOG)
            {
                offset += xde_vector3f.deserialize(src, ref rb.centerOfGravity, offset);
            }
            offset += xde_bool.deserialize(src, ref rb.customMomentsOfInertia, offset);
            if(rb.customMomentsOfInertia)
            {
                offset += xde_vector3f.deserialize(src, ref rb.momentsOfInertia, offset);
                offset += xde_bool.deserialize(src, ref rb.defineFullInertiaMatrix, offset);
                if(rb.defineFullInertiaMatrix == false)
                {
                    xde_types.matrix_double inertiaAxes = new matrix_double();
                    offset += xde_matrix_double.deserialize(src, ref inertiaAxes, offset);
                    rb.inertiaAxes.fillFromXsmMatrix(inertiaAxes);
                }
                else
                {
                    xde_types.matrix_double inertiaMatrix = new matrix_double();
                    offset += xde_matrix_double.deserialize(src, ref inertiaMatrix, offset);
                    rb.inertiaMatrix = new Matrix3s();
                    rb.inertiaMatrix.fillFromXsmMatrix(inertiaMatrix);
                }
            }

            offset += xde_bool.deserialize(src, ref rb.useMeshColliderPersistence, offset);

            string matName = "";
            offset += xde_string.deserialize(src, ref matName, offset);
            // The contact material is resolved by name through FindOrCreate, including the empty
            // name written when no material was set.
            XdeContactMaterial mat = ScriptableObjectSerializer.FindOrCreate<XdeContactMaterial>(matName);
            rb.contactMaterial = mat;

            int count = 0;
            offset += xde_int.deserialize(src, ref count, offset);

            // Groups are appended to collisionGroups; entries already in the list are kept.
            for(int i = 0; i < count; i++)
            {
                int refUid = 0;
                offset += xde_int.deserialize(src, ref refUid, offset);

                int groupId = 0;
                offset += xde_int.deserialize(src, ref groupId, offset);

                // Both ints of the pair are already read, so skipping with continue keeps the
                // stream aligned. The check rejects only negatives and indices beyond the buffer
                // length.
                if (groupId < 0 || groupId > src.Length)
                {
                    Debug.Log("There was an invalid collision group index " + groupId + " when deserializing XdeRigidBody " + rb.name);
                    continue;
                }

                XdeCollisionRuleSet ruleSet = null;
                XdeAdditionalRules rules = null;
                // Owner -1 selects the scene's rule set. Any other id is looked up among the
                // recreated GameObjects to get their XdeAdditionalRules, and an unknown id logs
                // and skips the pair. If no XdeScene or component is found, both stay null and
                // nothing is added.
                if(refUid == -1)
                {
                    ruleSet = UnityEngine.Object.FindObjectOfType<XdeScene>()?.GetComponent<XdeCollisionRuleSet>();
                }
                else if(SceneSerializer.oldUidToNewGO.ContainsKey(refUid))
                {
                    rules = SceneSerializer.oldUidToNewGO[refUid].GetComponent<XdeAdditionalRules>();
                }
                else
                {
                    Debug.Log("There was a missing XdeAdditionalRules reference when deserializing XdeRigidBody " + rb.name);
                    continue;
                }

                if(ruleSet != null)
                {
                    // Pads the group list with new XdeCollisionGroup instances up to groupId so
                    // the index is valid. For example, with 2 groups and groupId 4, indices 2, 3
                    // and 4 are created and index 4 is added to the body.
                    if (groupId >= ruleSet.rules[0].groups.Count)
                    {
                        for (int j = ruleSet.rules[0].groups.Count; j <= groupId; j++)
                        {
                            XdeCollisionGroup group = ScriptableObject.CreateInstance<XdeCollisionGroup>();
                            ruleSet.rules[0].groups.Add(group);
                        }
                    }
                    rb.collisionGroups.Add(ruleSet.rules[0].groups[groupId]);
                }
                // ruleSet and rules come from exclusive branches above, so at most one of these
                // two blocks adds a group per pair.
                if(rules != null)
                {
                    if (groupId >= rules.rules[0].groups.Count)
                    {
                        for (int j = rules.rules[0].groups.Count; j <= groupId; j++)
                        {
                            XdeCollisionGroup group = ScriptableObject.CreateInstance<XdeCollisionGroup>();
                            rules.rules[0].groups.Add(group);
                        }
                    }
                    rb.collisionGroups.Add(rules.rules[0].groups[groupId]);
                }
            }
                
            return offset - _offset;
        }
        /// <summary>
        /// Version 0 carries no centre-of-gravity, inertia or persistence data, so those fields
        /// keep their current values; the material and group pairs are read as in version 1.
        /// </summary>
        static int DeserializeV60(byte[] src, XdeRigidBody rb, int offset)
        {
         int _offset = offset;
         
         offset += xde_double.deserialize(src, ref rb.mass, offset);
         offset += xde_bool.deserialize(src, ref rb.weightEnabledOnStart, offset);
         string matName = "";
         offset += xde_string.deserialize(src, ref matName, offset);
         XdeContactMaterial mat = ScriptableObjectSerializer.FindOrCreate<XdeContactMaterial>(matName);
         rb.contactMaterial = mat;

         int count = 0;
         offset += xde_int.deserialize(src, ref count, offset);

         for (int i = 0; i < count; i++)
         {
             int refUid = 0;
             offset += xde_int.deserialize(src, ref refUid, offset);

             int groupId = 0;
             offset += xde_int.deserialize(src, ref groupId, offset);

             if (groupId < 0 || groupId > src.Length)
             {
                 Debug.Log("There was an invalid collision group index " + groupId + " when deserializing XdeRigidBody " + rb.name);
                 continue;
             }

             XdeCollisionRuleSet ruleSet = null;
             XdeAdditionalRules rules = null;
             if(refUid == -1)
             {
                 ruleSet = UnityEngine.Object.FindObjectOfType<XdeScene>()?.GetComponent<XdeCollisionRuleSet>();
             }
             else if(SceneSerializer.oldUidToNewGO.ContainsKey(refUid))
             {
                 rules = SceneSerializer.oldUidToNewGO[refUid].GetComponent<XdeAdditionalRules>();
             }
             else
             {
                 Debug.Log("There was a missing XdeAdditionalRules reference when deserializing XdeRigidBody " + rb.name);
                 continue;
             }

             // Same padding rule as in version 1, here choosing either the scene rule set or the
             // additional rules, never both.
             if(ruleSet != null)
             {
                 if (groupId >= ruleSet.rules[0].groups.Count)
                 {
                     for (int j = ruleSet.rules[0].groups.Count; j <= groupId; j++)
                     {
                         XdeCollisionGroup group = ScriptableObject.CreateInstance<XdeCollisionGroup>();
                         ruleSet.rules[0].groups.Add(group);
                     }
                 }
                 rb.collisionGroups.Add(ruleSet.rules[0].groups[groupId]); 
             }
             else if(rules != null)
             {
                 if (groupId >= rules.rules[0].groups.Count)
                 {
                     for (int j = rules.rules[0].groups.Count; j <= groupId; j++)
                     {
                         XdeCollisionGroup group = ScriptableObject.CreateInstance<XdeCollisionGroup>();
                         rules.rules[0].groups.Add(group);
                     }
                 }
                 rb.collisionGroups.Add(rules.rules[0].groups[groupId]);
             }
         }
         
         return offset - _offset;
        }
    }
}
#pragma warning restore CS0108, CS0114 
