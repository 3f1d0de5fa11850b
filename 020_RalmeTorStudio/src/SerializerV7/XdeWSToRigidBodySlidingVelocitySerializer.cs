/*
 * Saves an XdeWSToRigidBodySlidingVelocity as version 0: the web service getter and the sliding
 * velocity rigid body as GameObject instance ids, the velocity pointer string, and the velocity
 * scale and offset doubles. Size and Serialize list the fields in the same order, so Size gives
 * the exact byte count that Serialize produces. On load, DeserializeV0 restores both references
 * and the three values, then sets the getter again from the scene.
 */
using UnityEngine;

using cysario.unity.math;

namespace RalmeTor.Studio.SerializerV7
{
  using Core;

  public class XdeWSToRigidBodySlidingVelocitySerializer : SerializerV8.ComponentSerializer<XdeWSToRigidBodySlidingVelocity>
  {
    static int version = 0;

    public override int Size(XdeWSToRigidBodySlidingVelocity comp)
    {
      int SlidingException_size = 0;
      SlidingException_size += xde_types.xde_int.size(ref version);
      // A null reference is stored as -1, so each reference costs one int either way.
      int wsGetGoID   = comp.webserviceGetter != null ? comp.webserviceGetter.gameObject.GetInstanceID() : -1;
      SlidingException_size += xde_types.xde_int.size(ref wsGetGoID);
      int rbSlidingVelGoID = comp.rbSlidingVelocity != null ? comp.rbSlidingVelocity.gameObject.GetInstanceID() : -1;
      SlidingException_size += xde_types.xde_int.size(ref rbSlidingVelGoID);
      SlidingException_size += xde_types.xde_string.size(ref comp.velocityPointer);
      SlidingException_size += xde_types.xde_double.size(ref comp.velocityScale);
      SlidingException_size += xde_types.xde_double.size(ref comp.velocityOffset);

      return SlidingException_size;
    }

    public override int Serialize(byte[] dest, XdeWSToRigidBodySlidingVelocity comp, int offset)
    {
      int tStart = offset;

      offset += xde_types.xde_int.serialize(dest, version, offset);
      int wsGetGoID = comp.webserviceGetter != null ? comp.webserviceGetter.gameObject.GetInstanceID() : -1;
      offset += xde_types.xde_int.serialize(dest, wsGetGoID, offset);
      int rbSlidingVelGoID = comp.rbSlidingVelocity != null ? comp.rbSlidingVelocity.gameObject.GetInstanceID() : -1;
      offset += xde_types.xde_int.serialize(dest, rbSlidingVelGoID, offset);
      offset += xde_types.xde_string.serialize(dest, comp.velocityPointer, offset);
      offset += xde_types.xde_double.serialize(dest, comp.velocityScale, offset);
      offset += xde_types.xde_double.serialize(dest, comp.velocityOffset, offset);
      return offset - tStart;
    }

    public override int Deserialize(byte[] src, XdeWSToRigidBodySlidingVelocity comp, int offset)
    {
      int tStart = offset;

      int version = 0;
      offset += xde_types.xde_int.deserialize(src, ref version, offset);

      // Only version 0 is known. Other values are logged, and the version int is the only data
      // consumed.
      if (version == 0)
        offset += DeserializeV0(src, comp, offset);
      else
        Debug.LogError("Cannot deserialize XdeWSToRigidBodySlidingVelocity : version " + version + " not supported");

      return offset - tStart;
    }

    static int DeserializeV0(byte[] src, XdeWSToRigidBodySlidingVelocity comp, int offset)
    {
      int tStart = offset;

      // The reading order mirrors Serialize: getter id, rigid body id, pointer string, scale,
      // offset. Changing one side alone misaligns every later field.
      offset += ComponentIdSerializer.Deserialize<XdeWebServiceGet>(src, ref comp.webserviceGetter, offset);
      offset += ComponentIdSerializer.Deserialize<XdeRigidBodySlidingVelocity>(src, ref comp.rbSlidingVelocity, offset);
      offset += xde_types.xde_string.deserialize(src, ref comp.velocityPointer, offset);
      offset += xde_types.xde_double.deserialize(src, ref comp.velocityScale, offset);
      offset += xde_types.xde_double.deserialize(src, ref comp.velocityOffset, offset);

      // The getter read from the stream is overwritten by the XdeWebServiceGet that
      // FindObjectOfType finds in the scene, or by null if none is loaded.
      comp.webserviceGetter = GameObject.FindObjectOfType<XdeWebServiceGet>();

      return offset - tStart;
    }
  }
}
