/*
 * Stores a TrajectoryData's list of recorded states as a version header and a count, then for each
 * state its time, position, rotation, linear velocity and angular velocity. Size and Serialize
 * walk the States list in the same order, so their byte counts agree. Deserialize reads the header
 * and picks a reader. Version 1 matches the current layout, while version 0 has no time field and
 * stores orientation as three vectors. Both readers hand each rebuilt state to AddState.
 */
using UnityEngine;
using RalmeTor.Core;
using System.Collections.Generic;
using xde_types;

namespace RalmeTor.Studio.SerializerV7
{
    public class TrajectoryDataSerializer : SerializerV8.ComponentSerializer<TrajectoryData>
    {
        public override int Size(TrajectoryData comp)
        {
            int size = 0;

            size += xde_int.size(ref version);

            // The count is written before the states so a reader knows how many records follow; an
            // empty list produces just a count of 0.
            List<TrajectoryData.State> states = comp.States;
            int n = states.Count;
            size += xde_int.size(ref n);
            for (int i = 0; i < n; i++)
            {
                size += xde_float.size(ref states[i].time);
                size += xde_vector3f.size(ref states[i].position);
                size += xde_quaternionf.size(ref states[i].rotation);
                size += xde_vector3f.size(ref states[i].linearVelocity);
                size += xde_vector3f.size(ref states[i].angularVelocity);
            }

            return size;
        }

        public override int Serialize(byte[] dest, TrajectoryData comp, int offset)
        {
            int offset_init = offset;

            offset += xde_int.serialize(dest, version, offset);

            List<TrajectoryData.State> states = comp.States;
            int n = states.Count;
            offset += xde_int.serialize(dest, n, offset);
            for (int i = 0; i < n; i++)
            {
                offset += xde_float.serialize(dest, states[i].time, offset);
                offset += xde_vector3f.serialize(dest, states[i].position, offset);
                offset += xde_quaternionf.serialize(dest, states[i].rotation, offset);
                offset += xde_vector3f.serialize(dest, states[i].linearVelocity, offset);
                offset += xde_vector3f.serialize(dest, states[i].angularVelocity, offset);
            }

            return offset - offset_init;
        }

        public override int Deserialize(byte[] src, TrajectoryData comp, int offset)
        {
            int offset_init = offset;

            int versionNumber = 0;
            offset += xde_int.deserialize(src, ref versionNumber, offset);

            // Versions are checked newest first; any other value is logged and only the header is
            // consumed.
            if (versionNumber == 1)
            {
                offset += DeserializeV1(src, comp, offset);
            }
            else if (versionNumber == 0)
            {
                offset += DeserializeV0(src, comp, offset);
            }
            else
                Debug.LogError("Cannot deserialize " + comp.GetType() + ": version " + versionNumber + " not supported");

            return offset - offset_init;
        }

        private static int DeserializeV0(byte[] src, TrajectoryData comp, int offset)
        {
            int offset_init = offset;

            // A version 0 record holds a position, three vectors and then the two velocities, with
            // no time field, so s.time keeps whatever value the State constructor gives it.
            int stateCount = 0;
            offset += xde_int.deserialize(src, ref stateCount, offset);
            for (int i = 0; i < stateCount; i++)
            {
                TrajectoryData.State s = new TrajectoryData.State();
                offset += xde_vector3f.deserialize(src, ref s.position, offset);
                Vector3 tmp_vec3_1 = Vector3.zero; Vector3 tmp_vec3_2 = Vector3.zero; Vector3 tmp_vec3_3 = Vector3.zero;
                offset += xde_vector3f.deserialize(src, ref tmp_vec3_1, offset);
                offset += xde_vector3f.deserialize(src, ref tmp_vec3_2, offset);
                offset += xde_vector3f.deserialize(src, ref tmp_vec3_3, offset);
                // The first of the three vectors is read only to advance the offset. The third
                // becomes the forward direction and the second the up direction of the rotation
                // built by Quaternion.LookRotation.
                s.rotation = Quaternion.LookRotation(tmp_vec3_3, tmp_vec3_2);
                offset += xde_vector3f.deserialize(src, ref s.linearVelocity, offset);
                offset += xde_vector3f.deserialize(src, ref s.angularVelocity, offset);

                comp.AddState(s);
            }

            return offset - offset_init;
        }

        private static int DeserializeV1(byte[] src, TrajectoryData comp, int offset)
        {
            int offset_init = offset;

            int stateCount = 0;
            offset += xde_int.deserialize(src, ref stateCount, offset);
            for (int i = 0; i < stateCount; i++)
            {
                TrajectoryData.State s = new TrajectoryData.State();
                // Version 1 reads the fields in exactly the order Serialize writes them, so it is
                // the inverse of the current format.
                offset += xde_float.deserialize(src, ref s.time, offset);
                offset += xde_vector3f.deserialize(src, ref s.position, offset);
                offset += xde_quaternionf.deserialize(src, ref s.rotation, offset);
                offset += xde_vector3f.deserialize(src, ref s.linearVelocity, offset);
                offset += xde_vector3f.deserialize(src, ref s.angularVelocity, offset);

                comp.AddState(s);
            }

            return offset - offset_init;
        }

        /// <summary>
        /// Serialize writes this value as the header; a new layout needs a matching reader branch
        /// in Deserialize.
        /// </summary>
        private static int version = 1;
    }

}
