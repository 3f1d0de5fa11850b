/*
 * Stores an XdeMappedJointMonitor as the instance ID of its target joint's GameObject, followed by
 * a bool that is always written as false. On load, the ID is mapped through
 * SceneSerializer.oldUidToNewGO to an XdeMappedJoint. The bool is read and discarded but must stay
 * so that the byte layout lines up.
 */
using RalmeTor.Core;
using RalmeTor.Core.Monitoring;
using xde_types;
using UnityEngine;

namespace RalmeTor.Studio.SerializerV4
{
    public class XdeMappedJointMonitorSerializer : SerializerV8.ComponentSerializer<XdeMappedJointMonitor>
    {
        public override int Size(XdeMappedJointMonitor mapped_monitor)
        {
            int size = 0;

            // version >= 4
            {
                // targetJoint is dereferenced without a check, so it must be set before Size or
                // Serialize runs.
                int target_id = mapped_monitor.targetJoint.gameObject.GetInstanceID();
                size += xde_int.size(ref target_id);
            }

            // version 0.4.58
            {
                bool dummy = false;
                size += xde_bool.size(ref dummy);
            }

            return size;
        }
        public override int Serialize(byte[] dest, XdeMappedJointMonitor mapped_monitor, int offset)
        {
            int startOffset = offset;

            // version >= 4
            {
                offset += xde_int.serialize(dest, mapped_monitor.targetJoint.gameObject.GetInstanceID(), offset);
            }

            // version 0.4.58
            {
                offset += xde_bool.serialize(dest, false, offset);
            }

            return offset - startOffset;
        }
        public override int Deserialize(byte[] src, XdeMappedJointMonitor mapped_monitor, int offset)
        {
            var startOffset = offset;

            // Specific setup for monitor
            int target_id = 0;
            offset += xde_int.deserialize(src, ref target_id, offset);
            // When the ID has no mapping, only a log is written and targetJoint keeps its previous
            // value. The bool that follows is still read, so the returned byte count stays
            // correct.
            if (SceneSerializer.oldUidToNewGO.ContainsKey(target_id))
            {
                mapped_monitor.targetJoint = SceneSerializer.oldUidToNewGO[target_id].GetComponent<XdeMappedJoint>();
            }
            else
            {
                Debug.Log("There was a missing target reference when deserializing XdeMappedJointMonitor "
                    + mapped_monitor.name);
            }

            // version 0.4.58
            {
                bool dummy = false;
                offset += xde_bool.deserialize(src, ref dummy, offset);
            }

            return offset - startOffset;
        }
    }
}
