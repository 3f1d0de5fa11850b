/*
 * Converts an XdeContactsMonitor to and from bytes and rebuilds it on load, with readers for
 * formats 0, 1 and 2. Size and Serialize write the format 2 layout of seven array elements:
 * version, an encoded group monitor reference, two body component ids, two group objects and the
 * mode. Saved data is read through two entry points, and both read the header and version first.
 * Create dispatches to CreateV0, CreateV1 or CreateV2, which run the base Create and attach an
 * XdeCollisionGroupsMonitor. Deserialize dispatches to DeserializeV0, DeserializeV1 or
 * DeserializeV2, which fill the bodies, groups and mode. Formats 0 and 1 stored groups as indices
 * into a collision rule, so their readers look that rule up in the scene.
 */
using UnityEngine;
using xde_types;
using RalmeTor.Core;
using RalmeTor.Core.Collision;
using RalmeTor.Core.Collision.Monitoring;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    public class XdeContactMonitorSerializer : ComponentSerializer<XdeContactsMonitor>
    {
        /// <summary>
        /// Format written by Size and Serialize; Create and Deserialize keep a branch for each of
        /// 0, 1 and 2.
        /// </summary>
        private static int version = 2;

        public override int Size(XdeContactsMonitor comp)
        {
            var size = 0;
            // Seven fixed elements: version, monitor id, bodyA, bodyB, groupA, groupB and mode.
            // Adding a field means changing this count here and in Serialize.
            size += xsm_headers.headerSize3(7);

            size += xde_int.size(ref version);

            // -2 means no monitor, -1 means the monitor is on the XdeScene object, and any other
            // value is its GameObject's instance ID. The loaders treat -1 as the scene-wide
            // monitor and map other ids through SceneSerializer.oldUidToNewGO.
            var monitorId = comp.monitor != null ? comp.monitor.GetComponent<XdeScene>() != null ? -1 : comp.monitor.gameObject.GetInstanceID() : -2;
            size += xde_int.size(ref monitorId);

            size += ComponentIdSerializer.Size(comp.bodyA);
            size += ComponentIdSerializer.Size(comp.bodyB);

            // Groups are sized as whole objects through ScriptableObjectSerializer; formats 0 and
            // 1 held rule indices here instead.
            size += ScriptableObjectSerializer.Size(comp.groupA);
            size += ScriptableObjectSerializer.Size(comp.groupB);

            // Stored as the enum's integer value. The readers cast it straight back, so each enum
            // member must keep its number.
            var mode = (int) comp.mode;
            size += xde_int.size(ref mode);

            return size;
        }

        public override int Serialize(byte[] dest, XdeContactsMonitor comp, int offset)
        {
            var ret = offset;

            // Must match the count used in Size, or the buffer size and the bytes written will
            // differ.
            offset += xsm_headers.serializeArrayHeader(dest, 7, offset);

            offset += xde_int.serialize(dest, version, offset);

            var monitorId = comp.monitor != null ? comp.monitor.GetComponent<XdeScene>() != null ? -1 : comp.monitor.gameObject.GetInstanceID() : -2;
            offset += xde_int.serialize(dest, monitorId, offset);

            offset += ComponentIdSerializer.Serialize(dest, comp.bodyA, offset);
            offset += ComponentIdSerializer.Serialize(dest, comp.bodyB, offset);

            offset += ScriptableObjectSerializer.Serialize(dest, comp.groupA, offset);
            offset += ScriptableObjectSerializer.Serialize(dest, comp.groupB, offset);

            var mode = (int) comp.mode;
            offset += xde_int.serialize(dest, mode, offset);

            // Returns the number of bytes written, not the end offset.
            return offset - ret;
        }

        /// <summary>
        /// Dispatches on the stored version. An unknown version logs an error, and the return value
        /// then counts only the header and version bytes.
        /// </summary>
        public override int Create(byte[] src, GameObject go, int offset)
        {
            var ret = offset;

            var arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref arraySize);

            var version = 0;
            offset += xde_int.deserialize(src, ref version, offset);

            if (version == 0)
            {
                offset += CreateV0(src, go, offset);
            }
            else if (version == 1)
            {
                offset += CreateV1(src, go, offset);
            }
            else if (version == 2)
            {
                offset += CreateV2(src, go, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize " + nameof(XdeContactsMonitor) + " : version " + version + " not supported");
            }

            return offset - ret;
        }

        /// <summary>
        /// Format 0 has no monitor id, so after the base Create the component is always pointed at
        /// the scene-wide XdeCollisionGroupsMonitor. This needs an XdeScene in the scene and an
        /// XdeContactsMonitor on go once the base Create returns.
        /// </summary>
        private int CreateV0(byte[] src, GameObject go, int offset)
        {
            var ret = offset;

            offset += base.Create(src, go, offset);

            var monitor = go.GetComponent<XdeContactsMonitor>();
            monitor.monitor = Object.FindObjectOfType<XdeScene>().GetComponent<XdeCollisionGroupsMonitor>();

            return offset - ret;
        }

        /// <summary>
        /// Reads the monitor id from the bytes that follow what the base Create consumed, so that
        /// call must come first. A mapped id yields that object's XdeCollisionGroupsMonitor,
        /// created there if absent.
        /// </summary>
        private int CreateV1(byte[] src, GameObject go, int offset)
        {

            var ret = offset;

            offset += base.Create(src, go, offset);

            var monitor = go.GetComponent<XdeContactsMonitor>();

            var monitorId = -1;
            offset += xde_int.deserialize(src, ref monitorId, offset);

            // -1 selects the scene-wide monitor; -2 and every other value go through the mapping.
            if (monitorId == -1)
            {
                monitor.monitor = Object.FindObjectOfType<XdeScene>().GetComponent<XdeCollisionGroupsMonitor>();
            }
            else
            {
                if (SceneSerializer.oldUidToNewGO.ContainsKey(monitorId))
                {
                    var group = SceneSerializer.oldUidToNewGO[monitorId].GetComponent<XdeCollisionGroupsMonitor>();
                    // Adding the component when it is missing means a mapped id always ends with a
                    // non-null monitor reference.
                    if (group == null)
                    {
                        group = SceneSerializer.oldUidToNewGO[monitorId].AddComponent<XdeCollisionGroupsMonitor>();
                    }

                    monitor.monitor = group;
                }
                else
                {
                    // An unmapped id leaves monitor.monitor unchanged and only logs; the offset is
                    // already past the id.
                    Debug.Log("There was a missing XdeLayer reference when deserializing XdeContactMonitor " + monitor.name);
                }
            }

            return offset - ret;
        }

        /// <summary>
        /// Performs the same steps as CreateV1; the two differ only in the log message.
        /// </summary>
        private int CreateV2(byte[] src, GameObject go, int offset)
        {

            var ret = offset;

            offset += base.Create(src, go, offset);

            var monitor = go.GetComponent<XdeContactsMonitor>();

            var monitorId = -1;
            offset += xde_int.deserialize(src, ref monitorId, offset);

            if (monitorId == -1)
            {
                monitor.monitor = Object.FindObjectOfType<XdeScene>().GetComponent<XdeCollisionGroupsMonitor>();
            }
            else
            {
                if (SceneSerializer.oldUidToNewGO.ContainsKey(monitorId))
                {
                    var group = SceneSerializer.oldUidToNewGO[monitorId].GetComponent<XdeCollisionGroupsMonitor>();
                    if (group == null)
                    {
                        group = SceneSerializer.oldUidToNewGO[monitorId].AddComponent<XdeCollisionGroupsMonitor>();
                    }

                    monitor.monitor = group;
                }
                else
                {
                    Debug.Log(
                        "There was a missing XdeCollisionGroupsMonitor reference when deserializing XdeContactMonitor " +
                        monitor.name);
                }
            }

            return offset - ret;
        }

        /// <summary>
        /// Reads the header and version and hands the rest to the matching reader. An unknown
        /// version logs an error and reports only the header and version bytes as consumed.
        /// </summary>
        public override int Deserialize(byte[] src, XdeContactsMonitor comp, int offset)
        {
            var ret = offset;

            var arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref arraySize);

            var version = 0;
            offset += xde_int.deserialize(src, ref version, offset);

            if (version == 0)
            {
                offset += DeserializeV0(src, comp, offset);
            }
            else if (version == 1)
            {
                offset += DeserializeV1(src, comp, offset);
            }
            else if (version == 2)
            {
                offset += DeserializeV2(src, comp, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize " + comp.GetType() + " : version " + version + " not supported");
            }

            return offset - ret;
        }

        /// <summary>
        /// Format 0 layout: bodyA, bodyB, two group indices and the mode, with no monitor id. The
        /// groups come from the first rule of the scene's XdeCollisionRuleSet, and the monitor is
        /// always the scene's XdeCollisionGroupsMonitor. The indices must be valid for that rule:
        /// indices 0 and 2 select groups[0] and groups[2].
        /// </summary>
        private static int DeserializeV0(byte[] src, XdeContactsMonitor comp, int offset)
        {
            var ret = offset;

            // Body ids are read straight into the component's fields by ref.
            offset += ComponentIdSerializer.Deserialize(src, ref comp.bodyA, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref comp.bodyB, offset);

            var groupAIndex = -1;
            var groupBIndex = -1;
            offset += xde_int.deserialize(src, ref groupAIndex, offset);
            offset += xde_int.deserialize(src, ref groupBIndex, offset);
            var scene = Object.FindObjectOfType<XdeScene>();
            var globalSet = scene.GetComponent<XdeCollisionRuleSet>();
            var rule = globalSet.rules[0];
            comp.groupA = rule.groups[groupAIndex];
            comp.groupB = rule.groups[groupBIndex];

            var modeInt = -1;
            offset += xde_int.deserialize(src, ref modeInt, offset);
            comp.mode = (XdeContactsMonitor.MonitorMode) modeInt;

            comp.monitor = scene.GetComponent<XdeCollisionGroupsMonitor>();

            return offset - ret;
        }

        /// <summary>
        /// Format 1 puts a monitor id first, and it decides which rule the group indices refer to.
        /// -1 means the first rule of the scene's XdeCollisionRuleSet; other ids mean the first
        /// rule of the mapped object's XdeAdditionalRules. comp.monitor is not assigned here;
        /// CreateV1 handles it.
        /// </summary>
        private static int DeserializeV1(byte[] src, XdeContactsMonitor comp, int offset)
        {
            var ret = offset;

            var monitorId = -1;
            offset += xde_int.deserialize(src, ref monitorId, offset);

            XdeCollisionRule rule = null;
            if (monitorId == -1)
            {
                var scene = Object.FindObjectOfType<XdeScene>();
                var globalSet = scene.GetComponent<XdeCollisionRuleSet>();
                rule = globalSet.rules[0];
            }
            else
            {
                if (SceneSerializer.oldUidToNewGO.ContainsKey(monitorId))
                {
                    rule = SceneSerializer.oldUidToNewGO[monitorId].GetComponent<XdeAdditionalRules>().rules[0];
                }
                else
                {
                    Debug.Log("There was a missing XdeLayer reference when deserializing XdeContactMonitor " + comp.name);
                }
            }

            offset += ComponentIdSerializer.Deserialize(src, ref comp.bodyA, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref comp.bodyB, offset);

            // Both indices are read even when no rule was found, so the offset stays aligned for
            // the mode. In that case the groups keep their previous values.
            var groupAIndex = -1;
            var groupBIndex = -1;
            offset += xde_int.deserialize(src, ref groupAIndex, offset);
            offset += xde_int.deserialize(src, ref groupBIndex, offset);

            if (rule != null)
            {
                comp.groupA = rule.groups[groupAIndex];
                comp.groupB = rule.groups[groupBIndex];
            }

            var modeInt = -1;
            offset += xde_int.deserialize(src, ref modeInt, offset);
            comp.mode = (XdeContactsMonitor.MonitorMode) modeInt;

            return offset - ret;
        }

        /// <summary>
        /// Reads the format 2 layout in the order Serialize writes it. The monitor id is read only
        /// to step past it, because CreateV2 resolves the monitor.
        /// </summary>
        private static int DeserializeV2(byte[] src, XdeContactsMonitor comp, int offset)
        {
            var ret = offset;

            var monitorId = -1;
            offset += xde_int.deserialize(src, ref monitorId, offset);

            offset += ComponentIdSerializer.Deserialize(src, ref comp.bodyA, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref comp.bodyB, offset);

            // Groups come back as objects through ScriptableObjectSerializer, so no rule lookup is
            // needed.
            offset += ScriptableObjectSerializer.Deserialize(src, ref comp.groupA, offset);
            offset += ScriptableObjectSerializer.Deserialize(src, ref comp.groupB, offset);

            var modeInt = -1;
            offset += xde_int.deserialize(src, ref modeInt, offset);
            comp.mode = (XdeContactsMonitor.MonitorMode) modeInt;

            return offset - ret;
        }
    }
}
