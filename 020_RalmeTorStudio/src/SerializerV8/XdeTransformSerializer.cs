/*
 * Serializes an XdeTransform as nothing but a version number inside a one-element array.
 * Deserialize still accepts version 0 data, where a client id string follows the version and is
 * copied onto an XdeIdentity on the same game object, which is created if missing. For version 1,
 * which is what Serialize writes, DeserializeV1 reads no bytes and returns 0.
 */
using RalmeTor.Core;
using xde_types;
using XdeNetwork;

namespace RalmeTor.Studio.SerializerV8
{
    public class XdeTransformSerializer : ComponentSerializer<XdeTransform>
    {
        static int version = 1; // current serialization version

        public override int Size(XdeTransform comp)
        {
            // 1 = only the version element; neither Size nor Serialize includes anything else.
            return 0
                + xsm.serialization.msgpack.xsm_headers.headerSize3(1) // 1 param
                + xde_int.size(ref version)
                ;
        }

        public override int Serialize(byte[] dest, XdeTransform comp, int offset)
        {
            int offset0 = offset;

            // header
            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 1, offset);

            offset += xde_int.serialize(dest, version, offset);

            return offset - offset0;
        }

        public override int Deserialize(byte[] src, XdeTransform comp, int offset)
        {
            int offset0 = offset;
            int q = 0; // number of serialized params

            // header
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, out q);

            int v = 0;
            offset += xde_int.deserialize(src, out v, offset);

            if (v == 0)
                offset += DeserializeV0(src, comp, offset);
            else if(v == 1)
                offset += DeserializeV1(src, comp, offset);
            else
                UnityEngine.Debug.LogError("Cannot deserialize XdeTransform : version " + v + " not supported");

            return offset - offset0;
        }

        private static int DeserializeV0(byte[] src, XdeTransform comp, int offset)
        {
            int offset0 = offset;

            string clientId = "";
            offset += xde_string.deserialize(src, out clientId, offset);

            // GetComponent returns null when the object has no XdeIdentity, so one is added before
            // the client id is stored.
            var identity = comp.gameObject.GetComponent<XdeIdentity>();
            if (identity == null)
                identity = comp.gameObject.AddComponent<XdeIdentity>();
            identity.clientId = clientId;

            return offset - offset0;
        }
        
        private static int DeserializeV1(byte[] src, XdeTransform comp, int offset)
        {
            // No fields follow the version in version 1 data, so the byte count returned is always
            // 0.
            int offset0 = offset;

            return offset - offset0;
        }
    }
}
