/*
 * Serializes a mapped joint monitor as an array header, a serializer version and the target joint
 * reference. Serialize writes version 1, whose body is only the target. Deserialize also accepts
 * version 0 streams, which carry one extra boolean after the target that is read and discarded.
 * Every method returns the bytes it covered from its starting offset.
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
        public class XdeMappedJointMonitorSerializer : ComponentSerializer<XdeMappedJointMonitor>
        {
            /// <summary>
            /// Written by Serialize; Deserialize accepts this version and 0.
            /// </summary>
            static int version = 1;
            
            /// <summary>
            /// The header count 2 is the version plus the target joint.
            /// </summary>
            public override int Size(XdeMappedJointMonitor value)
            {
                int resp = 0;

                // object header
                resp += xsm_headers.headerSize3(2);
                // serializer version
                resp += xde_int.size(ref version);

                // target
                resp += ComponentIdSerializer.Size(value.targetJoint);

                // Must equal what Serialize writes.
                return resp;
            }

            /// <summary>
            /// Writes at offset and returns the bytes written; dest needs Size(value) bytes free.
            /// </summary>
            public override int Serialize(byte[] dest, XdeMappedJointMonitor value, int offset)
            {
                int startOffset = offset;

                // object header
                offset += xsm_headers.serializeArrayHeader(dest, 2, offset);
                // serializer version
                offset += xde_int.serialize(dest, version, offset);

                // target
                offset += ComponentIdSerializer.Serialize(dest, value.targetJoint, offset);

                // Bytes written, for the caller to add to its offset.
                return offset - startOffset;
            }
            
            /// <summary>
            /// The header count goes into size but does not drive reading; the version does.
            /// </summary>
            public override int Deserialize(byte[] src, XdeMappedJointMonitor value, int offset)
            {
                int startOffset = offset;
                
                // object header
                int size = 0;
                // Steps past the array header.
                offset += xsm_headers.deserializeArrayHeader(src, offset, ref size);
                
                // deserialize the version
                int serVersion = 0;
                offset += xde_int.deserialize(src, ref serVersion, offset);

                // Version 0 has a trailing boolean that version 1 lacks, so the two need separate
                // readers.
                if (serVersion == 0)
                {
                    offset += DeserializeV0(src, value, offset);
                }
                else if (serVersion == 1)
                {
                    // Current layout: only the target joint.
                    offset += DeserializeV1(src, value, offset);
                }
                else
                {
                    // For other versions, only the header and version are consumed, and
                    // targetJoint stays as it was.
                    UnityEngine.Debug.LogError("Cannot deserialize XdeMappedJointMonitor : version " + serVersion + " not supported");
                }

                // Bytes consumed from startOffset.
                return offset - startOffset;
            } 

            /// <summary>
            /// Reads the older layout, in which the target is followed by a boolean.
            /// </summary>
            private static int DeserializeV0(byte[] src, XdeMappedJointMonitor value, int offset)
            {
                int startOffset = offset;
                
                // target
                offset += ComponentIdSerializer.Deserialize(src, ref value.targetJoint, offset, null);

                // deal with body visual properties
                bool visual = false;
                // The flag is read only to step past its bytes, and nothing on value is set from
                // it. Skipping the read would leave the returned length one boolean short.
                offset += xde_bool.deserialize(src, ref visual, offset);
                
                // The span includes the discarded boolean.
                return offset - startOffset;
            }

            /// <summary>
            /// Reads the layout Serialize writes: the target joint alone.
            /// </summary>
            private static int DeserializeV1(byte[] src, XdeMappedJointMonitor value, int offset)
            {
                int startOffset = offset;
                
                // target
                offset += ComponentIdSerializer.Deserialize(src, ref value.targetJoint, offset, null);
                
                // Bytes consumed by this reader.
                return offset - startOffset;
            }
        }
    }
}
