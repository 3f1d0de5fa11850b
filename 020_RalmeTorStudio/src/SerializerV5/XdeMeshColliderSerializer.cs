/*
 * Stores nothing for the mesh collider: Size, Serialize and Deserialize all report zero bytes.
 * Create also returns zero, even after base.Create, and then calls Reset on the object's
 * XdeMeshCollider.
 */
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Studio.SerializerV8;
using xde_types;
using xde;

namespace RalmeTor.Studio.SerializerV5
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
            // GetComponent is called straight after base.Create, so the object is expected to
            // carry an XdeMeshCollider at this point.
            value.GetComponent<XdeMeshCollider>().Reset();
            return 0;
        }
        public override int Deserialize(byte[] src, XdeMeshCollider value, int offset)
        {
            return 0;
        }
    }
}
