/*
 * Treats XdeAsbPart as a marker with no payload. Size, Serialize and Deserialize all handle zero
 * bytes, and Create only ensures that the component exists.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Assertions;

using RalmeTor.Assembly;
using xde_types;

namespace RalmeTor.Studio.SerializerV6
{ /* XDE DOXYGEN IS UNAWARE OF C# NAMESPACES...*/

  public class XdeAsbPartSerializer : SerializerV8.ComponentSerializer<XdeAsbPart>
  {
      public override int Size(XdeAsbPart comp)
      {   int size = 0;

          return size;
      }
      public override int Serialize(byte[] dest, XdeAsbPart comp, int offset) /* xsm::mp::serialize() function like */
      {
        int first_offset = offset;
     
        return offset-first_offset;
      }
      public override int Create(byte[] src, GameObject value, int offset)
      {
          if (value.GetComponent<XdeAsbPart>() == null)
          {
              XdeAsbPart comp = value.AddComponent<XdeAsbPart>();
              // A newly added part starts disabled, while a part that is already present keeps its
              // enabled state.
              comp.enabled = false;
          }

         return 0;
      }
      public override int Deserialize(byte[] src, XdeAsbPart value, int offset)
      {
          return 0;
      }

  } /* End of class XdeAsbPartSerializer*/

} /* End of namespace */
