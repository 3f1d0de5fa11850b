/*
 * Records an XdeTransform as a version int plus a client id string, and on load copies that id
 * into the GameObject's XdeIdentity. No field of the XdeTransform itself is stored.
 */
using UnityEngine;

namespace RalmeTor.Studio.SerializerV7
{
  using Core;
  using XdeNetwork;

  public class XdeTransformSerializer : SerializerV8.ComponentSerializer<XdeTransform>
  {
    static int version = 0;

    public override int Size(XdeTransform comp)
    {
      int ms_size = 0;
      ms_size += xde_types.xde_int.size(ref version);
      // The client id is always written as an empty string. Size counts the same empty string, so
      // Size and Serialize agree.
      string _clientId = "";
      ms_size += xde_types.xde_string.size(ref _clientId);

      return ms_size;
    }

    public override int Serialize(byte[] dest, XdeTransform comp, int offset)
    {
      int tStart = offset;

      offset += xde_types.xde_int.serialize(dest, version, offset);
      string _clientId = "";
      offset += xde_types.xde_string.serialize(dest, _clientId, offset);

      return offset - tStart;
    }

    public override int Deserialize(byte[] src, XdeTransform comp, int offset)
    {
      int tStart = offset;

      int version = 0;
      offset += xde_types.xde_int.deserialize(src, ref version, offset);

      if (version == 0)
        offset += DeserializeV0(src, comp, offset);
      else
        Debug.LogError("Cannot deserialize XdeTransform : version " + version + " not supported");

      return offset - tStart;
    }

    static int DeserializeV0(byte[] src, XdeTransform comp, int offset)
    {
      int tStart = offset;

      string _clientId = "";
      offset += xde_types.xde_string.deserialize(src, ref _clientId, offset);

      // An XdeIdentity is added when the GameObject has none, so after loading one always exists
      // and holds the id that was read.
      var id = comp.gameObject.GetComponent<XdeIdentity>();
      if (id == null)
        id = comp.gameObject.AddComponent<XdeIdentity>();
      id.clientId = _clientId;

      return offset - tStart;
    }
  }
}
