/*
 * Converts the first collision rule of an XdeAdditionalRules component to and from a byte stream.
 * The stream holds a version int, a group count N, the N group names, and then an N×N grid of
 * (mode int, bool) pairs, walked row by row. Size must match Serialize field for field so the
 * caller can size the buffer. Create resets the component to one fresh empty rule, and Deserialize
 * then fills that rule's groups and pairwise infos. All methods touch only rules[0].
 */
using System;
using System.IO;

using UnityEngine;

using RalmeTor.Core.Collision;
using xde_types;

namespace RalmeTor.Studio.SerializerV6
{ /* XDE DOXYGEN IS UNAWARE OF C# NAMESPACES...*/


public class XdeAdditionalRulesSerializer : SerializerV8.ComponentSerializer<XdeAdditionalRules>
{    static int version = 0;

    /// <summary>
    /// Counts bytes by walking the same fields in the same order as Serialize. For 3 groups this is
    /// the version and count ints, 3 names, and 9 (int, bool) pairs.
    /// </summary>
    public override int Size(XdeAdditionalRules ruleSet)
    {
        int size = 0;
        size += xde_int.size(ref version);
        // rules must hold at least one entry here and in every other method, since index 0 is read
        // without a check.
        int numberOfExtraCollisionGroups = ruleSet.rules[0].groups.Count;
        size += xde_int.size(ref numberOfExtraCollisionGroups);
       // write the groups in serialized order
        for (int i = 0; i < numberOfExtraCollisionGroups; ++i)
        {
            string name = ruleSet.rules[0].groups[i].name;
            size += xde_string.size(ref name);// group color not serialized in > 6.0 version
        }
       // write groups pairwise relations in serialized order : we loop twice to maintain the expected serialization group order
        for (int a = 0; a < numberOfExtraCollisionGroups; ++a)
        {
            for (int b = 0; b < numberOfExtraCollisionGroups; ++b)
            {
                CGInfo info = ruleSet.rules[0].GetInfo(a,b);
                int collisionMode = (int)info.mode;
                size += xde_int.size(ref collisionMode);
                // A constant true is sized here because Serialize always writes true in this slot.
                bool bidirectionnal = true;
                size += xde_bool.size(ref bidirectionnal);// bidirectionnal not serialized in > 6.0 version
            }
        }
        return size;
    }
    /// <summary>
    /// Writes at offset and returns the number of bytes written, found as the end offset minus the
    /// start offset.
    /// </summary>
    public override int Serialize(byte[] dest, XdeAdditionalRules ruleSet, int offset) /* xsm::mp::serialize() function like */
    {
      int first_offset = offset;
      offset += xde_int.serialize(dest,version,offset);

      int numberOfExtraCollisionGroups = ruleSet.rules[0].groups.Count;
      offset += xde_int.serialize(dest,numberOfExtraCollisionGroups,offset);

      // write the groups in serialized order
      for (int i = 0; i < numberOfExtraCollisionGroups; ++i)
      {
         string name = ruleSet.rules[0].groups[i].name;
         offset += xde_string.serialize(dest,name,offset);
      }

      // write groups pairwise relations in serialized order

      for (int a = 0; a < numberOfExtraCollisionGroups; ++a)
      {
          for (int b = 0; b < numberOfExtraCollisionGroups; ++b)
          {
            // GetInfo is called for every ordered pair, including a group with itself. Only the
            // mode is taken from the result.
            CGInfo info = ruleSet.rules[0].GetInfo(a,b);
            offset += xde_int.serialize(dest,(int)info.mode,offset);
            offset += xde_bool.serialize(dest,true,offset); // bidirectionnal not serialized in > 6.0 version
          }
      }
      return offset-first_offset;
    }

    /// <summary>
    /// Replaces whatever rules the component had with one new XdeCollisionRule named after the
    /// component, with empty groups and infos. It returns 0, so it consumes no bytes of src.
    /// </summary>
    public override int Create(byte[] src, GameObject value, int offset)
    {   base.Create(src,value,offset);

        XdeAdditionalRules c = value.GetComponent<XdeAdditionalRules>();

        c.rules.Clear(); 

        XdeCollisionRule serialized_ruleSet = ScriptableObject.CreateInstance<XdeCollisionRule>();
        serialized_ruleSet.name = c.name+" rule";
        c.rules.Add(serialized_ruleSet);
        serialized_ruleSet.groups.Clear();
        serialized_ruleSet.infos.Clear();

        return 0;

    }

    /// <summary>
    /// A version other than 0 is logged, and only the version int is counted as consumed.
    /// </summary>
    public override int Deserialize(byte[] src, XdeAdditionalRules ruleSet, int offset)
    {
        int first_offset = offset;
        int version = -1;
        offset += xde_int.deserialize(src,ref version,offset);
        if(version == 0)
        {
         offset += DeserializeV60(src,ruleSet,offset);
        }
        else
        {
         Debug.LogError("Cannot deserialize XdeAdditionalRules : version " + version + " not supported");
        }

        return offset-first_offset;
    }

    /// <summary>
    /// Group i of the stream overwrites the name of existing group i, or creates a new group when
    /// the rule has fewer. Existing groups past N are kept.
    /// </summary>
    private static int DeserializeV60(byte[] src, XdeAdditionalRules ruleSet, int offset)
    {
      int first_offset = offset;
      int numberOfExtraCollisionGroups = -1;
      offset += xde_int.deserialize(src,ref numberOfExtraCollisionGroups,offset);
      // fill new groups or modify existing one
      for (int i = 0; i < numberOfExtraCollisionGroups; ++i)
      {
        string name = "";
        offset += xde_string.deserialize(src,ref name,offset);
        if(i < ruleSet.rules[0].groups.Count) // overwrite existing
         ruleSet.rules[0].groups[i].name = name;
        else
        {
          XdeCollisionGroup collisionGroup = ScriptableObject.CreateInstance<XdeCollisionGroup>();collisionGroup.name = name;
          ruleSet.rules[0].groups.Add(collisionGroup);
        }

      }

      // fill CG pairwise relations
      for (int a = 0; a < numberOfExtraCollisionGroups; ++a)
      {
          for (int b = 0; b < numberOfExtraCollisionGroups; ++b)
            {
                // The stored bool is read only to move the offset; the resulting CGInfo keeps just
                // the mode.
                int type = 0; offset += xde_int.deserialize(src,ref type,offset);
                bool bidirectionnal = false; offset += xde_bool.deserialize(src,ref bidirectionnal,offset);
                CGInfo cgInfo = new CGInfo();
                cgInfo.mode = (xde_types.core.collision_mode)type;
                cgInfo.groupA = ruleSet.rules[0].groups[a];
                cgInfo.groupB = ruleSet.rules[0].groups[b];
               
                // Infos are appended rather than replaced, so Create must have cleared them first
                // or earlier entries would remain.
                ruleSet.rules[0].infos.Add(cgInfo);
            }
      }
      ruleSet.rules[0].CleanUp(false);

       
    
    // call only when necessary in play mode :

    if(Application.isPlaying)
    {
        // Integration into the rule set happens only while the application is playing; in edit
        // mode the rule is only filled.
        ruleSet.IntegrateToRuleSet(); // not used in edit mode for now
    }
    return offset-first_offset;
    }// DeserializeV60
} /* End of class XdeAdditionalRulesSerializer */
} /* End of namespace */
