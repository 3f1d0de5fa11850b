/*
 * Converts four simulation components (joints, mesh colliders, internal PD couplings and
 * unit-joint PD controllers) to and from a flat byte array using the xde_types primitive codecs.
 * Each serializer's Size, Serialize and Deserialize walk the same field list in the same order,
 * and each returns the number of bytes counted, written or read from the given offset. References
 * to other scene objects are stored as the GameObject instance ID, or -1 when absent, and are
 * resolved on load through SceneSerializer.oldUidToNewGO. Each record starts with a version int,
 * and only version 0 is read, through DeserializeV60. For joints, SerializeType writes a subtype
 * tag that Create reads back to add the matching joint component.
 */
using System;
using System.IO;
using UnityEngine;
using Zenject;
using libxsm_mp_cs; using libxsm_mp_cs.msgs_mp.sdin; using libxsm_mp_cs.msgs_mp.sdout;

namespace RalmeTor.Studio.SerializerV6 {
    /// <summary>
    /// @ingroup xde_serializer
    /// </summary>
    public class XdeJointSerializer : RalmeTor.Studio.SerializerV8.ComponentSerializer<RalmeTor.Core.XdeJoint> {
        /// <summary>
        /// Format version written at the head of every joint record by Size and Serialize;
        /// Deserialize accepts only 0. It is a field rather than a constant because the size codec
        /// takes it by ref.
        /// </summary>
        static int version = 0;

        /// <summary>
        /// The declaration order fixes the int tags stored in the data: FIXED 0, FREE 1, HINGE 2,
        /// PRISMATIC 3, MAPPED 4, WELDABLE 5. Reordering or inserting members changes the meaning
        /// of tags already written. MAX has no component type.
        /// </summary>
        enum XdeJointComponent {
            FIXED,
            FREE,
            HINGE,
            PRISMATIC,
            MAPPED,
            WELDABLE,
            MAX
        }

        /// <summary>
        /// Maps a stored tag to the component type that Create adds. MAX and any value outside the
        /// enum fall through to null.
        /// </summary>
        private static Type GetType(XdeJointComponent comp) {
            switch (comp) {
                case XdeJointComponent.FIXED: return typeof(RalmeTor.Core.XdeFixedJoint);
                case XdeJointComponent.FREE: return typeof(RalmeTor.Core.XdeFreeJoint);
                case XdeJointComponent.HINGE: return typeof(RalmeTor.Core.XdeHingeJoint);
                case XdeJointComponent.PRISMATIC: return typeof(RalmeTor.Core.XdePrismaticJoint);
                case XdeJointComponent.MAPPED: return typeof(RalmeTor.Core.XdeMappedJoint);
                case XdeJointComponent.WELDABLE: return typeof(RalmeTor.Core.XdeWeldableJoint);
                default: return null;
            }
        }

        /// <summary>
        /// Picks the tag from the runtime type. Each `as` cast yields null on a mismatch, and
        /// Unity's object-to-bool conversion makes that false. The first matching check wins. Any
        /// joint that matches none of the six types is reported as FIXED, so it is written with
        /// only the common header and no subtype payload.
        /// </summary>
        private static XdeJointComponent GetId(RalmeTor.Core.XdeJoint joint) {
            if (joint as RalmeTor.Core.XdeFixedJoint) return XdeJointComponent.FIXED;
            if (joint as RalmeTor.Core.XdeFreeJoint) return XdeJointComponent.FREE;
            if (joint as RalmeTor.Core.XdeHingeJoint) return XdeJointComponent.HINGE;
            if (joint as RalmeTor.Core.XdePrismaticJoint) return XdeJointComponent.PRISMATIC;
            if (joint as RalmeTor.Core.XdeMappedJoint) return XdeJointComponent.MAPPED;
            if (joint as RalmeTor.Core.XdeWeldableJoint) return XdeJointComponent.WELDABLE;
            return XdeJointComponent.FIXED;
        }

        /// <summary>
        /// Counts the bytes of the subtype tag alone. The tag is copied into a local because the
        /// size codec needs a ref variable.
        /// </summary>
        public static int SizeType(RalmeTor.Core.XdeJoint joint) {
            int size = 0;
            int jointtype = (int)GetId(joint);
            size += xde_types.xde_int.size(ref jointtype);
            return size;
        }

        /// <summary>
        /// Writes the subtype tag at offset and returns its byte count. For an XdeHingeJoint, GetId
        /// gives HINGE, so the int 2 is written.
        /// </summary>
        public static int SerializeType(byte[] dest, RalmeTor.Core.XdeJoint joint, int offset) {
            int ini = offset;
            offset += xde_types.xde_int.serialize(dest, (int)GetId(joint), offset);
            return offset - ini;
        }

        /// <summary>
        /// Reads the tag that SerializeType wrote and makes sure the GameObject carries the
        /// matching joint component. It returns only the tag's byte count and sets no joint fields;
        /// those are filled later by Deserialize on that component.
        /// </summary>
        public override int Create(byte[] src, GameObject go, int offset) {
            int ini = offset;
            // The -1 start value is overwritten by the read.
            int jointtype = -1; offset += xde_types.xde_int.deserialize(src, ref jointtype, offset);
            // The existence check stops a second component of the same joint type from being added
            // when the GameObject already has one.
            if (go.GetComponent(GetType((XdeJointComponent)jointtype)) == null)
                go.AddComponent(GetType((XdeJointComponent)jointtype));
            return offset - ini;
        }

        /// <summary>
        /// Total is the common header (version and parent ID) plus a subtype payload chosen by
        /// GetId. FIXED and FREE joints add nothing, so for them the size is two ints. A WELDABLE
        /// joint adds three bools and two doubles.
        /// </summary>
        public override int Size(RalmeTor.Core.XdeJoint joint) {
            int size = 0;
            size += xde_types.xde_int.size(ref version);
            
            // -1 marks a joint with no parent body. The Unity bool check is also false for a
            // destroyed body, so that case is stored as -1 as well.
            int parent = -1;
            if (joint.parentBody)
                parent = joint.parentBody.gameObject.GetInstanceID();
            size += xde_types.xde_int.size(ref parent);

            XdeJointComponent jointtype = GetId(joint);

            // Each case must list the same fields, with the same codecs and in the same order, as
            // the matching case in Serialize and DeserializeV60. Otherwise the counted size and
            // the read positions drift from what was written.
            switch (jointtype) {
                case XdeJointComponent.HINGE:
                    var hj = joint as RalmeTor.Core.XdeHingeJoint;
                    size += xde_types.xde_vector3f.size(ref hj.center);
                    size += xde_types.xde_vector3f.size(ref hj.axis);

                    // The configuration transform is stored as its GameObject's instance ID. On
                    // load, that GameObject's transform is taken back.
                    int hconftransform = -1;
                    if (hj.configurationTransform)
                        hconftransform = hj.configurationTransform.gameObject.GetInstanceID();
                    size += xde_types.xde_int.size(ref hconftransform);

                    // The limit, damping and friction settings go out as bool/float pairs, each
                    // flag before its value.
                    size += xde_types.xde_bool.size(ref hj.useMin);
                    size += xde_types.xde_float.size(ref hj.minValue);
                    size += xde_types.xde_bool.size(ref hj.useMax);
                    size += xde_types.xde_float.size(ref hj.maxValue);
                    size += xde_types.xde_bool.size(ref hj.useDamping);
                    size += xde_types.xde_float.size(ref hj.damping);
                    size += xde_types.xde_bool.size(ref hj.useDryFriction);
                    size += xde_types.xde_float.size(ref hj.dryFriction);
                    // The angles use the double codec while the limits use float. A type change
                    // here must also be made in Serialize and DeserializeV60.
                    size += xde_types.xde_double.size(ref hj.initialAngle);
                    size += xde_types.xde_double.size(ref hj.referenceAngle);
                    size += xde_types.xde_bool.size(ref hj.weldedAtStart);
                    break;

                case XdeJointComponent.PRISMATIC:
                    var pj = joint as RalmeTor.Core.XdePrismaticJoint;
                    size += xde_types.xde_vector3f.size(ref pj.axis);

                    int pconftransform = -1;
                    if (pj.configurationTransform)
                        pconftransform = pj.configurationTransform.gameObject.GetInstanceID();
                    size += xde_types.xde_int.size(ref pconftransform);

                    size += xde_types.xde_bool.size(ref pj.useMin);
                    size += xde_types.xde_float.size(ref pj.minValue);
                    size += xde_types.xde_bool.size(ref pj.useMax);
                    size += xde_types.xde_float.size(ref pj.maxValue);
                    size += xde_types.xde_bool.size(ref pj.useDamping);
                    size += xde_types.xde_float.size(ref pj.damping);
                    size += xde_types.xde_bool.size(ref pj.useDryFriction);
                    size += xde_types.xde_float.size(ref pj.dryFriction);
                    // The prismatic payload has no center vector, so it is one vector3f shorter
                    // than the hinge payload. Otherwise it mirrors the hinge layout with positions
                    // in place of angles.
                    size += xde_types.xde_double.size(ref pj.initialPosition);
                    size += xde_types.xde_double.size(ref pj.referencePosition);
                    size += xde_types.xde_bool.size(ref pj.weldedAtStart);
                    break;

                case XdeJointComponent.MAPPED:
                    var mj = joint as RalmeTor.Core.XdeMappedJoint;
                    // The mapped type is sized as an int because it is written as its int value
                    // and cast back on load.
                    int mt = (int)mj.mappedType;
                    size += xde_types.xde_int.size(ref mt);

                    size += xde_types.xde_vector3f.size(ref mj.center);
                    size += xde_types.xde_vector3f.size(ref mj.axis);

                    int mconftransform = -1;
                    if (mj.configurationTransform)
                        mconftransform = mj.configurationTransform.gameObject.GetInstanceID();
                    size += xde_types.xde_int.size(ref mconftransform);

                    // The controlling joint is a second object reference in this payload, again
                    // stored as an instance ID or -1.
                    int mctrljoint = -1;
                    if (mj.controllingJoint)
                        mctrljoint = mj.controllingJoint.gameObject.GetInstanceID();
                    size += xde_types.xde_int.size(ref mctrljoint);

                    size += xde_types.xde_float.size(ref mj.offset);
                    size += xde_types.xde_float.size(ref mj.scale);
                    size += xde_types.xde_float.size(ref mj.referencePosition);
                    break;

                case XdeJointComponent.WELDABLE:
                    var wj = joint as RalmeTor.Core.XdeWeldableJoint;
                    // Weldable joints carry no object references, only three flags and two double
                    // dampings.
                    size += xde_types.xde_bool.size(ref wj.automaticWelding);
                    size += xde_types.xde_bool.size(ref wj.weldAtStart);
                    size += xde_types.xde_bool.size(ref wj.useDamping);
                    size += xde_types.xde_double.size(ref wj.translationDamping);
                    size += xde_types.xde_double.size(ref wj.rotationDamping);
                    break;
            }

            return size;
        }

        /// <summary>
        /// Writes the record into dest starting at offset and returns the bytes written. dest needs
        /// room for Size(joint) bytes from offset, because both methods walk the same field list.
        /// </summary>
        public override int Serialize(byte[] dest, RalmeTor.Core.XdeJoint joint, int offset) {
            int ini = offset;
            // The version goes first so Deserialize can choose a reader before touching any other
            // field.
            offset += xde_types.xde_int.serialize(dest, version, offset);

            // Same -1 rule as in Size: a missing or destroyed parent body is written as -1.
            if (joint.parentBody)
                offset += xde_types.xde_int.serialize(dest, joint.parentBody.gameObject.GetInstanceID(), offset);
            else
                offset += xde_types.xde_int.serialize(dest, -1, offset);

            // GetId picks the subtype here exactly as it does in Size, so the payload written
            // matches the size counted for the same joint.
            XdeJointComponent jointtype = GetId(joint);

            switch (jointtype) {
                case XdeJointComponent.HINGE:
                    var hj = joint as RalmeTor.Core.XdeHingeJoint;
                    offset += xde_types.xde_vector3f.serialize(dest, hj.center, offset);
                    offset += xde_types.xde_vector3f.serialize(dest, hj.axis, offset);

                    // A missing configuration transform is written as -1, which DeserializeV60
                    // treats as "leave unset".
                    if (hj.configurationTransform)
                        offset += xde_types.xde_int.serialize(dest, hj.configurationTransform.gameObject.GetInstanceID(), offset);
                    else
                        offset += xde_types.xde_int.serialize(dest, -1, offset);

                    offset += xde_types.xde_bool.serialize(dest, hj.useMin, offset);
                    offset += xde_types.xde_float.serialize(dest, hj.minValue, offset);
                    offset += xde_types.xde_bool.serialize(dest, hj.useMax, offset);
                    offset += xde_types.xde_float.serialize(dest, hj.maxValue, offset);
                    offset += xde_types.xde_bool.serialize(dest, hj.useDamping, offset);
                    offset += xde_types.xde_float.serialize(dest, hj.damping, offset);
                    offset += xde_types.xde_bool.serialize(dest, hj.useDryFriction, offset);
                    offset += xde_types.xde_float.serialize(dest, hj.dryFriction, offset);
                    offset += xde_types.xde_double.serialize(dest, hj.initialAngle, offset);
                    offset += xde_types.xde_double.serialize(dest, hj.referenceAngle, offset);
                    offset += xde_types.xde_bool.serialize(dest, hj.weldedAtStart, offset);
                    break;

                case XdeJointComponent.PRISMATIC:
                    var pj = joint as RalmeTor.Core.XdePrismaticJoint;
                    offset += xde_types.xde_vector3f.serialize(dest, pj.axis, offset);

                    if (pj.configurationTransform)
                        offset += xde_types.xde_int.serialize(dest, pj.configurationTransform.gameObject.GetInstanceID(), offset);
                    else
                        offset += xde_types.xde_int.serialize(dest, -1, offset);

                    offset += xde_types.xde_bool.serialize(dest, pj.useMin, offset);
                    offset += xde_types.xde_float.serialize(dest, pj.minValue, offset);
                    offset += xde_types.xde_bool.serialize(dest, pj.useMax, offset);
                    offset += xde_types.xde_float.serialize(dest, pj.maxValue, offset);
                    offset += xde_types.xde_bool.serialize(dest, pj.useDamping, offset);
                    offset += xde_types.xde_float.serialize(dest, pj.damping, offset);
                    offset += xde_types.xde_bool.serialize(dest, pj.useDryFriction, offset);
                    offset += xde_types.xde_float.serialize(dest, pj.dryFriction, offset);
                    offset += xde_types.xde_double.serialize(dest, pj.initialPosition, offset);
                    offset += xde_types.xde_double.serialize(dest, pj.referencePosition, offset);
                    offset += xde_types.xde_bool.serialize(dest, pj.weldedAtStart, offset);
                    break;

                case XdeJointComponent.MAPPED:
                    var mj = joint as RalmeTor.Core.XdeMappedJoint;
                    // The enum goes out as its int value. DeserializeV60 casts it back without a
                    // range check.
                    offset += xde_types.xde_int.serialize(dest, (int)mj.mappedType, offset);

                    offset += xde_types.xde_vector3f.serialize(dest, mj.center, offset);
                    offset += xde_types.xde_vector3f.serialize(dest, mj.axis, offset);

                    if (mj.configurationTransform)
                        offset += xde_types.xde_int.serialize(dest, mj.configurationTransform.gameObject.GetInstanceID(), offset);
                    else
                        offset += xde_types.xde_int.serialize(dest, -1, offset);

                    // The controlling joint's ID is written after the configuration transform's.
                    // DeserializeV60 reads the two references in this order.
                    if (mj.controllingJoint)                        
                        offset += xde_types.xde_int.serialize(dest, mj.controllingJoint.gameObject.GetInstanceID(), offset);
                    else
                        offset += xde_types.xde_int.serialize(dest, -1, offset);

                    // The mapped joint ends with three floats, with offset, scale and reference
                    // position in that order.
                    offset += xde_types.xde_float.serialize(dest, mj.offset, offset);
                    offset += xde_types.xde_float.serialize(dest, mj.scale, offset);
                    offset += xde_types.xde_float.serialize(dest, mj.referencePosition, offset);
                    break;

                case XdeJointComponent.WELDABLE:
                    var wj = joint as RalmeTor.Core.XdeWeldableJoint;
                    // The three flags come before the two doubles, the same order Size counts.
                    offset += xde_types.xde_bool.serialize(dest, wj.automaticWelding, offset);
                    offset += xde_types.xde_bool.serialize(dest, wj.weldAtStart, offset);
                    offset += xde_types.xde_bool.serialize(dest, wj.useDamping, offset);
                    offset += xde_types.xde_double.serialize(dest, wj.translationDamping, offset);
                    offset += xde_types.xde_double.serialize(dest, wj.rotationDamping, offset);
                    break;
            }

            return offset - ini;
        }

        /// <summary>
        /// Reads the version and sends version 0 to DeserializeV60. For any other version it logs
        /// an error and returns only the bytes of the version int, leaving the rest of the record
        /// unread.
        /// </summary>
        public override int Deserialize(byte[] src, RalmeTor.Core.XdeJoint joint, int offset) {
            int ini = offset;

            int v = 0; offset += xde_types.xde_int.deserialize(src, ref v, offset);
            // The payload reader's byte count is added so the returned total covers the whole
            // record.
            if (v == 0) offset += DeserializeV60(src, joint, offset);
            else Debug.LogError("Cannot deserialize XdeJoint : version " + v + " not supported");

            return offset - ini;
        }

        /// <summary>
        /// Reads the version-0 layout into an existing component. The subtype is taken from the
        /// component through GetId rather than from the stream, so the component must be the same
        /// joint type that was written, or the payload is read with the wrong layout. Every
        /// reference is an old instance ID looked up in oldUidToNewGO, which maps IDs from the
        /// saved scene to newly created GameObjects.
        /// </summary>
        private static int DeserializeV60(byte[] src, RalmeTor.Core.XdeJoint joint, int offset) {
            int ini = offset;

            // A parent of -1 leaves parentBody as it was. An ID missing from the map is only
            // logged, and the joint keeps its current parent.
            int parent = 0; offset += xde_types.xde_int.deserialize(src, ref parent, offset);
            if (parent != -1) {
                if (SceneSerializer.oldUidToNewGO.ContainsKey(parent))
                    joint.parentBody = SceneSerializer.oldUidToNewGO[parent].GetComponent<RalmeTor.Core.XdeRigidBody>();
                else
                    Debug.Log("There was a missing parent reference when deserializing XdeJoint " + joint.name);
            }

            // Must give the same subtype as when the record was written. Create adds the component
            // from the stored tag, so the two agree when both run on the same GameObject.
            XdeJointComponent jointtype = GetId(joint);

            switch (jointtype) {
                case XdeJointComponent.HINGE:
                    var hj = joint as RalmeTor.Core.XdeHingeJoint;
                    offset += xde_types.xde_vector3f.deserialize(src, ref hj.center, offset);
                    offset += xde_types.xde_vector3f.deserialize(src, ref hj.axis, offset);

                    // -1 means no configuration transform was saved, and the field keeps its
                    // value. A known ID takes the new GameObject's transform.
                    int hctrans = 0; offset += xde_types.xde_int.deserialize(src, ref hctrans, offset);
                    if (hctrans != -1) {
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(hctrans))
                            hj.configurationTransform = SceneSerializer.oldUidToNewGO[hctrans].transform;
                        else
                            Debug.Log("There was a missing configuration reference when deserializing XdeHingeJoint " + joint.name);
                    }
                    // These reads follow the order written in Serialize, starting with the bool
                    // before each float.
                    offset += xde_types.xde_bool.deserialize(src, ref hj.useMin, offset);
                    offset += xde_types.xde_float.deserialize(src, ref hj.minValue, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref hj.useMax, offset);
                    offset += xde_types.xde_float.deserialize(src, ref hj.maxValue, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref hj.useDamping, offset);
                    offset += xde_types.xde_float.deserialize(src, ref hj.damping, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref hj.useDryFriction, offset);
                    offset += xde_types.xde_float.deserialize(src, ref hj.dryFriction, offset);
                    offset += xde_types.xde_double.deserialize(src, ref hj.initialAngle, offset);
                    offset += xde_types.xde_double.deserialize(src, ref hj.referenceAngle, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref hj.weldedAtStart, offset);
                    break;

                case XdeJointComponent.PRISMATIC:
                    var pj = joint as RalmeTor.Core.XdePrismaticJoint;
                    // The prismatic layout has no center, so axis is read straight after the
                    // common header.
                    offset += xde_types.xde_vector3f.deserialize(src, ref pj.axis, offset);

                    // Same rule as the hinge case: -1 or an unknown ID leaves
                    // configurationTransform unchanged, and the unknown case is logged.
                    int pctrans = 0; offset += xde_types.xde_int.deserialize(src, ref pctrans, offset);
                    if (pctrans != -1) {
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(pctrans))
                            pj.configurationTransform = SceneSerializer.oldUidToNewGO[pctrans].transform;
                        else
                            Debug.Log("There was a missing configuration reference when deserializing XdePrismaticJoint " + joint.name);
                    }
                    offset += xde_types.xde_bool.deserialize(src, ref pj.useMin, offset);
                    offset += xde_types.xde_float.deserialize(src, ref pj.minValue, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref pj.useMax, offset);
                    offset += xde_types.xde_float.deserialize(src, ref pj.maxValue, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref pj.useDamping, offset);
                    offset += xde_types.xde_float.deserialize(src, ref pj.damping, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref pj.useDryFriction, offset);
                    offset += xde_types.xde_float.deserialize(src, ref pj.dryFriction, offset);
                    offset += xde_types.xde_double.deserialize(src, ref pj.initialPosition, offset);
                    offset += xde_types.xde_double.deserialize(src, ref pj.referencePosition, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref pj.weldedAtStart, offset);
                    break;

                case XdeJointComponent.MAPPED:
                    var mj = joint as RalmeTor.Core.XdeMappedJoint;
                    // The int is cast to mapped_joint_type without checking that it names a
                    // defined member.
                    int t = 0; offset += xde_types.xde_int.deserialize(src, ref t, offset);
                    mj.mappedType = (xde_types.core.mapped_joint_type)t;

                    offset += xde_types.xde_vector3f.deserialize(src, ref mj.center, offset);
                    offset += xde_types.xde_vector3f.deserialize(src, ref mj.axis, offset);

                    // The configuration transform must be read before the controlling joint,
                    // matching the write order.
                    int mctrans = 0; offset += xde_types.xde_int.deserialize(src, ref mctrans, offset);
                    if (mctrans != -1) {
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(mctrans))
                            mj.configurationTransform = SceneSerializer.oldUidToNewGO[mctrans].transform;
                        else
                            Debug.Log("There was a missing configuration reference when deserializing XdeMappedJoint " + joint.name);
                    }
                        
                    // The controlling joint is resolved as the XdeUnitJoint component on the
                    // mapped GameObject. If that object has no such component, GetComponent gives
                    // null and null is assigned.
                    int mctrljoint = 0; offset += xde_types.xde_int.deserialize(src, ref mctrljoint, offset);
                    if (mctrljoint != -1) {
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(mctrljoint))
                            mj.controllingJoint = SceneSerializer.oldUidToNewGO[mctrljoint].GetComponent<RalmeTor.Core.XdeUnitJoint>();
                        else
                            Debug.Log("There was a missing joint reference when deserializing XdeMappedJoint " + joint.name);
                    }

                    // The three floats close the mapped payload, read in the order Serialize wrote
                    // them.
                    offset += xde_types.xde_float.deserialize(src, ref mj.offset, offset);
                    offset += xde_types.xde_float.deserialize(src, ref mj.scale, offset);
                    offset += xde_types.xde_float.deserialize(src, ref mj.referencePosition, offset);
                    break;

                case XdeJointComponent.WELDABLE:
                    var wj = joint as RalmeTor.Core.XdeWeldableJoint;
                    // Flags first, then the two damping doubles, as written.
                    offset += xde_types.xde_bool.deserialize(src, ref wj.automaticWelding, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref wj.weldAtStart, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref wj.useDamping, offset);
                    offset += xde_types.xde_double.deserialize(src, ref wj.translationDamping, offset);
                    offset += xde_types.xde_double.deserialize(src, ref wj.rotationDamping, offset);
                    break;
            }

            return offset - ini;
        }
    }

    /// <summary>
    /// @ingroup xde_serializer
    /// </summary>
    public class XdeMeshColliderSerializer : RalmeTor.Studio.SerializerV8.ComponentSerializer<RalmeTor.Core.XdeMeshCollider> {
        /// <summary>
        /// Mesh colliders store no data, so the size is 0, and Serialize and Deserialize agree by
        /// writing and reading nothing.
        /// </summary>
        public override int Size(RalmeTor.Core.XdeMeshCollider comp) {
            return 0;
        }

        /// <summary>
        /// Writes nothing and reports zero bytes, so the caller's offset does not move.
        /// </summary>
        public override int Serialize(byte[] dest, RalmeTor.Core.XdeMeshCollider comp, int offset) {
            return 0;
        }

        /// <summary>
        /// After base.Create, the collider's state comes from the component's own Reset rather than
        /// from the stream. Returning 0 matches the empty record.
        /// </summary>
        public override int Create(byte[] src, GameObject value, int offset) {
            base.Create(src, value, offset);
            value.GetComponent<RalmeTor.Core.XdeMeshCollider>().Reset();
            return 0;
        }

        /// <summary>
        /// Nothing to read, since Serialize wrote nothing.
        /// </summary>
        public override int Deserialize(byte[] src, RalmeTor.Core.XdeMeshCollider value, int offset) {
            return 0;
        }
    }

    /// <summary>
    /// @ingroup xde_serializer
    /// </summary>
    public class XdeInternalPDCouplingSerializer : RalmeTor.Studio.SerializerV8.ComponentSerializer<RalmeTor.Core.XdeInternalPDcoupling> {
        /// <summary>
        /// Version written at the head of every coupling record. Deserialize accepts only 0.
        /// </summary>
        static int version = 0;

        /// <summary>
        /// Layout: version, two rigid-body IDs, the four double gains kr, kt, br and bt, two
        /// displacements, and the enableOnStart flag.
        /// </summary>
        public override int Size(RalmeTor.Core.XdeInternalPDcoupling ipdc) {
            int size = 0;
            size += xde_types.xde_int.size(ref version);

            // An unset body is stored as -1. The ID is copied into a local because the codec takes
            // a ref.
            int rb1ID = (ipdc.targetRigidBody1 != null ? ipdc.targetRigidBody1.gameObject.GetInstanceID() : -1);
            size += xde_types.xde_int.size(ref rb1ID);
            int rb2ID = (ipdc.targetRigidBody2 != null ? ipdc.targetRigidBody2.gameObject.GetInstanceID() : -1);
            size += xde_types.xde_int.size(ref rb2ID);
            
            size += xde_types.xde_double.size(ref ipdc.kr);
            size += xde_types.xde_double.size(ref ipdc.kt);
            size += xde_types.xde_double.size(ref ipdc.br);
            size += xde_types.xde_double.size(ref ipdc.bt);

            // The displacements are converted with CastAndNormalize into the Displacementd value
            // that Serialize writes. Sizing that same converted value keeps the count in step with
            // the bytes written.
            var H1c1 = cysario.unity.math.Displacementd.CastAndNormalize(ipdc.H_1c_1);
            size += xde_types.xde_displacementd.size(ref H1c1);
            var H2c2 = cysario.unity.math.Displacementd.CastAndNormalize(ipdc.H_2c_2);
            size += xde_types.xde_displacementd.size(ref H2c2);

            size += xde_types.xde_bool.size(ref ipdc.enableOnStart);

            return size;
        }

        /// <summary>
        /// Writes in the order Size counts. dest must hold Size(ipdc) bytes from offset.
        /// </summary>
        public override int Serialize(byte[] dest, RalmeTor.Core.XdeInternalPDcoupling ipdc, int offset) {
            int ini = offset;
            offset += xde_types.xde_int.serialize(dest, version, offset);

            // Body 1's ID comes before body 2's. DeserializeV60 reads both before resolving
            // either.
            offset += xde_types.xde_int.serialize(dest, (ipdc.targetRigidBody1 != null ? ipdc.targetRigidBody1.gameObject.GetInstanceID() : -1), offset);
            offset += xde_types.xde_int.serialize(dest, (ipdc.targetRigidBody2 != null ? ipdc.targetRigidBody2.gameObject.GetInstanceID() : -1), offset);

            offset += xde_types.xde_double.serialize(dest, ipdc.kr, offset);
            offset += xde_types.xde_double.serialize(dest, ipdc.kt, offset);
            offset += xde_types.xde_double.serialize(dest, ipdc.br, offset);
            offset += xde_types.xde_double.serialize(dest, ipdc.bt, offset);

            // The stored values are the converted, normalized displacements rather than the raw
            // fields.
            var H1c1 = cysario.unity.math.Displacementd.CastAndNormalize(ipdc.H_1c_1);
            offset += xde_types.xde_displacementd.serialize(dest, H1c1, offset);
            var H2c2 = cysario.unity.math.Displacementd.CastAndNormalize(ipdc.H_2c_2);
            offset += xde_types.xde_displacementd.serialize(dest, H2c2, offset);

            offset += xde_types.xde_bool.serialize(dest, ipdc.enableOnStart, offset);

            return offset - ini;
        }

        /// <summary>
        /// Same version dispatch as the joint serializer: version 0 goes to DeserializeV60, and any
        /// other version is logged and only the version int is consumed.
        /// </summary>
        public override int Deserialize(byte[] src, RalmeTor.Core.XdeInternalPDcoupling ipdc, int offset) {
            int ini = offset;

            int v = 0; offset += xde_types.xde_int.deserialize(src, ref v, offset);
            if (v == 0) offset += DeserializeV60(src, ipdc, offset);
            else Debug.LogError("Cannot deserialize XdeInternalPDcoupling : version " + v + " not supported");

            return offset - ini;
        }

        /// <summary>
        /// Reads both body IDs, then resolves them. Unlike the joint reader, there is no -1 test: a
        /// -1 is looked up like any other ID, and when it is not in the map the log branch runs and
        /// the body field keeps its value.
        /// </summary>
        private static int DeserializeV60(byte[] src, RalmeTor.Core.XdeInternalPDcoupling ipdc, int offset) {
            int ini = offset;

            int rb1ID = 0; offset += xde_types.xde_int.deserialize(src, ref rb1ID, offset);
            int rb2ID = 0; offset += xde_types.xde_int.deserialize(src, ref rb2ID, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(rb1ID))
                ipdc.targetRigidBody1 = SceneSerializer.oldUidToNewGO[rb1ID].GetComponent<RalmeTor.Core.XdeRigidBody>();
            else
                Debug.Log("There was a missing body1 reference when deserializing XdeInternalPDCoupling " + ipdc.name);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(rb2ID))
                ipdc.targetRigidBody2 = SceneSerializer.oldUidToNewGO[rb2ID].GetComponent<RalmeTor.Core.XdeRigidBody>();
            else
                Debug.Log("There was a missing body2 reference when deserializing XdeInternalPDCoupling " + ipdc.name);

            
            // The four gains are read in the written order kr, kt, br, bt.
            offset += xde_types.xde_double.deserialize(src, ref ipdc.kr, offset);
            offset += xde_types.xde_double.deserialize(src, ref ipdc.kt, offset);
            offset += xde_types.xde_double.deserialize(src, ref ipdc.br, offset);
            offset += xde_types.xde_double.deserialize(src, ref ipdc.bt, offset);
            
            // Each displacement is read into a fresh Displacementd and passed back through
            // CastAndNormalize to get the component's field type.
            cysario.unity.math.Displacementd eh1c1, eh2c2;
            eh1c1 = new cysario.unity.math.Displacementd(); offset += xde_types.xde_displacementd.deserialize(src, ref eh1c1, offset);
            ipdc.H_1c_1 = cysario.unity.math.Displacementd.CastAndNormalize(eh1c1);
            eh2c2 = new cysario.unity.math.Displacementd(); offset += xde_types.xde_displacementd.deserialize(src, ref eh2c2, offset);
            ipdc.H_2c_2 = cysario.unity.math.Displacementd.CastAndNormalize(eh2c2);

            // When the scene being loaded reports a version of 7.0 or later, SwapDisplacement is
            // applied to both displacements. It runs after they are assigned and does not move the
            // offset.
            if (SceneSerializer.Version >= 7.0f) {
                SceneSerializer.SwapDisplacement(ref ipdc.H_1c_1);
                SceneSerializer.SwapDisplacement(ref ipdc.H_2c_2);
            }

            // The flag is the last field, so the returned count covers the whole record.
            offset += xde_types.xde_bool.deserialize(src, ref ipdc.enableOnStart, offset);

            return offset - ini;
        }
    }

    /// <summary>
    /// @ingroup xde_serializer
    /// </summary>
    public class XdeUnitJointPDControllerSerializer : RalmeTor.Studio.SerializerV8.ComponentSerializer<RalmeTor.Core.XdeUnitJointPDController> {
        /// <summary>
        /// Version written at the head of every controller record. Deserialize accepts only 0.
        /// </summary>
        static int version = 0;

        /// <summary>
        /// Must count the same fields Serialize writes. A missing target joint is stored as -1,
        /// like the other references in this file.
        /// </summary>
        public override int Size(RalmeTor.Core.XdeUnitJointPDController jpdc) {
            int size = 0;
            size += xde_types.xde_int.size(ref version);

            int jointID = (jpdc.targetJoint != null ? jpdc.targetJoint.gameObject.GetInstanceID() : -1);
            size += xde_types.xde_int.size(ref jointID);

            // The coupling mode is sized as the int it is written as.
            int mode = (int)jpdc.mode;
            size += xde_types.xde_int.size(ref mode);

            // Five doubles follow in a fixed order: desired position, desired velocity, the two
            // gains and the initial desired position.
            size += xde_types.xde_double.size(ref jpdc.desiredPosition);
            size += xde_types.xde_double.size(ref jpdc.desiredVelocity);
            size += xde_types.xde_double.size(ref jpdc.proportionalGain);
            size += xde_types.xde_double.size(ref jpdc.derivedGain);
            size += xde_types.xde_double.size(ref jpdc.initialDesiredPosition);

            size += xde_types.xde_bool.size(ref jpdc.enableOnStart);
            
            return size;
        }

        /// <summary>
        /// Writes the same sequence Size counts: version, target joint ID or -1, mode, five doubles
        /// and the flag.
        /// </summary>
        public override int Serialize(byte[] dest, RalmeTor.Core.XdeUnitJointPDController jpdc, int offset) {
            int ini = offset;
            offset += xde_types.xde_int.serialize(dest, version, offset);


            // The target joint is stored by its GameObject's instance ID, and on load it is looked
            // up as an XdeUnitJoint on the mapped object.
            offset += xde_types.xde_int.serialize(dest, (jpdc.targetJoint != null ? jpdc.targetJoint.gameObject.GetInstanceID() : -1), offset);
            offset += xde_types.xde_int.serialize(dest, (int)jpdc.mode, offset);

            offset += xde_types.xde_double.serialize(dest, jpdc.desiredPosition, offset);
            offset += xde_types.xde_double.serialize(dest, jpdc.desiredVelocity, offset);
            offset += xde_types.xde_double.serialize(dest, jpdc.proportionalGain, offset);
            offset += xde_types.xde_double.serialize(dest, jpdc.derivedGain, offset);
            offset += xde_types.xde_double.serialize(dest, jpdc.initialDesiredPosition, offset);

            offset += xde_types.xde_bool.serialize(dest, jpdc.enableOnStart, offset);

            return offset - ini;
        }

        /// <summary>
        /// Version 0 goes to DeserializeV60. Any other version is logged, and only the version int
        /// is consumed.
        /// </summary>
        public override int Deserialize(byte[] src, RalmeTor.Core.XdeUnitJointPDController jpdc, int offset) {
            int ini = offset;

            int v = 0; offset += xde_types.xde_int.deserialize(src, ref v, offset);
            if (v == 0) offset += DeserializeV60(src, jpdc, offset);
            else Debug.LogError("Cannot deserialize XdeUnitJointPDController : version " + v + " not supported");

            return offset - ini;
        }

        /// <summary>
        /// Resolves the target joint through oldUidToNewGO with no -1 test, so an absent target
        /// stored as -1 is logged and targetJoint keeps its value unless -1 is a key in the map.
        /// </summary>
        private static int DeserializeV60(byte[] src, RalmeTor.Core.XdeUnitJointPDController jpdc, int offset) {
            int ini = offset;

            int jointID = 0; offset += xde_types.xde_int.deserialize(src, ref jointID, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(jointID))
                jpdc.targetJoint = SceneSerializer.oldUidToNewGO[jointID].GetComponent<RalmeTor.Core.XdeUnitJoint>();
            else
                Debug.Log("There was a missing target reference when deserializing XdeUnitJointPDCoupling " + jpdc.name);

            // The int is cast to coupling_mode with no check that it is a defined value.
            int mode = 0; offset += xde_types.xde_int.deserialize(src, ref mode, offset);
            jpdc.mode = (xde_types.core.coupling_mode)mode;

            // The doubles are read in the order Serialize wrote them. Swapping two lines here
            // would load one setting into another's field.
            offset += xde_types.xde_double.deserialize(src, ref jpdc.desiredPosition, offset);
            offset += xde_types.xde_double.deserialize(src, ref jpdc.desiredVelocity, offset);
            offset += xde_types.xde_double.deserialize(src, ref jpdc.proportionalGain, offset);
            offset += xde_types.xde_double.deserialize(src, ref jpdc.derivedGain, offset);
            offset += xde_types.xde_double.deserialize(src, ref jpdc.initialDesiredPosition, offset);

            // The flag closes the record, and the difference from ini is the full byte count read.
            offset += xde_types.xde_bool.deserialize(src, ref jpdc.enableOnStart, offset);

            return offset - ini;
        }
    }
}
