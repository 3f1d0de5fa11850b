/*
 * Writes an XdeOpenVRDevice as a four-element array holding a version, the user id, the device
 * type stored as an int and the tracker id. Size counts the same items as Serialize. Deserialize
 * reads the header and version, and then DeserializeV0 reads the three fields back in write order.
 * The layout matches OpenVRTransformSerializer without its trailing base-frame reference.
 */
using UnityEngine;
using RalmeTor.Core;
using xde_types;
using XdeNetwork;

namespace RalmeTor.Studio.SerializerV8
{
    public class XdeOpenVRDeviceSerializer : ComponentSerializer<XdeOpenVRDevice>
    {
        static int version = 0; // current serialization version

        public override int Size(XdeOpenVRDevice comp)
        {
            int size = 0
                + xsm.serialization.msgpack.xsm_headers.headerSize3(4) // 4 params
                + xde_int.size(ref version)
                + xde_int.size(ref comp.userId);

            // Copied to a local because the enum cast cannot be passed to the ref parameter of
            // xde_int.size.
            int type = (int)comp.type;
            size += xde_int.size(ref type);

            size += xde_int.size(ref comp.trackerId);

            return size;
        }

        public override int Serialize(byte[] dest, XdeOpenVRDevice comp, int offset)
        {
            int offset0 = offset;

            // header
            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 4, offset); // 4 params


            offset += xde_int.serialize(dest, version, offset);
            offset += xde_int.serialize(dest, comp.userId, offset);

            offset += xde_int.serialize(dest, (int)comp.type, offset);

            offset += xde_int.serialize(dest, comp.trackerId, offset);


            return offset - offset0;
        }

        public override int Deserialize(byte[] src, XdeOpenVRDevice comp, int offset)
        {
            int offset0 = offset;
            int q = 0; // number of serialized params

            // header
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, out q);

            int v = 0;
            offset += xde_int.deserialize(src, out v, offset);

            // Only version 0 is understood. Any other value logs an error and returns just the
            // header and version bytes, leaving userId, type and trackerId as they were.
            if (v == 0)
                offset += DeserializeV0(src, comp, offset);
            else
                Debug.LogError("Cannot deserialize XdeOpenVRDevice : version " + v + " not supported");

            return offset - offset0;
        }

        private static int DeserializeV0(byte[] src, XdeOpenVRDevice comp, int offset)
        {
            int offset0 = offset; // initial offset

            offset += xde_int.deserialize(src, out comp.userId, offset);

            int t = 0;
            offset += xde_int.deserialize(src, out t, offset);
            comp.type = (openvr_device)t;

            offset += xde_int.deserialize(src, out comp.trackerId, offset);

            return offset - offset0;
        }
    }
}
