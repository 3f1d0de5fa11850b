/*
 * Converts an XdeColliderMonitor to and from bytes with the msgpack helpers, and rebuilds it on
 * load. Size and Serialize must stay in step. Both write an array header, the format version, an
 * encoded group monitor reference, the body count and one component id per body, and Size's total
 * must equal the bytes Serialize writes. Create and Deserialize each read the header and version
 * and then branch on it, so data in format 0 or format 1 can be loaded. Saved group monitor ids
 * are mapped to the new objects through SceneSerializer.oldUidToNewGO; when an id has no entry,
 * the reference is left unset and a message is logged.
 */
using UnityEngine;
using xde_types;
using xde_types.core;
using RalmeTor.Core;
using RalmeTor.Core.Collision;
using RalmeTor.Core.Collision.Monitoring;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    public class XdeColliderMonitorSerializer : ComponentSerializer<XdeColliderMonitor>
    {
        /// <summary>
        /// Format written by Size and Serialize. It is passed by ref only because xde_int.size
        /// takes a ref. Create and Deserialize read the stored version into a local with the same
        /// name, which hides this field.
        /// </summary>
        private static int version = 1;

        public override int Size(XdeColliderMonitor monitor)
        {
            int ret = 0;

            var bodyCount = monitor.bodies.Count;

            // The array holds three fixed elements (version, group monitor id, body count) plus
            // one per body, so two bodies give a header for 5 elements.
            ret += xsm_headers.headerSize3((uint) (3 + bodyCount));
            
            ret += xde_int.size(ref version);

            // Encodes the reference as -2 when there is no group monitor, -1 when it sits on the
            // XdeScene object, and otherwise its GameObject's instance ID. Serialize repeats the
            // same expression so the two sizes agree.
            var groupMonitorId = monitor.groupMonitor != null ? monitor.groupMonitor.GetComponent<XdeScene>() != null ? -1 : monitor.groupMonitor.gameObject.GetInstanceID() : -2;
            ret += xde_int.size(ref groupMonitorId);
            
            ret += xde_int.size(ref bodyCount);
            // Each body contributes the size of its component id, matching the loop in Serialize.
            for (var i = 0; i < bodyCount; i++)
            {
                ret += ComponentIdSerializer.Size(monitor.bodies[i]);
            }

            return ret;
        }

        public override int Serialize(byte[] dest, XdeColliderMonitor monitor, int offset)
        {
            var ret = offset;

            var bodyCount = monitor.bodies.Count;

            // Same element count as in Size; the readers consume this header but do not check the
            // count they get back.
            offset += xsm_headers.serializeArrayHeader(dest, (uint) (3 + bodyCount), offset);
            
            offset += xde_int.serialize(dest, version, offset);
            
            var groupMonitorId = monitor.groupMonitor != null ? monitor.groupMonitor.GetComponent<XdeScene>() != null ? -1 : monitor.groupMonitor.gameObject.GetInstanceID() : -2;
            offset += xde_int.serialize(dest, groupMonitorId, offset);
            
            offset += xde_int.serialize(dest, bodyCount, offset);
            for (var i = 0; i < bodyCount; i++)
            {
                offset += ComponentIdSerializer.Serialize(dest, monitor.bodies[i], offset);
            }

            // Returns the number of bytes written, not the end offset.
            return offset - ret;
        }

        /// <summary>
        /// Reads the header and version and passes the rest to the base Create. The return value
        /// counts every byte consumed from the starting offset.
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
                offset += base.Create(src, go, offset);

                // Format 0 data also needs an XdeCollisionGroupsMonitor on the same GameObject, so
                // one is added when missing. DeserializeV0 later configures such a component on
                // the mapped object.
                var groupMonitor = go.GetComponent<XdeCollisionGroupsMonitor>();
                if (groupMonitor == null)
                {
                    groupMonitor = go.AddComponent<XdeCollisionGroupsMonitor>();
                }
            }
            else if (version == 1)
            {
                offset += base.Create(src, go, offset);
            }
            else
            {
                // On this path only the header and version have been consumed, and the return
                // value counts just those bytes.
                Debug.LogError("Cannot deserialize XdeCollisionMonitor : version " + version + " not supported");
            }

            return offset - ret;
        }

        public override int Deserialize(byte[] src, XdeColliderMonitor monitor, int offset)
        {
            var ret = offset;

            var arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref arraySize);

            var version = 0;
            offset += xde_int.deserialize(src, ref version, offset);

            if (version == 0)
            {
                offset += DeserializeV0(src, monitor, offset);
            }
            else if (version == 1)
            {
                offset += DeserializeV1(src, monitor, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize XdeCollisionMonitor : version " + version + " not supported");
            }

            return offset - ret;
        }

        /// <summary>
        /// Reads format 0, where the second field is the id of an object that carries an
        /// XdeAdditionalRules. Instead of pointing at an existing group monitor, it configures the
        /// XdeCollisionGroupsMonitor on that object to watch the first rule's two groups.
        /// </summary>
        private static int DeserializeV0(byte[] src, XdeColliderMonitor monitor, int offset)
        {
            var ret = offset;

            int groupRuleId = -1;
            offset += xde_int.deserialize(src, ref groupRuleId, offset);

            // -1 means the scene-wide monitor on the XdeScene's GameObject. Any other value, -2
            // included, goes through the id lookup.
            if (groupRuleId == -1)
            {
                var scene = Object.FindObjectOfType<XdeScene>();
                monitor.groupMonitor = scene.GetComponent<XdeCollisionGroupsMonitor>();
            }
            else
            {
                if (SceneSerializer.oldUidToNewGO.ContainsKey(groupRuleId))
                {
                    // Uses only rules[0], and that rule must have at least two groups, because
                    // groups[0] and groups[1] become the single monitored pair.
                    var groupRule = SceneSerializer.oldUidToNewGO[groupRuleId].GetComponent<XdeAdditionalRules>().rules[0];
                    var groupMonitor = SceneSerializer.oldUidToNewGO[groupRuleId].GetComponent<XdeCollisionGroupsMonitor>();
                    groupMonitor.enableMonitoring = true;
                    groupMonitor.filter = monitoring_filter.OnlyCollision;
                    groupMonitor.type = monitoring_type.Individual;
                    XdeCollisionGroupsMonitor.GroupPair gPair;
                    gPair.groupA = groupRule.groups[0];
                    gPair.groupB = groupRule.groups[1];
                    groupMonitor.groupPairs = new XdeCollisionGroupsMonitor.GroupPair[] {gPair};
                    
                    monitor.groupMonitor = groupMonitor;
                }
                else
                {
                    // With no mapping, the group monitor keeps its previous value and reading goes
                    // on with the bodies.
                    Debug.Log("There was a missing XdeLayer reference when deserializing XdeColliderMonitor " + monitor.name);
                }
            }

            var bodyCount = 0;
            offset += xde_int.deserialize(src, ref bodyCount, offset);
            // Each id is read even when it resolves to null, so the offset stays aligned. Null
            // bodies are skipped: with three saved bodies and one unresolved, the list gains two.
            // Bodies are appended to whatever the list already holds.
            for (var i = 0; i < bodyCount; i++)
            {
                XdeRigidBody rb = null;
                offset += ComponentIdSerializer.Deserialize(src, ref rb, offset);
                if (rb != null)
                {
                    monitor.bodies.Add(rb);
                }
            }
            // Called only after the list is complete, so every body added is set up.
            monitor.InitBodyMonitors();

            return offset - ret;
        }
        
        /// <summary>
        /// Reads format 1, the layout Serialize writes. Here the id names the GameObject of a group
        /// monitor directly.
        /// </summary>
        private static int DeserializeV1(byte[] src, XdeColliderMonitor monitor, int offset)
        {
            var ret = offset;
            
            var groupMonitorId = -1;
            offset += xde_int.deserialize(src, ref groupMonitorId, offset);

            if (groupMonitorId == -1)
            {
                var scene = Object.FindObjectOfType<XdeScene>();
                monitor.groupMonitor = scene.GetComponent<XdeCollisionGroupsMonitor>();
            }
            else
            {
                if (SceneSerializer.oldUidToNewGO.ContainsKey(groupMonitorId))
                {
                    // Uses GetComponent only, so if the mapped object has no
                    // XdeCollisionGroupsMonitor the reference becomes null.
                    monitor.groupMonitor = SceneSerializer.oldUidToNewGO[groupMonitorId].GetComponent<XdeCollisionGroupsMonitor>();
                }
                else
                {
                    Debug.Log("There was a missing XdeCollisionGroupsMonitor reference when deserializing XdeColliderMonitor " + monitor.name);
                }
            }

            var bodyCount = 0;
            offset += xde_int.deserialize(src, ref bodyCount, offset);
            // Same body handling as format 0: unresolved ids are dropped, the rest are appended,
            // and InitBodyMonitors runs last.
            for (var i = 0; i < bodyCount; i++)
            {
                XdeRigidBody rb = null;
                offset += ComponentIdSerializer.Deserialize(src, ref rb, offset);
                if (rb != null)
                {
                    monitor.bodies.Add(rb);
                }
            }
            monitor.InitBodyMonitors();

            return offset - ret;
        }
    }
}
