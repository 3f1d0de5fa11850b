/*
 * Serializes an internal PD coupling between two rigid bodies. After an array header and
 * serializer version come two component references, four gains, two anchor displacements and an
 * enable-on-start flag. Size and Serialize walk the same ten elements in the same order.
 * Deserialize reads the version and accepts only 0, whose reader mirrors Serialize field for
 * field. Each method returns the bytes it covered from its starting offset.
 */
using UnityEngine;

using xde_types;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio
{
    namespace SerializerV8
    {
        /// <summary>
        /// Deserialize fills an existing component instance rather than creating one.
        /// </summary>
        public class XdeInternalPDcouplingSerializer : ComponentSerializer<Core.XdeInternalPDcoupling>
        {
            /// <summary>
            /// Written by Serialize and the only version Deserialize accepts.
            /// </summary>
            static int version = 0;

            /// <summary>
            /// Returns the byte count Serialize will produce. The header count 10 is 1 version + 2
            /// bodies + 4 gains + 2 anchor frames + 1 flag.
            /// </summary>
            public override int Size(Core.XdeInternalPDcoupling ipdc)
            {
                // Accumulates each encoded length in the order Serialize writes it.
                int resp = 0;

                // object header
                resp += xsm_headers.headerSize3(10);
                // serializer version
                resp += xde_int.size(ref version);
                
                // target solids
                resp += ComponentIdSerializer.Size(ipdc.targetRigidBody1);
                // targetRigidBody1 always precedes targetRigidBody2; only position tells them
                // apart in the stream.
                resp += ComponentIdSerializer.Size(ipdc.targetRigidBody2);
                
                // controller gains
                resp += xde_double.size(ref ipdc.kr);
                // The gain order kr, kt, br, bt is shared by Size, Serialize and DeserializeV0.
                resp += xde_double.size(ref ipdc.kt);
                resp += xde_double.size(ref ipdc.br);
                resp += xde_double.size(ref ipdc.bt);
                
                // anchor frames
                resp += xde_displacementf.size(ref ipdc.H_1c_1);
                // Both anchor frames are sized with xde_displacementf, the same type used to write
                // and read them.
                resp += xde_displacementf.size(ref ipdc.H_2c_2);
                
                // enable on start
                resp += xde_bool.size(ref ipdc.enableOnStart);

                // Must equal what Serialize writes for the same ipdc.
                return resp;
            }

            /// <summary>
            /// Writes at offset and returns the bytes written. dest needs Size(ipdc) bytes free
            /// from offset.
            /// </summary>
            public override int Serialize(byte[] dest, Core.XdeInternalPDcoupling ipdc, int offset)
            {
                // Start position kept so the result is the span written.
                int startOffset = offset;

                // object header
                offset += xsm_headers.serializeArrayHeader(dest, 10, offset);
                // serializer version
                offset += xde_int.serialize(dest, version, offset);
                
                // target solids
                offset += ComponentIdSerializer.Serialize(dest, ipdc.targetRigidBody1, offset);
                // Second body, written after the first.
                offset += ComponentIdSerializer.Serialize(dest, ipdc.targetRigidBody2, offset);
                
                // controller gains
                offset += xde_double.serialize(dest, ipdc.kr, offset);
                // Gains follow the two body references.
                offset += xde_double.serialize(dest, ipdc.kt, offset);
                offset += xde_double.serialize(dest, ipdc.br, offset);
                offset += xde_double.serialize(dest, ipdc.bt, offset);
                
                // anchor frames
                offset += xde_displacementf.serialize(dest, ipdc.H_1c_1, offset);
                // The anchor frames come before the closing enable flag.
                offset += xde_displacementf.serialize(dest, ipdc.H_2c_2, offset);
                
                // enable on start
                offset += xde_bool.serialize(dest, ipdc.enableOnStart, offset);

                // Bytes written, for the caller to add to its offset.
                return offset - startOffset;
            }

            /// <summary>
            /// Reads into the existing value.
            /// </summary>
            public override int Deserialize(byte[] src, Core.XdeInternalPDcoupling value, int offset)
            {
                // Start position kept so the result is the bytes consumed.
                int startOffset = offset;
                
                // object header
                int size = 0;
                // The element count is read only to step past the header and is not checked
                // against 10.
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
                    // component's fields stay unchanged.
                    UnityEngine.Debug.LogError("Cannot deserialize XdeInternalPDcoupling : version " + serVersion + " not supported");
                }

                // Bytes consumed from startOffset.
                return offset - startOffset;
            } 

            /// <summary>
            /// Reads the fields in the order Serialize writes them.
            /// </summary>
            private static int DeserializeV0(byte[] src, Core.XdeInternalPDcoupling ipdc, int offset)
            {
                // Start position kept so the result is this reader's byte span.
                int startOffset = offset;

                // target solids
                offset += ComponentIdSerializer.Deserialize(src, ref ipdc.targetRigidBody1, offset, null);
                // Second body, read after the first.
                offset += ComponentIdSerializer.Deserialize(src, ref ipdc.targetRigidBody2, offset, null);
                
                // controller gains
                offset += xde_double.deserialize(src, ref ipdc.kr, offset);
                // Gains are read in the order kr, kt, br, bt.
                offset += xde_double.deserialize(src, ref ipdc.kt, offset);
                offset += xde_double.deserialize(src, ref ipdc.br, offset);
                offset += xde_double.deserialize(src, ref ipdc.bt, offset);
                
                // anchor frames
                offset += xde_displacementf.deserialize(src, ref ipdc.H_1c_1, offset);
                // Anchor frames are decoded with the same xde_displacementf type used to write
                // them.
                offset += xde_displacementf.deserialize(src, ref ipdc.H_2c_2, offset);

                // enable on start
                offset += xde_bool.deserialize(src, ref ipdc.enableOnStart, offset);
                
                // Bytes consumed by this reader.
                return offset - startOffset;
            }
        }
    }
}
