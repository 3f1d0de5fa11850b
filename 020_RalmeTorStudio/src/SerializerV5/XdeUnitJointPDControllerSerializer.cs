/*
 * Saves and restores a PD controller on one unit joint. The fields are the target joint's
 * GameObject ID (-1 if unset), the mode as an int, five doubles and enableOnStart. Size, Serialize
 * and Deserialize list them in the same order: desiredPosition, desiredVelocity, proportionalGain,
 * derivedGain, initialDesiredPosition. On load, the target is found again through
 * SceneSerializer.oldUidToNewGO.
 */
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Studio.SerializerV8;
using xde_types;
using xde_types.core;

namespace RalmeTor.Studio.SerializerV5
{
    public class XdeUnitJointPDControllerSerializer : ComponentSerializer<XdeUnitJointPDController>
    {
        public override int Size(XdeUnitJointPDController jpdc)
        {
            var s = 0;

            // A missing targetJoint is stored as -1. The gains and
            // positions are doubles, at eight bytes each if xde_double matches C# double.
            int joint = (jpdc.targetJoint != null ? jpdc.targetJoint.gameObject.GetInstanceID() : -1);
            s += xde_int.size(ref joint);
            // The mode enum is stored as its integer value, which Deserialize casts back to
            // coupling_mode.
            int mode = (int)jpdc.mode;
            s += xde_int.size(ref mode);         
            s += xde_double.size(ref jpdc.desiredPosition);
            s += xde_double.size(ref jpdc.desiredVelocity);
            s += xde_double.size(ref jpdc.proportionalGain);
            s += xde_double.size(ref jpdc.derivedGain);
            s += xde_double.size(ref jpdc.initialDesiredPosition);
            s += xde_bool.size(ref jpdc.enableOnStart);
                                
            return s;
        }

        public override int Serialize(byte[] dest, XdeUnitJointPDController jpdc, int offset)
        {
            var start = offset;

            // Writes the same -1 fallback that Size counted, so both methods agree when no target
            // joint is set.
            offset += xde_int.serialize(dest, (jpdc.targetJoint != null ? jpdc.targetJoint.gameObject.GetInstanceID() : -1), offset);
            offset += xde_int.serialize(dest, (int)jpdc.mode, offset);
            offset += xde_double.serialize(dest, jpdc.desiredPosition, offset);
            offset += xde_double.serialize(dest, jpdc.desiredVelocity, offset);
            offset += xde_double.serialize(dest, jpdc.proportionalGain, offset);
            offset += xde_double.serialize(dest, jpdc.derivedGain, offset);
            offset += xde_double.serialize(dest, jpdc.initialDesiredPosition, offset);
            offset += xde_bool.serialize(dest, jpdc.enableOnStart, offset);
            
            return offset - start;
        }

        public override int Deserialize(byte[] src, XdeUnitJointPDController jpdc, int offset)
        {
            var start = offset;

            int joint = 0;
            offset += xde_int.deserialize(src, ref joint, offset);
            // Unlike the joint serializer, -1 gets no special case here and is looked up like any
            // other ID. If an ID is not in the table, a message is logged and targetJoint keeps
            // its current value.
            if (SceneSerializer.oldUidToNewGO.ContainsKey(joint))
                jpdc.targetJoint = SceneSerializer.oldUidToNewGO[joint].GetComponent<XdeUnitJoint>();
            else
            {
                Debug.Log("There was a missing target reference when deserializing XdeUnitJointPDCoupling " + jpdc.name);
            }
            int mode = 0;
            offset += xde_int.deserialize(src, ref mode, offset);
            // The stored int is cast straight to coupling_mode.
            jpdc.mode = (coupling_mode)mode;
            offset += xde_double.deserialize(src, ref jpdc.desiredPosition, offset);
            offset += xde_double.deserialize(src, ref jpdc.desiredVelocity, offset);
            offset += xde_double.deserialize(src, ref jpdc.proportionalGain, offset);
            offset += xde_double.deserialize(src, ref jpdc.derivedGain, offset);
            offset += xde_double.deserialize(src, ref jpdc.initialDesiredPosition, offset);
            offset += xde_bool.deserialize(src, ref jpdc.enableOnStart, offset);
            
            // The return value is the bytes consumed: one int for the ID, one int for the mode,
            // five doubles and one bool.
            return offset - start;
        }
    }
}
