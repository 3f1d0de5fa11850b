/*
 * Writes an XdeWSUnitJointPublisher in the version 4 layout: version, monitor GameObject id, an
 * empty string slot, topic name, wrapInData flag and trigger value. Deserialize reads the version
 * int and routes the remaining bytes to one of DeserializeV0 through DeserializeV4.
 */
using UnityEngine;

using cysario.unity.math;

namespace RalmeTor.Studio.SerializerV7
{
  using Core;

  public partial class XdeWSUnitJointPublisherSerializer : SerializerV8.ComponentSerializer<XdeWSUnitJointPublisher>
  {
    static int version = 4;

    public override int Serialize(byte[] dest, XdeWSUnitJointPublisher comp, int offset)
    {
      int tStart = offset;

      offset += xde_types.xde_int.serialize(dest, version, offset);
      // comp.monitor is dereferenced without a null test, so it must be assigned before Serialize
      // runs. Unlike the other references in these serializers, it has no -1 fallback.
      offset += xde_types.xde_int.serialize(dest, comp.monitor.gameObject.GetInstanceID(), offset);
      // The empty string keeps its slot so that topicName and the later fields stay where the
      // version 4 reader expects them.
      string invalidJointMonitorTopic = "";
      offset += xde_types.xde_string.serialize(dest, invalidJointMonitorTopic, offset); // removed in V1
      offset += xde_types.xde_string.serialize(dest, comp.topicName, offset);
      offset += xde_types.xde_bool.serialize(dest, comp.wrapInData, offset);
      offset += xde_types.xde_double.serialize(dest, comp.triggerValue, offset);

      return offset - tStart;
    }

    public override int Deserialize(byte[] src, XdeWSUnitJointPublisher comp, int offset)
    {
      int tStart = offset;

      int version = 0;
      offset += xde_types.xde_int.deserialize(src, ref version, offset);

      // Five versions are accepted. Anything else is logged, and only the version int is counted
      // as read.
      if (version == 0)
        offset += DeserializeV0(src, comp, offset);
      else if (version == 1)
        offset += DeserializeV1(src, comp, offset);
      else if (version == 2)
        offset += DeserializeV2(src, comp, offset);
      else if (version == 3)
        offset += DeserializeV3(src, comp, offset);
      else if (version == 4)
        offset += DeserializeV4(src, comp, offset);
      else
        Debug.LogError("Cannot deserialize XdeWSUnitJointPublisher : version " + version + " not supported");

      return offset - tStart;
    }
  }
}
