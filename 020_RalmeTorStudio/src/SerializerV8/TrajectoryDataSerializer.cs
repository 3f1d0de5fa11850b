/*
 * Writes a TrajectoryData's recorded states as one flat array: the version, the state count, then
 * each state's time, position, rotation, linear velocity and angular velocity. Loading rebuilds
 * each state from those five values and passes it to AddState in saved order. Size walks the same
 * list as Serialize, so the byte count matches what is written.
 */
namespace RalmeTor.Studio.SerializerV8
{
    using System.Collections.Generic;
    using xde_types;
    using UnityEngine;
    using xsm.serialization.msgpack;
    using RalmeTor.Studio;

    /// <summary>
    /// <see cref="TrajectoryData"></see> Serialiser
    /// </summary>
    public class TrajectoryDataSerializer : ComponentSerializer<TrajectoryData>
    {
        /// <summary>
        /// Format version written on save. It is kept as a variable because xde_int.size needs it
        /// by ref.
        /// </summary>
        static int version = 0;

        public override int Size(TrajectoryData comp)
        {
            int size = 0;

            // States is read when each method is called. The list must not change between Size and
            // Serialize, or the reserved buffer no longer fits.
            List<TrajectoryData.State> trajectory = comp.States;
            // Header example: 3 states give 2 + 5 * 3 = 17 elements, namely the version, the count
            // and five fields per state.
            int numStates = trajectory.Count;

            // header
            size += xsm_headers.headerSize3(2 + 5 * numStates);

            // version
            size += xde_int.size(ref version);

            // memebers
            size += xde_int.size(ref numStates);
            for (int i = 0; i < numStates; ++i)
            {
                // These are the five fields of a state, in the order Serialize writes them and
                // DeserializeV0 reads them.
                size += xde_float.size(ref (trajectory[i].time));
                size += xde_vector3f.size(ref (trajectory[i].position));
                size += xde_quaternionf.size(ref (trajectory[i].rotation));
                size += xde_vector3f.size(ref (trajectory[i].linearVelocity));
                size += xde_vector3f.size(ref (trajectory[i].angularVelocity));
            }

            return size;
        }

        public override int Serialize(byte[] dest, TrajectoryData comp, int offset)
        {
            int firstOffset = offset;
            List<TrajectoryData.State> trajectory = comp.States;
            int numStates = trajectory.Count;

            // header
            offset += xsm_headers.serializeArrayHeader(dest, 2 + 5 * numStates, offset);

            // version
            offset += xde_int.serialize(dest, version, offset);

            //members
            offset += xde_int.serialize(dest, numStates, offset);
            for (int i = 0; i < numStates; ++i)
            {
                // Each field is written in place from the list entry. A state adds five entries to
                // the array header count.
                offset += xde_float.serialize(dest, trajectory[i].time, offset);
                offset += xde_vector3f.serialize(dest, trajectory[i].position, offset);
                offset += xde_quaternionf.serialize(dest, trajectory[i].rotation, offset);
                offset += xde_vector3f.serialize(dest, trajectory[i].linearVelocity, offset);
                offset += xde_vector3f.serialize(dest, trajectory[i].angularVelocity, offset);
            }

            return offset - firstOffset;
        }

        public override int Deserialize(byte[] src, TrajectoryData comp, int offset)
        {
            int firstOffset = offset;

            // header
            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref arraySize);

            // version
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);

            if (version == 0)
            {
                offset += DeserializeV0(src, comp, offset);
            }
            else
            {
                // The error names the runtime type of comp, and no states are read on this path.
                Debug.LogError("Cannot deserialize " + comp.GetType() + ": version " + version + " not supported");
            }

            return offset - firstOffset;
        }

        // deserialize by version
        private static int DeserializeV0(byte[] src, TrajectoryData comp, int offset)
        {
            int firstOffset = offset;

            // members
            int numStates = 0;
            // numStates comes from the stream. A count of 0 adds no states.
            offset += xde_int.deserialize(src, ref numStates, offset);
            for (int i = 0; i < numStates; ++i)
            {
                // A new State is built for every entry and filled field by field before AddState
                // receives it.
                TrajectoryData.State stat = new TrajectoryData.State();
                offset += xde_float.deserialize(src, ref stat.time, offset);
                offset += xde_vector3f.deserialize(src, ref stat.position, offset);
                offset += xde_quaternionf.deserialize(src, ref stat.rotation, offset);
                offset += xde_vector3f.deserialize(src, ref stat.linearVelocity, offset);
                offset += xde_vector3f.deserialize(src, ref stat.angularVelocity, offset);

                comp.AddState(stat);
            }
            
            return offset - firstOffset;
        }
    }
}
