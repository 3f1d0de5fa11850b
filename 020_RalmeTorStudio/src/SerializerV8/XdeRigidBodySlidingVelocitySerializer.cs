/*
 * Stores an XdeRigidBodySlidingVelocity as a four-element array: a version, a component reference
 * to the target rigid body, a float velocity and a direction vector. Size sums those four items so
 * the caller can allocate before Serialize writes them. Deserialize reads the header and version,
 * and then DeserializeV0 restores the body reference, velocity and direction in write order. Any
 * stored version other than 0 is logged as an error and its fields are left unread.
 */
using UnityEngine;
using RalmeTor.Core;
using xde_types;

namespace RalmeTor.Studio.SerializerV8
{
    public class XdeRigidBodySlidingVelocitySerializer : ComponentSerializer<XdeRigidBodySlidingVelocity>
    {
        static int version = 0; // current serialization version

        public override int Size(XdeRigidBodySlidingVelocity rbsv)
        {
            return 0
                + xsm.serialization.msgpack.xsm_headers.headerSize3(4) // 4 elements to serialize
                + xde_int.size(ref version)
                + ComponentIdSerializer.Size<XdeRigidBody>(rbsv.targetBody)
                + xde_float.size(ref rbsv.velocity)
                + xde_vector3f.size(ref rbsv.direction)
                ;
        }

        public override int Serialize(byte[] dest, XdeRigidBodySlidingVelocity rbsv, int offset)
        {
            int offset0 = offset;

            // header
            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 4, offset);

            offset += xde_int.serialize(dest, version, offset);

            // target rigid body
            offset += ComponentIdSerializer.Serialize<XdeRigidBody>(dest, rbsv.targetBody, offset);

            // velocity
            offset += xde_float.serialize(dest, rbsv.velocity, offset);

            // direction
            offset += xde_vector3f.serialize(dest, rbsv.direction, offset);

            return offset - offset0;
        }

        public override int Deserialize(byte[] src, XdeRigidBodySlidingVelocity rbsv, int offset)
        {
            int offset0 = offset;
            int q = 0; // number of serialized params

            // header
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, out q);

            // This local shadows the static version, so the check below tests the number just
            // read, not the version that Serialize writes.
            int version = 0;
            offset += xde_int.deserialize(src, out version, offset);

            if (version == 0)
                offset += DeserializeV0(src, rbsv, offset);
            else
                Debug.LogError("Cannot deserialize XdeRigidBodySlidingVelocity : version " + version + " not supported");

            return offset - offset0;
        }

        /// <summary>
        /// Reads the body reference, velocity and direction in write order; the body is assigned
        /// through the ref argument of ComponentIdSerializer.Deserialize.
        /// </summary>
        private static int DeserializeV0(byte[] src, XdeRigidBodySlidingVelocity rbsv, int offset)
        {
            int offset0 = offset; // initial offset

            // target rigid body
            offset += ComponentIdSerializer.Deserialize<XdeRigidBody>(src, ref rbsv.targetBody, offset);

            // velocity
            offset += xde_float.deserialize(src, out rbsv.velocity, offset);

            // direction
            offset += xde_vector3f.deserialize(src, out rbsv.direction, offset);

            // A returned count of 25 after starting at offset 60 means the caller's offset should
            // become 85.
            return offset - offset0;
        }
    }
}
