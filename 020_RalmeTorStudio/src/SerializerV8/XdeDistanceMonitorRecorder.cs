/*
 * Records the runtime readings of an XdeDistanceMonitor, its gap value and the two positions pos1
 * and pos2, as a four-element array led by a version number. Size sums the same four items that
 * Serialize writes. Deserialize reads the header and version, and then DeserializeV0 restores the
 * three values in write order. Unlike XdeDistanceMonitorSerializer, which handles the same
 * component type, this one stores none of the monitor's rigid-body targets.
 */
using UnityEngine;
using RalmeTor.Core;
using xde_types;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    public class XdeDistanceMonitorRecorder : ComponentSerializer<XdeDistanceMonitor>
    {
        static int version = 0; // current serialization version

        public override int Size(XdeDistanceMonitor monitor)
        {


            return 0
                + xsm_headers.headerSize3(4) // 4 elements to serialize
                + xde_int.size(ref version)
                + xde_float.size(ref monitor.gap)
                + xde_vector3f.size(ref monitor.pos1)
                + xde_vector3f.size(ref monitor.pos2)
                ;
        }

        public override int Serialize(byte[] dest, XdeDistanceMonitor monitor, int offset)
        {
            int offset0 = offset;

            // header
            offset += xsm_headers.serializeArrayHeader(dest, 4, offset);

            offset += xde_int.serialize(dest, version, offset);

            // gap
            offset += xde_float.serialize(dest, monitor.gap, offset);

            // pos1
            offset += xde_vector3f.serialize(dest, monitor.pos1, offset);
            
            // pos2
            offset += xde_vector3f.serialize(dest, monitor.pos2, offset);

            // Returns the bytes written, so starting at offset 40 with 30 bytes written yields 30,
            // not 70.
            return offset - offset0;
        }

        public override int Deserialize(byte[] src, XdeDistanceMonitor monitor, int offset)
        {
            int offset0 = offset;
            int q = 0; // number of serialized params

            // header
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref q);

            // This local hides the static version field, so the comparison below checks the value
            // read from the buffer, not the current write version.
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);

            if (version == 0)
                offset += DeserializeV0(src, monitor, offset);
            else
                Debug.LogError("Cannot deserialize XdeDistanceMonitor : version " + version + " not supported");

            return offset - offset0;
        }

        private static int DeserializeV0(byte[] src, XdeDistanceMonitor monitor, int offset)
        {
            int offset0 = offset; // initial offset

            // gap
            offset += xde_float.deserialize(src, ref monitor.gap, offset);

            // pos1
            offset += xde_vector3f.deserialize(src, ref monitor.pos1, offset);
            
            // pos2
            offset += xde_vector3f.deserialize(src, ref monitor.pos2, offset);
            
            return offset - offset0;
        }
    }
}
