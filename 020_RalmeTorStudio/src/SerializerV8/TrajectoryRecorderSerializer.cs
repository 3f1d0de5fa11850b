/*
 * Saves a TrajectoryRecorder's references to its body, velocity monitor, trajectory data and
 * displayer, plus the recordAtStart flag, as a six-element array led by the version. References
 * are written and read through ComponentIdSerializer, and the flag through xde_bool. Size,
 * Serialize and DeserializeV0 share one member order that fixes where each value sits in the
 * stream.
 */
namespace RalmeTor.Studio.SerializerV8
{
    using xde_types;
    using UnityEngine;
    using xsm.serialization.msgpack;
    using RalmeTor.Core.Monitoring;
    using RalmeTor.Studio;

    /// <summary>
    /// <see cref="TrajectoryRecorder"></see> Serialiser
    /// </summary>
    public class TrajectoryRecorderSerializer : ComponentSerializer<TrajectoryRecorder>
    {
        /// <summary>
        /// Format version written on save. It is a variable because xde_int.size takes it by ref.
        /// </summary>
        static int version = 0;

        public override int Size(TrajectoryRecorder recorder)
        {
            // The header counts six elements: the version, four references and one flag.
            int size = 0;

            // header
            size += xsm_headers.headerSize3(6);

            // version
            size += xde_int.size(ref version);


            // memebers
            size += ComponentIdSerializer.Size(recorder.body);
            size += ComponentIdSerializer.Size(recorder.velocityMonitor);
            size += ComponentIdSerializer.Size(recorder.data);
            size += ComponentIdSerializer.Size(recorder.displayer);
            // recordAtStart is the last element in every method. Its position must match across
            // Size, Serialize and DeserializeV0.
            size += xde_bool.size(ref recorder.recordAtStart);

            return size;
        }

        public override int Serialize(byte[] dest, TrajectoryRecorder recorder, int offset)
        {
            int firstOffset = offset;

            // header
            offset += xsm_headers.serializeArrayHeader(dest, 6, offset);

            // version
            offset += xde_int.serialize(dest, version, offset);

            // members
            offset += ComponentIdSerializer.Serialize(dest, recorder.body, offset);
            offset += ComponentIdSerializer.Serialize(dest, recorder.velocityMonitor, offset);
            offset += ComponentIdSerializer.Serialize(dest, recorder.data, offset);
            offset += ComponentIdSerializer.Serialize(dest, recorder.displayer, offset);
            offset += xde_bool.serialize(dest, recorder.recordAtStart, offset);

            return offset - firstOffset;
        }

        public override int Deserialize(byte[] src, TrajectoryRecorder recorder, int offset)
        {
            int firstOffset = offset;

            // header
            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref arraySize);

            // version
            int version = 0;
            // This local shadows the static field and holds the version read from the stream.
            offset += xde_int.deserialize(src, ref version, offset);

            if (version == 0)
            {
                offset += DeserializeV0(src, recorder, offset);
            }
            else
            {
                // An unsupported version reads no members, and the returned count covers only the
                // header and the version.
                Debug.LogError("Cannot deserialize TrajectoryRecorder : version " + version + " not supported");
            }

            return offset - firstOffset;
        }

        // deserialize by version
        private static int DeserializeV0(byte[] src, TrajectoryRecorder recorder, int offset)
        {
            // body and velocityMonitor use the overload that takes an extra message naming this
            // recorder for a missing reference. data and displayer use the plain overload.
            int firstOffset = offset;

            // members
            offset += ComponentIdSerializer.Deserialize(src, ref recorder.body, offset,
                "There was a missing target reference when deserializing TrajectoryRecorder " + recorder.name);
            offset += ComponentIdSerializer.Deserialize(src, ref recorder.velocityMonitor, offset,
                "There was a missing velocity target reference when deserializing TrajectoryRecorder " + recorder.name);
            offset += ComponentIdSerializer.Deserialize(src, ref recorder.data, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref recorder.displayer, offset);
            // The flag is read last, matching its position in Serialize.
            offset += xde_bool.deserialize(src, ref recorder.recordAtStart, offset);

            return offset - firstOffset;
        }
    }
}
