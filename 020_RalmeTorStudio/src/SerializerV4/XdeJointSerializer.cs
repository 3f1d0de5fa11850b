/*
 * Writes and reads XdeJoint components in two parts. The first part is a type tag: SerializeType
 * writes it, and Create reads it to add the matching joint component to a GameObject. The second
 * part is the joint body, written by Serialize and read by Deserialize. The body always starts
 * with the parent body's GameObject instance id, or -1 when there is none, followed by fields that
 * depend on the concrete joint type found by GetId; fixed and free joints add nothing more. Size
 * must list exactly the fields Serialize writes, and Deserialize must read them in the same order,
 * because each field's position depends on the sizes of all the fields before it. Saved ids are
 * turned back into objects through SceneSerializer.oldUidToNewGO.
 */
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio.SerializerV4
{
    public class XdeJointSerializer : ComponentSerializer<XdeJoint>
    {
        /// <summary>
        /// Type tags are stored as the int value of these members, so reordering or inserting
        /// members changes which joint type a saved tag maps back to. MAX is not a joint type;
        /// Create only uses it as the starting value before the tag is read.
        /// </summary>
        private enum XdeJointComponent
        {
            FIXED, FREE, HINGE, PRISMATIC, MAPPED, WELDABLE, MAX
        }

        /// <summary>
        /// Maps a tag to the joint component type that Create adds. MAX, or any int outside the six
        /// joint members, falls through to null.
        /// </summary>
        private static System.Type GetType(XdeJointComponent comp)
        {
            switch(comp)
            {
                case XdeJointComponent.FIXED:
                    return typeof(RalmeTor.Core.XdeFixedJoint);
                case XdeJointComponent.FREE:
                    return typeof(RalmeTor.Core.XdeFreeJoint);
                case XdeJointComponent.HINGE:
                    return typeof(RalmeTor.Core.XdeHingeJoint);
                case XdeJointComponent.PRISMATIC:
                    return typeof(RalmeTor.Core.XdePrismaticJoint);
                case XdeJointComponent.MAPPED:
                    return typeof(RalmeTor.Core.XdeMappedJoint);
                case XdeJointComponent.WELDABLE:
                    return typeof(RalmeTor.Core.XdeWeldableJoint);
            }
            return null;
        }

        /// <summary>
        /// Tests the joint against each concrete type in turn and returns the first match. The `as`
        /// cast combined with Unity object truthiness is true only for a non-null result. A joint
        /// that matches none of the six also gets FIXED, so it is written with no type-specific
        /// fields.
        /// </summary>
        private static XdeJointComponent GetId(XdeJoint joint)
        {
            if (joint as XdeFixedJoint)
                return XdeJointComponent.FIXED;
            if (joint as XdeFreeJoint)
                return XdeJointComponent.FREE;
            if (joint as XdeHingeJoint)
                return XdeJointComponent.HINGE;
            if (joint as XdePrismaticJoint)
                return XdeJointComponent.PRISMATIC;
            if (joint as XdeMappedJoint)
                return XdeJointComponent.MAPPED;
            if (joint as XdeWeldableJoint)
                return XdeJointComponent.WELDABLE;
            return XdeJointComponent.FIXED;
        }

        /// <summary>
        /// Byte count of the type tag alone. The tag is sized and written apart from Size and
        /// Serialize, which cover only the joint body.
        /// </summary>
        public static int SizeType(XdeJoint joint)
        {
            int n = 0; 
            n += xde_types.xde_int.size((int) GetId(joint));
            return n;
        }

        /// <summary>
        /// Writes the int tag that Create reads back, and returns the number of bytes written.
        /// </summary>
        public static int SerializeType(byte[] dest, XdeJoint joint, int offset)
        {
            int bufferOffset = offset;
            offset += xde_types.xde_int.serialize(dest, (int) GetId(joint), offset);
            return offset - bufferOffset;
        }

        /// <summary>
        /// Reads the type tag and adds that joint component only when the GameObject has none of
        /// that type, so running Create twice does not add a duplicate. comp starts at MAX and is
        /// overwritten by the value read. The method returns only the bytes used by the tag; the
        /// joint's own fields are read later by Deserialize.
        /// </summary>
        public override int Create(byte[] src, GameObject go, int offset)
        {
            int bufferOffset = offset;
            int comp = (int) XdeJointComponent.MAX;
            offset += xde_types.xde_int.deserialize(src, ref comp, offset);
            var jointType = GetType((XdeJointComponent) comp);
            if (go.GetComponent(jointType) == null) go.AddComponent(jointType);
            return offset - bufferOffset;
        }

        public override int Size(XdeJoint joint)
        {
            int n = 0; 
            // -1 stands for "no parent body". Serialize writes the same marker and Deserialize
            // checks for it.
            int parentBodyId = -1;
            if (joint.parentBody)
            {
                parentBodyId = joint.parentBody.gameObject.GetInstanceID();
            }
            n += xde_types.xde_int.size(parentBodyId);
            // Only hinge, prismatic, mapped and weldable joints add fields. Fixed and free joints
            // fall out of the switch with just the parent id counted.
            XdeJointComponent jointComp = GetId(joint);
            switch (jointComp)
            {
                case XdeJointComponent.HINGE:
                    XdeHingeJoint hinge = joint as XdeHingeJoint;
                    n += xde_types.xde_vector3f.size(hinge.center);
                    n += xde_types.xde_vector3f.size(hinge.axis);
                    // The configuration transform is stored as its GameObject instance id, or -1
                    // when it is unset, matching Serialize.
                    int hingeConfig = -1;
                    if (hinge.configurationTransform)
                    {
                        hingeConfig = hinge.configurationTransform.gameObject.GetInstanceID();
                    }
                    n += xde_types.xde_int.size(hingeConfig);
                    n += xde_types.xde_bool.size(hinge.useMin);
                    n += xde_types.xde_float.size(hinge.minValue);
                    n += xde_types.xde_bool.size(hinge.useMax);
                    n += xde_types.xde_float.size(hinge.maxValue);
                    n += xde_types.xde_bool.size(hinge.useDamping);
                    n += xde_types.xde_float.size(hinge.damping);
                    n += xde_types.xde_bool.size(hinge.useDryFriction);
                    n += xde_types.xde_float.size(hinge.dryFriction);
                    // initialAngle and referenceAngle are counted as doubles, unlike the float
                    // limit, damping and friction values above. Serialize and Deserialize must use
                    // these same types at the same positions.
                    n += xde_types.xde_double.size(hinge.initialAngle);
                    n += xde_types.xde_double.size(hinge.referenceAngle);
                    n += xde_types.xde_bool.size(hinge.weldedAtStart);
                    break;
                case XdeJointComponent.PRISMATIC:
                    XdePrismaticJoint prismatic = joint as XdePrismaticJoint;
                    // Prismatic joints store no center, only the axis. The rest follows the hinge
                    // layout, with initialPosition and referencePosition in place of the angles.
                    n += xde_types.xde_vector3f.size(prismatic.axis);
                    int prismaticConfig = -1;
                    if (prismatic.configurationTransform)
                    {
                        prismaticConfig = prismatic.configurationTransform.gameObject.GetInstanceID();
                    }
                    n += xde_types.xde_int.size(prismaticConfig);
                    n += xde_types.xde_bool.size(prismatic.useMin);
                    n += xde_types.xde_float.size(prismatic.minValue);
                    n += xde_types.xde_bool.size(prismatic.useMax);
                    n += xde_types.xde_float.size(prismatic.maxValue);
                    n += xde_types.xde_bool.size(prismatic.useDamping);
                    n += xde_types.xde_float.size(prismatic.damping);
                    n += xde_types.xde_bool.size(prismatic.useDryFriction);
                    n += xde_types.xde_float.size(prismatic.dryFriction);
                    n += xde_types.xde_double.size(prismatic.initialPosition);
                    n += xde_types.xde_double.size(prismatic.referencePosition);
                    n += xde_types.xde_bool.size(prismatic.weldedAtStart);
                    break;
                case XdeJointComponent.MAPPED:
                    XdeMappedJoint mapped = joint as XdeMappedJoint;
                    // mappedType is stored as its int value, and Deserialize casts it back to
                    // xde_types.core.mapped_joint_type.
                    int mappedType = (int) mapped.mappedType;
                    n += xde_types.xde_int.size(mappedType);
                    n += xde_types.xde_vector3f.size(mapped.center);
                    n += xde_types.xde_vector3f.size(mapped.axis);
                    int mappedConfig = -1;
                    if (mapped.configurationTransform)
                    {
                        mappedConfig = mapped.configurationTransform.gameObject.GetInstanceID();
                    }
                    n += xde_types.xde_int.size(mappedConfig);
                    // The controlling joint is also stored by its GameObject instance id, or -1
                    // when it is unset.
                    int mappedCtrlJoint = -1;
                    if (mapped.controllingJoint)
                    {
                        mappedCtrlJoint = mapped.controllingJoint.gameObject.GetInstanceID();
                    }
                    n += xde_types.xde_int.size(mappedCtrlJoint);
                    n += xde_types.xde_float.size(mapped.offset);
                    n += xde_types.xde_float.size(mapped.scale);
                    n += xde_types.xde_float.size(mapped.referencePosition);
                    break;
                case XdeJointComponent.WELDABLE:
                    XdeWeldableJoint weldable = joint as XdeWeldableJoint;
                    // Weldable joints store three flags followed by two double damping values,
                    // with no reference ids.
                    n += xde_types.xde_bool.size(weldable.automaticWelding);
                    n += xde_types.xde_bool.size(weldable.weldAtStart);
                    n += xde_types.xde_bool.size(weldable.useDamping);
                    n += xde_types.xde_double.size(weldable.translationDamping);
                    n += xde_types.xde_double.size(weldable.rotationDamping);                                        
                    break;

            }
            return n;
        }

        /// <summary>
        /// Writes the same fields as Size, in the same order. The return value is offset minus the
        /// start, which equals Size(joint) as long as both methods list the same fields.
        /// </summary>
        public override int Serialize(byte[] dest, XdeJoint joint, int offset)
        {
            int bufferOffset = offset;
            int parentBodyId = -1;
            // Through Unity object truthiness, a parent body that is missing or destroyed is
            // written as -1.
            if (joint.parentBody)
            {
                parentBodyId = joint.parentBody.gameObject.GetInstanceID();
                offset += xde_types.xde_int.serialize(dest, parentBodyId, offset);
            }
            else
            {
                offset += xde_types.xde_int.serialize(dest, -1, offset);
            }
            // GetId on the live joint chooses which type-specific fields follow, and Deserialize
            // chooses the same way. So the component Create adds must be the same type as the
            // saved joint, or the fields will not line up.
            XdeJointComponent jointComp = GetId(joint);
            switch (jointComp)
            {
                case XdeJointComponent.HINGE:
                    XdeHingeJoint hinge = joint as XdeHingeJoint;
                    offset += xde_types.xde_vector3f.serialize(dest, hinge.center, offset);
                    offset += xde_types.xde_vector3f.serialize(dest, hinge.axis, offset);
                    // Each optional reference writes exactly one int whether it is set or not, so
                    // the layout stays the same either way.
                    if (hinge.configurationTransform)
                    {
                        offset += xde_types.xde_int.serialize(dest, 
                            hinge.configurationTransform.gameObject.GetInstanceID(), offset);
                    }
                    else
                    {
                        offset += xde_types.xde_int.serialize(dest, -1, offset);
                    }
                    offset += xde_types.xde_bool.serialize(dest, hinge.useMin, offset);
                    offset += xde_types.xde_float.serialize(dest, hinge.minValue, offset);
                    offset += xde_types.xde_bool.serialize(dest, hinge.useMax, offset);
                    offset += xde_types.xde_float.serialize(dest, hinge.maxValue, offset);
                    offset += xde_types.xde_bool.serialize(dest, hinge.useDamping, offset);
                    offset += xde_types.xde_float.serialize(dest, hinge.damping, offset);
                    offset += xde_types.xde_bool.serialize(dest, hinge.useDryFriction, offset);
                    offset += xde_types.xde_float.serialize(dest, hinge.dryFriction, offset);
                    offset += xde_types.xde_double.serialize(dest, hinge.initialAngle, offset);
                    offset += xde_types.xde_double.serialize(dest, hinge.referenceAngle, offset);
                    offset += xde_types.xde_bool.serialize(dest, hinge.weldedAtStart, offset);
                    break;
                case XdeJointComponent.PRISMATIC:
                    XdePrismaticJoint prismatic = joint as XdePrismaticJoint;
                    offset += xde_types.xde_vector3f.serialize(dest, prismatic.axis, offset);
                    if (prismatic.configurationTransform)
                    {
                        offset += xde_types.xde_int.serialize(dest, 
                            prismatic.configurationTransform.gameObject.GetInstanceID(), offset);
                    }
                    else
                    {
                        offset += xde_types.xde_int.serialize(dest, -1, offset);
                    }
                    offset += xde_types.xde_bool.serialize(dest, prismatic.useMin, offset);
                    offset += xde_types.xde_float.serialize(dest, prismatic.minValue, offset);
                    offset += xde_types.xde_bool.serialize(dest, prismatic.useMax, offset);
                    offset += xde_types.xde_float.serialize(dest, prismatic.maxValue, offset);
                    offset += xde_types.xde_bool.serialize(dest, prismatic.useDamping, offset);
                    offset += xde_types.xde_float.serialize(dest, prismatic.damping, offset);
                    offset += xde_types.xde_bool.serialize(dest, prismatic.useDryFriction, offset);
                    offset += xde_types.xde_float.serialize(dest, prismatic.dryFriction, offset);
                    offset += xde_types.xde_double.serialize(dest, prismatic.initialPosition, offset);
                    offset += xde_types.xde_double.serialize(dest, prismatic.referencePosition, offset);
                    offset += xde_types.xde_bool.serialize(dest, prismatic.weldedAtStart, offset);
                    break;
                case XdeJointComponent.MAPPED:
                    XdeMappedJoint mapped = joint as XdeMappedJoint;
                    // Mapped joint field order: type, center, axis, configuration id, controlling
                    // joint id, then offset, scale and referencePosition.
                    offset += xde_types.xde_int.serialize(dest, (int) mapped.mappedType, offset);
                    offset += xde_types.xde_vector3f.serialize(dest, mapped.center, offset);
                    offset += xde_types.xde_vector3f.serialize(dest, mapped.axis, offset);
                    if (mapped.configurationTransform)
                    {
                        offset += xde_types.xde_int.serialize(dest, 
                            mapped.configurationTransform.gameObject.GetInstanceID(), offset);
                    }
                    else
                    {
                        offset += xde_types.xde_int.serialize(dest, -1, offset);
                    }
                    if (mapped.controllingJoint)
                    {
                        offset += xde_types.xde_int.serialize(dest, 
                            mapped.controllingJoint.gameObject.GetInstanceID(), offset);

                    }
                    else
                    {
                        offset += xde_types.xde_int.serialize(dest, -1, offset);
                    }
                    offset += xde_types.xde_float.serialize(dest, mapped.offset, offset);
                    offset += xde_types.xde_float.serialize(dest, mapped.scale, offset);
                    offset += xde_types.xde_float.serialize(dest, mapped.referencePosition, offset);
                    break;
                case XdeJointComponent.WELDABLE:
                    XdeWeldableJoint weldable = joint as XdeWeldableJoint;
                    offset += xde_types.xde_bool.serialize(dest, weldable.automaticWelding, offset);
                    offset += xde_types.xde_bool.serialize(dest, weldable.weldAtStart, offset);
                    offset += xde_types.xde_bool.serialize(dest, weldable.useDamping, offset);
                    offset += xde_types.xde_double.serialize(dest, weldable.translationDamping, offset);
                    offset += xde_types.xde_double.serialize(dest, weldable.rotationDamping, offset);
                    break;
            };
            
            // Example: for a fixed joint with offset 0, only the parent id is written, so the
            // result equals the size of one xde_int.
            return offset - bufferOffset;
            
        }

        /// <summary>
        /// Reads the body that Serialize wrote into a joint whose concrete type Create has already
        /// set up, and returns the number of bytes read.
        /// </summary>
        public override int Deserialize(byte[] src, XdeJoint joint, int offset)
        {
            int bufferOffset = offset;
            int id = 0;
            offset += xde_types.xde_int.deserialize(src, ref id, offset);
            // -1 means no parent was saved, and parentBody is left untouched. A saved id missing
            // from oldUidToNewGO also leaves it unchanged and only logs, and reading continues.
            if (id != -1)
            {
                if (SceneSerializer.oldUidToNewGO.ContainsKey(id))
                {
                    joint.parentBody = SceneSerializer.oldUidToNewGO[id].GetComponent<XdeRigidBody>();
                }
                else
                {
                    Debug.Log("There was a missing parent reference when deserializing XdeJoint " + joint.name);
                }
            }
            // The switch uses the joint's current type, so no tag is read here. Fixed and free
            // joints read only the parent id.
            XdeJointComponent jointComp = GetId(joint);
            switch (jointComp)
            {
                case XdeJointComponent.HINGE:
                    XdeHingeJoint hinge = joint as XdeHingeJoint;
                    offset += xde_types.xde_vector3f.deserialize(src, ref hinge.center, offset);
                    offset += xde_types.xde_vector3f.deserialize(src, ref hinge.axis, offset);
                    // The configuration id is read into a local variable and then resolved to the
                    // Transform of the mapped GameObject; -1 skips the lookup.
                    int hingeConfig = 0;
                    offset += xde_types.xde_int.deserialize(src, ref hingeConfig, offset);
                    if (hingeConfig != -1)
                    {
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(hingeConfig))
                        {
                            hinge.configurationTransform = SceneSerializer.oldUidToNewGO[hingeConfig].transform;
                        }
                        else
                        {
                            Debug.Log("There was a missing configuration reference when deserializing XdeHingeJoint " + joint.name);
                        }
                    }
                    offset += xde_types.xde_bool.deserialize(src, ref hinge.useMin, offset);
                    offset += xde_types.xde_float.deserialize(src, ref hinge.minValue, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref hinge.useMax, offset);
                    offset += xde_types.xde_float.deserialize(src, ref hinge.maxValue, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref hinge.useDamping, offset);
                    offset += xde_types.xde_float.deserialize(src, ref hinge.damping, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref hinge.useDryFriction, offset);
                    offset += xde_types.xde_float.deserialize(src, ref hinge.dryFriction, offset);
                    offset += xde_types.xde_double.deserialize(src, ref hinge.initialAngle, offset);
                    offset += xde_types.xde_double.deserialize(src, ref hinge.referenceAngle, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref hinge.weldedAtStart, offset);
                    break;
                case XdeJointComponent.PRISMATIC:
                    XdePrismaticJoint prismatic = joint as XdePrismaticJoint;
                    offset += xde_types.xde_vector3f.deserialize(src, ref prismatic.axis, offset);
                    int prismaticConfig = 0;
                    offset += xde_types.xde_int.deserialize(src, ref prismaticConfig, offset);
                    if (prismaticConfig != -1)
                    {
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(prismaticConfig))
                        {
                            prismatic.configurationTransform = SceneSerializer.oldUidToNewGO[prismaticConfig].transform;
                        }
                        else
                        {
                            Debug.Log("There was a missing configuration reference when deserializing XdePrismaticJoint " + joint.name);
                        }
                    }
                    offset += xde_types.xde_bool.deserialize(src, ref prismatic.useMin, offset);
                    offset += xde_types.xde_float.deserialize(src, ref prismatic.minValue, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref prismatic.useMax, offset);
                    offset += xde_types.xde_float.deserialize(src, ref prismatic.maxValue, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref prismatic.useDamping, offset);
                    offset += xde_types.xde_float.deserialize(src, ref prismatic.damping, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref prismatic.useDryFriction, offset);
                    offset += xde_types.xde_float.deserialize(src, ref prismatic.dryFriction, offset);
                    offset += xde_types.xde_double.deserialize(src, ref prismatic.initialPosition, offset);
                    offset += xde_types.xde_double.deserialize(src, ref prismatic.referencePosition, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref prismatic.weldedAtStart, offset);
                    break;
                case XdeJointComponent.MAPPED:
                    XdeMappedJoint mapped = joint as XdeMappedJoint;
                    // The saved int is cast straight back to xde_types.core.mapped_joint_type.
                    int type = 0;
                    offset += xde_types.xde_int.deserialize(src, ref type, offset);
                    mapped.mappedType = (xde_types.core.mapped_joint_type) type;
                    offset += xde_types.xde_vector3f.deserialize(src, ref mapped.center, offset);
                    offset += xde_types.xde_vector3f.deserialize(src, ref mapped.axis, offset);
                    int mappedConfig = 0;
                    offset += xde_types.xde_int.deserialize(src, ref mappedConfig, offset);
                    if (mappedConfig != -1)
                    {
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(mappedConfig))
                        {
                            mapped.configurationTransform = SceneSerializer.oldUidToNewGO[mappedConfig].transform;
                        }
                        else
                        {
                            Debug.Log("There was a missing configuration reference when deserializing XdeMappedJoint " + joint.name);
                        }
                    }
                    int mappedJoint = 0;
                    offset += xde_types.xde_int.deserialize(src, ref mappedJoint, offset);
                    if (mappedJoint != -1)
                    {
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(mappedJoint))
                        {
                            // The controlling joint is taken as the XdeUnitJoint component on the
                            // mapped GameObject. GetComponent gives null if that object has no
                            // such component.
                            mapped.controllingJoint = SceneSerializer.oldUidToNewGO[mappedJoint].GetComponent<XdeUnitJoint>();
                        }
                        else
                        {
                            Debug.Log("There was a missing joint reference when deserializing XdeMappedJoint " + joint.name);
                        }
                    }
                    offset += xde_types.xde_float.deserialize(src, ref mapped.offset, offset);
                    offset += xde_types.xde_float.deserialize(src, ref mapped.scale, offset);
                    offset += xde_types.xde_float.deserialize(src, ref mapped.referencePosition, offset);
                    break;
                case XdeJointComponent.WELDABLE:
                    // Reads the weldable flags and damping values in the order Serialize wrote
                    // them.
                    XdeWeldableJoint weldable = joint as XdeWeldableJoint;
                    offset += xde_types.xde_bool.deserialize(src, ref weldable.automaticWelding, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref weldable.weldAtStart, offset);
                    offset += xde_types.xde_bool.deserialize(src, ref weldable.useDamping, offset);
                    offset += xde_types.xde_double.deserialize(src, ref weldable.translationDamping, offset);
                    offset += xde_types.xde_double.deserialize(src, ref weldable.rotationDamping, offset);
                    break;
            };
            return offset - bufferOffset;
        }
    }
}
