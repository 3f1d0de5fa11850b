/*
 * Serializes a rigid-body velocity monitor as an array header, a serializer version of 0 and one
 * component reference to the monitored body. Size returns the length Serialize writes. Deserialize
 * reads the header and version and, for version 0, reads the body reference into the existing
 * monitor. Other versions are logged and leave the monitor as it was. Each method returns the
 * bytes it covered from its starting offset.
 */
using UnityEngine;

using xde_types;
using xsm.serialization.msgpack;

using RalmeTor.Core;
using RalmeTor.Core.Monitoring;

namespace RalmeTor.Studio
{
    namespace SerializerV8
    {
        
        /// <summary>
        /// Deserialize fills an existing monitor rather than creating one.
        /// </summary>
        public class XdeRigidBodyVelocityMonitorSerializer : ComponentSerializer<XdeRigidBodyVelocityMonitor>
        {
            /// <summary>
            /// The only version written and accepted.
            /// </summary>
            static int version = 0;

            /// <summary>
            /// The header count 2 is the version plus the target body.
            /// </summary>
            public override int Size(XdeRigidBodyVelocityMonitor monitor)
            {
                int resp = 0;

                // object header
                resp += xsm_headers.headerSize3(2);
                // serializer version
                resp += xde_int.size(ref version);

                // target
                resp += ComponentIdSerializer.Size(monitor.targetBody);
                
                // Must equal what Serialize writes.
                return resp;
            }
            
            /// <summary>
            /// Writes at offset and returns the bytes written; dest needs Size(monitor) bytes free
            /// from offset.
            /// </summary>
            public override int Serialize(byte[] dest, XdeRigidBodyVelocityMonitor monitor, int offset)
            {
                int startOffset = offset;

                // object header
                offset += xsm_headers.serializeArrayHeader(dest, 2, offset);
                // serializer version
                offset += xde_int.serialize(dest, version, offset);

                // target
                offset += ComponentIdSerializer.Serialize(dest, monitor.targetBody, offset);

                // Bytes written, for the caller to add to its offset.
                return offset - startOffset;
            }

            /// <summary>
            /// Start offset is kept so the result is the bytes consumed.
            /// </summary>
            public override int Deserialize(byte[] src, XdeRigidBodyVelocityMonitor monitor, int offset)
            {
                int startOffset = offset;
                
                // object header
                int size = 0;
                // The element count is read only to step past the header.
                offset += xsm_headers.deserializeArrayHeader(src, offset, ref size);
                // deserialize the version
                int serVersion = 0;
                // The version decides whether the target is read.
                offset += xde_int.deserialize(src, ref serVersion, offset);

                if (serVersion == 0)
                {
                    offset += DeserializeV0(src, monitor, offset);
                }
                else
                {
                    // For other versions, only the header and version are consumed, and targetBody
                    // is not touched.
                    UnityEngine.Debug.LogError("Cannot deserialize XdeRigidBodyVelocityMonitor : version " + serVersion + " not supported");
                }
                
                // Bytes consumed from startOffset.
                return offset - startOffset;
            }

            /// <summary>
            /// Reads the single target reference written by Serialize.
            /// </summary>
            private static int DeserializeV0(byte[] src, XdeRigidBodyVelocityMonitor monitor, int offset)
            {
                int startOffset = offset;

                // target
                offset += ComponentIdSerializer.Deserialize(src, ref monitor.targetBody, offset, null);
                
                // Bytes consumed by this reader.
                return offset - startOffset;
            }
        }
    }
}
