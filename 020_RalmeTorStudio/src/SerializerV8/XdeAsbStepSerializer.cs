/*
 * Converts an assembly step component to and from a MessagePack-style byte buffer. Size walks the
 * same sequence of writes as Serialize, so a caller can size the buffer first; both always emit
 * the current version. The layout is an array header, the version, the concrete step type, the
 * enabled flag, the dependency count and ids, and then either a type-specific nested array or nil.
 * Create reads only the version and type so it can add the matching component to a GameObject.
 * Deserialize then fills an existing step, choosing the reader that matches the stored version.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using XdeUnity;
using RalmeTor.Assembly;
using RalmeTor.Core;

namespace RalmeTor.Studio.SerializerV8
{
    /// <summary>
    /// One serializer handles every type in stepTypes; the type-specific block is chosen at runtime
    /// from GetStepType.
    /// </summary>
    public class XdeAsbStepSerializer : ComponentSerializer<XdeAsbStep>
    {
        /// <summary>
        /// Written at the start of every step. It is a static variable rather than a const because
        /// xde_int.size takes it by ref. Raising it needs a matching DeserializeVn branch in
        /// Deserialize and acceptance in Create.
        /// </summary>
        private static int version = 2;

        /// <summary>
        /// Searched in order by GetStepType, and the first match wins. XdeAsbStep comes last, so it
        /// only matches when none of the more specific types is found.
        /// </summary>
        private List<Type> stepTypes = new List<Type>
        {
            typeof(XdeAsbEndlessPlacing),
            typeof(XdeAsbPlacing),
            typeof(XdeAsbRobotMove),
            typeof(XdeAsbRobotStep),
            typeof(XdeAsbTempo),
            typeof(XdeAsbActionStep),
            typeof(XdeAsbJointControllerStep),
            typeof(XdeAsbStep)
        };

        /// <summary>
        /// GetComponent(Type) searches the GameObject the step sits on and also matches derived
        /// types, so the result is the first listed type present on that object. The result decides
        /// both the type name that is written and the nested block that follows it.
        /// </summary>
        private Type GetStepType(XdeAsbStep value)
        {
            for (int i = 0; i < this.stepTypes.Count; i++)
            {
                if (value.GetComponent(this.stepTypes[i]) != null)
                    return this.stepTypes[i];
            }
            return null;
        }

        /// <summary>
        /// Returns the number of bytes Serialize will write for this step. Every addition here must
        /// stay in the same order and count as the writes in Serialize.
        /// </summary>
        public override int Size(XdeAsbStep step)
        {
            int size = 0;
            int nbProps = step.dependencies.Count;
            // The element count is 5 + dependencies: version, type, enabled, count, the dependency
            // ids, and the trailing sub-block. For example, a tempo step with 2 dependencies
            // declares 7 elements.
            size += xsm.serialization.msgpack.xsm_headers.headerSize3(5 + nbProps);

            size += xde_types.xde_int.size(ref XdeAsbStepSerializer.version);

            Type type = GetStepType(step);
            size += SystemTypeSerializer.Size(type);

            // Copied into a local because enabled is a property and can't be passed by ref.
            bool active = step.enabled;
            size += xde_types.xde_bool.size(ref active);

            size += xde_types.xde_int.size(ref nbProps);
            for (int i = 0; i < nbProps; i++)
            {
                size += ComponentIdSerializer.Size(step.dependencies[i]);
            }

            // XdeAsbEndlessPlacing shares the placing layout. A plain XdeAsbStep, or any type not
            // listed here, gets a single nil so the outer array still holds its declared element
            // count.
            if (type == typeof(XdeAsbPlacing) || type == typeof(XdeAsbEndlessPlacing))
                size += XdeAsbStepSerializer.Size(step as XdeAsbPlacing);
            else if (type == typeof(XdeAsbRobotMove))
                size += XdeAsbStepSerializer.Size(step as XdeAsbRobotMove);
            else if (type == typeof(XdeAsbRobotStep))
                size += XdeAsbStepSerializer.Size(step as XdeAsbRobotStep);
            else if (type == typeof(XdeAsbTempo))
                size += XdeAsbStepSerializer.Size(step as XdeAsbTempo);
            else if (type == typeof(XdeAsbActionStep))
                size += XdeAsbStepSerializer.Size(step as XdeAsbActionStep);
            else if (type == typeof(XdeAsbJointControllerStep))
                size += XdeAsbStepSerializer.Size(step as XdeAsbJointControllerStep);
            else
                size += xsm.serialization.msgpack.xmp_nil.size();


            return size;
        }

        /// <summary>
        /// Sizes the placing sub-array of 4 + keypoints + interest points elements: two flags, a
        /// count, the keypoint ids, a second count, and the interest point ids. For example, 3
        /// keypoints and 1 interest point give 8.
        /// </summary>
        private static int Size(XdeAsbPlacing step)
        {
            int size = 0;
            int nbKeypoints = step.keypoints.Count;
            int nbInterestPoints = step.interestPoints.Count;
            size += xsm.serialization.msgpack.xsm_headers.headerSize3(4 + nbKeypoints + nbInterestPoints);

            size += xde_types.xde_bool.size(ref step.unweldParts);

            size += xde_types.xde_bool.size(ref step.heldParts);

            size += xde_types.xde_int.size(ref nbKeypoints);

            for (int i = 0; i < nbKeypoints; i++)
            {
                size += ComponentIdSerializer.Size(step.keypoints[i]);
            }

            size += xde_types.xde_int.size(ref nbInterestPoints);

            for (int i = 0; i < nbInterestPoints; i++)
            {
                size += ComponentIdSerializer.Size(step.interestPoints[i]);
            }

            return size;
        }

        /// <summary>
        /// The robot mode is sized as its int value, which is the same form Serialize writes.
        /// </summary>
        private static int Size(XdeAsbRobotStep step)
        {
            int size = 0;
            size += xsm.serialization.msgpack.xsm_headers.headerSize3(2);

            size += ComponentIdSerializer.Size(step.robotCoupling);

            int mode = (int)step.robotMode;
            size += xde_types.xde_int.size(ref mode);

            return size;
        }

        /// <summary>
        /// Sizes robotCoupling, the keypoint count and each keypoint id. There is no inner version
        /// int, which matches the layout read by DeserializeV1 for robot moves.
        /// </summary>
        private static int Size(XdeAsbRobotMove step)
        {
            int size = 0;

            int nbKeypoints = step.keypoints.Count;
            size += xsm.serialization.msgpack.xsm_headers.headerSize3(2+nbKeypoints);

            size += ComponentIdSerializer.Size(step.robotCoupling);

            size += xde_types.xde_int.size(ref nbKeypoints);

            for(int i = 0; i < nbKeypoints; i++)
            {
                size += ComponentIdSerializer.Size(step.keypoints[i]);
            }

            return size;
        }

        /// <summary>
        /// A one-element array holding the tempo float.
        /// </summary>
        private static int Size(XdeAsbTempo step)
        {
            int size = 0;
            size += xsm.serialization.msgpack.xsm_headers.headerSize3(1);

            size += xde_types.xde_float.size(ref step.tempo);

            return size;
        }

        /// <summary>
        /// Element order is action type then scenario id, the same order Serialize and
        /// DeserializeV0 use.
        /// </summary>
        private static int Size(XdeAsbActionStep step)
        {
            int size = 0;
            size += xsm.serialization.msgpack.xsm_headers.headerSize3(2);

            int type = (int)step.type;
            size += xde_types.xde_int.size(ref type);
            size += ComponentIdSerializer.Size(step.scenario);

            return size;
        }

        /// <summary>
        /// Sizes three elements: the controller id, then the desired position and velocity as
        /// doubles.
        /// </summary>
        private static int Size(XdeAsbJointControllerStep step)
        {
            int size = 0;
            size += xsm.serialization.msgpack.xsm_headers.headerSize3(3);
            size += ComponentIdSerializer.Size(step.controller);
            size += xde_types.xde_double.size(ref step.desiredPosition);
            size += xde_types.xde_double.size(ref step.desiredVelocity);

            return size;
        }

        /// <summary>
        /// Writes the step into dest starting at offset and returns the number of bytes written.
        /// dest must have room for at least Size(step) bytes past offset.
        /// </summary>
        public override int Serialize(byte[] dest, XdeAsbStep step, int offset)
        {
            int init_offset = offset;

            int nbProps = step.dependencies.Count;
            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 5 + nbProps, offset);

            // Only the current version is ever written, so output is always read back through
            // DeserializeV2.
            offset += xde_types.xde_int.serialize(dest, XdeAsbStepSerializer.version, offset);

            Type type = GetStepType(step);
            offset += SystemTypeSerializer.Serialize(dest, type, offset);

            // The enabled flag is what distinguishes the version 2 layout; the V0 and V1 readers
            // do not expect it.
            bool active = step.enabled;
            offset += xde_types.xde_bool.serialize(dest, active, offset);

            offset += xde_types.xde_int.serialize(dest, nbProps, offset);
            for (int i = 0; i < nbProps; i++)
            {
                offset += ComponentIdSerializer.Serialize(dest, step.dependencies[i], offset);
            }

            // This uses the same type tests as Size. A branch added here needs the same branch in
            // Size and in every Deserialize version, or the offsets will drift.
            if (type == typeof(XdeAsbPlacing) || type == typeof(XdeAsbEndlessPlacing))
                offset += XdeAsbStepSerializer.Serialize(dest, step as XdeAsbPlacing, offset);
            else if (type == typeof(XdeAsbRobotMove))
                offset += XdeAsbStepSerializer.Serialize(dest, step as XdeAsbRobotMove, offset);
            else if (type == typeof(XdeAsbRobotStep))
                offset += XdeAsbStepSerializer.Serialize(dest, step as XdeAsbRobotStep, offset);
            else if (type == typeof(XdeAsbTempo))
                offset += XdeAsbStepSerializer.Serialize(dest, step as XdeAsbTempo, offset);
            else if (type == typeof(XdeAsbActionStep))
                offset += XdeAsbStepSerializer.Serialize(dest, step as XdeAsbActionStep, offset);
            else if (type == typeof(XdeAsbJointControllerStep))
                offset += XdeAsbStepSerializer.Serialize(dest, step as XdeAsbJointControllerStep, offset);
            else
                offset += xsm.serialization.msgpack.xmp_nil.serialize(dest, offset);


            // The callers keep a running offset, so each writer returns only the length it added.
            return offset - init_offset;
        }

        /// <summary>
        /// Field order must match DeserializeV0 for placings: unweldParts, heldParts, the keypoint
        /// count and ids, then the interest point count and ids.
        /// </summary>
        private static int Serialize(byte[] dest, XdeAsbPlacing step, int offset)
        {
            int init_offset = offset;

            int nbKeypoints = step.keypoints.Count;
            int nbInterestPoints = step.interestPoints.Count;
            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 4 + nbKeypoints + nbInterestPoints, offset);

            offset += xde_types.xde_bool.serialize(dest, step.unweldParts, offset);

            offset += xde_types.xde_bool.serialize(dest, step.heldParts, offset);

            offset += xde_types.xde_int.serialize(dest, nbKeypoints, offset);

            for (int i = 0; i < nbKeypoints; i++)
            {
                offset += ComponentIdSerializer.Serialize(dest, step.keypoints[i], offset);
            }

            offset += xde_types.xde_int.serialize(dest, nbInterestPoints, offset);

            for (int i = 0; i < nbInterestPoints; i++)
            {
                offset += ComponentIdSerializer.Serialize(dest, step.interestPoints[i], offset);
            }

            return offset - init_offset;
        }

        private static int Serialize(byte[] dest, XdeAsbRobotStep step, int offset)
        {
            int init_offset = offset;

            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 2, offset);

            offset += ComponentIdSerializer.Serialize(dest, step.robotCoupling, offset);

            // Stored as the enum's underlying int, so reordering or renumbering RobotMode changes
            // what existing data means.
            int mode = (int)step.robotMode;
            offset += xde_types.xde_int.serialize(dest, mode, offset);

            return offset - init_offset;
        }

        /// <summary>
        /// Writes robotCoupling and then the keypoint list directly. The older robot-move layout
        /// had an extra int between them, and only DeserializeV0 skips it.
        /// </summary>
        private static int Serialize(byte[] dest, XdeAsbRobotMove step, int offset)
        {
            int init_offset = offset;

            int nbKeypoints = step.keypoints.Count;
            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 2 + nbKeypoints, offset);

            offset += ComponentIdSerializer.Serialize(dest, step.robotCoupling, offset);

            offset += xde_types.xde_int.serialize(dest, nbKeypoints, offset);

            for (int i = 0; i < nbKeypoints; i++)
            {
                offset += ComponentIdSerializer.Serialize(dest, step.keypoints[i], offset);
            }
            
            return offset - init_offset;
        }

        private static int Serialize(byte[] dest, XdeAsbTempo step, int offset)
        {
            int init_offset = offset;

            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 1, offset);

            offset += xde_types.xde_float.serialize(dest, step.tempo, offset);

            return offset - init_offset;
        }

        private static int Serialize(byte[] dest, XdeAsbActionStep step, int offset)
        {
            int init_offset = offset;

            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 2, offset);

            // The action type is stored as its int value, with the same renumbering concern as the
            // robot mode.
            int type = (int)step.type;
            offset += xde_types.xde_int.serialize(dest, type, offset);
            offset += ComponentIdSerializer.Serialize(dest, step.scenario, offset);

            return offset - init_offset;
        }

        private static int Serialize(byte[] dest, XdeAsbJointControllerStep step, int offset)
        {
            int init_offset = offset;

            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 3, offset);
            offset += ComponentIdSerializer.Serialize(dest, step.controller, offset);
            offset += xde_types.xde_double.serialize(dest, step.desiredPosition, offset);
            offset += xde_types.xde_double.serialize(dest, step.desiredVelocity, offset);

            return offset - init_offset;
        }

        /// <summary>
        /// First pass over a serialized step: it makes sure a component of the stored type exists
        /// on value. It returns only the bytes of the header, version and type, not the whole step;
        /// Deserialize reads the full record later.
        /// </summary>
        public override int Create(byte[] src, GameObject value, int offset)
        {
            int init_offset = offset;
            int array_size = 0;
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, out array_size);

            int version = 0;
            offset += xde_types.xde_int.deserialize(src, out version, offset);
            // All three versions place the type directly after the version, so a single reader
            // covers them. Any other version only logs an error, and no type is read.
            if (version == 0 || version == 1 || version == 2)
                offset += XdeAsbStepSerializer.CreateV0(src, value, offset);
            else
                Debug.LogError("Deserialize XdeAsbStep : version " + version + " not supported");

            return offset - init_offset;
        }

        /// <summary>
        /// Reads the stored System.Type and adds that component to the GameObject.
        /// </summary>
        private static int CreateV0(byte[] src, GameObject value, int offset)
        {
            int init_offset = offset;

            Type type = null;
            offset += SystemTypeSerializer.Deserialize(src, ref type, offset);

            // Adding only when absent means running Create again on the same object does not
            // create a duplicate component of that type.
            if (value.GetComponent(type) == null)
            {
                value.AddComponent(type);
            }

            return offset - init_offset;
        }

        /// <summary>
        /// Fills an existing step from src and returns the bytes consumed. Unknown versions log an
        /// error and consume only the header and version.
        /// </summary>
        public override int Deserialize(byte[] src, XdeAsbStep value, int offset)
        {
            int init_offset = offset;
            int array_size = 0;
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, out array_size);

            int version = 0;
            offset += xde_types.xde_int.deserialize(src, out version, offset);
            if (version == 0)
                offset += DeserializeV0(src, value, offset);
            else if (version == 1)
                offset += DeserializeV1(src, value, offset);
            else if (version == 2)
                offset += DeserializeV2(src, value, offset);
            else
                Debug.LogError("Deserialize XdeAsbStep : version " + version + " not supported");

            return offset - init_offset;
        }

        /// <summary>
        /// Version 0 layout: type, dependency ids, a second id list that is read and dropped, and
        /// then the sub-block. There is no enabled flag, so value.enabled keeps whatever it already
        /// had.
        /// </summary>
        private static int DeserializeV0(byte[] src, XdeAsbStep value, int offset)
        {
            int init_offset = offset;

            Type type = null;
            offset += SystemTypeSerializer.Deserialize(src, ref type, offset);

            int nbProps = 0;
            offset += xde_types.xde_int.deserialize(src, out nbProps, offset);

            for (int i = 0; i < nbProps; i++)
            {
                XdeAsbStep tmp = null;
                offset += ComponentIdSerializer.Deserialize(src, ref tmp, offset, null);
                // Dependencies are appended to the existing list, so anything already there stays
                // ahead of the loaded entries.
                value.dependencies.Add(tmp);
            }

            // nbProps is reused for this second count. Its ids are read only to advance the offset
            // and are not stored anywhere.
            offset += xde_types.xde_int.deserialize(src, out nbProps, offset);
            for (int i = 0; i < nbProps; i++)
            {
                XdeAsbStep tmp = null;
                offset += ComponentIdSerializer.Deserialize(src, ref tmp, offset, null);
            }


            // Every subtype uses its V0 reader here, including the robot-move reader that skips
            // the extra inner int.
            if (type == typeof(XdeAsbPlacing) || type == typeof(XdeAsbEndlessPlacing))
                offset += XdeAsbStepSerializer.DeserializeV0(src, value as XdeAsbPlacing, offset);
            else if (type == typeof(XdeAsbRobotMove))
                offset += XdeAsbStepSerializer.DeserializeV0(src, value as XdeAsbRobotMove, offset);
            else if (type == typeof(XdeAsbRobotStep))
                offset += XdeAsbStepSerializer.DeserializeV0(src, value as XdeAsbRobotStep, offset);
            else if (type == typeof(XdeAsbTempo))
                offset += XdeAsbStepSerializer.DeserializeV0(src, value as XdeAsbTempo, offset);
            else if (type == typeof(XdeAsbActionStep))
                offset += XdeAsbStepSerializer.DeserializeV0(src, value as XdeAsbActionStep, offset);
            else if (type == typeof(XdeAsbJointControllerStep))
                offset += XdeAsbStepSerializer.DeserializeV0(src, value as XdeAsbJointControllerStep, offset);
            else
                offset += xsm.serialization.msgpack.xmp_nil.deserialize(src, offset);

            // Replaced with a fresh instance after loading, so the loaded step starts with an
            // empty StepEvent.
            value.updateEvent = new XdeAsbStep.StepEvent();

            return offset - init_offset;
        }

        /// <summary>
        /// Version 1 drops the second id list. Robot moves switch to DeserializeV1, which has no
        /// inner version int.
        /// </summary>
        private static int DeserializeV1(byte[] src, XdeAsbStep value, int offset)
        {
            int init_offset = offset;

            Type type = null;
            offset += SystemTypeSerializer.Deserialize(src, ref type, offset);

            int nbProps = 0;
            offset += xde_types.xde_int.deserialize(src, out nbProps, offset);

            for (int i = 0; i < nbProps; i++)
            {
                XdeAsbStep tmp = null;
                offset += ComponentIdSerializer.Deserialize(src, ref tmp, offset, null);
                value.dependencies.Add(tmp);
            }

            if (type == typeof(XdeAsbPlacing) || type == typeof(XdeAsbEndlessPlacing))
                offset += XdeAsbStepSerializer.DeserializeV0(src, value as XdeAsbPlacing, offset);
            else if (type == typeof(XdeAsbRobotMove))
                offset += XdeAsbStepSerializer.DeserializeV1(src, value as XdeAsbRobotMove, offset);
            else if (type == typeof(XdeAsbRobotStep))
                offset += XdeAsbStepSerializer.DeserializeV0(src, value as XdeAsbRobotStep, offset);
            else if (type == typeof(XdeAsbTempo))
                offset += XdeAsbStepSerializer.DeserializeV0(src, value as XdeAsbTempo, offset);
            else if (type == typeof(XdeAsbActionStep))
                offset += XdeAsbStepSerializer.DeserializeV0(src, value as XdeAsbActionStep, offset);
            else if (type == typeof(XdeAsbJointControllerStep))
                offset += XdeAsbStepSerializer.DeserializeV0(src, value as XdeAsbJointControllerStep, offset);
            else
                offset += xsm.serialization.msgpack.xmp_nil.deserialize(src, offset);

            value.updateEvent = new XdeAsbStep.StepEvent();

            return offset - init_offset;
        }

        /// <summary>
        /// Version 2 matches what Serialize writes today: the same as version 1 plus the enabled
        /// flag after the type.
        /// </summary>
        private static int DeserializeV2(byte[] src, XdeAsbStep value, int offset)
        {
            int init_offset = offset;

            Type type = null;
            offset += SystemTypeSerializer.Deserialize(src, ref type, offset);

            bool active = true;
            // A Behaviour's enabled is a property, so the value is read into a local and then
            // assigned.
            offset += xde_types.xde_bool.deserialize(src, out active, offset);
            value.enabled = active;

            int nbProps = 0;
            offset += xde_types.xde_int.deserialize(src, out nbProps, offset);

            for (int i = 0; i < nbProps; i++)
            {
                XdeAsbStep tmp = null;
                offset += ComponentIdSerializer.Deserialize(src, ref tmp, offset, null);
                value.dependencies.Add(tmp);
            }

            if (type == typeof(XdeAsbPlacing) || type == typeof(XdeAsbEndlessPlacing))
                offset += XdeAsbStepSerializer.DeserializeV0(src, value as XdeAsbPlacing, offset);
            else if (type == typeof(XdeAsbRobotMove))
                offset += XdeAsbStepSerializer.DeserializeV1(src, value as XdeAsbRobotMove, offset);
            else if (type == typeof(XdeAsbRobotStep))
                offset += XdeAsbStepSerializer.DeserializeV0(src, value as XdeAsbRobotStep, offset);
            else if (type == typeof(XdeAsbTempo))
                offset += XdeAsbStepSerializer.DeserializeV0(src, value as XdeAsbTempo, offset);
            else if (type == typeof(XdeAsbActionStep))
                offset += XdeAsbStepSerializer.DeserializeV0(src, value as XdeAsbActionStep, offset);
            else if (type == typeof(XdeAsbJointControllerStep))
                offset += XdeAsbStepSerializer.DeserializeV0(src, value as XdeAsbJointControllerStep, offset);
            else
                offset += xsm.serialization.msgpack.xmp_nil.deserialize(src, offset);

            value.updateEvent = new XdeAsbStep.StepEvent();

            return offset - init_offset;
        }



        /// <summary>
        /// The array header count is read but not checked; the fields are read in the fixed order
        /// that Serialize writes. Keypoints and interest points are appended to the existing lists.
        /// </summary>
        private static int DeserializeV0(byte[] src, XdeAsbPlacing placing, int offset)
        {
            int init_offset = offset;

            int array_size = 0;
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, out array_size);

            offset += xde_types.xde_bool.deserialize(src, out placing.unweldParts, offset);

            offset += xde_types.xde_bool.deserialize(src, out placing.heldParts, offset);

            int nbKeypoints = 0;
            offset += xde_types.xde_int.deserialize(src, out nbKeypoints, offset);

            for (int i = 0; i < nbKeypoints; i++)
            {
                XdeAsbKeypoint keyptr = null;
                offset += ComponentIdSerializer.Deserialize(src, ref keyptr, offset, null);
                placing.keypoints.Add(keyptr);
            }

            int nbInterestPoints = 0;
            offset += xde_types.xde_int.deserialize(src, out nbInterestPoints, offset);

            for (int i = 0; i < nbInterestPoints; i++)
            {
                XdeAsbInterestPoint pt = null;
                offset += ComponentIdSerializer.Deserialize(src, ref pt, offset, null);
                placing.interestPoints.Add(pt);
            }

            return offset - init_offset;
        }

        /// <summary>
        /// Reads the coupling id and then the mode int, casting it back to RobotMode without a
        /// range check.
        /// </summary>
        private static int DeserializeV0(byte[] src, XdeAsbRobotStep step, int offset)
        {
            int init_offset = offset;

            int array_size = 0;
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, out array_size);

            offset += ComponentIdSerializer.Deserialize(src, ref step.robotCoupling, offset, null);

            int mode = 0;
            offset += xde_types.xde_int.deserialize(src, out mode, offset);
            step.robotMode = (XdeAsbRobotStep.RobotMode)mode;

            return offset - init_offset;
        }

        /// <summary>
        /// Older robot-move layout, with an int between robotCoupling and the keypoint count.
        /// </summary>
        private static int DeserializeV0(byte[] src, XdeAsbRobotMove step, int offset)
        {
            int init_offset = offset;
            int array_size = 0;
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, out array_size);

            offset += ComponentIdSerializer.Deserialize(src, ref step.robotCoupling, offset, null);

            int version = 0;
            // This inner int is read only to step past it; its value is not used.
            offset += xde_types.xde_int.deserialize(src, out version, offset);
            
            int nbKeyframes = 0;
            offset += xde_types.xde_int.deserialize(src, out nbKeyframes, offset);

            // Unlike the placing reader, this replaces the keypoint list, so earlier entries are
            // discarded rather than kept.
            step.keypoints = new List<XdeAsbRobotKeypoint>();
            for (int i = 0; i < nbKeyframes; i++)
            {
                XdeAsbRobotKeypoint newKeyframe = null;
                offset += ComponentIdSerializer.Deserialize(src, ref newKeyframe, offset, null); // no parent because is deserialized by robot.
                step.keypoints.Add(newKeyframe);
            }
            
            return offset - init_offset;
        }

        /// <summary>
        /// Same as DeserializeV0 for robot moves but without the inner int, matching the layout
        /// Serialize currently writes.
        /// </summary>
        private static int DeserializeV1(byte[] src, XdeAsbRobotMove step, int offset)
        {
            int init_offset = offset;
            int array_size = 0;
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, out array_size);

            offset += ComponentIdSerializer.Deserialize(src, ref step.robotCoupling, offset, null);
            
            int nbKeyframes = 0;
            offset += xde_types.xde_int.deserialize(src, out nbKeyframes, offset);

            step.keypoints = new List<XdeAsbRobotKeypoint>();
            for (int i = 0; i < nbKeyframes; i++)
            {
                XdeAsbRobotKeypoint newKeyframe = null;
                offset += ComponentIdSerializer.Deserialize(src, ref newKeyframe, offset, null);
                step.keypoints.Add(newKeyframe);
            }

            return offset - init_offset;
        }

        /// <summary>
        /// Reads the one-element array and stores the float directly into tempo.
        /// </summary>
        private static int DeserializeV0(byte[] src, XdeAsbTempo step, int offset)
        {
            int init_offset = offset;

            int array_size = 0;
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, out array_size);

            offset += xde_types.xde_float.deserialize(src, out step.tempo, offset);

            return offset - init_offset;
        }

        /// <summary>
        /// The action type comes before the scenario id. A stored int outside the enum's defined
        /// members is still cast without a check.
        /// </summary>
        private static int DeserializeV0(byte[] src, XdeAsbActionStep step, int offset)
        {
            int init_offset = offset;

            int array_size = 0;
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, out array_size);

            int type = 0;
            offset += xde_types.xde_int.deserialize(src, out type, offset);
            step.type = (XdeAsbActionStep.XdeAsbActionType)type;

            offset += ComponentIdSerializer.Deserialize(src, ref step.scenario, offset, null);

            return offset - init_offset;
        }

        /// <summary>
        /// Reads the controller id and then the two doubles, in the order Serialize writes them.
        /// </summary>
        private static int DeserializeV0(byte[] src, XdeAsbJointControllerStep step, int offset)
        {
            int init_offset = offset;

            int array_size = 0;
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, out array_size);

            offset += ComponentIdSerializer.Deserialize(src, ref step.controller, offset, null);
            offset += xde_types.xde_double.deserialize(src, out step.desiredPosition, offset);
            offset += xde_types.xde_double.deserialize(src, out step.desiredVelocity, offset);

            return offset - init_offset;
        }



    }
}
