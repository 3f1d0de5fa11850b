/*
 * Serializes a PD controller on a single joint. The fields are the target joint reference, the
 * control mode as an integer, the desired position and velocity, proportionalGain and derivedGain,
 * an initial desired position and an enable-on-start flag. Size and Serialize cover the same nine
 * elements in the same order. Deserialize accepts only version 0 and restores the fields in that
 * order, casting the mode integer back to coupling_mode. Each method returns the bytes it covered
 * from its starting offset.
 */
using UnityEngine;

using xde_types;
using xde_types.core;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio
{
    namespace SerializerV8
    {
        /// <summary>
        /// Deserialize fills an existing controller rather than creating one.
        /// </summary>
        public class XdeUnitJointPDControllerSerializer : ComponentSerializer<Core.XdeUnitJointPDController>
        {
            /// <summary>
            /// The only version written and accepted.
            /// </summary>
            static int version = 0;
            
            /// <summary>
            /// The header count 9 is 1 version + 1 joint + 1 mode + 2 targets + 2 gains + 1 initial
            /// position + 1 flag.
            /// </summary>
            public override int Size(Core.XdeUnitJointPDController jpdc)
            {
                // Accumulates each encoded length in the order Serialize writes it.
                int resp = 0;

                // object header
                resp += xsm_headers.headerSize3(9);
                // serializer version
                resp += xde_int.size(ref version);

                // target joint
                resp += ComponentIdSerializer.Size(jpdc.targetJoint);

                // control mode
                int mode = (int)jpdc.mode;
                // The enum is copied into a local int because xde_int.size takes a ref to an int.
                resp += xde_int.size(ref mode);
                // control targets
                resp += xde_double.size(ref jpdc.desiredPosition);
                // desiredPosition always precedes desiredVelocity; only their position identifies
                // them.
                resp += xde_double.size(ref jpdc.desiredVelocity);
                // control gains
                resp += xde_double.size(ref jpdc.proportionalGain);
                // proportionalGain is followed by derivedGain in every method here.
                resp += xde_double.size(ref jpdc.derivedGain);
                // initial position
                resp += xde_double.size(ref jpdc.initialDesiredPosition);
                
                // enable on start
                resp += xde_bool.size(ref jpdc.enableOnStart);

                // Must equal what Serialize writes.
                return resp;
            }

            /// <summary>
            /// Writes at offset and returns the bytes written; dest needs Size(jpdc) bytes free
            /// from offset.
            /// </summary>
            public override int Serialize(byte[] dest, Core.XdeUnitJointPDController jpdc, int offset)
            {
                // Start position kept so the result is the span written.
                int startOffset = offset;

                // object header
                offset += xsm_headers.serializeArrayHeader(dest, 9, offset);
                // serializer version
                offset += xde_int.serialize(dest, version, offset);
                
                // target joint
                offset += ComponentIdSerializer.Serialize(dest, jpdc.targetJoint, offset);

                // mode
                offset += xde_int.serialize(dest, (int)jpdc.mode, offset);
                // control targets
                offset += xde_double.serialize(dest, jpdc.desiredPosition, offset);
                // Targets follow the mode integer.
                offset += xde_double.serialize(dest, jpdc.desiredVelocity, offset);
                // control gains
                offset += xde_double.serialize(dest, jpdc.proportionalGain, offset);
                // Gains follow the targets.
                offset += xde_double.serialize(dest, jpdc.derivedGain, offset);
                // initial position
                offset += xde_double.serialize(dest, jpdc.initialDesiredPosition, offset);

                // enable on start
                offset += xde_bool.serialize(dest, jpdc.enableOnStart, offset);

                // Bytes written, for the caller to add to its offset.
                return offset - startOffset;
            }

            /// <summary>
            /// Reads into the existing value.
            /// </summary>
            public override int Deserialize(byte[] src, Core.XdeUnitJointPDController value, int offset)
            {
                // Start position kept so the result is the bytes consumed.
                int startOffset = offset;
                
                // object header
                int size = 0;
                // The element count is read only to step past the header and is not checked
                // against 9.
                offset += xsm_headers.deserializeArrayHeader(src, offset, ref size);
                
                // serializer version
                int serVersion = 0;
                // The version decides whether any fields are read.
                offset += xde_int.deserialize(src, ref serVersion, offset);

                // Only version 0 has a reader.
                if (serVersion == 0)
                {
                    // Reader for the layout Serialize writes.
                    offset += DeserializeV0(src, value, offset);
                }
                else
                {
                    // For other versions, only the header and version are consumed, and the
                    // controller's fields stay unchanged.
                    UnityEngine.Debug.LogError("Cannot deserialize XdeUnitJointPDController : version " + serVersion + " not supported");
                }

                // Bytes consumed from startOffset.
                return offset - startOffset;
            } 

            /// <summary>
            /// Reads the fields in the order Serialize writes them.
            /// </summary>
            private static int DeserializeV0(byte[] src, Core.XdeUnitJointPDController jpdc, int offset)
            {
                // Start position kept so the result is this reader's byte span.
                int startOffset = offset;
        
                // target joint
                offset += ComponentIdSerializer.Deserialize(src, ref jpdc.targetJoint, offset, null);

                // control mode
                int mode = 0;
                // The mode arrives as a plain integer.
                offset += xde_int.deserialize(src, ref mode, offset);
                // C# converts any int to an enum, so a number with no named coupling_mode member
                // is kept as that number.
                jpdc.mode = (coupling_mode)mode;
                // control targets
                offset += xde_double.deserialize(src, ref jpdc.desiredPosition, offset);
                // Targets are read in the order position, then velocity.
                offset += xde_double.deserialize(src, ref jpdc.desiredVelocity, offset);
                // control gains
                offset += xde_double.deserialize(src, ref jpdc.proportionalGain, offset);
                // Gains are read in the order proportionalGain, then derivedGain.
                offset += xde_double.deserialize(src, ref jpdc.derivedGain, offset);
                // initial position
                offset += xde_double.deserialize(src, ref jpdc.initialDesiredPosition, offset);

                // enable on start
                offset += xde_bool.deserialize(src, ref jpdc.enableOnStart, offset);

                // Bytes consumed by this reader.
                return offset - startOffset;
            }
        }
    }
}
