/*
 * Saves an XdeRigidBodyVelocityMonitor in two parts. XdeRBVelocityMonitorSerializer stores a
 * version int and a target id. XdeRBVelocityMonitorRecorder stores only the velocity twist, with
 * no version header. On load the saved id is looked up in SceneSerializer.oldUidToNewGO to find
 * the rebuilt GameObject and its XdeRigidBody.
 */
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Core.Monitoring;
using RalmeTor.Studio.Runtime;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio.SerializerV7
{
    /// <summary>
    /// Stores only the instance id of the monitored rigid body, or -1 when targetBody is not set.
    /// </summary>
    public class XdeRBVelocityMonitorSerializer : ComponentSerializer<XdeRigidBodyVelocityMonitor>
    {
        /// <summary>
        /// Version 0 is both the only version written and the only one read.
        /// </summary>
        private static int version = 0;
        
        public override int Size(XdeRigidBodyVelocityMonitor monitor)
        {
            var size = 0 + xde_types.xde_int.size(ref version);

            // This must stay the same expression as in Serialize so the computed size matches the
            // written bytes.
            var id = monitor.targetBody != null ? monitor.targetBody.gameObject.GetInstanceID() : -1;
            size += xde_types.xde_int.size(ref id);
            
            return size;
        }

        public override int Serialize(byte[] dest, XdeRigidBodyVelocityMonitor monitor, int offset)
        {
            var beginOffset = offset;
            
            offset += xde_types.xde_int.serialize(dest, version, offset);
            offset += xde_types.xde_int.serialize(dest, monitor.targetBody != null ? monitor.targetBody.gameObject.GetInstanceID() : -1, offset);
            
            return offset - beginOffset;
        }

        public override int Deserialize(byte[] src, XdeRigidBodyVelocityMonitor monitor, int offset)
        {
            var beginOffset = offset;
            
            int version = 0;
            offset += xde_types.xde_int.deserialize(src, ref version, offset);
            // Any other version is logged as an error, and only the version int is consumed.
            if (version == 0)
            {
                offset += DeserializeV0(src, monitor, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize XdeRigidBodyVelocityMonitor : version " + version + " not supported");
            }
            
            return offset - beginOffset;
        }
        
        static int DeserializeV0(byte[] src, XdeRigidBodyVelocityMonitor monitor, int offset)
        {
            var beginOffset = offset;

            var targetId = 0;
            offset += xde_types.xde_int.deserialize(src, ref targetId, offset);
            
            // If the id has no entry in the map, including -1 when no body was set, the current
            // targetBody is kept and the problem is logged as a message, not as an error.
            if (SceneSerializer.oldUidToNewGO.ContainsKey(targetId))
            {
                monitor.targetBody = SceneSerializer.oldUidToNewGO[targetId].GetComponent<XdeRigidBody>();
            }
            else
            {
                Debug.Log("There was a missing target reference when deserializing XdeRigidBodyVelocityMonitor " + monitor.name);
            }
            
            return offset - beginOffset;
        }
    }

    /// <summary>
    /// Holds only the velocity, a twist of doubles. Size, Serialize and Deserialize all handle that
    /// single field.
    /// </summary>
    public class XdeRBVelocityMonitorRecorder : ComponentSerializer<XdeRigidBodyVelocityMonitor>
    {
        public override int Size(XdeRigidBodyVelocityMonitor monitor)
        {
            var size = 0 + xde_types.xde_twistd.size(ref monitor.velocity);
            
            return size;
        }

        public override int Serialize(byte[] dest, XdeRigidBodyVelocityMonitor monitor, int offset)
        {
            var beginOffset = offset;
            
            offset += xde_types.xde_twistd.serialize(dest, monitor.velocity, offset);

            return offset - beginOffset;
        }

        public override int Deserialize(byte[] src, XdeRigidBodyVelocityMonitor monitor, int offset)
        {
            var beginOffset = offset;
            
            offset += xde_types.xde_twistd.deserialize(src, ref monitor.velocity, offset);

            return offset - beginOffset;
        }
    }
}
