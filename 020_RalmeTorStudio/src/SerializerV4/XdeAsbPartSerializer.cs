/*
 * Adds a disabled XdeAsbPart to the GameObject during Create when it has none yet. Otherwise
 * nothing is written or read: Size, Serialize and Deserialize all return 0, so the component
 * contributes only its presence.
 */
using RalmeTor.Core;
using RalmeTor.Studio.SerializerV8;
using RalmeTor.Assembly;
using xde_types;
using UnityEngine;
using RalmeTor.Core.Joint;

namespace RalmeTor.Studio.SerializerV4
{
    public class XdeAsbPartSerializer : ComponentSerializer<XdeAsbPart>
    {
        public override int Size(XdeAsbPart comp) { return 0; }
        public override int Serialize(byte[] dest, XdeAsbPart comp, int offset) { return 0; }
        public override int Create(byte[] src, UnityEngine.GameObject value, int offset)
        {
            if(value.GetComponent<XdeAsbPart>() == null)
            {
                value.AddComponent<XdeAsbPart>().enabled = false;
            }
            return 0;
        }
        public override int Deserialize(byte[] src, XdeAsbPart value, int offset) { return 0; }
    }
}
