using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Core.Monitoring;
using RalmeTor.Studio.SerializerV4;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio.SerializerV4
{
    /// <summary>
    /// Saves the id of the target joint and a placeholder bool; targetJoint must be set before Size
    /// or Serialize is called.
    /// </summary>
    public class XdeUnitJointMonitorSerializer : ComponentSerializer<XdeUnitJointMonitor>
    {
        public override int Size(XdeUnitJointMonitor joint_monitor)
        {
            int n = 0;

            int targetJoint = joint_monitor.targetJoint.gameObject.GetInstanceID();
            n += xde_types.xde_int.size(targetJoint);
            n += xde_types.xde_bool.size(false);

            return n;
        }
		public override int Serialize(byte[] dest, XdeUnitJointMonitor joint_monitor, int offset)
        {
            int bufferOffset = offset;

            int targetJoint = joint_monitor.targetJoint.gameObject.GetInstanceID();
            offset += xde_types.xde_int.serialize(dest, targetJoint, offset);
            offset += xde_types.xde_bool.serialize(dest, false, offset);

            return offset - bufferOffset;
        }
        public override int Deserialize(byte[] src, XdeUnitJointMonitor joint_monitor, int offset)
        {
            int bufferOffset = offset;

            int targetJoint = 0;
            offset += xde_types.xde_int.deserialize(src, ref targetJoint, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(targetJoint))
            {
                joint_monitor.targetJoint = SceneSerializer.oldUidToNewGO[targetJoint].GetComponent<XdeUnitJoint>();
            }
            else
            {
                Debug.Log("There was a missing target reference when deserializing XdeUnitJointMonitor " + joint_monitor.name);
            }
            // Reads one more bool after the target id, matching the placeholder bool that Size
            // and Serialize write.
            bool false_data = false;
            // The value read is thrown away; only the offset advance has any effect.
            offset += xde_types.xde_bool.deserialize(src, ref false_data, offset);
            
            return offset - bufferOffset;
        }
    }
}
