/*
 * Writes an XdeWSRaycastPublisher in the version 2 layout: version, an empty string slot, topic
 * name, wrapInData flag, ray length and direction, then the normal and hit colors through
 * MeshSerializer. Deserialize reads the version int and routes the rest to DeserializeV0,
 * DeserializeV1 or DeserializeV2.
 */
using UnityEngine;

using cysario.unity.math;

namespace RalmeTor.Studio.SerializerV7
{
  using Core;

  public partial class XdeWSRaycastPublisherSerializer : SerializerV8.ComponentSerializer<XdeWSRaycastPublisher>
  {
    static int version = 2;

    public override int Serialize(byte[] dest, XdeWSRaycastPublisher comp, int offset)
    {
      int tStart = offset;

      offset += xde_types.xde_int.serialize(dest, version, offset);
      // This empty string keeps the slot in its place in the layout, so the later fields sit where
      // the version 2 reader expects them.
      string invalidPublisherTopic = "";
      offset += xde_types.xde_string.serialize(dest, invalidPublisherTopic, offset); // removed in V1
      offset += xde_types.xde_string.serialize(dest, comp.topicName, offset);
      offset += xde_types.xde_bool.serialize(dest, comp.wrapInData, offset);
      offset += xde_types.xde_float.serialize(dest, comp.raycastLength, offset);
      offset += xde_types.xde_vector3f.serialize(dest, comp.raycastDirection, offset);
      offset += MeshSerializer.Serialize(dest, comp.raycastColor, offset);
      offset += MeshSerializer.Serialize(dest, comp.raycastColorHit, offset);

      return offset - tStart;
    }

    public override int Deserialize(byte[] src, XdeWSRaycastPublisher comp, int offset)
    {
      int tStart = offset;

      int version = 0;
      offset += xde_types.xde_int.deserialize(src, ref version, offset);

      // Unknown versions are logged, and only the version int is counted as read.
      if (version == 0)
        offset += DeserializeV0(src, comp, offset);
      else if (version == 1)
        offset += DeserializeV1(src, comp, offset);
      else if (version == 2)
        offset += DeserializeV2(src, comp, offset);
      else
        Debug.LogError("Cannot deserialize XdeWSRaycastPublisher : version " + version + " not supported");

      return offset - tStart;
    }
  }
}
