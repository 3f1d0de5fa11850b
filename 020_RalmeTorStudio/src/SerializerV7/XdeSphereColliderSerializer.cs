/*
 * Saves an XdeSphereCollider as a version int and its float radius, and restores the radius on
 * load. Deserialize reads the version and hands version 0 data to DeserializeV60.
 */
using UnityEngine;

namespace RalmeTor.Studio.SerializerV7
{
  using Core.Analytic;

  public class XdeSphereColliderSerializer : SerializerV8.ComponentSerializer<XdeSphereCollider>
  {
    static int version = 0;

    public override int Size(XdeSphereCollider comp)
    {
      int radius_size = 0;
      radius_size += xde_types.xde_int.size(ref version);
      radius_size += xde_types.xde_float.size(ref comp.radius);
      return radius_size;
    }

    public override int Serialize(byte[] dest, XdeSphereCollider comp, int offset)
    {
      int tStart = offset;

      offset += xde_types.xde_int.serialize(dest, version, offset);
      offset += xde_types.xde_float.serialize(dest, comp.radius, offset);

      return offset - tStart;
    }

    public override int Deserialize(byte[] src, XdeSphereCollider value, int offset)
    {
      int tStart = offset;

      // The version starts at -1 so that it only equals 0 when the stream supplies 0. Any other
      // version is logged, and only the version int is consumed.
      int version = -1;
      offset += xde_types.xde_int.deserialize(src, ref version, offset);

      if (version == 0)
        offset += DeserializeV60(src, value, offset);
      else
        Debug.LogError("Cannot deserialize RalmeTor.Core.Analytic.XdeSphereCollider : version " + version + " not supported");

      return offset - tStart;
    }

    static int DeserializeV60(byte[] src, XdeSphereCollider comp, int offset)
    {
      int tStart = offset;

      offset += xde_types.xde_float.deserialize(src, ref comp.radius, offset);

      return offset - tStart;
    }
  }
}
