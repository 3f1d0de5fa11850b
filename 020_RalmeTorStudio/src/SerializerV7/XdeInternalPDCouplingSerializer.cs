/*
 * Writes and reads the binary record of an XdeInternalPDcoupling. The record holds a version tag,
 * the instance IDs of the game objects of the two target rigid bodies, the gains kr, kt, br and
 * bt, the displacements H_1c_1 and H_2c_2, and the enableOnStart flag. Size counts the same fields
 * that Serialize writes, in the same order. Deserialize reads the tag and hands the rest to the
 * reader for that layout. Body references are turned back into components through
 * SceneSerializer.oldUidToNewGO, so any ID that map does not hold is logged as missing.
 */
using UnityEngine;

using xde_types;
using RalmeTor;
using RalmeTor.Core;
using RalmeTor.Studio.SerializerV8;


namespace RalmeTor.Studio.SerializerV7 {
    public class XdeInternalPDCouplingSerializer : ComponentSerializer<XdeInternalPDcoupling>
    {
        /// <summary>
        /// Layout tag written first by Serialize. Deserialize understands 1 and 0, so a change to
        /// the field list needs a new number and a matching reader.
        /// </summary>
        static private int version = 1;

        /// <summary>
        /// Adds up the byte size of every field Serialize writes. It has to stay in step with
        /// Serialize field for field, or the count will differ from the bytes actually written.
        /// </summary>
        public override int Size(XdeInternalPDcoupling ipdc)
        {
            int cnt = 0;

            cnt += xde_int.size(ref version);

            // A missing body is measured as -1, the same placeholder Serialize writes. The IDs are
            // put in locals because xde_int.size takes its argument by ref.
            int body1id = ipdc.targetRigidBody1 != null ? ipdc.targetRigidBody1.gameObject.GetInstanceID() : -1;
            int body2id = ipdc.targetRigidBody2 != null ? ipdc.targetRigidBody2.gameObject.GetInstanceID() : -1;

            cnt += xde_int.size(ref body1id);
            cnt += xde_int.size(ref body2id);
            cnt += xde_double.size(ref ipdc.kr);
            cnt += xde_double.size(ref ipdc.kt);
            cnt += xde_double.size(ref ipdc.br);
            cnt += xde_double.size(ref ipdc.bt);
            cnt += xde_displacementf.size(ref ipdc.H_1c_1);
            cnt += xde_displacementf.size(ref ipdc.H_2c_2);
            cnt += xde_bool.size(ref ipdc.enableOnStart);

            return cnt;
        }

        /// <summary>
        /// Writes the fields from offset onward and returns the number of bytes written, which is
        /// the final offset minus the starting one.
        /// </summary>
        public override int Serialize(byte[] dest, XdeInternalPDcoupling ipdc, int offset) {
            int original = offset;

            offset += xde_int.serialize(dest, version, offset);
            // The null-conditional chain falls back to -1 when there is no target body, matching
            // what Size measured.
            offset += xde_int.serialize(dest, ipdc?.targetRigidBody1?.gameObject.GetInstanceID() ?? -1, offset);
            offset += xde_int.serialize(dest, ipdc?.targetRigidBody2?.gameObject.GetInstanceID() ?? -1, offset);
            offset += xde_double.serialize(dest, ipdc.kr, offset);
            offset += xde_double.serialize(dest, ipdc.kt, offset);
            offset += xde_double.serialize(dest, ipdc.br, offset);
            offset += xde_double.serialize(dest, ipdc.bt, offset);
            offset += xde_displacementf.serialize(dest, ipdc.H_1c_1, offset);
            offset += xde_displacementf.serialize(dest, ipdc.H_2c_2, offset);
            offset += xde_bool.serialize(dest, ipdc.enableOnStart, offset);

            return (offset - original);
        }


        /// <summary>
        /// Reads the version tag and dispatches on it. With any other tag it logs an error and
        /// returns only the size of the tag, so the body bytes are left unread.
        /// </summary>
        public override int Deserialize(byte[] src, XdeInternalPDcoupling ipdc, int offset)
        {
            int original = offset;

            int vers = 0;

            offset += xde_int.deserialize(src, ref vers, offset);

            if (vers == 1)
            {
                offset += DeserializeV1(src, ipdc, offset);
            }
            else if (vers == 0)
            {
                offset += DeserializeV0(src, ipdc, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize XdeInternalPDcoupling : version " + vers + " not supported");
            }

            return offset - original;
        }

        /// <summary>
        /// Reads the version 0 layout. It matches version 1 except that both displacements are
        /// stored as xde_displacementd values.
        /// </summary>
        private static int DeserializeV0(byte[] src, XdeInternalPDcoupling ipdc, int offset)
        {
            int original = offset;
            int body1id = 0;
            int body2id = 0;

            offset += xde_int.deserialize(src, ref body1id, offset);
            offset += xde_int.deserialize(src, ref body2id, offset);
            
            // An ID that is not a key of the map leaves targetRigidBody1 as it was and only logs a
            // message. There is no separate case for -1.
            if (SceneSerializer.oldUidToNewGO.ContainsKey(body1id))
            {
                // GetComponent gives null if the mapped game object has no XdeRigidBody.
                ipdc.targetRigidBody1 = SceneSerializer.oldUidToNewGO[body1id].GetComponent<XdeRigidBody>();
            }
            else
            {
                Debug.Log("There was a missing body1 reference when deserializing XdeInternalPDCoupling " + ipdc.name);
            }

            if (SceneSerializer.oldUidToNewGO.ContainsKey(body2id))
            {
                ipdc.targetRigidBody2 = SceneSerializer.oldUidToNewGO[body2id].GetComponent<XdeRigidBody>();
            }
            else
            {
                Debug.Log("There was a missing body2 reference when deserializing XdeInternalPDCoupling " + ipdc.name);
            }
            offset += xde_double.deserialize(src, ref ipdc.kr, offset);
            offset += xde_double.deserialize(src, ref ipdc.kt, offset);
            offset += xde_double.deserialize(src, ref ipdc.br, offset);
            offset += xde_double.deserialize(src, ref ipdc.bt, offset);

            // disp is reused for both reads. Each double-precision displacement goes through
            // CastAndNormalize before it is stored in the float field.
            cysario.unity.math.Displacementd disp = default(cysario.unity.math.Displacementd);
            offset += xde_displacementd.deserialize(src, ref disp, offset);
            ipdc.H_1c_1 = cysario.unity.math.Displacementd.CastAndNormalize(disp);
            offset += xde_displacementd.deserialize(src, ref disp, offset);
            ipdc.H_2c_2 = cysario.unity.math.Displacementd.CastAndNormalize(disp);
            offset += xde_bool.deserialize(src, ref ipdc.enableOnStart, offset);

            return (offset - original);
        }


        /// <summary>
        /// Reads the current layout in exactly the order Serialize writes it, with the
        /// displacements read straight into their fields.
        /// </summary>
        private static int DeserializeV1(byte[] src, XdeInternalPDcoupling ipdc, int offset)
        {
            int original = offset;
            int body1id = 0;
            int body2id = 0;

            offset += xde_int.deserialize(src, ref body1id, offset);
            offset += xde_int.deserialize(src, ref body2id, offset);

            if (SceneSerializer.oldUidToNewGO.ContainsKey(body1id))
            {
                ipdc.targetRigidBody1 = SceneSerializer.oldUidToNewGO[body1id].GetComponent<XdeRigidBody>();
            }
            else
            {
                Debug.Log("There was a missing body1 reference when deserializing XdeInternalPDCoupling " + ipdc.name);
            }

            if (SceneSerializer.oldUidToNewGO.ContainsKey(body2id))
            {
                ipdc.targetRigidBody2 = SceneSerializer.oldUidToNewGO[body2id].GetComponent<XdeRigidBody>();
            }
            else
            {
                Debug.Log("There was a missing body2 reference when deserializing XdeInternalPDCoupling " + ipdc.name);
            }
            offset += xde_double.deserialize(src, ref ipdc.kr, offset);
            offset += xde_double.deserialize(src, ref ipdc.kt, offset);
            offset += xde_double.deserialize(src, ref ipdc.br, offset);
            offset += xde_double.deserialize(src, ref ipdc.bt, offset);
            offset += xde_displacementf.deserialize(src, ref ipdc.H_1c_1, offset);
            offset += xde_displacementf.deserialize(src, ref ipdc.H_2c_2, offset);
            offset += xde_bool.deserialize(src, ref ipdc.enableOnStart, offset);

            return (offset - original);
        }
    }  // XdeInternalPDCouplingSerializer
}  // namespace RalmeTor.Studio.SerializerV7
