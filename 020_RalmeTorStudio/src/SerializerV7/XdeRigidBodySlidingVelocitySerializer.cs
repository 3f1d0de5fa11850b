/*
 * Saves an XdeRigidBodySlidingVelocity as a version int, the target body's GameObject instance id,
 * a float velocity and a Vector3 direction. It restores the target by mapping the saved id through
 * SceneSerializer.oldUidToNewGO.
 */
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Core.Monitoring;
using RalmeTor.Studio.Runtime;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio.SerializerV7
{
    public class XdeRigidBodySlidingVelocitySerializer : ComponentSerializer<XdeRigidBodySlidingVelocity>
    {
        /// <summary>
        /// Version 0 is the only version written or read.
        /// </summary>
        private static int version = 0;
        
        public override int Size(XdeRigidBodySlidingVelocity rbsv)
        {
            var size = 0 + xde_types.xde_int.size(ref version);

            // The id stays -1 when no target body is set. The same rule is repeated in Serialize
            // so Size matches it.
            int id = -1;
            if (rbsv.targetBody != null)
            {
                id = rbsv.targetBody.gameObject.GetInstanceID();
            }
            size += xde_types.xde_int.size(ref id);
            size += xde_types.xde_float.size(ref rbsv.velocity);
            size += xde_types.xde_vector3f.size(ref rbsv.direction);
            
            return size;
        }

        public override int Serialize(byte[] dest, XdeRigidBodySlidingVelocity rbsv, int offset)
        {
            var beginOffset = offset;
            
            offset += xde_types.xde_int.serialize(dest, version, offset);
            
            int id = -1;
            if (rbsv.targetBody != null)
            {
                id = rbsv.targetBody.gameObject.GetInstanceID();
            }
            offset += xde_types.xde_int.serialize(dest, id, offset);
            offset += xde_types.xde_float.serialize(dest, rbsv.velocity, offset);
            offset += xde_types.xde_vector3f.serialize(dest, rbsv.direction, offset);
            
            return offset - beginOffset;
        }

        public override int Deserialize(byte[] src, XdeRigidBodySlidingVelocity rbsv, int offset)
        {
            var beginOffset = offset;
            
            int version = 0;
            offset += xde_types.xde_int.deserialize(src, ref version, offset);
            if (version == 0)
            {
                offset += DeserializeV0(src, rbsv, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize XdeRigidBodySlidingVelocity : version " + version + " not supported");
            }
            
            return offset - beginOffset;
        }
        
        static int DeserializeV0(byte[] src, XdeRigidBodySlidingVelocity rbsv, int offset)
        {
            var beginOffset = offset;
            
            int id = -1;
            offset += xde_types.xde_int.deserialize(src, ref id, offset);
            // An unresolved id leaves targetBody unchanged and only logs a message.
            if (SceneSerializer.oldUidToNewGO.ContainsKey(id))
            {
                rbsv.targetBody = SceneSerializer.oldUidToNewGO[id].GetComponent<XdeRigidBody>();
            }
            else
            {
                Debug.Log("There was a missing target reference when deserializing XdeRigidBodySlidingVelocity " + rbsv.name);
            }

            // These are read even when the target lookup failed, so the offset still ends at the
            // record's end.
            offset += xde_types.xde_float.deserialize(src, ref rbsv.velocity, offset);
            offset += xde_types.xde_vector3f.deserialize(src, ref rbsv.direction, offset);            

            return offset - beginOffset;
        }
    }
}
