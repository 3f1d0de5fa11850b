/*
 * Saves and restores a coupling between two rigid bodies as a fixed sequence: the two bodies'
 * GameObject instance IDs, four doubles (kr, kt, br, bt), two displacements and the enableOnStart
 * flag. Size must count exactly the bytes Serialize writes, and Deserialize must read the same
 * types in the same order. On load, each saved ID is turned back into an object through
 * SceneSerializer.oldUidToNewGO, so that table has to be filled before Deserialize runs.
 */
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Studio.SerializerV8;
using xde_types;
using cysario.unity.math;

namespace RalmeTor.Studio.SerializerV5
{
    public class XdeInternalPDCouplingSerializer : ComponentSerializer<XdeInternalPDcoupling>
    {
        public override int Size(XdeInternalPDcoupling ipdc)
        {
            var s = 0;

            // Bodies are stored by their GameObject's instance ID. The IDs go into locals because
            // the size helpers take their argument by ref.
            int rb1 = ipdc.targetRigidBody1.gameObject.GetInstanceID();
            int rb2 = ipdc.targetRigidBody2.gameObject.GetInstanceID();
            s += xde_int.size(ref rb1);
            s += xde_int.size(ref rb2);
            s += xde_double.size(ref ipdc.kr);
            s += xde_double.size(ref ipdc.kt);
            s += xde_double.size(ref ipdc.br);
            s += xde_double.size(ref ipdc.bt);

            // The displacements are cast and normalized the same way Serialize does it, so the
            // counted size matches the bytes that are written.
            var bc1 = Displacementd.CastAndNormalize(ipdc.H_1c_1);
            s += xde_displacementd.size(ref bc1);
            var bc2 = Displacementd.CastAndNormalize(ipdc.H_2c_2);
            s += xde_displacementd.size(ref bc2);

            s += xde_bool.size(ref ipdc.enableOnStart);
                                
            return s;
        }

        public override int Serialize(byte[] dest, XdeInternalPDcoupling ipdc, int offset)
        {
            // start is kept so the method can return the bytes written, offset - start, which the
            // caller uses to move its own cursor forward.
            var start = offset;
            
            offset += xde_int.serialize(dest, ipdc.targetRigidBody1.gameObject.GetInstanceID(), offset);
            offset += xde_int.serialize(dest, ipdc.targetRigidBody2.gameObject.GetInstanceID(), offset);
            offset += xde_double.serialize(dest, ipdc.kr, offset);
            offset += xde_double.serialize(dest, ipdc.kt, offset);
            offset += xde_double.serialize(dest, ipdc.br, offset);
            offset += xde_double.serialize(dest, ipdc.bt, offset);

            var bc1 = Displacementd.CastAndNormalize(ipdc.H_1c_1);
            offset += xde_displacementd.serialize(dest, bc1, offset);
            var bc2 = Displacementd.CastAndNormalize(ipdc.H_2c_2);
            offset += xde_displacementd.serialize(dest, bc2, offset);

            offset += xde_bool.serialize(dest, ipdc.enableOnStart, offset);

            return offset - start;
        }

        public override int Deserialize(byte[] src, XdeInternalPDcoupling ipdc, int offset)
        {
            var start = offset;

            var rb1 = 0;
            var rb2 = 0;
            offset += xde_int.deserialize(src, ref rb1, offset);
            offset += xde_int.deserialize(src, ref rb2, offset);
            // The saved ID is mapped to the GameObject created on this load. If the ID is absent,
            // a message is logged and targetRigidBody1 keeps the value it already had.
            if (SceneSerializer.oldUidToNewGO.ContainsKey(rb1))
                ipdc.targetRigidBody1 = SceneSerializer.oldUidToNewGO[rb1].GetComponent<XdeRigidBody>();
            else
            {
                Debug.Log("There was a missing body1 reference when deserializing XdeInternalPDCoupling " + ipdc.name);
            }
            if (SceneSerializer.oldUidToNewGO.ContainsKey(rb2))
                ipdc.targetRigidBody2 = SceneSerializer.oldUidToNewGO[rb2].GetComponent<XdeRigidBody>();
            else
            {
                Debug.Log("There was a missing body2 reference when deserializing XdeInternalPDCoupling " + ipdc.name);
            }

            offset += xde_double.deserialize(src, ref ipdc.kr, offset);
            offset += xde_double.deserialize(src, ref ipdc.kt, offset);
            offset += xde_double.deserialize(src, ref ipdc.br, offset);
            offset += xde_double.deserialize(src, ref ipdc.bt, offset);

            // bc is reused for both reads. H_1c_1 is assigned from bc before the second read fills
            // bc again.
            Displacementd bc;
            bc = new Displacementd();
            offset += xde_displacementd.deserialize(src, ref bc, offset);
            ipdc.H_1c_1 = Displacementd.CastAndNormalize(bc);
            offset += xde_displacementd.deserialize(src, ref bc, offset);
            ipdc.H_2c_2 = Displacementd.CastAndNormalize(bc);
            // The swap runs only when SceneSerializer.Version is 7.0 or higher, after both frames
            // have been normalized. Data with a lower version keep the values as stored.
            if (SceneSerializer.Version >= 7.0)
            {
                SceneSerializer.SwapDisplacement(ref ipdc.H_1c_1);
                SceneSerializer.SwapDisplacement(ref ipdc.H_2c_2);
            }

            // enableOnStart is the last field in all three methods. Any new field has to go in the
            // same position in Size, Serialize and Deserialize.
            offset += xde_bool.deserialize(src, ref ipdc.enableOnStart, offset);

            return offset - start;
        }
    }
}
