/*
 * Converts a set of simulation components to and from a flat byte array: a joint PD controller,
 * unit and mapped joint monitors, additional collision rules, a Cartesian PD coupling, a web
 * service getter and a web-service-to-joint controller. Every serializer follows one pattern: Size
 * sums the byte counts of the fields, Serialize writes the same fields in the same order at an
 * offset and returns the bytes written, and Deserialize reads a leading version int and passes the
 * rest to a per-version reader. References to other scene objects are saved as GameObject instance
 * ids and, on load, looked up in SceneSerializer.oldUidToNewGO, so the referenced objects must
 * already be in that map. Size, Serialize and the readers must list identical fields in identical
 * order, or every later field is read from the wrong bytes.
 */
using System.Globalization;
using UnityEngine;
using xde_types; using core = xde_types.core;
using RalmeTor.Core;
using RalmeTor.Core.Collision;
using RalmeTor.Core.Monitoring;
using System;
using RalmeTor.Studio.SerializerV8;
using System.Linq;

namespace RalmeTor.Studio.SerializerV7
{
    #region EXTENSIONS BASELINE 6 - 2021/03

    /// <summary>
    /// Layout after the version tag: target joint id, mode as int, five doubles (desired position,
    /// desired velocity, proportional gain, derived gain, initial desired position) and the
    /// enableOnStart bool.
    /// </summary>
    public class XdeUnitJointPDControllerSerializer : ComponentSerializer<XdeUnitJointPDController>
    {
        /// <summary>
        /// Written as the first field of every record; Deserialize accepts only 0, so raising it
        /// needs a matching branch there.
        /// </summary>
        static int version = 0;

        /// <summary>
        /// Builds the same id and int mode locals that Serialize writes, because the xde_* size
        /// helpers take their argument by ref and cannot be given an expression; the double and
        /// bool fields are passed by ref directly.
        /// </summary>
        public override int Size(XdeUnitJointPDController jpdc)
        {
            int res = 0;
            res += xde_int.size(ref version); 
            // A missing targetJoint is written as the placeholder
            // id -1.
            int id = (jpdc.targetJoint != null ? jpdc.targetJoint.gameObject.GetInstanceID() : -1);
            res += xde_int.size(ref id);
            int mode = (int)jpdc.mode;
            res += xde_int.size(ref mode);
            res += xde_double.size(ref jpdc.desiredPosition);
            res += xde_double.size(ref jpdc.desiredVelocity);
            res += xde_double.size(ref jpdc.proportionalGain);
            res += xde_double.size(ref jpdc.derivedGain);
            res += xde_double.size(ref jpdc.initialDesiredPosition);
            res += xde_bool.size(ref jpdc.enableOnStart);
            return res;
        }

        /// <summary>
        /// Each xde_*.serialize call returns the bytes it wrote, which advances offset; dest must
        /// have room for Size(jpdc) bytes starting at offset.
        /// </summary>
        public override int Serialize(byte[] dest, XdeUnitJointPDController jpdc, int offset)
        {
            int initial_offset = offset;
            offset += xde_int.serialize(dest, version, offset);
            // Uses the same -1 placeholder as Size, so a component with no target joint still
            // produces a complete record.
            offset += xde_int.serialize(dest, (jpdc.targetJoint != null ? jpdc.targetJoint.gameObject.GetInstanceID() : -1), offset);
            offset += xde_int.serialize(dest, (int)jpdc.mode, offset);
            offset += xde_double.serialize(dest, jpdc.desiredPosition, offset);
            offset += xde_double.serialize(dest, jpdc.desiredVelocity, offset);
            offset += xde_double.serialize(dest, jpdc.proportionalGain, offset);
            offset += xde_double.serialize(dest, jpdc.derivedGain, offset);
            offset += xde_double.serialize(dest, jpdc.initialDesiredPosition, offset);
            offset += xde_bool.serialize(dest, jpdc.enableOnStart, offset);
            // Returns the byte count written, e.g. starting at offset 100 and ending at 140 gives
            // 40, which the caller adds to its own offset.
            return offset - initial_offset;
        }

        // Assuming all GameObjects exist already in the scene
        public override int Deserialize(byte[] src, XdeUnitJointPDController jpdc, int offset)
        {
            // Returns the bytes read including the version tag; for an unsupported version only
            // the tag is counted, so the caller's offset moves past the tag alone.
            int initial_offset = offset;
            int tmp_version = 0;
            offset += xde_int.deserialize(src, ref tmp_version, offset);
            if (tmp_version == 0)
                offset += DeserializeV0(src, jpdc, offset);
            else
                Debug.LogError("Cannot deserialize XdeUnitJointPDController : version "+ tmp_version.ToString(CultureInfo.InvariantCulture)+ " not supported");
            
            return offset - initial_offset;
        }

        /// <summary>
        /// Reads fields in the order Serialize wrote them after the version tag.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeUnitJointPDController jpdc, int offset)
        {
            int initial_offset = offset;
            int tmp_id = 0;
            // A stored id of -1 (no target at save time) or any id missing from the map takes the
            // else branch, leaving targetJoint as it was and logging the component name.
            offset += xde_int.deserialize(src, ref tmp_id, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(tmp_id))
                jpdc.targetJoint = SceneSerializer.oldUidToNewGO[tmp_id].GetComponent<XdeUnitJoint>();
            else
                Debug.Log("There was a missing target reference when deserializing XdeUnitJointPDCoupling " + jpdc.name);
            int tmp_mode = 0;
            offset += xde_int.deserialize(src, ref tmp_mode, offset);
            // The int is cast straight back to core.coupling_mode with no range check, so the enum
            // values must keep their numbering between save and load.
            jpdc.mode = (core.coupling_mode)tmp_mode;
            offset += xde_double.deserialize(src, ref jpdc.desiredPosition, offset);
            offset += xde_double.deserialize(src, ref jpdc.desiredVelocity, offset);
            offset += xde_double.deserialize(src, ref jpdc.proportionalGain, offset);
            offset += xde_double.deserialize(src, ref jpdc.derivedGain, offset);
            offset += xde_double.deserialize(src, ref jpdc.initialDesiredPosition, offset);
            // enableOnStart is the last field; any field added later must be appended here and in
            // Size and Serialize together.
            offset += xde_bool.deserialize(src, ref jpdc.enableOnStart, offset);

            return offset - initial_offset;
        }
    }



    /// <summary>
    /// Writes a version tag, the target joint's GameObject id and a placeholder bool. targetJoint must
    /// not be null when saving.
    /// </summary>
    public class XdeUnitJointMonitorSerializer : ComponentSerializer<XdeUnitJointMonitor>
    {
        static int version = 0;

        /// <summary>
        /// Three fields: version, target id and a bool that is always false, matching what
        /// Serialize writes.
        /// </summary>
        public override int Size(XdeUnitJointMonitor joint_monitor)
        {
            int res = 0;
            res += xde_int.size(ref version);
            int id = joint_monitor.targetJoint.gameObject.GetInstanceID();
            res += xde_int.size(ref id);
            // The bool is a constant false kept only so the length covers the slot Serialize
            // writes and DeserializeV0 skips.
            bool isPlane = false;
            res += xde_bool.size(ref isPlane);
            return res;
        }

        public override int Serialize(byte[] dest, XdeUnitJointMonitor joint_monitor, int offset)
        {
            int initial_offset = offset;
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_int.serialize(dest, joint_monitor.targetJoint.gameObject.GetInstanceID(), offset);
            // Writes the fixed false into the slot that DeserializeV0 reads and discards.
            offset += xde_bool.serialize(dest, false, offset);
            return offset - initial_offset;
        }

        // Assuming all GameObjects exist already in the scene
        public override int Deserialize(byte[] src, XdeUnitJointMonitor joint_monitor, int offset)
        {
            // For any version other than 0 only the version tag is reported as consumed.
            int initial_offset = offset;
            int tmp_version = 0;
            offset += xde_int.deserialize(src, ref tmp_version, offset);
            if (tmp_version == 0)
                offset += DeserializeV0(src, joint_monitor, offset);
            else
                Debug.LogError("Cannot deserialize XdeUnitJointMonitor : version " + tmp_version.ToString(CultureInfo.InvariantCulture) + " not supported");

            return offset - initial_offset;
        }

        /// <summary>
        /// After resolving the target id, the trailing bool must still be read so the returned byte
        /// count covers the whole record.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeUnitJointMonitor joint_monitor, int offset)
        {
            int initial_offset = offset;
            int tmp_id = 0;
            offset += xde_int.deserialize(src, ref tmp_id, offset);
            // Ids absent from the map leave targetJoint unchanged; a mapped GameObject without an
            // XdeUnitJoint sets it to null.
            if (SceneSerializer.oldUidToNewGO.ContainsKey(tmp_id))
                joint_monitor.targetJoint = SceneSerializer.oldUidToNewGO[tmp_id].GetComponent<XdeUnitJoint>();
            else
                Debug.Log("There was a missing target reference when deserializing XdeUnitJointMonitor " + joint_monitor.name);
            bool tmp_isPlane = false;
            offset += xde_bool.deserialize(src, ref tmp_isPlane, offset); // <-- NO LONGER NEEDED, OLD SERIALIZATION
            return offset - initial_offset;
        }
    }


    /// <summary>
    /// Same three-field layout as the unit joint monitor serializer (version, target id, constant
    /// false bool); on load the id resolves to an XdeMappedJoint instead.
    /// </summary>
    public class XdeMappedJointMonitorSerializer : ComponentSerializer<XdeMappedJointMonitor>
    {
        static int version = 0;

        public override int Size(XdeMappedJointMonitor mapped_monitor)
        {
            int res = 0;
            res += xde_int.size(ref version);
            // The monitor must have a targetJoint, since it is dereferenced directly here and in
            // Serialize.
            int id = mapped_monitor.targetJoint.gameObject.GetInstanceID();
            res += xde_int.size(ref id);
            bool isPlane = false;
            res += xde_bool.size(ref isPlane);
            return res;
        }

        public override int Serialize(byte[] dest, XdeMappedJointMonitor mapped_monitor, int offset)
        {
            int initial_offset = offset;
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_int.serialize(dest, mapped_monitor.targetJoint.gameObject.GetInstanceID(), offset);
            // Placeholder bool, always false, read back and discarded by DeserializeV0.
            offset += xde_bool.serialize(dest, false, offset);
            return offset - initial_offset;
        }

        // Assuming all GameObjects exist already in the scene
        public override int Deserialize(byte[] src, XdeMappedJointMonitor mapped_monitor, int offset)
        {
            int initial_offset = offset;
            int tmp_version = 0;
            offset += xde_int.deserialize(src, ref tmp_version, offset);
            if (tmp_version == 0)
                offset += DeserializeV0(src, mapped_monitor, offset);
            else
                Debug.LogError("Cannot deserialize XdeMappedJointMonitor : version " + tmp_version.ToString(CultureInfo.InvariantCulture) + " not supported");

            return offset - initial_offset;
        }

        static int DeserializeV0(byte[] src, XdeMappedJointMonitor mapped_monitor, int offset)
        {
            int initial_offset = offset;
            int tmp_id = 0;
            offset += xde_int.deserialize(src, ref tmp_id, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(tmp_id))
                mapped_monitor.targetJoint = SceneSerializer.oldUidToNewGO[tmp_id].GetComponent<XdeMappedJoint>();
            else
                Debug.Log("There was a missing target reference when deserializing XdeMappedJointMonitor " + mapped_monitor.name);
            bool tmp_isPlane = false;
            offset += xde_bool.deserialize(src, ref tmp_isPlane, offset); // <-- NO LONGER NEEDED, OLD SERIALIZATION
            return offset - initial_offset;
        }
    }


    /// <summary>
    /// Saves only the first rule of the component as a square table: version, group count N, N
    /// group names, then N×N entries of (collision mode int, bool). For 3 groups that is 3 names
    /// followed by 9 entries, taken row by row over ni and then column nj.
    /// </summary>
    public class XdeAdditionalRulesSerializer : ComponentSerializer<XdeAdditionalRules>
    {
        static int version = 0;

        public override int Size(XdeAdditionalRules ruleSet)
        {
            int res = 0;
            res += xde_int.size(ref version);
            // rules[0] must exist; with zero groups only the version and a count of 0 are written.
            int nbGroups = ruleSet.rules[0].groups.Count;
            res += xde_int.size(ref nbGroups);
            for (int j = 0; j < nbGroups; ++j)
            {
                string groupName = ruleSet.rules[0].groups[j].name;
                res += xde_string.size(ref groupName);
            }
            for (int ni = 0; ni < nbGroups; ++ni)
            {
                for (int nj = 0; nj < nbGroups; ++nj)
                {
                    // GetInfo(ni, nj) supplies the mode for each ordered pair, including ni == nj
                    // and both (a,b) and (b,a).
                    int modei = (int)ruleSet.rules[0].GetInfo(ni, nj).mode;
                    res += xde_int.size(ref modei);
                    // The bool written per entry is always true; the local exists only so it can
                    // be passed by ref.
                    bool selfModei = true;
                    res += xde_bool.size(ref selfModei);
                }
            }
            return res;
        }

        public override int Serialize(byte[] dest, XdeAdditionalRules ruleSet, int offset)
        {
            int initial_offset = offset;
            offset += xde_int.serialize(dest, version, offset);
            // Group names and entries come from rules[0] only; any further rules in the list are
            // not saved.
            int nbGroups = ruleSet.rules[0].groups.Count;
            offset += xde_int.serialize(dest, nbGroups, offset);
            for (int j = 0; j < nbGroups; ++j)
            {
                offset += xde_string.serialize(dest, ruleSet.rules[0].groups[j].name, offset);
            }
            for (int ni = 0; ni < nbGroups; ++ni)
            {
                for (int nj = 0; nj < nbGroups; ++nj)
                {
                    CGInfo currInfo = ruleSet.rules[0].GetInfo(ni, nj);
                    offset += xde_int.serialize(dest, (int)currInfo.mode, offset);
                    bool selfModei = true;
                    offset += xde_bool.serialize(dest, selfModei, offset);
                }
            }
            return offset - initial_offset;
        }

        /// <summary>
        /// Prepares the component for DeserializeV0: after base.Create it replaces the rule list
        /// with one fresh XdeCollisionRule whose groups and infos are empty, giving the reader a
        /// rules[0] to fill.
        /// </summary>
        override public int Create(byte[] src, GameObject value, int offset)
        {
            base.Create(src, value, offset);
            XdeAdditionalRules ruleSet = value.GetComponent<XdeAdditionalRules>();
            ruleSet.rules.Clear();
            XdeCollisionRule rule = ScriptableObject.CreateInstance<XdeCollisionRule>();
            // The new rule is named after the component with " rule" appended.
            rule.name = ruleSet.name + " rule";
            ruleSet.rules.Add(rule);
            rule.groups.Clear();
            rule.infos.Clear();

            // Returns 0 because no bytes are read here; the value returned by base.Create is not
            // used.
            return 0;
        }

        public override int Deserialize(byte[] src, XdeAdditionalRules ruleSet, int offset)
        {
            int initial_offset = offset;
            int tmp_version = 0;
            offset += xde_int.deserialize(src, ref tmp_version, offset);
            if (tmp_version == 0)
                offset += DeserializeV0(src, ruleSet, offset);
            else
                Debug.LogError("Cannot deserialize XdeAdditionalRules : version " + tmp_version.ToString(CultureInfo.InvariantCulture) + " not supported");

            return offset - initial_offset;
        }

        /// <summary>
        /// Reads the group names, then the N×N entries, into rules[0], then calls CleanUp(false)
        /// and, only while the application is playing, IntegrateToRuleSet.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeAdditionalRules ruleSet, int offset)
        {
            int initial_offset = offset;
            int nbGroups = 0;
            offset += xde_int.deserialize(src, ref nbGroups, offset);
            for (int j = 0; j < nbGroups; ++j)
            {
                string groupName = "";
                offset += xde_string.deserialize(src, ref groupName, offset);

                // Existing groups are reused by index and renamed, and only groups beyond the
                // current count are created; groups past nbGroups are left in place. After Create
                // the list is empty, so every group is new.
                if (j < ruleSet.rules[0].groups.Count)
                {
                    ruleSet.rules[0].groups[j].name = groupName;
                }
                else
                {
                    var newGroup = ScriptableObject.CreateInstance<XdeCollisionGroup>();
                    newGroup.name = groupName;
                    ruleSet.rules[0].groups.Add(newGroup);
                }
            }
            // groups[ni] and groups[nj] exist because the loop above ensured at least nbGroups
            // groups.
            for (int ni = 0; ni < nbGroups; ++ni)
            {
                for (int nj = 0; nj < nbGroups; ++nj)
                {
                    int modei = 0;
                    // The per-entry bool is read to keep the offset aligned but is not stored.
                    bool selfModei = false;
                    offset += xde_int.deserialize(src, ref modei, offset);
                    offset += xde_bool.deserialize(src, ref selfModei, offset);

                    CGInfo info = new CGInfo();
                    info.mode = (core.collision_mode)modei;
                    info.groupA = ruleSet.rules[0].groups[ni];
                    info.groupB = ruleSet.rules[0].groups[nj];

                    // Entries are appended, not merged, so any infos already on rules[0] stay;
                    // after Create the list starts empty and ends with N×N entries.
                    ruleSet.rules[0].infos.Add(info);
                }
            }
            ruleSet.rules[0].CleanUp(false);
            // In edit mode the rule is filled but not integrated; IntegrateToRuleSet is called
            // only during play.
            if (Application.isPlaying)
                ruleSet.IntegrateToRuleSet();
            return offset - initial_offset;
        }
    }

    /// <summary>
    /// Layout after the version: four reference ids (target rigid body, H_ref, H_ic_0_t0,
    /// H_jc_0_t0), six doubles, the saturation flag, two threshold doubles, enableOnStart, and a
    /// client id string. Each missing reference is written as -1.
    /// </summary>
    public class XdeCartesianPDCouplingSerializer : ComponentSerializer<XdeCartesianPDcoupling>
    {
        static int version = 0;

        public override int Size(XdeCartesianPDcoupling cpdc)
        {
            int res = 0;
            res += xde_int.size(ref version);
            int id_targetRigidBody = (cpdc.targetRigidBody != null) ? cpdc.targetRigidBody.gameObject.GetInstanceID() : -1;
            int id_H_ref = (cpdc.H_ref != null) ? cpdc.H_ref.gameObject.GetInstanceID() : -1;
            int id_H_ic_0_t0 = (cpdc.H_ic_0_t0 != null) ? cpdc.H_ic_0_t0.gameObject.GetInstanceID() : -1;
            int id_H_jc_0_t0 = (cpdc.H_jc_0_t0 != null) ? cpdc.H_jc_0_t0.gameObject.GetInstanceID() : -1;
            res += xde_int.size(ref id_targetRigidBody);
            res += xde_int.size(ref id_H_ref);
            res += xde_int.size(ref id_H_ic_0_t0);
            res += xde_int.size(ref id_H_jc_0_t0);
            res += xde_double.size(ref cpdc.kr);
            res += xde_double.size(ref cpdc.kt);
            res += xde_double.size(ref cpdc.br);
            res += xde_double.size(ref cpdc.bt);
            res += xde_double.size(ref cpdc.maxLinearVelocity);
            res += xde_double.size(ref cpdc.maxAngularVelocity);
            res += xde_bool.size(ref cpdc.saturationEnabled);
            res += xde_double.size(ref cpdc.linearSaturationThreshold);
            res += xde_double.size(ref cpdc.angularSaturationThreshold);
            res += xde_bool.size(ref cpdc.enableOnStart);
            // Counts the empty client id string Serialize writes, so the two agree only while both
            // use "".
            string client_id = "";
            res += xde_string.size(ref client_id);
            return res;
        }

        public override int Serialize(byte[] dest, XdeCartesianPDcoupling cpdc, int offset)
        {
            int initial_offset = offset;
            offset += xde_int.serialize(dest, version, offset);
            // Ids are computed in the same order and with the same -1 placeholder as Size.
            int id_targetRigidBody = (cpdc.targetRigidBody != null) ? cpdc.targetRigidBody.gameObject.GetInstanceID() : -1;
            int id_H_ref = (cpdc.H_ref != null) ? cpdc.H_ref.gameObject.GetInstanceID() : -1;
            int id_H_ic_0_t0 = (cpdc.H_ic_0_t0 != null) ? cpdc.H_ic_0_t0.gameObject.GetInstanceID() : -1;
            int id_H_jc_0_t0 = (cpdc.H_jc_0_t0 != null) ? cpdc.H_jc_0_t0.gameObject.GetInstanceID() : -1;
            offset += xde_int.serialize(dest, id_targetRigidBody, offset);
            offset += xde_int.serialize(dest, id_H_ref, offset);
            offset += xde_int.serialize(dest, id_H_ic_0_t0, offset);
            offset += xde_int.serialize(dest, id_H_jc_0_t0, offset);
            offset += xde_double.serialize(dest, cpdc.kr, offset);
            offset += xde_double.serialize(dest, cpdc.kt, offset);
            offset += xde_double.serialize(dest, cpdc.br, offset);
            offset += xde_double.serialize(dest, cpdc.bt, offset);
            offset += xde_double.serialize(dest, cpdc.maxLinearVelocity, offset);
            offset += xde_double.serialize(dest, cpdc.maxAngularVelocity, offset);
            offset += xde_bool.serialize(dest, cpdc.saturationEnabled, offset);
            offset += xde_double.serialize(dest, cpdc.linearSaturationThreshold, offset);
            offset += xde_double.serialize(dest, cpdc.angularSaturationThreshold, offset);
            offset += xde_bool.serialize(dest, cpdc.enableOnStart, offset);

            string client_id = ""; //Dummy, only kept for conventions sake
            offset += xde_string.serialize(dest, client_id, offset);
            return offset - initial_offset;
        }

        // Assuming all GameObjects exist already in the scene
        public override int Deserialize(byte[] src, XdeCartesianPDcoupling cpdc, int offset)
        {
            int initial_offset = offset;
            int tmp_version = 0;
            offset += xde_int.deserialize(src, ref tmp_version, offset);
            if (tmp_version == 0)
                offset += DeserializeV0(src, cpdc, offset);
            else
                Debug.LogError("Cannot deserialize XdeCartesianPDcoupling : version " + tmp_version.ToString(CultureInfo.InvariantCulture) + " not supported");

            return offset - initial_offset;
        }

        /// <summary>
        /// All four ids are read before any lookup, so the offset does not depend on which
        /// references resolve.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeCartesianPDcoupling cpdc, int offset)
        {
            int initial_offset = offset;
            int tmp_id_targetRigidBody = 0;
            int tmp_id_H_ref = 0;
            int tmp_id_H_ic_0_t0 = 0;
            int tmp_id_H_jc_0_t0 = 0;
            offset += xde_int.deserialize(src, ref tmp_id_targetRigidBody, offset);
            offset += xde_int.deserialize(src, ref tmp_id_H_ref, offset);
            offset += xde_int.deserialize(src, ref tmp_id_H_ic_0_t0, offset);
            offset += xde_int.deserialize(src, ref tmp_id_H_jc_0_t0, offset);
            // Each reference is resolved separately; an id of -1 or one missing from the map
            // leaves that field unchanged and logs which reference was missing.
            if (SceneSerializer.oldUidToNewGO.ContainsKey(tmp_id_targetRigidBody))
                cpdc.targetRigidBody = SceneSerializer.oldUidToNewGO[tmp_id_targetRigidBody].GetComponent<XdeRigidBody>();
            else
                Debug.Log("There was a missing target reference when deserializing XdeCartesianPDCoupling " + cpdc.name);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(tmp_id_H_ref))
                cpdc.H_ref = SceneSerializer.oldUidToNewGO[tmp_id_H_ref].transform;
            else
                Debug.Log("There was a missing Href reference when deserializing XdeCartesianPDCoupling " + cpdc.name);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(tmp_id_H_ic_0_t0))
                cpdc.H_ic_0_t0 = SceneSerializer.oldUidToNewGO[tmp_id_H_ic_0_t0].transform;
            else
                Debug.Log("There was a missing Hi reference when deserializing XdeCartesianPDCoupling " + cpdc.name);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(tmp_id_H_jc_0_t0))
                cpdc.H_jc_0_t0 = SceneSerializer.oldUidToNewGO[tmp_id_H_jc_0_t0].transform;
            else
                Debug.Log("There was a missing Hj reference when deserializing XdeCartesianPDCoupling " + cpdc.name);
            offset += xde_double.deserialize(src, ref cpdc.kr, offset);
            offset += xde_double.deserialize(src, ref cpdc.kt, offset);
            offset += xde_double.deserialize(src, ref cpdc.br, offset);
            offset += xde_double.deserialize(src, ref cpdc.bt, offset);
            offset += xde_double.deserialize(src, ref cpdc.maxLinearVelocity, offset);
            offset += xde_double.deserialize(src, ref cpdc.maxAngularVelocity, offset);
            offset += xde_bool.deserialize(src, ref cpdc.saturationEnabled, offset);
            offset += xde_double.deserialize(src, ref cpdc.linearSaturationThreshold, offset);
            offset += xde_double.deserialize(src, ref cpdc.angularSaturationThreshold, offset);
            offset += xde_bool.deserialize(src, ref cpdc.enableOnStart, offset);
            // Receives whatever string the record holds; records written by Serialize above hold
            // "", so loading them sets clientId to an empty string.
            string __client_id = "";
            offset += xde_string.deserialize(src, ref __client_id, offset);

            // Makes sure the GameObject carries an XdeNetwork.XdeIdentity, adding one when absent,
            // before storing the client id on it.
            var xid = cpdc.gameObject.GetComponent<XdeNetwork.XdeIdentity>();
            if (xid == null)
            {
                xid = cpdc.gameObject.AddComponent<XdeNetwork.XdeIdentity>();
            }
            xid.clientId = __client_id;

            return offset - initial_offset;
        }
    }

    /// <summary>
    /// Layout: version, the url of the assigned XdeWebService (empty when none) and the resource
    /// string.
    /// </summary>
    public class XdeWebServiceGetSerializer : ComponentSerializer<XdeWebServiceGet>
    {
        static int version = 0;

        public override int Size(XdeWebServiceGet comp)
        {
            int res = 0;
            res += xde_int.size(ref version);
            // The service itself is not stored by id; only its url is written, and the load side
            // finds the service again.
            string url = comp?.webservice != null ? comp.webservice.url : "";
            res += xde_string.size(ref url);
            res += xde_string.size(ref comp.resource);
            return res;
        }

        public override int Serialize(byte[] dest, XdeWebServiceGet comp, int offset)
        {
            int initial_offset = offset;
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_string.serialize(dest, comp?.webservice != null ? comp.webservice.url : "", offset);
            offset += xde_string.serialize(dest, comp.resource, offset);
            return offset - initial_offset;
        }

        public override int Deserialize(byte[] src, XdeWebServiceGet comp, int offset)
        {
            int initial_offset = offset;
            int tmp_version = 0;
            offset += xde_int.deserialize(src, ref tmp_version, offset);
            // Version 0 records are read by DeserializeV60.
            if (tmp_version == 0)
                offset += DeserializeV60(src, comp, offset);
            else
                Debug.LogError("Cannot deserialize XdeWebServiceGet : version " + tmp_version.ToString(CultureInfo.InvariantCulture) + " not supported");

            return offset - initial_offset;
        }

        static int DeserializeV60(byte[] src, XdeWebServiceGet comp, int offset)
        {
            int initial_offset = offset;
            string url = "";
            offset += xde_string.deserialize(src, ref url, offset);

            // An empty url leaves comp.webservice as it was; otherwise the component is bound to
            // the XdeWebService FindObjectOfType returns and that service's url is overwritten, so
            // when several getters resolve to the same service the url of the last one loaded
            // remains.
            if (!string.IsNullOrEmpty(url))
            {
                comp.webservice = UnityEngine.Object.FindObjectOfType<XdeWebService>();
                // If no XdeWebService is found, webservice is set to null and the url is dropped.
                if (comp.webservice != null)
                    comp.webservice.url = url;
            }
            // resource is read even when the url was empty, keeping the offset aligned.
            offset += xde_string.deserialize(src, ref comp.resource, offset);
            return offset - initial_offset;
        }
    }


    /// <summary>
    /// Version 1 layout: getter and controller GameObject ids (-1 when unset), position pointer
    /// string, position scale and offset, velocity pointer string, velocity scale and offset, then
    /// useNearestPosition and positionAmplitude.
    /// </summary>
    public class XdeWSToUnitJointControllerSerializer : ComponentSerializer<XdeWSToUnitJointController>
    {
        /// <summary>
        /// Version 1 is written; Deserialize still reads version 0 records, which lack the last two
        /// fields.
        /// </summary>
        static int version = 1; 

        override public int Size(XdeWSToUnitJointController comp)
        {
            int res = 0;
            res += xde_int.size(ref version);
            // Ids use the -1 placeholder when the reference is null, as in Serialize.
            int __webserviceGetter = comp.webserviceGetter != null ? comp.webserviceGetter.gameObject.GetInstanceID() : -1;
            res += xde_int.size(ref __webserviceGetter);
            int __controller = comp.controller != null ? comp.controller.gameObject.GetInstanceID() : -1;
            res += xde_int.size(ref __controller);
            res += xde_string.size(ref comp.positionPointer);
            res += xde_double.size(ref comp.positionScale);
            res += xde_double.size(ref comp.positionOffset);
            res += xde_string.size(ref comp.velocityPointer);
            res += xde_double.size(ref comp.velocityScale);
            res += xde_double.size(ref comp.velocityOffset);
            res += xde_bool.size(ref comp.useNearestPosition); //Added on v61
            res += xde_double.size(ref comp.positionAmplitude); //Added on v61
            return res;
        }

        public override int Serialize(byte[] dest, XdeWSToUnitJointController comp, int offset)
        {
            int initial_offset = offset;
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_int.serialize(dest, comp.webserviceGetter != null ? comp.webserviceGetter.gameObject.GetInstanceID() : -1, offset);
            offset += xde_int.serialize(dest, comp.controller != null ? comp.controller.gameObject.GetInstanceID() : -1, offset);
            offset += xde_string.serialize(dest, comp.positionPointer, offset);
            offset += xde_double.serialize(dest, comp.positionScale, offset);
            offset += xde_double.serialize(dest, comp.positionOffset, offset);
            offset += xde_string.serialize(dest, comp.velocityPointer, offset);
            offset += xde_double.serialize(dest, comp.velocityScale, offset);
            offset += xde_double.serialize(dest, comp.velocityOffset, offset);
            offset += xde_bool.serialize(dest, comp.useNearestPosition, offset); //Added on v61
            offset += xde_double.serialize(dest, comp.positionAmplitude, offset); //Added on v61
            return offset - initial_offset;
        }

        public override int Deserialize(byte[] src, XdeWSToUnitJointController comp, int offset)
        {
            int initial_offset = offset;
            int tmp_version = 0;
            offset += xde_int.deserialize(src, ref tmp_version, offset);
            // Version 1 goes to DeserializeV61 and version 0 to DeserializeV60; any other value
            // reads only the tag.
            if (tmp_version == 1)
                offset += DeserializeV61(src, comp, offset);
            else if (tmp_version == 0)
                offset += DeserializeV60(src, comp, offset);
            else
                Debug.LogError("Cannot deserialize XdeWSToUnitJointController : version " + tmp_version.ToString(CultureInfo.InvariantCulture) + " not supported");

            return offset - initial_offset;
        }

        /// <summary>
        /// Reads the version 0 layout: the same fields as DeserializeV61 without useNearestPosition
        /// and positionAmplitude, which keep their current values.
        /// </summary>
        static int DeserializeV60(byte[] src, XdeWSToUnitJointController comp, int offset)
        {
            int initial_offset = offset;
            // Both ids go through ComponentIdSerializer.Deserialize with a null last argument; its
            // return value advances the offset like the xde_* readers.
            offset += ComponentIdSerializer.Deserialize(src, ref comp.webserviceGetter, offset, null);
            offset += ComponentIdSerializer.Deserialize(src, ref comp.controller, offset, null);
            offset += xde_string.deserialize(src, ref comp.positionPointer, offset);
            offset += xde_double.deserialize(src, ref comp.positionScale, offset);
            offset += xde_double.deserialize(src, ref comp.positionOffset, offset);
            offset += xde_string.deserialize(src, ref comp.velocityPointer, offset);
            offset += xde_double.deserialize(src, ref comp.velocityScale, offset);
            offset += xde_double.deserialize(src, ref comp.velocityOffset, offset);

            // Whatever the id read above produced, webserviceGetter is then replaced by the
            // XdeWebServiceGet that FindObjectOfType returns, or null if there is none.
            comp.webserviceGetter = UnityEngine.Object.FindObjectOfType<XdeWebServiceGet>();

            return offset - initial_offset;
        }

        /// <summary>
        /// Reads the current layout; its field order must stay identical to Serialize.
        /// </summary>
        static int DeserializeV61(byte[] src, XdeWSToUnitJointController comp, int offset)
        {
            int initial_offset = offset;
            offset += ComponentIdSerializer.Deserialize(src, ref comp.webserviceGetter, offset, null);
            offset += ComponentIdSerializer.Deserialize(src, ref comp.controller, offset, null);
            offset += xde_string.deserialize(src, ref comp.positionPointer, offset);
            offset += xde_double.deserialize(src, ref comp.positionScale, offset);
            offset += xde_double.deserialize(src, ref comp.positionOffset, offset);
            offset += xde_string.deserialize(src, ref comp.velocityPointer, offset);
            offset += xde_double.deserialize(src, ref comp.velocityScale, offset);
            offset += xde_double.deserialize(src, ref comp.velocityOffset, offset);
            offset += xde_bool.deserialize(src, ref comp.useNearestPosition, offset); //Added on v61
            offset += xde_double.deserialize(src, ref comp.positionAmplitude, offset); //Added on v61

            // As in DeserializeV60, the getter is taken from the scene rather than from the stored
            // id.
            comp.webserviceGetter = UnityEngine.Object.FindObjectOfType<XdeWebServiceGet>();

            return offset - initial_offset;
        }

    }

    #endregion //EXTENSIONS BASELINE [6]
}
