/*
 * Saves and restores every joint kind through one serializer, in two passes. The first pass writes
 * an integer kind code (SizeType/SerializeType). Create reads that code and makes sure the
 * matching joint component exists on the GameObject. The second pass (Size/Serialize/Deserialize)
 * writes or reads the parent body ID and then a block of fields that depends on the kind, as found
 * by GetId from the component's actual type. References to bodies, transforms and controlling
 * joints are stored as GameObject instance IDs, with -1 meaning none. On load they are resolved
 * through SceneSerializer.oldUidToNewGO, and any ID not in that table is logged and left
 * unassigned.
 */
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Studio.SerializerV8;
using xde_types;
using xde_types.core;
using System;

namespace RalmeTor.Studio.SerializerV5
{
    public class XdeJointSerializer : ComponentSerializer<XdeJoint>
    {
        /// <summary>
        /// Member values are the integers written to the stream: FIXED 0, FREE 1, HINGE 2,
        /// PRISMATIC 3, MAPPED 4, WELDABLE 5, MAX 6. Reordering or inserting members changes what
        /// existing saved codes mean.
        /// </summary>
        private enum XdeJointComponent
        {
            FIXED,
            FREE,
            HINGE,
            PRISMATIC,
            MAPPED,
            WELDABLE,
            MAX
        }

        /// <summary>
        /// Turns a stored kind code back into the component type that Create adds. MAX, or any
        /// number outside the listed members, gives null.
        /// </summary>
        private static Type GetType(XdeJointComponent comp)
        {
            switch (comp)
            {
                case XdeJointComponent.FIXED:
                    return typeof(XdeFixedJoint);
                case XdeJointComponent.FREE:
                    return typeof(XdeFreeJoint);
                case XdeJointComponent.HINGE:
                    return typeof(XdeHingeJoint);
                case XdeJointComponent.PRISMATIC:
                    return typeof(XdePrismaticJoint);
                case XdeJointComponent.MAPPED:
                    return typeof(XdeMappedJoint);
                case XdeJointComponent.WELDABLE:
                    return typeof(XdeWeldableJoint);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Each `as` yields null when the joint is not of that type, and UnityEngine.Object's bool
        /// conversion turns that null into false. The first match returns, so the order of the
        /// checks decides the result for a joint that is an instance of more than one listed type.
        /// </summary>
        private static XdeJointComponent GetId(XdeJoint joint)
        {
            if (joint as XdeFixedJoint) return XdeJointComponent.FIXED;
            if (joint as XdeFreeJoint) return XdeJointComponent.FREE;
            if (joint as XdeHingeJoint) return XdeJointComponent.HINGE;
            if (joint as XdePrismaticJoint) return XdeJointComponent.PRISMATIC;
            if (joint as XdeMappedJoint) return XdeJointComponent.MAPPED;
            if (joint as XdeWeldableJoint) return XdeJointComponent.WELDABLE;

            // A joint of none of the listed types is recorded as FIXED. It is then recreated as
            // XdeFixedJoint and stores only its parent ID.
            return XdeJointComponent.FIXED;
        }

        /// <summary>
        /// Counts only the kind code that Create reads back. The joint's own fields are counted
        /// separately by Size.
        /// </summary>
        public static int SizeType(XdeJoint joint)
        {
            int s = 0;

            var id = (int)GetId(joint);
            s += xde_int.size(ref id);

            return s;
        }

        /// <summary>
        /// Writes the kind code as an int and returns the byte count. For example, a hinge writes 2
        /// and a weldable joint writes 5.
        /// </summary>
        public static int SerializeType(byte[] dest, XdeJoint joint, int offset)
        {
            var start = offset;
            offset += xde_int.serialize(dest, (int)GetId(joint), offset);
            return offset - start;
        }

        /// <summary>
        /// Reads only the kind code and returns the bytes consumed, the size of one xde_int. The
        /// joint's fields are filled later by Deserialize, once the component exists.
        /// </summary>
        public override int Create(byte[] src, GameObject go, int offset)
        {
            var start = offset;

            // Figure out which component to add and add it
            var id = -1;
            offset += xde_int.deserialize(src, ref id, offset);
            // The component is added only when the GameObject lacks one of that type, so running
            // Create on an object that already has the joint adds no second copy.
            if (go.GetComponent(GetType((XdeJointComponent)id)) == null)
            {
                go.AddComponent(GetType((XdeJointComponent)id));
            }

            return offset - start;
        }

        /// <summary>
        /// Sums the same fields, in the same order and with the same encoders, that Serialize
        /// writes. FIXED and FREE joints have no case and count only the parent ID. A field added
        /// to one method must be added to the other two, or every later byte is read at the wrong
        /// offset.
        /// </summary>
        public override int Size(XdeJoint joint)
        {
            int s = 0;

            // -1 stands for no parent body. Deserialize skips the lookup when it reads -1.
            var parentId = -1;
            if (joint.parentBody)
            {
                parentId = joint.parentBody.gameObject.GetInstanceID();
            }
            s += xde_int.size(ref parentId);

            switch (GetId(joint))
            {
                case XdeJointComponent.HINGE:
                    var hinge = joint as XdeHingeJoint;
                    s += xde_vector3f.size(ref hinge.center);
                    s += xde_vector3f.size(ref hinge.axis);

                    // The configuration transform is stored as its GameObject's instance ID, or -1
                    // when there is none. Prismatic and mapped joints use the same convention.
                    var configTransformId = -1;
                    if (hinge.configurationTransform)
                    {
                        configTransformId = hinge.configurationTransform.gameObject.GetInstanceID();
                    }
                    s += xde_int.size(ref configTransformId);

                    s += xde_bool.size(ref hinge.useMin);
                    s += xde_float.size(ref hinge.minValue);
                    s += xde_bool.size(ref hinge.useMax);
                    s += xde_float.size(ref hinge.maxValue);

                    s += xde_bool.size(ref hinge.useDamping);
                    s += xde_float.size(ref hinge.damping);
                    // The dry-friction fields are reached through an XdeUnitJoint cast. Serialize
                    // and Deserialize use the same cast, so all three methods handle the same
                    // field.
                    s += xde_bool.size(ref ((XdeUnitJoint)hinge).useDryFriction);
                    s += xde_float.size(ref ((XdeUnitJoint)hinge).dryFriction);

                    // The hinge's initialAngle and referenceAngle are doubles, while its limits
                    // and damping are floats. Each field must keep its encoder in all three
                    // methods.
                    s += xde_double.size(ref hinge.initialAngle);
                    s += xde_double.size(ref hinge.referenceAngle);
                    s += xde_bool.size(ref hinge.weldedAtStart);
                    break;
                case XdeJointComponent.PRISMATIC:
                    var prismatic = joint as XdePrismaticJoint;
                    s += xde_vector3f.size(ref prismatic.axis);

                    var configTransformIdPris = -1;
                    if (prismatic.configurationTransform)
                    {
                        configTransformIdPris = prismatic.configurationTransform.gameObject.GetInstanceID();
                    }
                    s += xde_int.size(ref configTransformIdPris);

                    s += xde_bool.size(ref prismatic.useMin);
                    s += xde_float.size(ref prismatic.minValue);
                    s += xde_bool.size(ref prismatic.useMax);
                    s += xde_float.size(ref prismatic.maxValue);

                    s += xde_bool.size(ref prismatic.useDamping);
                    s += xde_float.size(ref prismatic.damping);
                    s += xde_bool.size(ref ((XdeUnitJoint)prismatic).useDryFriction);
                    s += xde_float.size(ref ((XdeUnitJoint)prismatic).dryFriction);

                    s += xde_double.size(ref prismatic.initialPosition);
                    s += xde_double.size(ref prismatic.referencePosition);
                    s += xde_bool.size(ref prismatic.weldedAtStart);
                    break;
                case XdeJointComponent.MAPPED:
                    var mapped = joint as XdeMappedJoint;
                    // The mapped type is stored as its enum's integer value and is the first field
                    // of the mapped block.
                    int joint_type = (int)(mapped.mappedType);
                    s += xde_int.size(ref joint_type);

                    s += xde_vector3f.size(ref mapped.center);
                    s += xde_vector3f.size(ref mapped.axis);

                    var configTransformIdMapped = -1;
                    if (mapped.configurationTransform)
                    {
                        configTransformIdMapped = mapped.configurationTransform.gameObject.GetInstanceID();
                    }
                    s += xde_int.size(ref configTransformIdMapped);

                    // The controlling joint is stored by its GameObject's ID, not the component's.
                    // On load it is found again with GetComponent<XdeUnitJoint> on that object.
                    var unitJointIdMapped = -1;
                    if (mapped.controllingJoint)
                    {
                        unitJointIdMapped = mapped.controllingJoint.gameObject.GetInstanceID();
                    }
                    s += xde_int.size(ref unitJointIdMapped);

                    // The mapped joint's offset, scale and referencePosition are floats, unlike
                    // the double reference values of hinge and prismatic joints.
                    s += xde_float.size(ref mapped.offset);
                    s += xde_float.size(ref mapped.scale);
                    s += xde_float.size(ref mapped.referencePosition);
                    break;
                case XdeJointComponent.WELDABLE:
                    var weldable = joint as XdeWeldableJoint;

                    // The weldable block is three bools followed by two doubles, in this order in
                    // all three methods.
                    s += xde_bool.size(ref weldable.automaticWelding);
                    s += xde_bool.size(ref weldable.weldAtStart);
                    s += xde_bool.size(ref weldable.useDamping);
                    s += xde_double.size(ref weldable.translationDamping);
                    s += xde_double.size(ref weldable.rotationDamping);    
                    break;
            };

            return s;
        }

        public override int Serialize(byte[] dest, XdeJoint joint, int offset)
        {
            var start = offset;

            // Parent ID
            if (joint.parentBody)
            {
                offset += xde_int.serialize(dest, joint.parentBody.gameObject.GetInstanceID(), offset);
            }
            else
            {
                offset += xde_int.serialize(dest, -1, offset);
            }

            switch (GetId(joint))
            {
                // For example, a hinge with no parent and no configuration transform writes -1,
                // center, axis, -1, the four limit values, the four damping and friction values,
                // initialAngle, referenceAngle and weldedAtStart.
                case XdeJointComponent.HINGE:
                    var hinge = joint as XdeHingeJoint;
                    offset += xde_vector3f.serialize(dest, hinge.center, offset);
                    offset += xde_vector3f.serialize(dest, hinge.axis, offset);

                    if (hinge.configurationTransform)
                    {
                        offset += xde_int.serialize(dest, hinge.configurationTransform.gameObject.GetInstanceID(), offset);
                    }
                    else
                    {
                        offset += xde_int.serialize(dest, -1, offset);
                    }

                    offset += xde_bool.serialize(dest, hinge.useMin, offset);
                    offset += xde_float.serialize(dest, hinge.minValue, offset);
                    offset += xde_bool.serialize(dest, hinge.useMax, offset);
                    offset += xde_float.serialize(dest, hinge.maxValue, offset);

                    offset += xde_bool.serialize(dest, hinge.useDamping, offset);
                    offset += xde_float.serialize(dest, hinge.damping, offset);
                    offset += xde_bool.serialize(dest, ((XdeUnitJoint)hinge).useDryFriction, offset);
                    offset += xde_float.serialize(dest, ((XdeUnitJoint)hinge).dryFriction, offset);

                    offset += xde_double.serialize(dest, hinge.initialAngle, offset);
                    offset += xde_double.serialize(dest, hinge.referenceAngle, offset);
                    offset += xde_bool.serialize(dest, hinge.weldedAtStart, offset);
                    break;
                case XdeJointComponent.PRISMATIC:
                    var prismatic = joint as XdePrismaticJoint;
                    offset += xde_vector3f.serialize(dest, prismatic.axis, offset);

                    if (prismatic.configurationTransform)
                    {
                        offset += xde_int.serialize(dest, prismatic.configurationTransform.gameObject.GetInstanceID(), offset);
                    }
                    else
                    {
                        offset += xde_int.serialize(dest, -1, offset);
                    }

                    offset += xde_bool.serialize(dest, prismatic.useMin, offset);
                    offset += xde_float.serialize(dest, prismatic.minValue, offset);
                    offset += xde_bool.serialize(dest, prismatic.useMax, offset);
                    offset += xde_float.serialize(dest, prismatic.maxValue, offset);

                    offset += xde_bool.serialize(dest, prismatic.useDamping, offset);
                    offset += xde_float.serialize(dest, prismatic.damping, offset);
                    offset += xde_bool.serialize(dest, ((XdeUnitJoint)prismatic).useDryFriction, offset);
                    offset += xde_float.serialize(dest, ((XdeUnitJoint)prismatic).dryFriction, offset);

                    offset += xde_double.serialize(dest, prismatic.initialPosition, offset);
                    offset += xde_double.serialize(dest, prismatic.referencePosition, offset);
                    offset += xde_bool.serialize(dest, prismatic.weldedAtStart, offset);
                    break;
                // Both optional references in the mapped block fall back to -1, so the block has
                // the same byte length whether or not they are set.
                case XdeJointComponent.MAPPED:
                    var mapped = joint as XdeMappedJoint;
                    offset += xde_int.serialize(dest, (int)(mapped.mappedType), offset);

                    offset += xde_vector3f.serialize(dest, mapped.center, offset);
                    offset += xde_vector3f.serialize(dest, mapped.axis, offset);

                    if (mapped.configurationTransform)
                    {
                        offset += xde_int.serialize(dest, mapped.configurationTransform.gameObject.GetInstanceID(), offset);
                    }
                    else
                    {
                        offset += xde_int.serialize(dest, -1, offset);
                    }

                    if (mapped.controllingJoint)
                    {
                        offset += xde_int.serialize(dest, mapped.controllingJoint.gameObject.GetInstanceID(), offset);
                    }
                    else
                    {
                        offset += xde_int.serialize(dest, -1, offset);
                    }

                    offset += xde_float.serialize(dest, mapped.offset, offset);
                    offset += xde_float.serialize(dest, mapped.scale, offset);
                    offset += xde_float.serialize(dest, mapped.referencePosition, offset);
                    break;
                case XdeJointComponent.WELDABLE:
                    var weldable = joint as XdeWeldableJoint;

                    offset += xde_bool.serialize(dest, weldable.automaticWelding, offset);
                    offset += xde_bool.serialize(dest, weldable.weldAtStart, offset);
                    offset += xde_bool.serialize(dest, weldable.useDamping, offset);
                    offset += xde_double.serialize(dest, weldable.translationDamping, offset);
                    offset += xde_double.serialize(dest, weldable.rotationDamping, offset);                
                    break;
            };

            return offset - start;
        }

        /// <summary>
        /// Reads the parent ID, then the block for the component's own kind, and returns the bytes
        /// consumed. The block is not chosen from a code in this data: it relies on Create having
        /// added the component that matches the kind code.
        /// </summary>
        public override int Deserialize(byte[] src, XdeJoint joint, int offset)
        {
            var start = offset;

            // Parent
            var parentId = 0;
            offset += xde_int.deserialize(src, ref parentId, offset);
            // A parent ID of -1 leaves parentBody unchanged. An ID missing from the table logs a
            // message and also leaves it unchanged.
            if (parentId != -1)
            {
                if (SceneSerializer.oldUidToNewGO.ContainsKey(parentId))
                    joint.parentBody = SceneSerializer.oldUidToNewGO[parentId].GetComponent<XdeRigidBody>();
                else
                {
                    Debug.Log("There was a missing parent reference when deserializing XdeJoint " + joint.name);
                }
            }

            // GetId runs on the component being filled, so the same FIXED fallback as in Serialize
            // applies. Kinds without a case read nothing further.
            switch (GetId(joint))
            {
                case XdeJointComponent.HINGE:
                    var hinge = joint as XdeHingeJoint;
                    offset += xde_vector3f.deserialize(src, ref hinge.center, offset);
                    offset += xde_vector3f.deserialize(src, ref hinge.axis, offset);

                    var configTransformId = 0;
                    offset += xde_int.deserialize(src, ref configTransformId, offset);
                    // A configuration ID of -1 is skipped like the parent ID. A found ID assigns
                    // that GameObject's transform.
                    if (configTransformId != -1)
                    {
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(configTransformId))
                            hinge.configurationTransform = SceneSerializer.oldUidToNewGO[configTransformId].transform;
                        else
                        {
                            Debug.Log("There was a missing configuration reference when deserializing XdeHingeJoint " + joint.name);
                        }
                    }

                    offset += xde_bool.deserialize(src, ref hinge.useMin, offset);
                    offset += xde_float.deserialize(src, ref hinge.minValue, offset);
                    offset += xde_bool.deserialize(src, ref hinge.useMax, offset);
                    offset += xde_float.deserialize(src, ref hinge.maxValue, offset);

                    offset += xde_bool.deserialize(src, ref hinge.useDamping, offset);
                    offset += xde_float.deserialize(src, ref hinge.damping, offset);
                    offset += xde_bool.deserialize(src, ref ((XdeUnitJoint)hinge).useDryFriction, offset);
                    offset += xde_float.deserialize(src, ref ((XdeUnitJoint)hinge).dryFriction, offset);

                    offset += xde_double.deserialize(src, ref hinge.initialAngle, offset);
                    offset += xde_double.deserialize(src, ref hinge.referenceAngle, offset);
                    offset += xde_bool.deserialize(src, ref hinge.weldedAtStart, offset);
                    break;
                case XdeJointComponent.PRISMATIC:
                    var prismatic = joint as XdePrismaticJoint;
                    offset += xde_vector3f.deserialize(src, ref prismatic.axis, offset);
                    var configTransformIdPris = 0;
                    offset += xde_int.deserialize(src, ref configTransformIdPris, offset);
                    if (configTransformIdPris != -1)
                    {
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(configTransformIdPris))
                            prismatic.configurationTransform = SceneSerializer.oldUidToNewGO[configTransformIdPris].transform;
                        else
                        {
                            Debug.Log("There was a missing configuration reference when deserializing XdePrismaticJoint " + joint.name);
                        }
                    }

                    offset += xde_bool.deserialize(src, ref prismatic.useMin, offset);
                    offset += xde_float.deserialize(src, ref prismatic.minValue, offset);
                    offset += xde_bool.deserialize(src, ref prismatic.useMax, offset);
                    offset += xde_float.deserialize(src, ref prismatic.maxValue, offset);

                    offset += xde_bool.deserialize(src, ref prismatic.useDamping, offset);
                    offset += xde_float.deserialize(src, ref prismatic.damping, offset);
                    offset += xde_bool.deserialize(src, ref ((XdeUnitJoint)prismatic).useDryFriction, offset);
                    offset += xde_float.deserialize(src, ref ((XdeUnitJoint)prismatic).dryFriction, offset);

                    offset += xde_double.deserialize(src, ref prismatic.initialPosition, offset);
                    offset += xde_double.deserialize(src, ref prismatic.referencePosition, offset);
                    offset += xde_bool.deserialize(src, ref prismatic.weldedAtStart, offset);
                    break;
                case XdeJointComponent.MAPPED:
                    var mapped = joint as XdeMappedJoint;
                    // The mapped type is read as an int and cast directly to mapped_joint_type.
                    var mappedType = 0;
                    offset += xde_int.deserialize(src, ref mappedType, offset);
                    mapped.mappedType = (mapped_joint_type)mappedType;

                    offset += xde_vector3f.deserialize(src, ref mapped.center, offset);
                    offset += xde_vector3f.deserialize(src, ref mapped.axis, offset);

                    var configTransformIdMapped = 0;
                    offset += xde_int.deserialize(src, ref configTransformIdMapped, offset);
                    if (configTransformIdMapped != -1)
                    {
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(configTransformIdMapped))
                            mapped.configurationTransform = SceneSerializer.oldUidToNewGO[configTransformIdMapped].transform;
                        else
                        {
                            Debug.Log("There was a missing configuration reference when deserializing XdeMappedJoint " + joint.name);
                        }
                    }

                    var unitJointIdMapped = 0;
                    offset += xde_int.deserialize(src, ref unitJointIdMapped, offset);
                    if (unitJointIdMapped != -1)
                    {
                        // GetComponent<XdeUnitJoint> also returns subclasses, so any unit joint
                        // kind on that GameObject can become the controlling joint.
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(unitJointIdMapped))
                            mapped.controllingJoint = SceneSerializer.oldUidToNewGO[unitJointIdMapped].GetComponent<XdeUnitJoint>();
                        else
                        {
                            Debug.Log("There was a missing joint reference when deserializing XdeMappedJoint " + joint.name);
                        }
                    }

                    offset += xde_float.deserialize(src, ref mapped.offset, offset);
                    offset += xde_float.deserialize(src, ref mapped.scale, offset);
                    offset += xde_float.deserialize(src, ref mapped.referencePosition, offset);
                    break;
                case XdeJointComponent.WELDABLE:
                    var weldable = joint as XdeWeldableJoint;

                    // Same order as Serialize: automaticWelding, weldAtStart, useDamping,
                    // translationDamping, rotationDamping.
                    offset += xde_bool.deserialize(src, ref weldable.automaticWelding, offset);
                    offset += xde_bool.deserialize(src, ref weldable.weldAtStart, offset);
                    offset += xde_bool.deserialize(src, ref weldable.useDamping, offset);
                    offset += xde_double.deserialize(src, ref weldable.translationDamping, offset);
                    offset += xde_double.deserialize(src, ref weldable.rotationDamping, offset);                
                    break;
            };



            // For FIXED and FREE joints, the bytes consumed are only the size of the parent ID.
            return offset - start;
        }


    }
}
