/*
 * Writes an XdeJoint component to a byte buffer and reads it back as nested arrays. The outer
 * array has ten elements: a format version, the concrete joint type, the parent and child body
 * references, the reduction mode, four stiffness/damping doubles and a per-type payload array.
 * Size and Serialize walk the same fields in the same order, so Size must stay in step with
 * Serialize or the count will not match what is written. Reading happens in two passes: Create
 * only reads the joint type and adds that component to a GameObject, while Deserialize fills an
 * existing joint's fields. Deserialize accepts any record version up to the current one and skips
 * fields that older versions did not write.
 */
using System;
using System.Collections.Generic;
using xde_types;
using xde_types.core;
using xsm.serialization.msgpack;
using RalmeTor.Core;
using UnityEngine;

namespace RalmeTor.Studio.SerializerV8
{
    /// <summary>
    /// Each public method takes a buffer and a start offset and returns the number of bytes it
    /// wrote or consumed, so callers advance their own offset by the result.
    /// </summary>
    public class XdeJointSerializer : ComponentSerializer<XdeJoint>
    {
        /// <summary>
        /// Format version written at the head of every record. Readers accept records whose version
        /// is at most this value and branch on it to handle older layouts, as the subversion checks
        /// below show. Raising it means adding a matching branch in the private Deserialize.
        /// </summary>
        static int version = 5;

        /// <summary>
        /// Candidate concrete joint types, checked in list order by GetJointType; the first one
        /// found on the GameObject is the type recorded. XdeFixedJoint has no payload branch below,
        /// so a fixed joint is written with a nil payload.
        /// </summary>
        private List<Type> jointTypes = new List<Type>
        {
            typeof(XdeFixedJoint),
            typeof(XdeFreeJoint),
            typeof(XdeHingeJoint),
            typeof(XdePrismaticJoint),
            typeof(XdeMappedJoint),
            typeof(XdeWeldableJoint),
            typeof(XdeBallJoint),
            typeof(XdeHelicalJoint),
        };

        /// <summary>
        /// Returns the first type from jointTypes that has a component on the joint's GameObject,
        /// or null when none of them does. For example, a GameObject carrying both an XdeFixedJoint
        /// and an XdeHingeJoint reports XdeFixedJoint, because that type comes earlier in the list.
        /// </summary>
        private Type GetJointType(XdeJoint value)
        {
            for (int i = 0; i < jointTypes.Count; i++)
            {
                // GetComponent looks on the same GameObject as the joint, so a joint component on
                // a child object is not found.
                if (value.GetComponent(jointTypes[i]) != null)
                    return jointTypes[i];
            }

            // A null result selects the nil payload branch in Size and Serialize.
            return null;
        }

        /// <summary>
        /// Computes the byte count Serialize will write for this joint by summing the size of each
        /// element in the same order Serialize writes it.
        /// </summary>
        public override int Size(XdeJoint value)
        {
            int size = 0;

            // Ten outer elements: version, joint type, parent body, child body, reduction mode,
            // the four stiffness/damping doubles, and one payload element.
            size += xsm_headers.headerSize3(10);
            // The size helpers take their argument by ref, which is why version and the enum below
            // are held in variables.
            size += xde_int.size(ref version);

            Type jointType = GetJointType(value);
            size += SystemTypeSerializer.Size(jointType);
            size += ComponentIdSerializer.Size(value.parentBody);
            size += ComponentIdSerializer.Size(value.childBody);
            // The enum is written as its int value, so the size is computed on that same int.
            var reductionMode = (int)value.reductionMode;
            size += xde_int.size(ref reductionMode);

            size += xde_double.size(ref value.transStiffness);
            size += xde_double.size(ref value.transDamping);
            size += xde_double.size(ref value.rotStiffness);
            size += xde_double.size(ref value.rotDamping);

            // Each joint type with extra data adds a nested array. The branch chosen must match
            // the one Serialize takes for the same jointType.
            if (jointType == typeof(XdeFreeJoint)) 
            {
                size += Size(value as XdeFreeJoint);
            }
            else if (jointType == typeof(XdeHingeJoint)) 
            {
                size += Size(value as XdeHingeJoint);
            }
            else if (jointType == typeof(XdePrismaticJoint))
            {
                size += Size(value as XdePrismaticJoint);
            }
            else if (jointType == typeof(XdeMappedJoint))
            {
                size += Size(value as XdeMappedJoint);
            }
            else if (jointType == typeof(XdeWeldableJoint))
            {
                size += Size(value as XdeWeldableJoint);
            }
            else if (jointType == typeof(XdeBallJoint))
            {
                size += Size(value as XdeBallJoint);
            }
            else if (jointType == typeof(XdeHelicalJoint))
            {
                size += Size(value as XdeHelicalJoint);
            }
            else
            {
                // Fixed joints, and GameObjects with no listed joint type, get a single nil
                // element in place of the payload array, which keeps the outer array at ten
                // elements.
                size += xmp_nil.size();
            }

            return size;
        }

        /// <summary>
        /// One-element payload: the twist velocity.
        /// </summary>
        private static int Size(XdeFreeJoint value)
        {
            int size = 0;
            size += xsm_headers.headerSize3(1);
            size += xde_twistd.size(ref value.velocity);
            return size;
        }

        /// <summary>
        /// Fifteen elements: center, axis, configuration transform, the four flag/value pairs for
        /// min, max, damping and dry friction, the two angles, the welded flag and the initial
        /// velocity.
        /// </summary>
        private static int Size(XdeHingeJoint value)
        {
            int size = 0;
            size += xsm_headers.headerSize3(15);
            
            size += xde_vector3f.size(ref value.center);
            size += xde_vector3f.size(ref value.axis);
            size += ComponentIdSerializer.Size(value.configurationTransform);
            size += xde_bool.size(ref value.useMin);
            size += xde_float.size(ref value.minValue);
            size += xde_bool.size(ref value.useMax);
            size += xde_float.size(ref value.maxValue);
            size += xde_bool.size(ref value.useDamping);
            size += xde_float.size(ref value.damping);
            size += xde_bool.size(ref value.useDryFriction);
            size += xde_float.size(ref value.dryFriction);
            size += xde_double.size(ref value.initialAngle);
            size += xde_double.size(ref value.referenceAngle);
            size += xde_bool.size(ref value.weldedAtStart);
            size += xde_double.size(ref value.initialVelocity);

            return size;
        }

        /// <summary>
        /// Same fifteen-element shape as the hinge, with positions in place of angles.
        /// </summary>
        private static int Size(XdePrismaticJoint value)
        {
            int size = 0;
            size += xsm_headers.headerSize3(15);

            size += xde_vector3f.size(ref value.center);
            size += xde_vector3f.size(ref value.axis);
            size += ComponentIdSerializer.Size(value.configurationTransform);
            size += xde_bool.size(ref value.useMin);
            size += xde_float.size(ref value.minValue);
            size += xde_bool.size(ref value.useMax);
            size += xde_float.size(ref value.maxValue);
            size += xde_bool.size(ref value.useDamping);
            size += xde_float.size(ref value.damping);
            size += xde_bool.size(ref value.useDryFriction);
            size += xde_float.size(ref value.dryFriction);
            size += xde_double.size(ref value.initialPosition);
            size += xde_double.size(ref value.referencePosition);
            size += xde_bool.size(ref value.weldedAtStart);
            size += xde_double.size(ref value.initialVelocity);
            
            return size;
        }

        /// <summary>
        /// Eight elements: mapped type, center, axis, configuration transform, controlling joint,
        /// offset, scale and reference position.
        /// </summary>
        private static int Size(XdeMappedJoint value)
        {
            int size = 0;
            size += xsm_headers.headerSize3(8);

            // Held in an int variable for the by-ref size call, matching the int that Serialize
            // writes.
            int mappedType = (int)value.mappedType;
            size += xde_int.size(ref mappedType);
            size += xde_vector3f.size(ref value.center);
            size += xde_vector3f.size(ref value.axis);
            size += ComponentIdSerializer.Size(value.configurationTransform);
            size += ComponentIdSerializer.Size(value.controllingJoint);
            size += xde_float.size(ref value.offset);
            size += xde_float.size(ref value.scale);
            size += xde_float.size(ref value.referencePosition);

            return size;
        }

        /// <summary>
        /// Six elements: three flags, two damping doubles and an initial twist velocity.
        /// </summary>
        private static int Size(XdeWeldableJoint value)
        {
            int size = 0;
            size += xsm_headers.headerSize3(6);
            
            size += xde_bool.size(ref value.automaticWelding);
            size += xde_bool.size(ref value.weldAtStart);
            size += xde_bool.size(ref value.useDamping);
            size += xde_double.size(ref value.translationDamping);
            size += xde_double.size(ref value.rotationDamping);
            size += xde_twistd.size(ref value.initialVelocity);

            return size;
        }

        /// <summary>
        /// Four elements, in the order center, initial velocity, rotation damping, configuration
        /// transform.
        /// </summary>
        private static int Size(XdeBallJoint value)
        {
            int size = 0;
            size += xsm_headers.headerSize3(4);
            size += xde_vector3f.size(ref value.center);
            size += xde_vector3f.size(ref value.initialVelocity);
            size += xde_double.size(ref value.rotationDamping);
            size += ComponentIdSerializer.Size(value.configurationTransform);

            return size;
        }

        /// <summary>
        /// Sixteen elements: the hinge layout with lead inserted before the initial velocity.
        /// </summary>
        private static int Size(XdeHelicalJoint value)
        {
            int size = 0;
            size += xsm_headers.headerSize3(16);

            size += xde_vector3f.size(ref value.center);
            size += xde_vector3f.size(ref value.axis);
            size += ComponentIdSerializer.Size(value.configurationTransform);
            size += xde_bool.size(ref value.useMin);
            size += xde_float.size(ref value.minValue);
            size += xde_bool.size(ref value.useMax);
            size += xde_float.size(ref value.maxValue);
            size += xde_bool.size(ref value.useDamping);
            size += xde_float.size(ref value.damping);
            size += xde_bool.size(ref value.useDryFriction);
            size += xde_float.size(ref value.dryFriction);
            size += xde_double.size(ref value.initialAngle);
            size += xde_double.size(ref value.referenceAngle);
            size += xde_bool.size(ref value.weldedAtStart);
            size += xde_double.size(ref value.lead);
            size += xde_double.size(ref value.initialVelocity);

            return size;
        }

        /// <summary>
        /// Writes the record into dest starting at offset and returns the number of bytes written.
        /// The buffer needs room for at least Size(value) bytes from offset. The element order here
        /// is the order Deserialize reads back.
        /// </summary>
        public override int Serialize(byte[] dest, XdeJoint value, int offset)
        {
            int start = offset;
            // Header announcing ten elements. The count must equal the number of elements written
            // below, counting the payload as one element.
            offset += xsm_headers.serializeArrayHeader(dest, 10, offset);
            // Always writes the current version, so records produced here take the newest branch
            // in Deserialize.
            offset += xde_int.serialize(dest, version, offset);

            // Looked up again rather than shared with Size. Both calls see the same components as
            // long as the GameObject does not change between Size and Serialize.
            Type jointType = GetJointType(value);
            offset += SystemTypeSerializer.Serialize(dest, jointType, offset);
            offset += ComponentIdSerializer.Serialize(dest, value.parentBody, offset);
            offset += ComponentIdSerializer.Serialize(dest, value.childBody, offset);
            offset += xde_int.serialize(dest, (int)value.reductionMode, offset);

            offset += xde_double.serialize(dest, value.transStiffness, offset);
            offset += xde_double.serialize(dest, value.transDamping, offset);
            offset += xde_double.serialize(dest, value.rotStiffness, offset);
            offset += xde_double.serialize(dest, value.rotDamping, offset);

            // The payload branch is chosen from the type found on the GameObject, and the joint
            // itself is cast to that type to reach its fields.
            if (jointType == typeof(XdeFreeJoint)) 
            {
                offset += Serialize(dest, value as XdeFreeJoint, offset);
            }
            else if (jointType == typeof(XdeHingeJoint))
            {
                offset += Serialize(dest, value as XdeHingeJoint, offset);
            }
            else if (jointType == typeof(XdePrismaticJoint))
            {
                offset += Serialize(dest, value as XdePrismaticJoint, offset);
            }
            else if (jointType == typeof(XdeMappedJoint))
            {
                offset += Serialize(dest, value as XdeMappedJoint, offset);
            }
            else if (jointType == typeof(XdeWeldableJoint))
            {
                offset += Serialize(dest, value as XdeWeldableJoint, offset);
            }
            else if (jointType == typeof(XdeBallJoint))
            {
                offset += Serialize(dest, value as XdeBallJoint, offset);
            }
            else if (jointType == typeof(XdeHelicalJoint))
            {
                offset += Serialize(dest, value as XdeHelicalJoint, offset);
            }
            else
            {
                // Same nil placeholder that Size counted for fixed or unmatched joints.
                offset += xmp_nil.serialize(dest, offset);
            }

            // Bytes written, measured from the starting offset.
            return offset - start;
        }

        /// <summary>
        /// Each payload writer opens its own array header whose count equals the number of fields
        /// it writes, so the payload forms one element of the outer array.
        /// </summary>
        private static int Serialize(byte[] dest, XdeFreeJoint value, int offset)
        {
            int start = offset;
            offset += xsm_headers.serializeArrayHeader(dest, 1, offset);
            offset += xde_twistd.serialize(dest, value.velocity, offset);
            return offset - start;
        }

        /// <summary>
        /// Field order here is the order the hinge reader consumes. initialVelocity is last, and
        /// the reader skips it for version 0 records.
        /// </summary>
        private static int Serialize(byte[] dest, XdeHingeJoint value, int offset)
        {
            int start = offset;
            offset += xsm_headers.serializeArrayHeader(dest, 15, offset);

            offset += xde_vector3f.serialize(dest, value.center, offset);
            offset += xde_vector3f.serialize(dest, value.axis, offset);
            offset += ComponentIdSerializer.Serialize(dest, value.configurationTransform, offset);
            offset += xde_bool.serialize(dest, value.useMin, offset);
            offset += xde_float.serialize(dest, value.minValue, offset);
            offset += xde_bool.serialize(dest, value.useMax, offset);
            offset += xde_float.serialize(dest, value.maxValue, offset);
            offset += xde_bool.serialize(dest, value.useDamping, offset);
            offset += xde_float.serialize(dest, value.damping, offset);
            offset += xde_bool.serialize(dest, value.useDryFriction, offset);
            offset += xde_float.serialize(dest, value.dryFriction, offset);
            offset += xde_double.serialize(dest, value.initialAngle, offset);
            offset += xde_double.serialize(dest, value.referenceAngle, offset);
            offset += xde_bool.serialize(dest, value.weldedAtStart, offset);
            offset += xde_double.serialize(dest, value.initialVelocity, offset);

            return offset - start;
        }

        /// <summary>
        /// Prismatic layout. The reader omits center for records before version 2, and omits
        /// initialVelocity for version 0 records.
        /// </summary>
        private static int Serialize(byte[] dest, XdePrismaticJoint value, int offset)
        {
            int start = offset;
            offset += xsm_headers.serializeArrayHeader(dest, 15, offset);

            offset += xde_vector3f.serialize(dest, value.center, offset);
            offset += xde_vector3f.serialize(dest, value.axis, offset);
            offset += ComponentIdSerializer.Serialize(dest, value.configurationTransform, offset);
            offset += xde_bool.serialize(dest, value.useMin, offset);
            offset += xde_float.serialize(dest, value.minValue, offset);
            offset += xde_bool.serialize(dest, value.useMax, offset);
            offset += xde_float.serialize(dest, value.maxValue, offset);
            offset += xde_bool.serialize(dest, value.useDamping, offset);
            offset += xde_float.serialize(dest, value.damping, offset);
            offset += xde_bool.serialize(dest, value.useDryFriction, offset);
            offset += xde_float.serialize(dest, value.dryFriction, offset);
            offset += xde_double.serialize(dest, value.initialPosition, offset);
            offset += xde_double.serialize(dest, value.referencePosition, offset);
            offset += xde_bool.serialize(dest, value.weldedAtStart, offset);
            offset += xde_double.serialize(dest, value.initialVelocity, offset);

            return offset - start;
        }

        /// <summary>
        /// The mapped type enum is written as an int and cast back on read.
        /// </summary>
        private static int Serialize(byte[] dest, XdeMappedJoint value, int offset)
        {
            int start = offset;
            offset += xsm_headers.serializeArrayHeader(dest, 8, offset);

            offset += xde_int.serialize(dest, (int)value.mappedType, offset);
            offset += xde_vector3f.serialize(dest, value.center, offset);
            offset += xde_vector3f.serialize(dest, value.axis, offset);
            offset += ComponentIdSerializer.Serialize(dest, value.configurationTransform, offset);
            offset += ComponentIdSerializer.Serialize(dest, value.controllingJoint, offset);
            offset += xde_float.serialize(dest, value.offset, offset);
            offset += xde_float.serialize(dest, value.scale, offset);
            offset += xde_float.serialize(dest, value.referencePosition, offset);

            return offset - start;
        }

        /// <summary>
        /// Weldable layout. initialVelocity comes last and is absent from version 0 records.
        /// </summary>
        private static int Serialize(byte[] dest, XdeWeldableJoint value, int offset)
        {
            int start = offset;
            offset += xsm_headers.serializeArrayHeader(dest, 6, offset);

            offset += xde_bool.serialize(dest, value.automaticWelding, offset);
            offset += xde_bool.serialize(dest, value.weldAtStart, offset);
            offset += xde_bool.serialize(dest, value.useDamping, offset);
            offset += xde_double.serialize(dest, value.translationDamping, offset);
            offset += xde_double.serialize(dest, value.rotationDamping, offset);
            offset += xde_twistd.serialize(dest, value.initialVelocity, offset);

            return offset - start;
        }

        /// <summary>
        /// Ball layout. Records up to version 2 carry one extra vector between center and
        /// initialVelocity, which the reader discards.
        /// </summary>
        private static int Serialize(byte[] dest, XdeBallJoint value, int offset)
        {
            int start = offset;
            offset += xsm_headers.serializeArrayHeader(dest, 4, offset);

            offset += xde_vector3f.serialize(dest, value.center, offset);
            offset += xde_vector3f.serialize(dest, value.initialVelocity, offset);
            offset += xde_double.serialize(dest, value.rotationDamping, offset);
            offset += ComponentIdSerializer.Serialize(dest, value.configurationTransform, offset);

            return offset - start;
        }

        /// <summary>
        /// Helical layout. Its reader has no version branches, so every accepted record is read
        /// with these sixteen elements.
        /// </summary>
        private static int Serialize(byte[] dest, XdeHelicalJoint value, int offset)
        {
            int start = offset;
            offset += xsm_headers.serializeArrayHeader(dest, 16, offset);

            offset += xde_vector3f.serialize(dest, value.center, offset);
            offset += xde_vector3f.serialize(dest, value.axis, offset);
            offset += ComponentIdSerializer.Serialize(dest, value.configurationTransform, offset);
            offset += xde_bool.serialize(dest, value.useMin, offset);
            offset += xde_float.serialize(dest, value.minValue, offset);
            offset += xde_bool.serialize(dest, value.useMax, offset);
            offset += xde_float.serialize(dest, value.maxValue, offset);
            offset += xde_bool.serialize(dest, value.useDamping, offset);
            offset += xde_float.serialize(dest, value.damping, offset);
            offset += xde_bool.serialize(dest, value.useDryFriction, offset);
            offset += xde_float.serialize(dest, value.dryFriction, offset);
            offset += xde_double.serialize(dest, value.initialAngle, offset);
            offset += xde_double.serialize(dest, value.referenceAngle, offset);
            offset += xde_bool.serialize(dest, value.weldedAtStart, offset);
            offset += xde_double.serialize(dest, value.lead, offset);
            offset += xde_double.serialize(dest, value.initialVelocity, offset);

            return offset - start;
        }

        /// <summary>
        /// First reading pass: reads the header and version, then CreateV0 reads the joint type and
        /// makes sure the GameObject has that component. The returned count covers only the header,
        /// version and type, not the rest of the record.
        /// </summary>
        public override int Create(byte[] src, GameObject value, int offset)
        {
            int start = offset;

            int arraySize = 0;
            // The array count is read but not checked; fields are located purely by their order.
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref arraySize);
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);

            // Any version from the current one down is accepted, since the type element sits in
            // the same place in all of them. A newer version only logs an error, and the returned
            // count then covers just the header and version.
            if (version <= XdeJointSerializer.version) {
                offset += CreateV0(src, value, offset);
            } else {
                Debug.LogError($"Cannot deserialize XdeJoint : version {version} not supported");
            }
            // Bytes consumed from start.
            return offset - start;
        }

        /// <summary>
        /// Adds the component only when the GameObject lacks one of that type, so calling Create
        /// twice on the same object does not add a second joint of that type.
        /// </summary>
        private static int CreateV0(byte[] src, GameObject value, int offset)
        {
            int start = offset;
            
            // the only thing that need to be done at creation is to create the component
            Type jointType = null;
            // The type is the element right after the version. The remaining fields are left for
            // Deserialize to read into the component created here.
            offset += SystemTypeSerializer.Deserialize(src, ref jointType, offset);

            if (value.GetComponent(jointType) == null)
                value.AddComponent(jointType);

            return offset - start;
        }

        /// <summary>
        /// Second reading pass: fills an existing joint's fields from a record and returns the
        /// bytes consumed. The version read here is passed down as subversion so that each reader
        /// can skip fields missing from older records.
        /// </summary>
        public override int Deserialize(byte[] src, XdeJoint value, int offset)
        {
            int start = offset;

            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref arraySize);
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);

            // As in Create, a record with a newer version than this class knows is logged and its
            // body is not read.
            if (version <= XdeJointSerializer.version) {
                offset += Deserialize(src, value, offset, version);
            } else {
                Debug.LogError($"Cannot deserialize XdeJoint : version {version} not supported");
            }
            return offset - start;
        }

        /// <summary>
        /// Reads the fields after the version. Records before version 4 hold only the type and
        /// parent body ahead of the payload, so childBody, reductionMode and the four
        /// stiffness/damping values keep whatever the joint already had. For example, a version 3
        /// hinge record reads the type and parent body, then goes straight to the hinge payload.
        /// </summary>
        private static int Deserialize(byte[] src, XdeJoint value, int offset, int subversion)
        {
            int start = offset;

            Type jointType = null;
            offset += SystemTypeSerializer.Deserialize(src, ref jointType, offset);
            // The parent body is present in every accepted version.
            offset += ComponentIdSerializer.Deserialize(src, ref value.parentBody, offset);

            // The child body and the stiffness/damping values appear from version 4 on; the
            // reduction mode's encoding differs between version 4 and later versions.
            if (subversion >= 4) {
                offset += ComponentIdSerializer.Deserialize(src, ref value.childBody, offset);
                // Version 4 stored the reduction mode as a bool: true becomes ReductionMode.On and
                // false becomes ReductionMode.Off.
                if (subversion == 4) {
                    bool tmp = false;
                    offset += xde_bool.deserialize(src, ref tmp, offset);
                    value.reductionMode = (tmp ? ReductionMode.On : ReductionMode.Off);
                } else {
                    // From version 5 on it is the enum's int value, cast straight back to the
                    // enum.
                    int rm = 0;
                    offset += xde_int.deserialize(src, ref rm, offset);
                    value.reductionMode = (ReductionMode)rm;
                }
                // Four doubles, in the same order Serialize writes them.
                offset += xde_double.deserialize(src, ref value.transStiffness, offset);
                offset += xde_double.deserialize(src, ref value.transDamping, offset);
                offset += xde_double.deserialize(src, ref value.rotStiffness, offset);
                offset += xde_double.deserialize(src, ref value.rotDamping, offset);
            }

            // The branch must mirror the one taken when writing. The type read from the record,
            // not the joint's own class, decides which payload reader runs.
            if (jointType == typeof(XdeFreeJoint))
            {
                offset += Deserialize(src, value as XdeFreeJoint, offset, subversion);
            }
            else if (jointType == typeof(XdeHingeJoint))
            {
                offset += Deserialize(src, value as XdeHingeJoint, offset, subversion);
            }
            else if (jointType == typeof(XdePrismaticJoint))
            {
                offset += Deserialize(src, value as XdePrismaticJoint, offset, subversion);
            }
            else if (jointType == typeof(XdeMappedJoint))
            {
                // The mapped and helical readers take no version, so their layouts are read the
                // same way for every accepted version.
                offset += Deserialize(src, value as XdeMappedJoint, offset);
            }
            else if (jointType == typeof(XdeWeldableJoint))
            {
                offset += Deserialize(src, value as XdeWeldableJoint, offset, subversion);
            }
            else if (jointType == typeof(XdeBallJoint))
            {
                offset += Deserialize(src, value as XdeBallJoint, offset, subversion);
            }
            else if (jointType == typeof(XdeHelicalJoint))
            {
                offset += Deserialize(src, value as XdeHelicalJoint, offset);
            }
            else
            {
                // Consumes the nil written for fixed or unmatched joints.
                offset += xmp_nil.deserialize(src, offset);
            }

            return offset - start;
        }

        /// <summary>
        /// Version 0 records hold a nil here instead of an array, so only the nil is consumed and
        /// velocity keeps its current value. Later versions hold a one-element array with the
        /// twist.
        /// </summary>
        private static int Deserialize(byte[] src, XdeFreeJoint value, int offset, int subversion) 
        {
            int start = offset;

            if (subversion == 0) offset += xmp_nil.deserialize(src, offset);
            else {
                int size = 0;
                // The array count is read and ignored; only the twist follows.
                offset += xsm_headers.deserializeArrayHeader(src, offset, ref size);
                offset += xde_twistd.deserialize(src, ref value.velocity, offset);
            }
            
            return offset - start;
        }

        /// <summary>
        /// Reads the hinge payload in writing order; the array count is read but not used.
        /// </summary>
        private static int Deserialize(byte[] src, XdeHingeJoint value, int offset, int subversion)
        {
            int start = offset;
            int size = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref size);

            offset += xde_vector3f.deserialize(src, ref value.center, offset);
            offset += xde_vector3f.deserialize(src, ref value.axis, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref value.configurationTransform, offset);
            offset += xde_bool.deserialize(src, ref value.useMin, offset);
            offset += xde_float.deserialize(src, ref value.minValue, offset);
            offset += xde_bool.deserialize(src, ref value.useMax, offset);
            offset += xde_float.deserialize(src, ref value.maxValue, offset);
            offset += xde_bool.deserialize(src, ref value.useDamping, offset);
            offset += xde_float.deserialize(src, ref value.damping, offset);
            offset += xde_bool.deserialize(src, ref value.useDryFriction, offset);
            offset += xde_float.deserialize(src, ref value.dryFriction, offset);
            offset += xde_double.deserialize(src, ref value.initialAngle, offset);
            offset += xde_double.deserialize(src, ref value.referenceAngle, offset);
            offset += xde_bool.deserialize(src, ref value.weldedAtStart, offset);
            
            // initialVelocity exists only from version 1; for version 0 records it is left
            // unchanged. A version 0 hinge payload therefore holds fourteen elements.
            if (subversion >= 1) offset += xde_double.deserialize(src, ref value.initialVelocity, offset);

            return offset - start;
        }

        /// <summary>
        /// Reads the prismatic payload; two of its fields depend on the version.
        /// </summary>
        private static int Deserialize(byte[] src, XdePrismaticJoint value, int offset, int subversion)
        {
            int start = offset;
            int size = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref size);

            // center exists only from version 2, so earlier records start the payload with axis.
            if (subversion >= 2) offset += xde_vector3f.deserialize(src, ref value.center, offset);
            offset += xde_vector3f.deserialize(src, ref value.axis, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref value.configurationTransform, offset);
            offset += xde_bool.deserialize(src, ref value.useMin, offset);
            offset += xde_float.deserialize(src, ref value.minValue, offset);
            offset += xde_bool.deserialize(src, ref value.useMax, offset);
            offset += xde_float.deserialize(src, ref value.maxValue, offset);
            offset += xde_bool.deserialize(src, ref value.useDamping, offset);
            offset += xde_float.deserialize(src, ref value.damping, offset);
            offset += xde_bool.deserialize(src, ref value.useDryFriction, offset);
            offset += xde_float.deserialize(src, ref value.dryFriction, offset);
            offset += xde_double.deserialize(src, ref value.initialPosition, offset);
            offset += xde_double.deserialize(src, ref value.referencePosition, offset);
            offset += xde_bool.deserialize(src, ref value.weldedAtStart, offset);
            
            // As with the hinge, initialVelocity is absent from version 0 records.
            if (subversion >= 1) offset += xde_double.deserialize(src, ref value.initialVelocity, offset);

            return offset - start;
        }

        /// <summary>
        /// No version branches: every accepted record is read as the current eight-element layout.
        /// </summary>
        private static int Deserialize(byte[] src, XdeMappedJoint value, int offset)
        {
            int start = offset;
            int size = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref size);

            int mappedType = 0;
            offset += xde_int.deserialize(src, ref mappedType, offset);
            // The int is cast straight to the enum.
            value.mappedType = (mapped_joint_type)mappedType;
            offset += xde_vector3f.deserialize(src, ref value.center, offset);
            offset += xde_vector3f.deserialize(src, ref value.axis, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref value.configurationTransform, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref value.controllingJoint, offset);
            offset += xde_float.deserialize(src, ref value.offset, offset);
            offset += xde_float.deserialize(src, ref value.scale, offset);
            offset += xde_float.deserialize(src, ref value.referencePosition, offset);

            return offset - start;
        }

        /// <summary>
        /// Reads the weldable payload. The first five fields are present in every version.
        /// </summary>
        private static int Deserialize(byte[] src, XdeWeldableJoint value, int offset, int subversion)
        {
            int start = offset;
            int size = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref size);

            offset += xde_bool.deserialize(src, ref value.automaticWelding, offset);
            offset += xde_bool.deserialize(src, ref value.weldAtStart, offset);
            offset += xde_bool.deserialize(src, ref value.useDamping, offset);
            offset += xde_double.deserialize(src, ref value.translationDamping, offset);
            offset += xde_double.deserialize(src, ref value.rotationDamping, offset);

            // The twist initial velocity is present only from version 1.
            if (subversion >= 1) offset += xde_twistd.deserialize(src, ref value.initialVelocity, offset);

            return offset - start;
        }

        /// <summary>
        /// Reads the ball payload, including the older layout that holds an extra vector.
        /// </summary>
        private static int Deserialize(byte[] src, XdeBallJoint value, int offset, int subversion)
        {
            int start = offset;
            int size = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref size);

            offset += xde_vector3f.deserialize(src, ref value.center, offset);
            // Scratch target that lets the read step past the older records' extra vector; nothing
            // on the joint is assigned from it.
            Vector3 d = Vector3.zero;
            if (subversion <= 2) offset += xde_vector3f.deserialize(src, ref d, offset); // Unused (direction, defined by angularVelocity)
            // From version 3 on, this element follows center directly, matching what Serialize
            // writes.
            offset += xde_vector3f.deserialize(src, ref value.initialVelocity, offset);
            offset += xde_double.deserialize(src, ref value.rotationDamping, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref value.configurationTransform, offset);

            return offset - start;
        }

        /// <summary>
        /// Reads the helical payload with no version branches. All sixteen fields, lead included,
        /// are expected in every accepted record.
        /// </summary>
        private static int Deserialize(byte[] src, XdeHelicalJoint value, int offset)
        {
            int start = offset;
            int size = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref size);

            offset += xde_vector3f.deserialize(src, ref value.center, offset);
            offset += xde_vector3f.deserialize(src, ref value.axis, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref value.configurationTransform, offset);
            offset += xde_bool.deserialize(src, ref value.useMin, offset);
            offset += xde_float.deserialize(src, ref value.minValue, offset);
            offset += xde_bool.deserialize(src, ref value.useMax, offset);
            offset += xde_float.deserialize(src, ref value.maxValue, offset);
            offset += xde_bool.deserialize(src, ref value.useDamping, offset);
            offset += xde_float.deserialize(src, ref value.damping, offset);
            offset += xde_bool.deserialize(src, ref value.useDryFriction, offset);
            offset += xde_float.deserialize(src, ref value.dryFriction, offset);
            offset += xde_double.deserialize(src, ref value.initialAngle, offset);
            offset += xde_double.deserialize(src, ref value.referenceAngle, offset);
            offset += xde_bool.deserialize(src, ref value.weldedAtStart, offset);
            offset += xde_double.deserialize(src, ref value.lead, offset);
            offset += xde_double.deserialize(src, ref value.initialVelocity, offset);

            return offset - start;
        }
    }
}
