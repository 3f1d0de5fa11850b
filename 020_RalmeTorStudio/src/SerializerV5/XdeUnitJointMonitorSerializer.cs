/*
 * Writes a monitor as its target joint's GameObject instance ID followed by a constant false. On
 * load, the ID is resolved through SceneSerializer.oldUidToNewGO, and the bool is read only to
 * keep the offset aligned.
 */
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Core.Monitoring;
using RalmeTor.Studio.SerializerV8;
using xde_types;
using xde;

namespace RalmeTor.Studio.SerializerV5
{
    /// <summary>
    /// Stores the target joint, as the instance ID of its GameObject, and a placeholder bool.
    /// </summary>
    public class XdeUnitJointMonitorSerializer : ComponentSerializer<XdeUnitJointMonitor>
    {
        public override int Size(XdeUnitJointMonitor joint_monitor)
        {
            var s = 0;

            int joint = joint_monitor.targetJoint.gameObject.GetInstanceID();
            s += xde_int.size(ref joint);
            // isRotational is always false here and is used only for its encoded size, so Size
            // matches Serialize's second field.
            bool isRotational = false;
            s += xde_bool.size(ref isRotational);
                                
            return s;
        }

        public override int Serialize(byte[] dest, XdeUnitJointMonitor joint_monitor, int offset)
        {
            var start = offset;

            offset += xde_int.serialize(dest, joint_monitor.targetJoint.gameObject.GetInstanceID(), offset);
            offset += xde_bool.serialize(dest, false, offset);
            
            return offset - start;
        }

        public override int Deserialize(byte[] src, XdeUnitJointMonitor joint_monitor, int offset)
        {
            var start = offset;

            int joint = 0;
            offset += xde_int.deserialize(src, ref joint, offset);
            // An ID missing from the table logs a message, and targetJoint keeps the value it had
            // before this call.
            if (SceneSerializer.oldUidToNewGO.ContainsKey(joint))
                joint_monitor.targetJoint = SceneSerializer.oldUidToNewGO[joint].GetComponent<XdeUnitJoint>();
            else
            {
                Debug.Log("There was a missing target reference when deserializing XdeUnitJointMonitor " + joint_monitor.name);
            }

            // The bool read here is discarded. Without the read, the returned count would leave
            // the next component starting inside this data.
            bool isRotational = false;
            offset += xde_bool.deserialize(src, ref isRotational, offset);
            
            return offset - start;
        }
    }
}
