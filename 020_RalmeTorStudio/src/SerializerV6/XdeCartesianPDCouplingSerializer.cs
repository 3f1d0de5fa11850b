/*
 * Serializes XdeCartesianPDcoupling as version 0, followed by the instance IDs of four referenced
 * objects, with -1 for each null reference. After the IDs come the rotational and translational
 * gains, velocity limits, saturation settings, the enableOnStart flag and a trailing string. Size
 * mirrors Serialize so the caller can allocate the buffer. Deserialize reads all four IDs first,
 * then relinks each one through SceneSerializer.oldUidToNewGO, logging any that are missing and
 * leaving that field as it was. The trailing string becomes the clientId of an XdeIdentity on the
 * same object, which is added if absent.
 */
using UnityEngine;

using RalmeTor.Core;
using XdeNetwork;
using xde_types;

namespace RalmeTor.Studio.SerializerV6
{ /* XDE DOXYGEN IS UNAWARE OF C# NAMESPACES...*/


  public class XdeCartesianPDCouplingSerializer : SerializerV8.ComponentSerializer<XdeCartesianPDcoupling>
  {
        static int version = 0;

      /// <summary>
      /// Builds the same four IDs as Serialize because their sizes are part of the total.
      /// </summary>
      public override int Size(XdeCartesianPDcoupling cpdc)
      {   int size = 0;
          size += xde_int.size(ref version);

          // Each reference is stored as its GameObject's instance ID, and a null reference becomes
          // -1.
          int targetID = -1;
          if (cpdc.targetRigidBody != null)
              targetID = cpdc.targetRigidBody.gameObject.GetInstanceID();
          int HrefID = -1;
          if (cpdc.H_ref != null)
              HrefID = cpdc.H_ref.gameObject.GetInstanceID();
          int HiID = -1;
          if (cpdc.H_ic_0_t0 != null)
              HiID = cpdc.H_ic_0_t0.gameObject.GetInstanceID();
          int HjID = -1;
          if (cpdc.H_jc_0_t0 != null)
              HjID = cpdc.H_jc_0_t0.gameObject.GetInstanceID();

          size += xde_int.size(ref targetID);
          size += xde_int.size(ref HrefID);
          size += xde_int.size(ref HiID);
          size += xde_int.size(ref HjID);
          size += xde_double.size(ref cpdc.kr);
          size += xde_double.size(ref cpdc.kt);
          size += xde_double.size(ref cpdc.br);
          size += xde_double.size(ref cpdc.bt);
          size += xde_double.size(ref cpdc.maxLinearVelocity);
          size += xde_double.size(ref cpdc.maxAngularVelocity);
          size += xde_bool.size(ref cpdc.saturationEnabled);
          size += xde_double.size(ref cpdc.linearSaturationThreshold);
          size += xde_double.size(ref cpdc.angularSaturationThreshold);
          size += xde_bool.size(ref cpdc.enableOnStart);

          // netIdentity removed in version 6.0
          string identity_id = "";
          // Counts the trailing string that Serialize writes, so the sizes of the two methods stay
          // equal.
          size += xde_string.size(ref identity_id);

          return size;
      }
      public override int Serialize(byte[] dest, XdeCartesianPDcoupling cpdc, int offset) /* xsm::mp::serialize() function like */
      {
          int first_offset = offset;
          offset += xde_int.serialize(dest,version,offset);

          int targetID = -1;
          if (cpdc.targetRigidBody != null)
              targetID = cpdc.targetRigidBody.gameObject.GetInstanceID();
          int HrefID = -1;
          if (cpdc.H_ref != null)
              HrefID = cpdc.H_ref.gameObject.GetInstanceID();
          int HiID = -1;
          if (cpdc.H_ic_0_t0 != null)
              HiID = cpdc.H_ic_0_t0.gameObject.GetInstanceID();
          int HjID = -1;
          if (cpdc.H_jc_0_t0 != null)
              HjID = cpdc.H_jc_0_t0.gameObject.GetInstanceID();

          // The IDs must stay in this order (target, H_ref, H_ic_0_t0, H_jc_0_t0) because
          // DeserializeV60 assigns them by position.
          offset += xde_int.serialize(dest,targetID,offset);
          offset += xde_int.serialize(dest,HrefID,offset);
          offset += xde_int.serialize(dest,HiID,offset);
          offset += xde_int.serialize(dest,HjID,offset);
          offset += xde_double.serialize(dest,cpdc.kr,offset);
          offset += xde_double.serialize(dest,cpdc.kt,offset);
          offset += xde_double.serialize(dest,cpdc.br,offset);
          offset += xde_double.serialize(dest,cpdc.bt,offset);
          offset += xde_double.serialize(dest,cpdc.maxLinearVelocity,offset);
          offset += xde_double.serialize(dest,cpdc.maxAngularVelocity,offset);
          offset += xde_bool.serialize(dest,cpdc.saturationEnabled,offset );
          offset += xde_double.serialize(dest,cpdc.linearSaturationThreshold,offset);
          offset += xde_double.serialize(dest,cpdc.angularSaturationThreshold,offset);
          offset += xde_bool.serialize(dest,cpdc.enableOnStart,offset);

          // netIdentity removed in version 6.0
          string identity_id = "";
          offset += xde_string.serialize(dest,identity_id,offset);

          return offset-first_offset;
      }

      /// <summary>
      /// A version other than 0 is logged, and only the version int is counted as consumed.
      /// </summary>
      public override int Deserialize(byte[] src, XdeCartesianPDcoupling cpdc, int offset)
      {
          int first_offset = offset;
          int version = 0;
          offset += xde_int.deserialize(src,ref version,offset);
          if(version == 0)
          { 
           offset += DeserializeV60(src,cpdc,offset);
          }
          else
          {
           Debug.LogError("Cannot deserialize XdeCartesianPDcoupling : version "+version+" not supported");
          }
          return offset-first_offset;
      }

      private static int DeserializeV60(byte[] src, XdeCartesianPDcoupling cpdc, int offset)
      {
          int first_offset = offset;
          int targetID = -1;
          int HrefID = -1;
          int HiID = -1;
          int HjID = -1;

          // All four IDs are read before any lookup, because the doubles that follow begin only
          // after them.
          offset += xde_int.deserialize(src,ref targetID,offset);
          offset += xde_int.deserialize(src,ref HrefID,offset);
          offset += xde_int.deserialize(src,ref HiID,offset);
          offset += xde_int.deserialize(src,ref HjID,offset);

          // There is no -1 check here, so a reference saved as null is looked up like any other ID
          // and takes the log branch when -1 is not a key.
          if(SceneSerializer.oldUidToNewGO.ContainsKey(targetID))
          {
            GameObject target = SceneSerializer.oldUidToNewGO[targetID];
            // The target's XdeRigidBody comes from GetComponent, so the field becomes null if the
            // relinked object has none.
            cpdc.targetRigidBody = target.GetComponent<XdeRigidBody>();
          }
          else
          {
           Debug.Log("There was a missing target reference when deserializing XdeCartesianPDCoupling "+cpdc.name);
          }
          if(SceneSerializer.oldUidToNewGO.ContainsKey(HrefID))
          {
            GameObject href = SceneSerializer.oldUidToNewGO[HrefID];
            cpdc.H_ref = href.transform;
          }
          else
          {
           Debug.Log("There was a missing Href reference when deserializing XdeCartesianPDCoupling "+cpdc.name);
          }
          if(SceneSerializer.oldUidToNewGO.ContainsKey(HiID))
          {
            GameObject hi = SceneSerializer.oldUidToNewGO[HiID];
            cpdc.H_ic_0_t0 = hi.transform;
          }
          else
          {
           Debug.Log("There was a missing Hi reference when deserializing XdeCartesianPDCoupling "+cpdc.name);
          }
          if(SceneSerializer.oldUidToNewGO.ContainsKey(HjID))
          {
            GameObject hj = SceneSerializer.oldUidToNewGO[HjID];
            cpdc.H_jc_0_t0 = hj.transform;
          }
          else
          {
           Debug.Log("There was a missing Hj reference when deserializing XdeCartesianPDCoupling "+cpdc.name);
          }
          // The gains, limits and flags are read straight into the component's fields, in the same
          // order Serialize writes them.
          offset += xde_double.deserialize(src,ref cpdc.kr,offset );
          offset += xde_double.deserialize(src,ref cpdc.kt,offset);
          offset += xde_double.deserialize(src,ref cpdc.br,offset);
          offset += xde_double.deserialize(src,ref cpdc.bt,offset );
          offset += xde_double.deserialize(src,ref cpdc.maxLinearVelocity,offset );
          offset += xde_double.deserialize(src,ref cpdc.maxAngularVelocity,offset );
          offset += xde_bool.deserialize(src,ref cpdc.saturationEnabled,offset );
          offset += xde_double.deserialize(src,ref cpdc.linearSaturationThreshold,offset);
          offset += xde_double.deserialize(src,ref cpdc.angularSaturationThreshold,offset);
          offset += xde_bool.deserialize(src,ref cpdc.enableOnStart,offset);

          // The string is always consumed, keeping the offset aligned. With data from Serialize
          // above it is the empty string that method writes.
          string identity_id = "";
          offset += xde_string.deserialize(src,ref identity_id,offset);
          // An XdeIdentity is added when missing, so after any version 0 read the object carries
          // one whose clientId comes from the stream.
          XdeIdentity netIdentity = cpdc.gameObject.GetComponent<XdeIdentity>();
          if (netIdentity == null)
              netIdentity = cpdc.gameObject.AddComponent<XdeIdentity>();
          netIdentity.clientId = identity_id;

          return offset-first_offset;
      }


}/* End of class XdeCartesianPDcouplingSerializer*/
} /* End of namespace */
