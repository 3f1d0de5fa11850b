/*
 * Writes and reads an XdeInternalPDcoupling as a fixed sequence of binary fields. The fields are
 * the GameObject instance ids of its two rigid bodies, the four doubles kr, kt, br and bt, the
 * displacement H_1c_1, and the enableOnStart flag. Size adds up the byte counts of the same fields
 * that Serialize writes, so a caller can size dest before writing. Deserialize reads the fields
 * back in the same order. It turns the saved ids back into bodies through
 * SceneSerializer.oldUidToNewGO, which must already map old ids to the new GameObjects.
 */
using UnityEngine;
using RalmeTor.Core;

using RalmeTor.Studio.SerializerV4;
using RalmeTor.Studio.SerializerV8;

using xde_math_d = cysario.unity.math.Displacementd;

namespace RalmeTor.Studio.SerializerV4
{
    public class XdeInternalPDCouplingSerializer : ComponentSerializer<XdeInternalPDcoupling>
    {
        public override int Size(XdeInternalPDcoupling ipdc)
        {
            int n = 0;

            // Both rigid bodies are used without a check, so targetRigidBody1 and targetRigidBody2
            // must be set before Size or Serialize is called.
            int body1 = ipdc.targetRigidBody1.gameObject.GetInstanceID();
            int body2 = ipdc.targetRigidBody2.gameObject.GetInstanceID();
            n += xde_types.xde_int.size(body1);
            n += xde_types.xde_int.size(body2);
            n += xde_types.xde_double.size(ipdc.kr);
            n += xde_types.xde_double.size(ipdc.kt);
            n += xde_types.xde_double.size(ipdc.br);
            n += xde_types.xde_double.size(ipdc.bt);
            // The displacement goes through CastAndNormalize here just as in Serialize, so the
            // size counted is the size of the value that actually gets written.
            xde_math_d d = xde_math_d.CastAndNormalize(ipdc.H_1c_1);
            n += xde_types.xde_displacementd.size(d);
            n += xde_types.xde_bool.size(ipdc.enableOnStart);

            return n;
        }
		public override int Serialize(byte[] dest, XdeInternalPDcoupling ipdc, int offset)
        {
            // bufferOffset keeps the start position, and the method returns the number of bytes
            // written. For example, starting at 40 and ending at 100 returns 60, which the caller
            // adds to its own offset.
            int bufferOffset = offset;
            int body1 = ipdc.targetRigidBody1.gameObject.GetInstanceID();
            int body2 = ipdc.targetRigidBody2.gameObject.GetInstanceID();
            offset += xde_types.xde_int.serialize(dest, body1, offset);
            offset += xde_types.xde_int.serialize(dest, body2, offset);
            offset += xde_types.xde_double.serialize(dest, ipdc.kr, offset);
            offset += xde_types.xde_double.serialize(dest, ipdc.kt, offset);
            offset += xde_types.xde_double.serialize(dest, ipdc.br, offset);
            offset += xde_types.xde_double.serialize(dest, ipdc.bt, offset);
            xde_math_d d = xde_math_d.CastAndNormalize(ipdc.H_1c_1);
            offset += xde_types.xde_displacementd.serialize(dest, d, offset);
            offset += xde_types.xde_bool.serialize(dest, ipdc.enableOnStart, offset);
            
            return offset - bufferOffset;
        }
        public override int Deserialize(byte[] src, XdeInternalPDcoupling ipdc, int offset)
        {
            int bufferOffset = offset;

            int body1 = 0;
            int body2 = 0;
            offset += xde_types.xde_int.deserialize(src, ref body1, offset);
            offset += xde_types.xde_int.deserialize(src, ref body2, offset);
            // An id missing from the map leaves targetRigidBody1 unchanged and only logs. Reading
            // goes on, so the later fields are still read from the right place.
            if (SceneSerializer.oldUidToNewGO.ContainsKey(body1))
            {
                ipdc.targetRigidBody1 = SceneSerializer.oldUidToNewGO[body1].GetComponent<XdeRigidBody>();
            }
            else
            {
                Debug.Log("There was a missing body1 reference when deserializing XdeInternalPDCoupling " + ipdc.name);
            }
            if (SceneSerializer.oldUidToNewGO.ContainsKey(body2))
            {
                ipdc.targetRigidBody2 = SceneSerializer.oldUidToNewGO[body2].GetComponent<XdeRigidBody>();
            }
            else
            {
                Debug.Log("There was a missing body2 reference when deserializing XdeInternalPDCoupling " + ipdc.name);
            }

            offset += xde_types.xde_double.deserialize(src, ref ipdc.kr, offset);
            offset += xde_types.xde_double.deserialize(src, ref ipdc.kt, offset);
            offset += xde_types.xde_double.deserialize(src, ref ipdc.br, offset);
            offset += xde_types.xde_double.deserialize(src, ref ipdc.bt, offset);
            xde_math_d d = new xde_math_d();
            offset += xde_types.xde_displacementd.deserialize(src, ref d, offset);
            ipdc.H_1c_1 = xde_math_d.CastAndNormalize(d);
            // Files saved with SceneSerializer.Version 7 or later get one more step,
            // SwapDisplacement on the already normalized value. Older files keep the value as
            // read.
            if (SceneSerializer.Version >= 7) SceneSerializer.SwapDisplacement(ref ipdc.H_1c_1);
            offset += xde_types.xde_bool.deserialize(src, ref ipdc.enableOnStart, offset);

            return offset - bufferOffset;
        }
    }
}
