/*
 * Records the measured velocity of an XdeRigidBodyVelocityMonitor as a two-element array: a
 * version followed by the velocity as an xde_twistd. Size counts the same two items Serialize
 * writes, and Deserialize checks the stored version before DeserializeV0 reads the velocity back
 * into the monitor.
 */
using UnityEngine;

using RalmeTor.Core;
using RalmeTor.Core.Monitoring;
using xde_types;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    public class XdeRigidBodyVelocityMonitorRecorder : ComponentSerializer<XdeRigidBodyVelocityMonitor>
    {
        static int version = 0; // current serialization version


        public override int Size(XdeRigidBodyVelocityMonitor monitor)
        {
            return 0
                + xsm_headers.headerSize3(2) // 2 params
                + xde_int.size(ref version)
                + xde_twistd.size(ref monitor.velocity)
                ;
        }

        public override int Serialize(byte[] dest, XdeRigidBodyVelocityMonitor monitor, int offset)
        {
            int offset0 = offset;

            // 2 = the version plus the single velocity value; the count must match the items
            // written below and the count in Size.
            offset += xsm_headers.serializeArrayHeader(dest, 2, offset); // 2 params
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_twistd.serialize(dest, monitor.velocity, offset);

            return offset - offset0;
        }

        public override int Deserialize(byte[] src, XdeRigidBodyVelocityMonitor monitor, int offset)
        {
            int offset0 = offset;
            int q = 0; // number of serialized params

            offset += xsm_headers.deserializeArrayHeader(src, offset, out q);

            int v = 0;
            offset += xde_int.deserialize(src, out v, offset);

            // Any version other than 0 is logged and the velocity is left unchanged.
            if(v == 0)
                offset += DeserializeV0(src, monitor, offset);
            else
                Debug.LogError("Cannot deserialize XdeRigidBodyVelocityMonitor : version " + v + " not supported");

            return offset - offset0;
        }

        private static int DeserializeV0(byte[] src, XdeRigidBodyVelocityMonitor monitor, int offset)
        {
            int offset0 = offset; // initial offset

            // The out argument writes the decoded twist directly into monitor.velocity.
            offset += xde_twistd.deserialize(src, out monitor.velocity, offset);

            return offset - offset0;
        }
    }
}
