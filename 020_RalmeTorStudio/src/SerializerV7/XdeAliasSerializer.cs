/*
 * Writes an XdeAlias component to a byte buffer as a version int followed by its alias string, and
 * reads it back. Size, Serialize and DeserializeV0 must walk the same fields in the same order,
 * because each step advances offset by the byte count that the xde_types call returns.
 */
using UnityEngine;

namespace RalmeTor.Studio.SerializerV7
{
  using Core;
  using Core.Analytic;

  public class XdeAliasSerializer : SerializerV8.ComponentSerializer<XdeAlias>
  {
    static int version = 0;

    public override int Size(XdeAlias comp)
    {
      int alias_size = 0;
      alias_size += xde_types.xde_int.size(ref version);
      alias_size += xde_types.xde_string.size(ref comp.alias);
      return alias_size;
    }

    public override int Serialize(byte[] dest, XdeAlias comp, int offset)
    {
      int tStart = offset;

      offset += xde_types.xde_int.serialize(dest, version, offset);
      offset += xde_types.xde_string.serialize(dest, comp.alias, offset);

      return offset - tStart;
    }

    public override int Deserialize(byte[] src, XdeAlias comp, int offset)
    {
      int tStart = offset;

      int version = 0;
      offset += xde_types.xde_int.deserialize(src, ref version, offset);

      // Only version 0 is read. Any other version is logged and its payload is left unread, so the
      // returned count covers just the version int.
      if (version == 0)
        offset += DeserializeV0(src, comp, offset);
      else
        Debug.LogError("Cannot deserialize " + comp.GetType() + " : version " + version + " not supported");

      return offset - tStart;
    }

    static int DeserializeV0(byte[] src, XdeAlias comp, int offset)
    {
      int tStart = offset;

      offset += xde_types.xde_string.deserialize(src, ref comp.alias, offset);

      return offset - tStart;
    }
  }
}
