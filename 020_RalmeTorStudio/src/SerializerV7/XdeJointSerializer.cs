/*
 * Writes and reads joint components in two parts. SizeType and SerializeType emit a type tag, the
 * ordinal of the joint kind, which Create reads back to add a matching component to a game object.
 * Size, Serialize and Deserialize handle a record holding a version, the parent body's instance ID
 * and then the fields of that joint kind. GetId picks both the tag and the switch branch in every
 * method, so a reader's branch depends on the runtime type of the joint it is given. References
 * are written as instance IDs and resolved through SceneSerializer.oldUidToNewGO.
 */
using System;

using UnityEngine;

using xde_types;
using RalmeTor.Core;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio.SerializerV7 {
    public class XdeJointSerializer : ComponentSerializer<XdeJoint> {

        /// <summary>
        /// Record layout tag. Deserialize accepts only 0, so any change to a field list needs a new
        /// number and a reader for it.
        /// </summary>
        static int version = 0;

        ///////////////////////////////////////////////////////////////////
        // identification of the type of joint

        private enum XdeJointComponent {
            /// <summary>
            /// The ordinal of each member is what goes into the file, FIXED as 0 through WELDABLE
            /// as 5. Inserting or reordering members changes the meaning of tags already saved.
            /// </summary>
            FIXED,
            FREE,
            HINGE,
            PRISMATIC,
            MAPPED,
            WELDABLE,
            MAX // not to use !
        }

        /// <summary>
        /// Maps a tag back to the component type to add. MAX and any value outside the enum give
        /// null.
        /// </summary>
        static private System.Type GetType(XdeJointComponent comp)
        {
            switch (comp) {
                // Fixed and free joints have a type here, but no case in the Size, Serialize or
                // DeserializeV0 switches.
                case XdeJointComponent.FIXED    : return typeof(XdeFixedJoint);
                case XdeJointComponent.FREE     : return typeof(XdeFreeJoint); 
                case XdeJointComponent.HINGE    : return typeof(XdeHingeJoint);
                case XdeJointComponent.PRISMATIC: return typeof(XdePrismaticJoint);
                case XdeJointComponent.MAPPED   : return typeof(XdeMappedJoint);
                case XdeJointComponent.WELDABLE   : return typeof(XdeWeldableJoint);
                default: return null; 
            }
        }

        /// <summary>
        /// Tests the joint against each kind in turn, using Unity's object-to-bool conversion on
        /// the result of as. The first match wins, so the order of these checks decides the tag for
        /// any joint that would pass more than one.
        /// </summary>
        static private XdeJointComponent GetId(XdeJoint joint)
        {
            if (joint as XdeFixedJoint) return XdeJointComponent.FIXED;
            if (joint as XdeFreeJoint) return XdeJointComponent.FREE;
            if (joint as XdeHingeJoint) return XdeJointComponent.HINGE;
            if (joint as XdePrismaticJoint) return XdeJointComponent.PRISMATIC;
            if (joint as XdeMappedJoint) return XdeJointComponent.MAPPED;
            if (joint as XdeWeldableJoint) return XdeJointComponent.WELDABLE;

            // A joint matching none of the kinds is tagged FIXED. Its record then carries no
            // kind-specific fields, and Create would add an XdeFixedJoint for that tag.
            return XdeJointComponent.FIXED;
        }

        ///////////////////////////////////////////////////////////////////
        // SizeType, SerializeType

        public static int SizeType(XdeJoint joint)
        {
            // Counts the tag alone: one xde_int holding the ordinal from GetId.
            int cnt = 0;
            int jcomp = (int)GetId(joint);

            cnt += xde_int.size(ref jcomp);

            return cnt;
        }


        /// <summary>
        /// Writes the tag that Create reads. The tag is kept apart from the record written by
        /// Serialize, which holds no tag of its own.
        /// </summary>
        public static int SerializeType(byte[] dest, XdeJoint joint, int offset)
        {
            int original = offset;

            offset += xde_int.serialize(dest, (int)GetId(joint), offset);

            return offset - original;
        }

        /// <summary>
        /// Reads one tag and adds the component of that type unless the game object already has
        /// one. It returns only the tag's size and leaves the component's fields for Deserialize.
        /// For example, tag 2 adds an XdeHingeJoint.
        /// </summary>
        public override int Create(byte[] src, GameObject go, int offset)
        {
            int original = offset;

            int jcomp = -1;

            offset += xde_int.deserialize(src, ref jcomp, offset);

            // An existing component of the same type is kept, so Create adds at most one joint
            // component of each type.
            if (go.GetComponent(GetType((XdeJointComponent)jcomp)) == null)
            {
                go.AddComponent(GetType((XdeJointComponent)jcomp));
            }

            return offset - original;
        }


        ///////////////////////////////////////////////////////////////////
        // Size

        public override int Size(XdeJoint joint)
        {
            // Counts the version and parent ID, then the fields of the joint's kind in the order
            // Serialize writes them. For a fixed or free joint no case matches, so the total is
            // just the two xde_int values.
            int cnt = 0;

            cnt += xde_int.size(ref version);

            // -1 stands for no parent body, as in Serialize. The ID goes into a local because size
            // takes it by ref.
            int parentId = joint.parentBody ? joint.parentBody.gameObject.GetInstanceID() : -1;
            cnt += xde_int.size(ref parentId);

            // The branches here must list the same fields, of the same xde types, as the matching
            // branches of Serialize and DeserializeV0.
            switch (GetId(joint))
            {
                case XdeJointComponent.HINGE:
                    {
                        XdeHingeJoint hj = (joint as XdeHingeJoint);
                        cnt += xde_vector3f.size(ref hj.center);
                        cnt += xde_vector3f.size(ref hj.axis);

                        // The configuration transform is counted as its game object's instance ID,
                        // or -1 when unset.
                        int confobjId = hj.configurationTransform ? hj.configurationTransform.gameObject.GetInstanceID() : -1;
                        cnt += xde_int.size(ref confobjId);

                        cnt += xde_bool.size(ref hj.useMin);
                        cnt += xde_float.size(ref hj.minValue);
                        cnt += xde_bool.size(ref hj.useMax);
                        cnt += xde_float.size(ref hj.maxValue);
                        cnt += xde_bool.size(ref hj.useDamping);
                        cnt += xde_float.size(ref hj.damping);

                        cnt += xde_bool.size(ref hj.useDryFriction);
                        cnt += xde_float.size(ref hj.dryFriction);
                        cnt += xde_double.size(ref hj.initialAngle);
                        cnt += xde_double.size(ref hj.referenceAngle);
                        cnt += xde_bool.size(ref hj.weldedAtStart);

                    }
                    break;

                // The prismatic layout is the hinge one without center, with position values in
                // place of the angles.
                case XdeJointComponent.PRISMATIC:
                    {
                        XdePrismaticJoint pj = (joint as XdePrismaticJoint);
                        cnt += xde_vector3f.size(ref pj.axis);

                        int confobjId = pj.configurationTransform ? pj.configurationTransform.gameObject.GetInstanceID() : -1;
                        cnt += xde_int.size(ref confobjId);

                        cnt += xde_bool.size(ref pj.useMin);
                        cnt += xde_float.size(ref pj.minValue);
                        cnt += xde_bool.size(ref pj.useMax);
                        cnt += xde_float.size(ref pj.maxValue);
                        cnt += xde_bool.size(ref pj.useDamping);
                        cnt += xde_float.size(ref pj.damping);

                        cnt += xde_bool.size(ref pj.useDryFriction);
                        cnt += xde_float.size(ref pj.dryFriction);
                        cnt += xde_double.size(ref pj.initialPosition);
                        cnt += xde_double.size(ref pj.referencePosition);
                        cnt += xde_bool.size(ref pj.weldedAtStart);

                    }
                    break;

                // The mapped layout starts with the enum value, then center and axis, two
                // references, and three floats.
                case XdeJointComponent.MAPPED:
                    {
                        XdeMappedJoint mj = (joint as XdeMappedJoint);
                        int mapped_type = (int)mj.mappedType; // cast to 4-bytes integer for size()
                        cnt += xde_int.size(ref mapped_type);

                        cnt += xde_vector3f.size(ref mj.center);
                        cnt += xde_vector3f.size(ref mj.axis);

                        int confobjId = mj.configurationTransform ? mj.configurationTransform.gameObject.GetInstanceID() : -1;
                        cnt += xde_int.size(ref confobjId);

                        // The controlling joint is measured by its game object's instance ID, not
                        // by the component itself.
                        int controljointId = mj.controllingJoint ? mj.controllingJoint.gameObject.GetInstanceID() : -1;
                        cnt += xde_int.size(ref controljointId);
                        
                        cnt += xde_float.size(ref mj.offset);
                        cnt += xde_float.size(ref mj.scale);
                        cnt += xde_float.size(ref mj.referencePosition);
                    }
                    break;

                // Weldable joints store three flags and two doubles, with no axis or configuration
                // reference.
                case XdeJointComponent.WELDABLE:
                    {
                        XdeWeldableJoint wj = (joint as XdeWeldableJoint);
                        cnt += xde_bool.size(ref wj.automaticWelding);
                        cnt += xde_bool.size(ref wj.weldAtStart);
                        cnt += xde_bool.size(ref wj.useDamping);
                        cnt += xde_double.size(ref wj.translationDamping);
                        cnt += xde_double.size(ref wj.rotationDamping);
                    }
                    break;
            }

            return cnt;
        }


        ///////////////////////////////////////////////////////////////////
        // Serialize

        public override int Serialize(byte[] dest, XdeJoint joint, int offset) {

            // Writes the version, the parent ID and the kind-specific fields from offset, then
            // returns the byte count. The order must match both Size and DeserializeV0, since
            // nothing in the record names its fields.
            int original = offset;

            offset += xde_int.serialize(dest, version, offset);

            //////////////////////////////
            // XdeJoint Base attributes

            if (joint.parentBody)
            {
                offset += xde_int.serialize(dest, joint.parentBody.gameObject.GetInstanceID(), offset);
            }
            else
            {
                // -1 marks a joint with no parent body. DeserializeV0 skips the lookup for it.
                offset += xde_int.serialize(dest, -1, offset);
            }

            ///////////////////////////////
            // specific type of joint

            switch (GetId(joint)) {
                /////////////////////
                // Hinge

                case XdeJointComponent.HINGE: 
                    {
                    // Hinge order: center, axis, configuration ID, min and max limits each after
                    // its flag, damping, dry friction, initial and reference angle, then
                    // weldedAtStart.
                    XdeHingeJoint hj = (joint as XdeHingeJoint);

                    offset += xde_vector3f.serialize(dest, hj.center, offset);
                    offset += xde_vector3f.serialize(dest, hj.axis, offset);

                    if (hj.configurationTransform)
                    {
                        offset += xde_int.serialize(dest, hj.configurationTransform.gameObject.GetInstanceID(), offset);
                    }
                    else
                    {
                        // -1 marks an unset configuration transform, which DeserializeV0 turns
                        // back into null.
                        offset += xde_int.serialize(dest, -1, offset);
                    }

                    offset += xde_bool.serialize(dest, hj.useMin, offset);
                    offset += xde_float.serialize(dest, hj.minValue, offset);
                    offset += xde_bool.serialize(dest, hj.useMax, offset);
                    offset += xde_float.serialize(dest, hj.maxValue, offset);
                    offset += xde_bool.serialize(dest, hj.useDamping, offset);
                    offset += xde_float.serialize(dest, hj.damping, offset);

                    offset += xde_bool.serialize(dest, hj.useDryFriction, offset);
                    offset += xde_float.serialize(dest, hj.dryFriction, offset);

                    // The angles are doubles while limits, damping and friction are floats. The
                    // reader must use the same widths.
                    offset += xde_double.serialize(dest, hj.initialAngle, offset);
                    offset += xde_double.serialize(dest, hj.referenceAngle, offset);
                    offset += xde_bool.serialize(dest, hj.weldedAtStart, offset);

                    break; 
                }
                /////////////////////
                // Prismatic

                case XdeJointComponent.PRISMATIC: 
                    {
                        // Prismatic order follows the hinge one without center, with
                        // initialPosition and referencePosition in place of the angles.
                        XdePrismaticJoint hj = (joint as XdePrismaticJoint);

                        offset += xde_vector3f.serialize(dest, hj.axis, offset);

                        if (hj.configurationTransform)
                        {
                            offset += xde_int.serialize(dest, hj.configurationTransform.gameObject.GetInstanceID(), offset);
                        }
                        else
                        {
                            offset += xde_int.serialize(dest, -1, offset);
                        }

                        offset += xde_bool.serialize(dest, hj.useMin, offset);
                        offset += xde_float.serialize(dest, hj.minValue, offset);
                        offset += xde_bool.serialize(dest, hj.useMax, offset);
                        offset += xde_float.serialize(dest, hj.maxValue, offset);
                        offset += xde_bool.serialize(dest, hj.useDamping, offset);
                        offset += xde_float.serialize(dest, hj.damping, offset);

                        offset += xde_bool.serialize(dest, hj.useDryFriction, offset);
                        offset += xde_float.serialize(dest, hj.dryFriction, offset);

                        offset += xde_double.serialize(dest, hj.initialPosition, offset);
                        offset += xde_double.serialize(dest, hj.referencePosition, offset);
                        offset += xde_bool.serialize(dest, hj.weldedAtStart, offset);

                        break; 
                    }
                    /////////////////////
                    // Mapped

                case XdeJointComponent.MAPPED: 
                    {
                        XdeMappedJoint mj = (joint as XdeMappedJoint);

                        // The mapped type enum is written as a plain int and is the first field of
                        // this layout.
                        offset += xde_int.serialize(dest, (int)mj.mappedType, offset);

                        offset += xde_vector3f.serialize(dest, mj.center, offset);
                        offset += xde_vector3f.serialize(dest, mj.axis, offset);

                        if (mj.configurationTransform)
                        {
                            offset += xde_int.serialize(dest, mj.configurationTransform.gameObject.GetInstanceID(), offset);
                        }
                        else
                        {
                            offset += xde_int.serialize(dest, -1, offset);
                        }
                        if (mj.controllingJoint)
                        {
                            // Written as the game object's ID. DeserializeV0 later looks up an
                            // XdeUnitJoint on that object.
                            offset += xde_int.serialize(dest, mj.controllingJoint.gameObject.GetInstanceID(), offset);
                        }
                        else
                        {
                            offset += xde_int.serialize(dest, -1, offset);
                        }
                        // Offset, scale and referencePosition are floats here, unlike the double
                        // reference values of hinge and prismatic joints.
                        offset += xde_float.serialize(dest, mj.offset, offset);
                        offset += xde_float.serialize(dest, mj.scale, offset);
                        offset += xde_float.serialize(dest, mj.referencePosition, offset);

                        break; 
                    }
                    /////////////////////
                    // Weldable

                case XdeJointComponent.WELDABLE:
                    {
                        // Three flags, then translation and rotation damping as doubles.
                        XdeWeldableJoint mj = (joint as XdeWeldableJoint);

                        offset += xde_bool.serialize(dest, mj.automaticWelding, offset);
                        offset += xde_bool.serialize(dest, mj.weldAtStart, offset);
                        offset += xde_bool.serialize(dest, mj.useDamping, offset);                        
                        offset += xde_double.serialize(dest, mj.translationDamping, offset);
                        offset += xde_double.serialize(dest, mj.rotationDamping, offset);

                        break;
                    }
            }

            return (offset - original);
        }  // Serialize


        ///////////////////////////////////////////////////////////////////
        // Deserialize

        public override int Deserialize(byte[] src, XdeJoint joint, int offset)
        {
            // Reads the version tag. Only 0 is handled; any other tag logs an error and returns
            // just the tag's size, leaving the rest of the record unread.
            int original = offset;

            int vers = 0;

            offset += xde_int.deserialize(src, ref vers, offset);

            if (vers == 0)
            {
                offset += DeserializeV0(src, joint, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize XdeJoint : version " + vers + " not supported");
            }


            return offset - original;
        }


        ///////////////////////////////////////////////////////////////////
        // Deserialize V0

        private static int DeserializeV0(byte[] src, XdeJoint joint, int offset)
        {
            // Reads the parent and then the fields chosen by GetId on the joint passed in. That
            // joint must be of the same kind as the one written, such as the component Create adds
            // for the tag; otherwise the reads fall out of step with the bytes.
            int original = offset;

            ///////////////////////////////
            // base joint attributes

            int parentBodyID = 0;
            offset += xde_int.deserialize(src, ref parentBodyID, offset);

            // A parent ID of -1 leaves parentBody as it was rather than clearing it. The
            // configuration and controlling-joint references below are set to null in that case
            // instead.
            if (parentBodyID != -1)
            {
                // The file holds the instance IDs that Serialize wrote, so they are translated
                // through the map. An ID missing from it leaves parentBody unchanged and only logs
                // a message.
                if (SceneSerializer.oldUidToNewGO.ContainsKey(parentBodyID))
                {
                    // GetComponent gives null when the mapped game object has no XdeRigidBody.
                    joint.parentBody = SceneSerializer.oldUidToNewGO[parentBodyID].GetComponent<XdeRigidBody>();
                }
                else
                {
                    Debug.Log("There was a missing parent reference when deserializing XdeJoint " + joint.name);
                }
            }

            ///////////////////////////////
            // specific type of joint

            switch (GetId(joint))
            {
                ///////////////
                // Hinge

                case XdeJointComponent.HINGE: {

                        XdeHingeJoint hj = (joint as XdeHingeJoint);

                        offset += xde_vector3f.deserialize(src, ref hj.center, offset);
                        offset += xde_vector3f.deserialize(src, ref hj.axis, offset);

                        int confobjId = 0;
                        // Read even when unresolved, so the offset stays aligned with the fields
                        // that follow.
                        offset += xde_int.deserialize(src, ref confobjId, offset);

                        if (confobjId != -1)
                        {
                            if (SceneSerializer.oldUidToNewGO.ContainsKey(confobjId))
                            {
                                // The configuration reference is the transform of the mapped game
                                // object.
                                hj.configurationTransform = SceneSerializer.oldUidToNewGO[confobjId].transform;
                            }
                            else
                            {
                                Debug.Log("There was a missing configuration reference when deserializing XdeHingeJoint " + joint.name);
                            }
                        }
                        else
                        {
                            hj.configurationTransform = null;
                        }

                        // Remaining hinge fields, in the order and widths Serialize uses.
                        offset += xde_bool.deserialize(src, ref hj.useMin, offset);
                        offset += xde_float.deserialize(src, ref hj.minValue, offset);
                        offset += xde_bool.deserialize(src, ref hj.useMax, offset);
                        offset += xde_float.deserialize(src, ref hj.maxValue, offset);
                        offset += xde_bool.deserialize(src, ref hj.useDamping, offset);
                        offset += xde_float.deserialize(src, ref hj.damping, offset);

                        offset += xde_bool.deserialize(src, ref hj.useDryFriction, offset);
                        offset += xde_float.deserialize(src, ref hj.dryFriction, offset);

                        offset += xde_double.deserialize(src, ref hj.initialAngle, offset);
                        offset += xde_double.deserialize(src, ref hj.referenceAngle, offset);
                        offset += xde_bool.deserialize(src, ref hj.weldedAtStart, offset);

                        break;
                    }

                ///////////////
                // prismatic

                case XdeJointComponent.PRISMATIC: 
                    {
                        XdePrismaticJoint pj = (joint as XdePrismaticJoint);

                        offset += xde_vector3f.deserialize(src, ref pj.axis, offset);

                        int confobjId = 0;
                        offset += xde_int.deserialize(src, ref confobjId, offset);

                        if (confobjId != -1)
                        {
                            if (SceneSerializer.oldUidToNewGO.ContainsKey(confobjId))
                            {
                                pj.configurationTransform = SceneSerializer.oldUidToNewGO[confobjId].transform;
                            }
                            else
                            {
                                Debug.Log("There was a missing configuration reference when deserializing XdePrismaticJoint " + joint.name);
                            }
                        }
                        else
                        {
                            // -1 clears the reference. An unresolved ID instead leaves the current
                            // value and only logs.
                            pj.configurationTransform = null;
                        }

                        offset += xde_bool.deserialize(src, ref pj.useMin, offset);
                        offset += xde_float.deserialize(src, ref pj.minValue, offset);
                        offset += xde_bool.deserialize(src, ref pj.useMax, offset);
                        offset += xde_float.deserialize(src, ref pj.maxValue, offset);
                        offset += xde_bool.deserialize(src, ref pj.useDamping, offset);
                        offset += xde_float.deserialize(src, ref pj.damping, offset);

                        offset += xde_bool.deserialize(src, ref pj.useDryFriction, offset);
                        offset += xde_float.deserialize(src, ref pj.dryFriction, offset);

                        offset += xde_double.deserialize(src, ref pj.initialPosition, offset);
                        offset += xde_double.deserialize(src, ref pj.referencePosition, offset);
                        offset += xde_bool.deserialize(src, ref pj.weldedAtStart, offset);

                        break; 
                    }

                    ///////////////
                    // mapped

                case XdeJointComponent.MAPPED: {
                        XdeMappedJoint mj = (joint as XdeMappedJoint);

                        int mapped_type = 0;
                        offset += xde_int.deserialize(src, ref mapped_type, offset);
                        // The int is cast to mapped_joint_type as read; it is not checked against
                        // the enum's members.
                        mj.mappedType = (xde_types.core.mapped_joint_type)mapped_type;

                        offset += xde_vector3f.deserialize(src, ref mj.center, offset);
                        offset += xde_vector3f.deserialize(src, ref mj.axis, offset);

                        int confobjId = 0;
                        offset += xde_int.deserialize(src, ref confobjId, offset);

                        if (confobjId != -1)
                        {
                            if (SceneSerializer.oldUidToNewGO.ContainsKey(confobjId))
                            {
                                mj.configurationTransform = SceneSerializer.oldUidToNewGO[confobjId].transform;
                            }
                            else
                            {
                                Debug.Log("There was a missing configuration reference when deserializing XdeMappedJoint " + joint.name);
                            }
                        }
                        else
                        {
                            mj.configurationTransform = null;
                        }

                        int ctrljointId = 0;
                        offset += xde_int.deserialize(src, ref ctrljointId, offset);

                        if (ctrljointId != -1)
                        {
                            if (SceneSerializer.oldUidToNewGO.ContainsKey(ctrljointId))
                            {
                                GameObject gobj = SceneSerializer.oldUidToNewGO[ctrljointId];
                                // The saved object's XdeUnitJoint becomes the controlling joint.
                                // If the object has none, GetComponent gives null.
                                mj.controllingJoint = gobj.GetComponent<XdeUnitJoint>();
                            }
                            else
                            {
                                Debug.Log("There was a missing joint reference when deserializing XdeMappedJoint " + joint.name);
                            }
                        }
                        else
                        {
                            mj.controllingJoint = null;
                        }

                        // Three floats close the mapped layout, matching Serialize.
                        offset += xde_float.deserialize(src, ref mj.offset, offset);
                        offset += xde_float.deserialize(src, ref mj.scale, offset);
                        offset += xde_float.deserialize(src, ref mj.referencePosition, offset);

                        break; 
                    }
                    ///////////////
                    // weldable

                case XdeJointComponent.WELDABLE:
                    {
                        XdeWeldableJoint wj = (joint as XdeWeldableJoint);
                        // Weldable fields in Serialize's order: three flags, then translation and
                        // rotation damping.
                        offset += xde_bool.deserialize(src, ref wj.automaticWelding, offset);
                        offset += xde_bool.deserialize(src, ref wj.weldAtStart, offset);
                        offset += xde_bool.deserialize(src, ref wj.useDamping, offset);                        
                        offset += xde_double.deserialize(src, ref wj.translationDamping, offset);
                        offset += xde_double.deserialize(src, ref wj.rotationDamping, offset);

                        break;
                    }
            }

            // Returns the bytes read from the start of this layout. Deserialize adds them to the
            // size of the version tag.
            return (offset - original);
        }
        
    }  // XdeJointSerializer
}  // namespace RalmeTor.Studio.SerializerV7
