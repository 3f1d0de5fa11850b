/*
 * Converts a Cartesian PD coupling component to and from bytes. The layout is an array header, a
 * serializer version, four component references, four gains, two velocity limits, a saturation
 * flag, two thresholds and an enable-on-start flag. Size sums the byte lengths of exactly the
 * fields Serialize writes, in the same order, so the two must change together. Deserialize reads
 * the header and version, then hands the rest to the reader for that layout. Version 0 streams
 * carry a trailing client id string that version 1 streams lack. Each method advances a running
 * offset and returns the bytes it covered.
 */
using UnityEngine;

using xde_types;
using xsm.serialization.msgpack;

using XdeNetwork;

namespace RalmeTor.Studio
{
    namespace SerializerV8
    {
        /// <summary>
        /// Serialize always writes the layout of the current version. Deserialize fills an existing
        /// component instance passed in rather than creating one.
        /// </summary>
        public class XdeCartesianPDcouplingSerializer : ComponentSerializer<Core.XdeCartesianPDcoupling>
        {
            /// <summary>
            /// Stamped into every stream Serialize writes, and Deserialize picks its reader from
            /// this number, so raising it needs a matching DeserializeVn branch. It is passed by
            /// ref only because xde_int.size takes a ref.
            /// </summary>
            static int version = 1;

            /// <summary>
            /// Returns the byte count Serialize will produce for cpdc. The header count 15 is 1
            /// version + 4 component ids + 4 gains + 2 velocity limits + 1 saturation flag + 2
            /// thresholds + 1 enable flag.
            /// </summary>
            public override int Size(Core.XdeCartesianPDcoupling cpdc)
            {
                // Accumulates each field's encoded length in the order Serialize writes them.
                int resp = 0;

                // object header
                resp += xsm_headers.headerSize3(15);
                // serializer version
                resp += xde_int.size(ref version);
                
                // target solid
                resp += ComponentIdSerializer.Size(cpdc.targetRigidBody);
                // reference frame
                resp += ComponentIdSerializer.Size(cpdc.H_ref);
                // controller frame at im
                resp += ComponentIdSerializer.Size(cpdc.H_ic_0_t0);
                // controller frame at jm
                resp += ComponentIdSerializer.Size(cpdc.H_jc_0_t0);
                
                // controller gains
                resp += xde_double.size(ref cpdc.kr);
                // The stream has no field names, only positions, so the gain order kr, kt, br, bt
                // must be identical in Size, Serialize and both readers.
                resp += xde_double.size(ref cpdc.kt);
                resp += xde_double.size(ref cpdc.br);
                resp += xde_double.size(ref cpdc.bt);
                
                // controller saturation
                resp += xde_double.size(ref cpdc.maxLinearVelocity);
                // Both velocity limits are counted as doubles here, matching xde_double.serialize
                // in Serialize.
                resp += xde_double.size(ref cpdc.maxAngularVelocity);
                
                // enale saturation
                resp += xde_bool.size(ref cpdc.saturationEnabled);
                
                // saturation thresholds
                resp += xde_double.size(ref cpdc.linearSaturationThreshold);
                // The thresholds sit after the saturation flag; moving either here without moving
                // it everywhere else would shift every later field.
                resp += xde_double.size(ref cpdc.angularSaturationThreshold);

                // enable on start
                resp += xde_bool.size(ref cpdc.enableOnStart);

                // If this sum differs from what Serialize writes, a buffer sized from it would be
                // too short or would carry unused trailing bytes.
                return resp;
            }

            /// <summary>
            /// Writes into dest starting at offset and returns the number of bytes written, not the
            /// new offset. dest must have at least Size(cpdc) bytes free from offset.
            /// </summary>
            public override int Serialize(byte[] dest, Core.XdeCartesianPDcoupling cpdc, int offset)
            {
                // Kept so the result can be the span written, computed as the final offset minus
                // this start.
                int startOffset = offset;

                // object header
                offset += xsm_headers.serializeArrayHeader(dest, 15, offset);
                // serializer version
                offset += xde_int.serialize(dest, version, offset);
                
                // target solid
                offset += ComponentIdSerializer.Serialize(dest, cpdc.targetRigidBody, offset);
                // reference frame
                offset += ComponentIdSerializer.Serialize(dest, cpdc.H_ref, offset);
                // controller frame at im
                offset += ComponentIdSerializer.Serialize(dest, cpdc.H_ic_0_t0, offset);
                // controller frame at jm
                offset += ComponentIdSerializer.Serialize(dest, cpdc.H_jc_0_t0, offset);
                
                // controller gains
                offset += xde_double.serialize(dest, cpdc.kr, offset);
                // Same gain order as Size and both readers.
                offset += xde_double.serialize(dest, cpdc.kt, offset);
                offset += xde_double.serialize(dest, cpdc.br, offset);
                offset += xde_double.serialize(dest, cpdc.bt, offset);

                // controller saturation
                offset += xde_double.serialize(dest, cpdc.maxLinearVelocity, offset);
                // The velocity limits come before the saturation flag, as in Size.
                offset += xde_double.serialize(dest, cpdc.maxAngularVelocity, offset);
                
                // enale saturation
                offset += xde_bool.serialize(dest, cpdc.saturationEnabled, offset);
                
                // saturation thresholds
                offset += xde_double.serialize(dest, cpdc.linearSaturationThreshold, offset);
                // The second threshold is the last double before the closing flag.
                offset += xde_double.serialize(dest, cpdc.angularSaturationThreshold, offset);

                // enable on start
                offset += xde_bool.serialize(dest, cpdc.enableOnStart, offset);
                
                // Callers add this length to their own offset to place the next item.
                return offset - startOffset;
            }

            /// <summary>
            /// Reads into the existing value. The header's element count lands in size, but the
            /// layout is chosen from the version, not from that count.
            /// </summary>
            public override int Deserialize(byte[] src, Core.XdeCartesianPDcoupling value, int offset)
            {
                // Start position kept so the result is the number of bytes consumed.
                int startOffset = offset;
                
                // object header
                int size = 0;
                // The element count is read only to step past the header; it is not compared with
                // the expected 15.
                offset += xsm_headers.deserializeArrayHeader(src, offset, ref size);
                
                // serializer version
                int serVersion = 0;
                // The version must be known before any field is read, because version 0 ends with
                // an extra string.
                offset += xde_int.deserialize(src, ref serVersion, offset);

                // Dispatch by version: 0 is the older layout and 1 is the one Serialize currently
                // writes.
                if (serVersion == 0)
                {
                    // Reader for the older layout, which ends with the client id string.
                    offset += DeserializeV0(src, value, offset);
                }
                else if (serVersion == 1)
                {
                    // Reader for the current layout, field for field the same as Serialize.
                    offset += DeserializeV1(src, value, offset);
                }
                else
                {
                    // For any other version, only the header and version have been consumed, and
                    // value keeps its previous field values.
                    UnityEngine.Debug.LogError("Cannot deserialize XdeCartesianPDcoupling : version " + serVersion + " not supported");
                }

                // Bytes consumed from startOffset, covering the header, the version and whatever
                // the chosen reader read.
                return offset - startOffset;
            } 

            /// <summary>
            /// Reads the older layout: the same fields as DeserializeV1 in the same order, then a
            /// client id string. That string is stored on an XdeIdentity component rather than on
            /// cpdc.
            /// </summary>
            private static int DeserializeV0(byte[] src, Core.XdeCartesianPDcoupling cpdc, int offset)
            {
                // Start position kept so the result is this reader's byte span.
                int startOffset = offset;
                
                // target solid
                offset += ComponentIdSerializer.Deserialize(src, ref cpdc.targetRigidBody, offset, null);
                // reference frame
                offset += ComponentIdSerializer.Deserialize(src, ref cpdc.H_ref, offset, null);
                // controller frame at im
                offset += ComponentIdSerializer.Deserialize(src, ref cpdc.H_ic_0_t0, offset, null);
                // controller frame at jm
                offset += ComponentIdSerializer.Deserialize(src, ref cpdc.H_jc_0_t0, offset, null);
                
                // controller gains
                offset += xde_double.deserialize(src, ref cpdc.kr, offset);
                // Gains are read in the positions Serialize writes them.
                offset += xde_double.deserialize(src, ref cpdc.kt, offset);
                offset += xde_double.deserialize(src, ref cpdc.br, offset);
                offset += xde_double.deserialize(src, ref cpdc.bt, offset);
                
                // controller saturation
                offset += xde_double.deserialize(src, ref cpdc.maxLinearVelocity, offset);
                // Velocity limits come before the saturation flag, as they were written.
                offset += xde_double.deserialize(src, ref cpdc.maxAngularVelocity, offset);
                
                // enale saturation
                offset += xde_bool.deserialize(src, ref cpdc.saturationEnabled, offset);
                
                // saturation thresholds
                offset += xde_double.deserialize(src, ref cpdc.linearSaturationThreshold, offset);
                // Thresholds follow the saturation flag.
                offset += xde_double.deserialize(src, ref cpdc.angularSaturationThreshold, offset);

                // enable on start
                offset += xde_bool.deserialize(src, ref cpdc.enableOnStart, offset);

                // configure the network client id
                string targetClientId = "";
                // The string follows enableOnStart in this layout, so it must be read here to keep
                // the offset aligned.
                offset += xde_string.deserialize(src, ref targetClientId, offset);
                // The identity is looked up on the component's GameObject, not on cpdc itself.
                XdeIdentity ident = cpdc.gameObject.GetComponent<XdeIdentity>();
                // When the GameObject has no XdeIdentity yet, one is added, so the client id
                // always has a place to go.
                if(ident == null)
                {
                    // AddComponent attaches a new XdeIdentity to the same GameObject.
                    ident = cpdc.gameObject.AddComponent<XdeIdentity>();
                }
                // Overwrites any client id the existing identity already had.
                ident.clientId = targetClientId;
                
                // The span includes the trailing string, so data after this component stays
                // aligned.
                return offset - startOffset;
            }

            /// <summary>
            /// Reads the current layout. It is identical to DeserializeV0 without the trailing
            /// string.
            /// </summary>
            private static int DeserializeV1(byte[] src, Core.XdeCartesianPDcoupling cpdc, int offset)
            {
                // Start position kept so the result is this reader's byte span.
                int startOffset = offset;
                
                // target solid
                offset += ComponentIdSerializer.Deserialize(src, ref cpdc.targetRigidBody, offset, null);
                // reference frame
                offset += ComponentIdSerializer.Deserialize(src, ref cpdc.H_ref, offset, null);
                // controller frame at im
                offset += ComponentIdSerializer.Deserialize(src, ref cpdc.H_ic_0_t0, offset, null);
                // controller frame at jm
                offset += ComponentIdSerializer.Deserialize(src, ref cpdc.H_jc_0_t0, offset, null);
                
                // controller gains
                offset += xde_double.deserialize(src, ref cpdc.kr, offset);
                // Same gain order as Serialize.
                offset += xde_double.deserialize(src, ref cpdc.kt, offset);
                offset += xde_double.deserialize(src, ref cpdc.br, offset);
                offset += xde_double.deserialize(src, ref cpdc.bt, offset);
                
                // controller saturation
                offset += xde_double.deserialize(src, ref cpdc.maxLinearVelocity, offset);
                // Velocity limits are read before the saturation flag.
                offset += xde_double.deserialize(src, ref cpdc.maxAngularVelocity, offset);
                
                // enale saturation
                offset += xde_bool.deserialize(src, ref cpdc.saturationEnabled, offset);
                
                // saturation thresholds
                offset += xde_double.deserialize(src, ref cpdc.linearSaturationThreshold, offset);
                // Thresholds are read after the saturation flag.
                offset += xde_double.deserialize(src, ref cpdc.angularSaturationThreshold, offset);

                // enable on start
                offset += xde_bool.deserialize(src, ref cpdc.enableOnStart, offset);

                // Bytes consumed by this reader, added by Deserialize to its own offset.
                return offset - startOffset;
            }

        }
    }
}
