/*
 * Saves and loads a DistanceDisplayer's monitor reference, line width, line color, warning
 * distance and warning color as a six-element array led by the version. Writing always produces
 * version 1. Reading accepts version 0 streams, which end after the line color, and version 1
 * streams, which hold all five members. Size, Serialize and DeserializeV1 must list the members in
 * the same order, or the byte count and the read positions stop matching.
 */
namespace RalmeTor.Studio.SerializerV8
{
    using xde_types;
    using UnityEngine;
    using xsm.serialization.msgpack;
    using RalmeTor.Studio;
    using RalmeTor.Core;

    /// <summary>
    /// <see cref="DistanceDisplayer"></see> Serialiser
    /// </summary>
    public class DistanceDisplayerSerializer : ComponentSerializer<DistanceDisplayer>
    {
        /// <summary>
        /// Current format version written by Serialize. Each value it has taken needs its own
        /// DeserializeVn branch so older streams still load.
        /// </summary>
        static int version = 1;

        public override int Size(DistanceDisplayer displayer)
        {
            // The total is the header for six elements (the version plus five members) plus the
            // encoded length of each member.
            int size = 0;

            // header
            size += xsm_headers.headerSize3(6);

            // version
            size += xde_int.size(ref version);

            // memebers
            size += ComponentIdSerializer.Size(displayer.distanceMonitor);
            size += xde_float.size(ref displayer.lineWidth);
            size += ColorSerializer.Size(displayer.lineColor);
            size += xde_float.size(ref displayer.warningDistance);
            size += ColorSerializer.Size(displayer.warningColor);

            return size;
        }

        public override int Serialize(byte[] dest, DistanceDisplayer displayer, int offset)
        {
            int firstOffset = offset;

            // header
            offset += xsm_headers.serializeArrayHeader(dest, 6, offset);

            // version
            offset += xde_int.serialize(dest, version, offset);

            // members
            offset += ComponentIdSerializer.Serialize(dest, displayer.distanceMonitor, offset);
            // Member order here is the version 1 layout that DeserializeV1 reads back one for one.
            offset += xde_float.serialize(dest, displayer.lineWidth, offset);
            offset += ColorSerializer.Serialize(dest, displayer.lineColor, offset);
            offset += xde_float.serialize(dest, displayer.warningDistance, offset);
            offset += ColorSerializer.Serialize(dest, displayer.warningColor, offset);

            return offset - firstOffset;
        }

        public override int Deserialize(byte[] src, DistanceDisplayer displayer, int offset)
        {
            int firstOffset = offset;

            // header
            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref arraySize);

            // version
            int version = 0;
            // This local shadows the static field, so the branch below tests the version found in
            // the stream, not the one this class writes.
            offset += xde_int.deserialize(src, ref version, offset);

            if (version == 0)
            {
                // Version 0 data has only three members, so it needs its own reader.
                offset += DeserializeV0(src, displayer, offset);
            }
            else if (version == 1)
            {
                offset += DeserializeV1(src, displayer, offset);
            }
            else
            {
                // An unsupported version reads no members, and the returned count covers only the
                // header and the version.
                Debug.LogError("Cannot deserialize DistanceDisplayer : version " + version + " not supported");
            }

            return offset - firstOffset;
        }

        // deserialize by version
        private static int DeserializeV0(byte[] src, DistanceDisplayer displayer, int offset)
        {
            // The version 0 layout stops after lineColor, so warningDistance and warningColor keep
            // whatever values the component already held.
            int firstOffset = offset;

            // members
            offset += ComponentIdSerializer.Deserialize(src, ref displayer.distanceMonitor, offset);
            offset += xde_float.deserialize(src, ref displayer.lineWidth, offset);
            offset += ColorSerializer.Deserialize(src, ref displayer.lineColor, offset);

            return offset - firstOffset;
        }
        private static int DeserializeV1(byte[] src, DistanceDisplayer displayer, int offset)
        {
            // Reads the same five members, in the same order, that Serialize writes.
            int firstOffset = offset;

            // members
            offset += ComponentIdSerializer.Deserialize(src, ref displayer.distanceMonitor, offset);
            offset += xde_float.deserialize(src, ref displayer.lineWidth, offset);
            offset += ColorSerializer.Deserialize(src, ref displayer.lineColor, offset);
            offset += xde_float.deserialize(src, ref displayer.warningDistance, offset);
            offset += ColorSerializer.Deserialize(src, ref displayer.warningColor, offset);

            return offset - firstOffset;
        }
    }
}
