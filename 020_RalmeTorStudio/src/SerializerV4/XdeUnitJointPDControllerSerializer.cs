/*
 * Writes and reads an XdeUnitJointPDController as a flat sequence of fields. The fields are the
 * target joint's GameObject instance id, the mode as an int, five doubles and the enableOnStart
 * flag. The doubles are desiredPosition, desiredVelocity, proportionalGain, derivedGain and
 * initialDesiredPosition. Size counts the same fields Serialize writes. Deserialize reads them in
 * the same order and turns the id back into a joint through SceneSerializer.oldUidToNewGO.
 */
using UnityEngine;
using RalmeTor.Core;

using RalmeTor.Studio.SerializerV4;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio.SerializerV4
{
    public class XdeUnitJointPDControllerSerializer : ComponentSerializer<XdeUnitJointPDController>
    {
        public override int Size(XdeUnitJointPDController jpdc)
        {
            int n = 0;

            // A missing targetJoint is stored as -1.
            int targetJoint = (jpdc.targetJoint != null ? jpdc.targetJoint.gameObject.GetInstanceID() : -1);
            n += xde_types.xde_int.size(targetJoint);
            // The mode is stored as its int value, and Deserialize casts it back.
            int mode = (int) jpdc.mode;
            n += xde_types.xde_int.size(mode);
            n += xde_types.xde_double.size(jpdc.desiredPosition);
            n += xde_types.xde_double.size(jpdc.desiredVelocity);
            n += xde_types.xde_double.size(jpdc.proportionalGain);
            n += xde_types.xde_double.size(jpdc.derivedGain);            
            n += xde_types.xde_double.size(jpdc.initialDesiredPosition);
            n += xde_types.xde_bool.size(jpdc.enableOnStart);

            return n;
        }
		public override int Serialize(byte[] dest, XdeUnitJointPDController jpdc, int offset)
        {
            int bufferOffset = offset;

            // Computed exactly as in Size, so a null target is written as -1.
            int targetJoint = (jpdc.targetJoint != null ? jpdc.targetJoint.gameObject.GetInstanceID() : -1);
            offset += xde_types.xde_int.serialize(dest, targetJoint, offset);
            int mode = (int) jpdc.mode;
            offset += xde_types.xde_int.serialize(dest, mode, offset);
            offset += xde_types.xde_double.serialize(dest, jpdc.desiredPosition, offset);
            offset += xde_types.xde_double.serialize(dest, jpdc.desiredVelocity, offset);
            offset += xde_types.xde_double.serialize(dest, jpdc.proportionalGain, offset);
            offset += xde_types.xde_double.serialize(dest, jpdc.derivedGain, offset);            
            offset += xde_types.xde_double.serialize(dest, jpdc.initialDesiredPosition, offset);
            offset += xde_types.xde_bool.serialize(dest, jpdc.enableOnStart, offset);
            
            return offset - bufferOffset;
        }
        public override int Deserialize(byte[] src, XdeUnitJointPDController jpdc, int offset)
        {
            int bufferOffset = offset;

            int targetJoint = 0;
            offset += xde_types.xde_int.deserialize(src, ref targetJoint, offset);
            // An id missing from the map leaves targetJoint unchanged and only logs. The -1
            // written for a missing target goes through the same lookup. The id has already been
            // read at this point, so mode and the doubles are still read from the right place.
            if (SceneSerializer.oldUidToNewGO.ContainsKey(targetJoint))
            {
                jpdc.targetJoint = SceneSerializer.oldUidToNewGO[targetJoint].GetComponent<XdeUnitJoint>();
            }
            else
            {
                Debug.Log("There was a missing target reference when deserializing XdeUnitJointPDCoupling " + jpdc.name);
            }
            int mode = 0;
            offset += xde_types.xde_int.deserialize(src, ref mode, offset);
            // The stored int is cast back to xde_types.core.coupling_mode before it is assigned.
            jpdc.mode = (xde_types.core.coupling_mode) mode;
            offset += xde_types.xde_double.deserialize(src, ref jpdc.desiredPosition, offset);
            offset += xde_types.xde_double.deserialize(src, ref jpdc.desiredVelocity, offset);
            offset += xde_types.xde_double.deserialize(src, ref jpdc.proportionalGain, offset);
            offset += xde_types.xde_double.deserialize(src, ref jpdc.derivedGain, offset);
            offset += xde_types.xde_double.deserialize(src, ref jpdc.initialDesiredPosition, offset);            
            offset += xde_types.xde_bool.deserialize(src, ref jpdc.enableOnStart, offset);

            // Returns the number of bytes read. For example, starting at 16 and ending at 80 gives
            // 64.
            return offset - bufferOffset;
        }
    }
}
