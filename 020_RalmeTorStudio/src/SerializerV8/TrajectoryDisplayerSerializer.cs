/*
 * Saves a TrajectoryDisplayer's data reference, line width and line color as a four-element array
 * led by the version. After loading them it asks the displayer to rebuild its line. Only version 0
 * exists, and Size, Serialize and DeserializeV0 follow one member order.
 */
namespace RalmeTor.Studio.SerializerV8
{
    using xde_types;
    using UnityEngine;
    using xsm.serialization.msgpack;
    using RalmeTor.Studio;

    /// <summary>
    /// <see cref="TrajectoryDisplayer"></see> Serialiser
    /// </summary>
    public class TrajectoryDisplayerSerializer : ComponentSerializer<TrajectoryDisplayer>
    {
        /// <summary>
        /// Format version written on save. It is passed by ref to xde_int.size.
        /// </summary>
        static int version = 0;

        public override int Size(TrajectoryDisplayer comp)
        {
            // The header counts four elements: version, data, trajWidth and trajColor.
            int size = 0;

            // header
            size += xsm_headers.headerSize3(4);

            // version
            size += xde_int.size(ref version);

            // memebers
            size += ComponentIdSerializer.Size(comp.data);
            size += xde_float.size(ref comp.trajWidth);
            size += ColorSerializer.Size(comp.trajColor);

            return size;
        }

        public override int Serialize(byte[] dest, TrajectoryDisplayer comp, int offset)
        {
            int firstOffset = offset;

            // header
            offset += xsm_headers.serializeArrayHeader(dest, 4, offset);

            // version
            offset += xde_int.serialize(dest, version, offset);

            // members
            offset += ComponentIdSerializer.Serialize(dest, comp.data, offset);
            offset += xde_float.serialize(dest, comp.trajWidth, offset);
            offset += ColorSerializer.Serialize(dest, comp.trajColor, offset);

            return offset - firstOffset;
        }

        public override int Deserialize(byte[] src, TrajectoryDisplayer comp, int offset)
        {
            int firstOffset = offset;

            // header
            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref arraySize);

            // version
            int version = 0;
            // This local shadows the static field, so the check uses the version stored in the
            // data.
            offset += xde_int.deserialize(src, ref version, offset);

            if (version == 0)
            {
                offset += DeserializeV0(src, comp, offset);
            }
            else
            {
                // On an unsupported version nothing is read and UpdateTrajectoryLine is not
                // called.
                Debug.LogError("Cannot deserialize " + comp.GetType() + ": version " + version + " not supported");
            }

            return offset - firstOffset;
        }

        // deserialize by version
        private static int DeserializeV0(byte[] src, TrajectoryDisplayer comp, int offset)
        {
            int firstOffset = offset;

            // members
            offset += ComponentIdSerializer.Deserialize(src, ref comp.data, offset);
            offset += xde_float.deserialize(src, ref comp.trajWidth, offset);
            offset += ColorSerializer.Deserialize(src, ref comp.trajColor, offset);
            // This runs only after data, width and color are restored, so the line is rebuilt from
            // the loaded values rather than the previous ones.
            comp.UpdateTrajectoryLine();

            return offset - firstOffset;
        }
    }
}
