/*
 * Writes an OpenVRTransform as a five-element array: a version number, the user id, the device
 * type as an int, the tracker id and a component reference to its base frame. Size adds up the
 * same five items, so the caller can size the buffer before Serialize writes them in the same
 * order. Deserialize reads the header and the version, then hands the remaining bytes to
 * DeserializeV0. DeserializeV0 reads the fields back in write order and casts the stored int back
 * to openvr_device. Every method returns the number of bytes it covered, not the new offset.
 */
using UnityEngine;
using RalmeTor.Core.Device;
using xde_types;

namespace RalmeTor.Studio.SerializerV8
{
    public class OpenVRTransformSerializer : ComponentSerializer<OpenVRTransform>
    {
        /// <summary>
        /// Written first after the header; Deserialize dispatches on it, so raising it needs a
        /// matching branch there.
        /// </summary>
        static int version = 0; // current serialization version

        public override int Size(OpenVRTransform comp)
        {
            int size = 0
                + xsm.serialization.msgpack.xsm_headers.headerSize3(5) // 5 params
                + xde_int.size(ref version)
                + xde_int.size(ref comp.userId);

            // The enum is copied into a local because xde_int.size takes a ref argument, and a
            // cast expression cannot be passed by ref.
            int type = (int)comp.type;
            size += xde_int.size(ref type);

            size += xde_int.size(ref comp.trackerId) + ComponentIdSerializer.Size(comp.baseFrame);

            return size;
        }

        public override int Serialize(byte[] dest, OpenVRTransform comp, int offset)
        {
            int offset0 = offset;

            // header
            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 5, offset); // 5 params

            offset += xde_int.serialize(dest, version, offset);
            offset += xde_int.serialize(dest, comp.userId, offset);

            offset += xde_int.serialize(dest, (int)comp.type, offset);

            offset += xde_int.serialize(dest, comp.trackerId, offset);
            offset += ComponentIdSerializer.Serialize(dest, comp.baseFrame, offset);

            return offset - offset0;
        }

        public override int Deserialize(byte[] src, OpenVRTransform comp, int offset)
        {
            int offset0 = offset;
            int q = 0; // number of serialized params

            // header
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, out q);

            int v = 0;
            offset += xde_int.deserialize(src, out v, offset);

            if (v == 0)
                offset += DeserializeV0(src, comp, offset);
            else
                Debug.LogError("Cannot deserialize OpenVRTransform : version " + v + " not supported");

            return offset - offset0;
        }

        private static int DeserializeV0(byte[] src, OpenVRTransform comp, int offset)
        {
            int offset0 = offset; // initial offset

            offset += xde_int.deserialize(src, out comp.userId, offset);

            int t = 0;
            offset += xde_int.deserialize(src, out t, offset);
            comp.type = (openvr_device)t;

            offset += xde_int.deserialize(src, out comp.trackerId, offset);

            offset += ComponentIdSerializer.Deserialize(src, ref comp.baseFrame, offset);

            return offset - offset0;
        }
    }
}
