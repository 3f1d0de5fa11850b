/*
 * Converts an XdeInterferencesMonitor to and from bytes and rebuilds it on load. The layout
 * matches the contact monitor serializer. Size and Serialize write seven elements: version 1, an
 * encoded monitor reference, two body ids, two groups and the mode. Format 0 stored the groups as
 * indices into a collision rule instead. Create resolves the XdeCollisionGroupsMonitor the
 * component points at, and Deserialize fills the bodies, groups and mode. Both read the header and
 * version first and branch on it, and ids other than -1 are resolved through
 * SceneSerializer.oldUidToNewGO.
 */
using UnityEngine;
using xde_types;
using RalmeTor.Core;
using RalmeTor.Core.Collision;
using RalmeTor.Core.Collision.Monitoring;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    public class XdeInterferenceMonitorSerializer : ComponentSerializer<XdeInterferencesMonitor>
    {
        /// <summary>
        /// Format written by Size and Serialize; data in format 0 can still be read.
        /// </summary>
        private static int version = 1;

        public override int Size(XdeInterferencesMonitor comp)
        {
            var size = 0;
            // Seven fixed elements: version, monitor id, two bodies, two groups and mode. The
            // count must match the one in Serialize.
            size += xsm_headers.headerSize3(7);

            size += xde_int.size(ref version);

            // Encoded as -2 for no monitor, -1 for a monitor on the XdeScene object, and otherwise
            // its GameObject's instance ID. Serialize uses the same expression.
            var monitorId = comp.monitor != null ? comp.monitor.GetComponent<XdeScene>() != null ? -1 : comp.monitor.gameObject.GetInstanceID() : -2;
            size += xde_int.size(ref monitorId);

            size += ComponentIdSerializer.Size(comp.bodyA);
            size += ComponentIdSerializer.Size(comp.bodyB);

            size += ScriptableObjectSerializer.Size(comp.groupA);
            size += ScriptableObjectSerializer.Size(comp.groupB);

            // Written as the enum's integer value, and cast back unchecked by both readers.
            var mode = (int) comp.mode;
            size += xde_int.size(ref mode);

            return size;
        }

        public override int Serialize(byte[] dest, XdeInterferencesMonitor comp, int offset)
        {
            var ret = offset;

            // Same element count as in Size, so the bytes written equal the size reported.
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
            else
            {
                Debug.LogError("Cannot deserialize XdeInterferenceMonitor : version " + version + " not supported");
            }

            return offset - ret;
        }

        /// <summary>
        /// Runs the base Create and then reads the monitor id that follows the bytes it consumed,
        /// so the order of these two steps is fixed. The id is turned into an
        /// XdeCollisionGroupsMonitor reference on the new component.
        /// </summary>
        private int CreateV0(byte[] src, GameObject go, int offset)
        {
            var ret = offset;

            offset += base.Create(src, go, offset);

            var monitor = go.GetComponent<XdeInterferencesMonitor>();

            var monitorId = -1;
            offset += xde_int.deserialize(src, ref monitorId, offset);

            // -1 selects the monitor on the scene's XdeScene object, so an XdeScene must exist; -2
            // and every other value go through the mapping.
            if (monitorId == -1)
            {
                monitor.monitor = Object.FindObjectOfType<XdeScene>().GetComponent<XdeCollisionGroupsMonitor>();
            }
            else
            {
                if (SceneSerializer.oldUidToNewGO.ContainsKey(monitorId))
                {
                    var group = SceneSerializer.oldUidToNewGO[monitorId].GetComponent<XdeCollisionGroupsMonitor>();
                    // A mapped object without an XdeCollisionGroupsMonitor gets one, so a known id
                    // never leaves the reference null.
                    if (group == null)
                    {
                        group = SceneSerializer.oldUidToNewGO[monitorId].AddComponent<XdeCollisionGroupsMonitor>();
                    }

                    monitor.monitor = group;
                }
                else
                {
                    // An unmapped id leaves monitor.monitor unchanged; only a message is logged.
                    Debug.Log("There was a missing XdeLayer reference when deserializing XdeInterferenceMonitor " + monitor.name);
                }
            }

            return offset - ret;
        }

        /// <summary>
        /// Performs the same steps as CreateV0, because formats 0 and 1 place the monitor id in the
        /// same position; only the log message differs.
        /// </summary>
        private int CreateV1(byte[] src, GameObject go, int offset)
        {
            var ret = offset;

            offset += base.Create(src, go, offset);

            var monitor = go.GetComponent<XdeInterferencesMonitor>();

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
                        "There was a missing XdeCollisionGroupsMonitor reference when deserializing XdeInterferenceMonitor " +
                        monitor.name);
                }
            }

            return offset - ret;
        }

        /// <summary>
        /// Reads the header and version, then calls DeserializeV0 or DeserializeV1. An unknown
        /// version logs an error and reports only the header and version bytes as consumed.
        /// </summary>
        public override int Deserialize(byte[] src, XdeInterferencesMonitor comp, int offset)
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
            else
            {
                Debug.LogError("Cannot deserialize " + comp.GetType() + " : version " + version + " not supported");
            }

            return offset - ret;
        }

        /// <summary>
        /// Format 0 layout: monitor id, bodyA, bodyB, two group indices and mode. The id picks the
        /// rule the indices point into: -1 means the first rule of the scene's XdeCollisionRuleSet,
        /// and other ids mean the first rule of the mapped object's XdeAdditionalRules.
        /// comp.monitor is not assigned here; CreateV0 handles it.
        /// </summary>
        private static int DeserializeV0(byte[] src, XdeInterferencesMonitor comp, int offset)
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
                    Debug.Log("There was a missing XdeLayer reference when deserializing XdeInterferenceMonitor " + comp.name);
                }
            }

            offset += ComponentIdSerializer.Deserialize(src, ref comp.bodyA, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref comp.bodyB, offset);

            var groupAIndex = -1;
            var groupBIndex = -1;
            // Both indices are read even when no rule was found, so the mode is still read from
            // the right place. In that case groupA and groupB keep their previous values.
            offset += xde_int.deserialize(src, ref groupAIndex, offset);
            offset += xde_int.deserialize(src, ref groupBIndex, offset);

            if (rule != null)
            {
                // Indices must lie within the rule's groups: with indices 1 and 0, groupA gets
                // groups[1] and groupB gets groups[0].
                comp.groupA = rule.groups[groupAIndex];
                comp.groupB = rule.groups[groupBIndex];
            }

            var modeInt = -1;
            offset += xde_int.deserialize(src, ref modeInt, offset);
            // The integer is cast directly to the enum, so it must equal a value Serialize wrote
            // from (int) comp.mode.
            comp.mode = (XdeInterferencesMonitor.MonitorMode) modeInt;

            return offset - ret;
        }

        /// <summary>
        /// Reads the format 1 layout in the order Serialize writes it. The monitor id is read only
        /// to step past it, since CreateV1 resolves it.
        /// </summary>
        private static int DeserializeV1(byte[] src, XdeInterferencesMonitor comp, int offset)
        {
            var ret = offset;

            var monitorId = -1;
            offset += xde_int.deserialize(src, ref monitorId, offset);

            offset += ComponentIdSerializer.Deserialize(src, ref comp.bodyA, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref comp.bodyB, offset);

            // Groups are stored as objects through ScriptableObjectSerializer, so no rule lookup
            // is needed.
            offset += ScriptableObjectSerializer.Deserialize(src, ref comp.groupA, offset);
            offset += ScriptableObjectSerializer.Deserialize(src, ref comp.groupB, offset);

            var modeInt = -1;
            offset += xde_int.deserialize(src, ref modeInt, offset);
            comp.mode = (XdeInterferencesMonitor.MonitorMode) modeInt;

            return offset - ret;
        }
    }
}
