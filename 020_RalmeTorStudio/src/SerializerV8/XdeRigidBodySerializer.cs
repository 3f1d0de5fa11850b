/*
 * Converts a rigid body's mass, center of gravity, inertia, contact material, collision groups and
 * composite offset to and from a byte buffer as a msgpack-style array with a fixed field order.
 * Size returns the byte count that Serialize writes for the same body, so a caller can size dest
 * first; the two methods must list the same fields in the same order. Serialize always writes
 * version 1. Deserialize reads the header and the version number, then hands the rest to the
 * reader for version 0 or 1. The version 0 reader resolves collision groups through scene objects
 * and SceneSerializer.oldUidToNewGO, while version 1 reads them back through
 * ScriptableObjectSerializer.
 */
using UnityEngine;
using RalmeTor.Core;
using xsm.serialization.msgpack;
using xde_types;
using System;
using cysario.unity.utils;
using RalmeTor.Core.Collision;

namespace RalmeTor.Studio.SerializerV8
{
    public class XdeRigidBodySerializer : ComponentSerializer<XdeRigidBody>
    {
        /// <summary>
        /// The version that Size and Serialize write; Deserialize accepts 0 and 1, and its local
        /// variable of the same name hides this field.
        /// </summary>
        private static int version = 1;

        // ============================================================
        // SIZE
        // V0, V1
        // ============================================================
        public override int Size(XdeRigidBody rb)
        {
            int size = 0;

            // The header count is fourteen fixed entries (version through compositeOffset,
            // including the group count) plus one entry per group; with 3 groups the header
            // announces 17 elements.
            var nbCollisionGroups = rb.collisionGroups.Count;

            // Header
            size += xsm_headers.headerSize3(14 + nbCollisionGroups);

            // Version
            size += xde_int.size(version);
            size += xde_double.size(rb.mass);
            size += xde_bool.size(rb.weightEnabledOnStart);

            size += xde_bool.size(rb.overwriteCOG);
            size += xde_vector3f.size(rb.centerOfGravity);

            size += xde_bool.size(rb.customMomentsOfInertia);
            size += xde_vector3f.size(rb.momentsOfInertia);
            size += xde_bool.size(rb.defineFullInertiaMatrix);
            // The matrices are converted here only to measure them; Serialize converts them again,
            // so both methods measure and write the same content.
            var xsmMatrixAxes = rb.inertiaAxes.getAsXsmMatrix();
            size += xde_matrix_double.size(xsmMatrixAxes);
            var xsmMatrixInertia = rb.inertiaMatrix.getAsXsmMatrix();
            size += xde_matrix_double.size(xsmMatrixInertia);

            size += xde_bool.size(rb.useMeshColliderPersistence);
            // Must match the contact material call in Serialize, or the buffer sized from this
            // total will not fit what is written.
            size += ScriptableObjectSerializer.Size<XdeContactMaterial>(rb.contactMaterial);

            size += xde_int.size(nbCollisionGroups);
            for (var i = 0; i < rb.collisionGroups.Count; i++)
            {
                size += ScriptableObjectSerializer.Size<XdeCollisionGroup>(rb.collisionGroups[i]);
            }

            // compositeOffset comes after the groups, which is where both readers expect it.
            size += xde_double.size(rb.compositeOffset);
            return size;
        }

        // ============================================================
        // SERIALIZE
        // V0, V1
        // ============================================================
        public override int Serialize(byte[] dest, XdeRigidBody rb, int offset)
        {
            // start is kept so the method returns the number of bytes written rather than the
            // final offset.
            var start = offset;

            var nbCollisionGroups = rb.collisionGroups.Count;

            // Each helper returns the bytes it wrote, and offset is advanced by that amount so the
            // next field follows directly.
            offset += xsm_headers.serializeArrayHeader(dest, 14 + nbCollisionGroups, offset);

            offset += xde_int.serialize(dest, version, offset);
            offset += xde_double.serialize(dest, rb.mass, offset);
            offset += xde_bool.serialize(dest, rb.weightEnabledOnStart, offset);

            offset += xde_bool.serialize(dest, rb.overwriteCOG, offset);
            offset += xde_vector3f.serialize(dest, rb.centerOfGravity, offset);

            offset += xde_bool.serialize(dest, rb.customMomentsOfInertia, offset);
            offset += xde_vector3f.serialize(dest, rb.momentsOfInertia, offset);
            offset += xde_bool.serialize(dest, rb.defineFullInertiaMatrix, offset);
            var xsmMatrixAxes = rb.inertiaAxes.getAsXsmMatrix();
            offset += xde_matrix_double.serialize(dest, xsmMatrixAxes, offset);
            var xsmMatrixInertia = rb.inertiaMatrix.getAsXsmMatrix();
            offset += xde_matrix_double.serialize(dest, xsmMatrixInertia, offset);

            offset += xde_bool.serialize(dest, rb.useMeshColliderPersistence, offset);
            offset += ScriptableObjectSerializer.Serialize<XdeContactMaterial>(dest, rb.contactMaterial, offset);

            offset += xde_int.serialize(dest, nbCollisionGroups, offset);
            for (var i = 0; i < nbCollisionGroups; i++)
            {
                offset += ScriptableObjectSerializer.Serialize<XdeCollisionGroup>(dest, rb.collisionGroups[i], offset);
            }

            offset += xde_double.serialize(dest, rb.compositeOffset, offset);

            // For an unchanged body this equals Size(rb).
            return (offset - start);
        }

        // ============================================================
        // DESERIALIZE
        // ============================================================
        public override int Deserialize(byte[] src, XdeRigidBody value, int offset)
        {
            var start = offset;

            var arraySize = 0;
            // Reading the header moves offset onto the version entry.
            offset += xsm_headers.deserializeArrayHeader(src, offset, out arraySize);

            var version = 0;
            // Both readers expect offset to point just past this version value.
            offset += xde_int.deserialize(src, out version, offset);
            if (version == 0)
            {
                offset += DeserializeV0(src, value, offset);
            }
            else if (version == 1)
            {
                offset += DeserializeV1(src, value, offset);
            }
            else
            {
                // For an unknown version, only the header and version bytes are counted in the
                // returned length, and the body's fields stay as they were.
                Debug.LogError("Cannot deserialize XdeRigidBody : version " + version + " not supported");
            }

            return offset - start;
        }

        // ============================================================
        // DESERIALIZE V0
        // ============================================================
        static int DeserializeV0(byte[] src, XdeRigidBody rb, int offset)
        {
            // Up to useMeshColliderPersistence the field order matches version 1; the contact
            // material and collision groups use an older layout.
            var start = offset;
            
            offset += xde_double.deserialize(src, out rb.mass, offset);
            offset += xde_bool.deserialize(src, out rb.weightEnabledOnStart, offset);

            offset += xde_bool.deserialize(src, out rb.overwriteCOG, offset);
            offset += xde_vector3f.deserialize(src, out rb.centerOfGravity, offset);

            offset += xde_bool.deserialize(src, out rb.customMomentsOfInertia, offset);
            offset += xde_vector3f.deserialize(src, out rb.momentsOfInertia, offset);
            offset += xde_bool.deserialize(src, out rb.defineFullInertiaMatrix, offset);
            xde_types.matrix_double mda = new xde_types.matrix_double();
            offset += xde_matrix_double.deserialize(src, out mda, offset);
            // inertiaAxes is filled in place, while inertiaMatrix is first replaced by a new
            // Matrix3s and then filled.
            rb.inertiaAxes.fillFromXsmMatrix(mda);
            xde_types.matrix_double mdm = new xde_types.matrix_double();
            offset += xde_matrix_double.deserialize(src, out mdm, offset);
            rb.inertiaMatrix = new Matrix3s();
            rb.inertiaMatrix.fillFromXsmMatrix(mdm);

            offset += xde_bool.deserialize(src, out rb.useMeshColliderPersistence, offset);
            // Version 0 stored the contact material as a string, which FindOrCreate turns back
            // into an asset.
            var serialisedMat = "";
            offset += xde_string.deserialize(src, out serialisedMat, offset);
            var contactMat = ScriptableObjectSerializer.FindOrCreate<XdeContactMaterial>(serialisedMat);
            rb.contactMaterial = contactMat;

            int nb = 0;
            offset += xde_int.deserialize(src, out nb, offset);
            for (var i = 0; i < nb; ++i)
            {
                // Each version 0 group entry is two ints: a uid, or -1 for the scene's collision
                // rule set, and an index into the first rule's groups.
                int oldAddRulesUid = 0, idx = 0;
                offset += xde_int.deserialize(src, out oldAddRulesUid, offset);
                offset += xde_int.deserialize(src, out idx, offset);

                XdeCollisionRuleSet colRuleSet = null;
                XdeAdditionalRules addRules = null;
                if (oldAddRulesUid == -1)
                { // The rule is present in the XdeCollisionRuleSet ==> search for it in the scene
                    // If no XdeScene exists, the null-conditional leaves colRuleSet null, and
                    // neither branch below adds the group.
                    colRuleSet = UnityEngine.Object.FindObjectOfType<XdeScene>()?.GetComponent<XdeCollisionRuleSet>();
                }
                else if (SceneSerializer.oldUidToNewGO.ContainsKey(oldAddRulesUid))
                {
                    addRules = SceneSerializer.oldUidToNewGO[oldAddRulesUid].GetComponent<XdeAdditionalRules>();
                }
                else
                {
                    // Both ints have already been read, so skipping the entry keeps the following
                    // entries and compositeOffset aligned.
                    Debug.Log("There was a missing XdeAdditionalRules reference when deserializing XdeRigidBody " + rb.name);
                    continue;
                }

                if (colRuleSet != null)
                {
                    // Only the upper bound is checked; with idx 5 and 3 groups the warning reads
                    // "<name> Invalid layer index 5 / 3" and nothing is added.
                    if (idx < colRuleSet.rules[0].groups.Count)
                        rb.collisionGroups.Add(colRuleSet.rules[0].groups[idx]);
                    else
                        Debug.LogWarning(string.Format("{0} Invalid layer index {1} / {2}", rb.name, idx, colRuleSet.rules[0].groups.Count), rb);
                }
                else if (addRules != null)
                {
                    // Same check as above, but against the groups of the first rule of the
                    // XdeAdditionalRules found through the uid.
                    if (idx < addRules.rules[0].groups.Count)
                        rb.collisionGroups.Add(addRules.rules[0].groups[idx]);
                    else
                        Debug.LogWarning(string.Format("{0} Invalid layer index {1} / {2}", rb.name, idx, addRules.rules[0].groups.Count), rb);
                }
            }
            // Read only after every group entry has been consumed, including entries that were
            // skipped.
            offset += xde_double.deserialize(src, out rb.compositeOffset, offset);

            return offset - start;
        }


        // ============================================================
        // DESERIALIZE V1
        // ============================================================
        static int DeserializeV1(byte[] src, XdeRigidBody rb, int offset)
        {
            // Reads the fields in exactly the order Serialize writes them.
            var start = offset;

            offset += xde_double.deserialize(src, out rb.mass, offset);
            offset += xde_bool.deserialize(src, out rb.weightEnabledOnStart, offset);

            offset += xde_bool.deserialize(src, out rb.overwriteCOG, offset);
            offset += xde_vector3f.deserialize(src, out rb.centerOfGravity, offset);

            offset += xde_bool.deserialize(src, out rb.customMomentsOfInertia, offset);
            offset += xde_vector3f.deserialize(src, out rb.momentsOfInertia, offset);
            offset += xde_bool.deserialize(src, out rb.defineFullInertiaMatrix, offset);
            xde_types.matrix_double mda = new xde_types.matrix_double();
            offset += xde_matrix_double.deserialize(src, out mda, offset);
            rb.inertiaAxes.fillFromXsmMatrix(mda);
            xde_types.matrix_double mdm = new xde_types.matrix_double();
            offset += xde_matrix_double.deserialize(src, out mdm, offset);
            rb.inertiaMatrix = new Matrix3s();
            rb.inertiaMatrix.fillFromXsmMatrix(mdm);

            offset += xde_bool.deserialize(src, out rb.useMeshColliderPersistence, offset);
            // Passing the field by ref lets the serializer assign the resolved material directly
            // to the body.
            offset += ScriptableObjectSerializer.Deserialize<XdeContactMaterial>(src, ref rb.contactMaterial, offset);

            int nb = 0;
            offset += xde_int.deserialize(src, out nb, offset);
            for (int i = 0; i < nb; ++i)
            {
                // g is reset to null on every pass, so a group that fails to resolve cannot reuse
                // the previous one.
                XdeCollisionGroup g = null;
                offset += ScriptableObjectSerializer.Deserialize<XdeCollisionGroup>(src, ref g, offset);
                if (g != null)
                {
                    // Groups are appended to whatever rb.collisionGroups already holds, and null
                    // results are dropped, so the list can end up with fewer than nb new entries.
                    rb.collisionGroups.Add(g);
                }
            }
            // compositeOffset is the last field that Serialize writes.
            offset += xde_double.deserialize(src, out rb.compositeOffset, offset);

            return offset - start;
        }
    }
}
