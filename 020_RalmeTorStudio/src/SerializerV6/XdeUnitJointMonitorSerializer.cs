using UnityEngine;

using RalmeTor.Core;
using RalmeTor.Core.Monitoring;
using xde_types;

namespace RalmeTor.Studio.SerializerV6
{ /* XDE DOXYGEN IS UNAWARE OF C# NAMESPACES...*/


/// <summary>
/// Writes a joint monitor as a version number followed by the instance ID of its target joint's
/// GameObject and a placeholder bool; reading relinks that ID through SceneSerializer.oldUidToNewGO.
/// </summary>
public class XdeUnitJointMonitorSerializer : SerializerV8.ComponentSerializer<XdeUnitJointMonitor>
{    static int version = 0;

     public override int Size(XdeUnitJointMonitor joint_monitor)
     {
         int size = 0;
         size += xde_int.size(ref version);

         // Size must count exactly the fields Serialize writes, in the same order, or the offsets
         // of every following object in the buffer shift.
         int id = joint_monitor.targetJoint.gameObject.GetInstanceID();
         size += xde_int.size(ref id);
         bool old_force_applied = false;
         size += xde_bool.size(ref old_force_applied);

         return size;
     }
     public override int Serialize(byte[] dest, XdeUnitJointMonitor joint_monitor, int offset) /* xsm::mp::serialize() function like */
     {
        int first_offset = offset;
        offset += xde_int.serialize(dest,version,offset);
        offset += xde_int.serialize(dest,joint_monitor.targetJoint.gameObject.GetInstanceID(),offset);
        offset += xde_bool.serialize(dest,false,offset);
        return offset-first_offset;
     }

     /// <summary>
     /// Only version 0 is read; any other version is logged and only the version int is consumed,
     /// so the bytes that follow are not skipped.
     /// </summary>
     public override int Deserialize(byte[] src, XdeUnitJointMonitor joint_monitor, int offset)
     {
         int first_offset = offset;
         int version = -1;
         offset += xde_int.deserialize(src,ref version,offset);
         if(version == 0)
         {
          offset += DeserializeV60(src,joint_monitor,offset);
         }
         else
         {
          Debug.LogError("Cannot deserialize XdeUnitJointMonitor : version "+version+" not supported");
         }
         return offset-first_offset;
     }

     private static int DeserializeV60(byte[] src, XdeUnitJointMonitor joint_monitor, int offset)
     {
         int first_offset = offset;
         int joint_id = 0;
         offset += xde_int.deserialize(src,ref joint_id,offset);
         // Instance IDs are only unique within one session, so the saved ID is looked up in the
         // old-to-new map built on load; if absent the target is left unchanged.
         if(SceneSerializer.oldUidToNewGO.ContainsKey(joint_id))
         {
           GameObject target_joint = SceneSerializer.oldUidToNewGO[joint_id];
           joint_monitor.targetJoint = target_joint.GetComponent<XdeUnitJoint>();
         }
         else
         {
          Debug.Log("There was a missing target reference when deserializing XdeUnitJointMonitor "+joint_monitor.name);
         }

         // Version 0 data carries one extra bool after the joint ID that Serialize writes as false;
         // it is read and discarded to keep the offset aligned with that data.
         bool old_force_applied = false;
         offset += xde_bool.deserialize(src, ref old_force_applied, offset );


         return offset-first_offset;
     }
} /* End of class XdeUnitJointMonitorSerializer */

/// <summary>
/// Same layout and relinking as XdeUnitJointMonitorSerializer, but the target is resolved as an
/// XdeMappedJoint.
/// </summary>
public class XdeMappedJointMonitorSerializer : SerializerV8.ComponentSerializer<XdeMappedJointMonitor>
{
  static int version = 0;

  public override int Size(XdeMappedJointMonitor mapped_monitor)
  {
      int size = 0;
      size += xde_int.size(ref version);
      int id = mapped_monitor.targetJoint.gameObject.GetInstanceID();
      size += xde_int.size(ref id);
      bool old_force_applied = false;
      size += xde_bool.size(ref old_force_applied);

      return size;
  }
  public override int Serialize(byte[] dest, XdeMappedJointMonitor mapped_monitor, int offset) /* xsm::mp::serialize() function like */
  {
    int first_offset = offset;
    offset += xde_int.serialize(dest,version,offset);
    offset += xde_int.serialize(dest,mapped_monitor.targetJoint.gameObject.GetInstanceID(),offset);
    offset += xde_bool.serialize(dest,false,offset);
    return offset-first_offset;
  }

  public override int Deserialize(byte[] src, XdeMappedJointMonitor mapped_monitor, int offset)
  {
      int first_offset = offset;
      int version = -1;
      offset += xde_int.deserialize(src,ref version,offset);
      if(version == 0)
      {
       offset += DeserializeV60(src,mapped_monitor,offset);
      }
      else
      {
       Debug.LogError("Cannot deserialize XdeMappedJointMonitor : version "+version+" not supported");
      }
      return offset-first_offset;
  }

  private static int DeserializeV60(byte[] src, XdeMappedJointMonitor mapped_monitor, int offset)
  {
      int first_offset = offset;
      int joint_id = 0;
      offset += xde_int.deserialize(src,ref joint_id,offset);
      if(SceneSerializer.oldUidToNewGO.ContainsKey(joint_id))
      {
        GameObject target_joint = SceneSerializer.oldUidToNewGO[joint_id];
        mapped_monitor.targetJoint = target_joint.GetComponent<XdeMappedJoint>();
      }
      else
      {
       Debug.Log("There was a missing target reference when deserializing XdeMappedJointMonitor "+mapped_monitor.name);
      }


     // Consumes the trailing bool of version 0 data so the returned size covers it; Size and
     // Serialize produce it as false.
     bool old_force_applied = false;
     offset += xde_bool.deserialize(src, ref old_force_applied, offset );


      return offset-first_offset;
  }
} /* End of class XdeMappedJointMonitorSerializer */
} /* End of namespace */
