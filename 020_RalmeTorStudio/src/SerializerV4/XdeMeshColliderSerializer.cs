/*
 * Stores no bytes for an XdeMeshCollider: Size, Serialize and Deserialize all return 0. Create
 * adds the component through the base class and then calls Reset on it, without moving the offset
 * forward.
 */
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio.SerializerV4
{
    public class XdeMeshColliderSerializer : ComponentSerializer<XdeMeshCollider>
    {
        public override int Size(XdeMeshCollider comp)
        {
            return 0;
        }
        public override int Serialize(byte[] dest, XdeMeshCollider comp, int offset)
        {
            return 0;
        }
        public override int Create(byte[] src, GameObject value, int offset)
        {
            base.Create(src, value, offset);
            value.GetComponent<XdeMeshCollider>().Reset();
            return 0;
        }
        public override int Deserialize(byte[] src, XdeMeshCollider value, int offset)
        {
            return 0;
        }
    }
}
