/*
 * Saves an XdeDistanceMonitor in two parts. XdeDistanceMonitorSerializer stores two lists of
 * target rigid bodies, each as a count followed by GameObject instance ids. On load it maps every
 * id through SceneSerializer.oldUidToNewGO to the rebuilt object's XdeRigidBody.
 * XdeDistanceMonitorRecorder stores the changing values gap, pos1 and pos2, with no version
 * header. Version 0 records also carried those three values after the target lists, so
 * DeserializeV0 reads them, while version 1 records end after the second list.
 */
using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Core.Monitoring;
using RalmeTor.Studio.Runtime;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio.SerializerV7
{
    public class XdeDistanceMonitorSerializer : ComponentSerializer<XdeDistanceMonitor>
    {
        /// <summary>
        /// Serialize writes version 1. Records of version 0 are still read, with their extra
        /// trailing fields.
        /// </summary>
        private static int version = 1;

        public override int Size(XdeDistanceMonitor monitor)
        {
            var size = 0;

            size += xde_types.xde_int.size(ref version);
            
            // Both arrays and each of their elements are dereferenced here, so none of them may be
            // null when sizing or saving.
            int n = monitor.targetRigidBody1.Length;
            // The count goes before the ids so the reader knows how many follow. For example, with
            // two bodies in list one and one in list two, the record is version, 2, id, id, 1, id,
            // which is six ints.
            size += xde_types.xde_int.size(ref n);

            for (int i = 0; i < n; i++)
            {
                var id = monitor.targetRigidBody1[i].gameObject.GetInstanceID();
                size += xde_types.xde_int.size(ref id);
            }
            
            n = monitor.targetRigidBody2.Length;
            size += xde_types.xde_int.size(ref n);

            for (int i = 0; i < n; i++)
            {
                var id = monitor.targetRigidBody2[i].gameObject.GetInstanceID();
                size += xde_types.xde_int.size(ref id);
            }
            
            // No need to serialize "gap" because it is dynamic
            
            return size;
        }

        public override int Serialize(byte[] dest, XdeDistanceMonitor monitor, int offset)
        {
            var beginOffset = offset;
            
            offset += xde_types.xde_int.serialize(dest, version, offset);
            
            // Mirrors Size exactly, writing the version, then each list's count and ids.
            int n = monitor.targetRigidBody1.Length;
            offset += xde_types.xde_int.serialize(dest, n, offset);

            for (int i = 0; i < n; i++)
            {
                offset += xde_types.xde_int.serialize(dest, monitor.targetRigidBody1[i].gameObject.GetInstanceID(), offset);
            }
            
            n = monitor.targetRigidBody2.Length;
            offset += xde_types.xde_int.serialize(dest, n, offset);
            
            for (int i = 0; i < n; i++)
            {
                offset += xde_types.xde_int.serialize(dest, monitor.targetRigidBody2[i].gameObject.GetInstanceID(), offset);
            }
            
            return offset - beginOffset;
        }

        public override int Deserialize(byte[] src, XdeDistanceMonitor monitor, int offset)
        {
            var beginOffset = offset;
            
            int version = 0;
            offset += xde_types.xde_int.deserialize(src, ref version, offset);
            // Each version reader consumes its own layout, so the returned count covers the whole
            // record for either version.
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
                Debug.LogError("Cannot deserialize XdeDistanceMonitor : version " + version + " not supported");
            }
            
            return offset - beginOffset;
        }
        
        static int DeserializeV0(byte[] src, XdeDistanceMonitor monitor, int offset)
        {
            var beginOffset = offset;

            int n = 0;
            offset += xde_types.xde_int.deserialize(src, ref n, offset);
            // One list is reused for both target arrays. ToArray copies it, so the Clear before
            // the second pass does not touch targetRigidBody1.
            List<XdeRigidBody> targets = new List<XdeRigidBody>();
            for (int i = 0; i < n; i++)
            {
                int id = 0;
                offset += xde_types.xde_int.deserialize(src, ref id, offset);
                // An id with no entry in the map is skipped with a log. The resulting array can
                // then be shorter than the saved count, but the id is still read so the offset
                // stays aligned.
                if (SceneSerializer.oldUidToNewGO.ContainsKey(id))
                {
                    targets.Add(SceneSerializer.oldUidToNewGO[id].GetComponent<XdeRigidBody>() );
                }
                else
                {
                    Debug.Log("There was a missing target1 reference when deserializing XdeDistanceMonitor " + monitor.name);
                }
            }

            monitor.targetRigidBody1 = targets.ToArray();
            
            n = 0;
            offset += xde_types.xde_int.deserialize(src, ref n, offset);
            // Without this Clear, targetRigidBody2 would also contain the first list's bodies.
            targets.Clear();
            for (int i = 0; i < n; i++)
            {
                int id = 0;
                offset += xde_types.xde_int.deserialize(src, ref id, offset);
                if (SceneSerializer.oldUidToNewGO.ContainsKey(id))
                {
                    targets.Add(SceneSerializer.oldUidToNewGO[id].GetComponent<XdeRigidBody>());
                }
                else
                {
                    Debug.Log("There was a missing target2 reference when deserializing XdeDistanceMonitor " + monitor.name);
                }
            }
            
            monitor.targetRigidBody2 = targets.ToArray();

            // These fields are present only in version 0 records. Newer data stores them through
            // XdeDistanceMonitorRecorder instead.
            offset += xde_types.xde_float.deserialize(src, ref monitor.gap, offset);
            offset += xde_types.xde_vector3f.deserialize(src, ref monitor.pos1, offset);
            offset += xde_types.xde_vector3f.deserialize(src, ref monitor.pos2, offset);

            return offset - beginOffset;
        }
        
        /// <summary>
        /// Identical to the target-list part of DeserializeV0, and stops there. gap, pos1 and pos2
        /// keep their current values.
        /// </summary>
        static int DeserializeV1(byte[] src, XdeDistanceMonitor monitor, int offset)
        {
            var beginOffset = offset;
            
            int n = 0;
            offset += xde_types.xde_int.deserialize(src, ref n, offset);
            List<XdeRigidBody> targets = new List<XdeRigidBody>();
            for (int i = 0; i < n; i++)
            {
                int id = 0;
                offset += xde_types.xde_int.deserialize(src, ref id, offset);
                if (SceneSerializer.oldUidToNewGO.ContainsKey(id))
                {
                    targets.Add(SceneSerializer.oldUidToNewGO[id].GetComponent<XdeRigidBody>() );
                }
                else
                {
                    Debug.Log("There was a missing target1 reference when deserializing XdeDistanceMonitor " + monitor.name);
                }
            }

            monitor.targetRigidBody1 = targets.ToArray();
            
            n = 0;
            offset += xde_types.xde_int.deserialize(src, ref n, offset);
            targets.Clear();
            for (int i = 0; i < n; i++)
            {
                int id = 0;
                offset += xde_types.xde_int.deserialize(src, ref id, offset);
                if (SceneSerializer.oldUidToNewGO.ContainsKey(id))
                {
                    targets.Add(SceneSerializer.oldUidToNewGO[id].GetComponent<XdeRigidBody>());
                }
                else
                {
                    Debug.Log("There was a missing target2 reference when deserializing XdeDistanceMonitor " + monitor.name);
                }
            }
            
            monitor.targetRigidBody2 = targets.ToArray();
            
            return offset - beginOffset;
        }
    }

    /// <summary>
    /// Stores only the values that change while running. The record has no version int, so any
    /// change to its field order makes existing recordings unreadable.
    /// </summary>
    public class XdeDistanceMonitorRecorder : ComponentSerializer<XdeDistanceMonitor>
    {
        public override int Size(XdeDistanceMonitor monitor)
        {
            var size = 0;
            
            // The size is the sum of one float and two Vector3 values, in the order Serialize
            // writes them.
            size += xde_types.xde_float.size(ref monitor.gap);
            size += xde_types.xde_vector3f.size(ref monitor.pos1);
            size += xde_types.xde_vector3f.size(ref monitor.pos2);
            
            return size;
        }

        public override int Serialize(byte[] dest, XdeDistanceMonitor monitor, int offset)
        {
            var beginOffset = offset;
            
            offset += xde_types.xde_float.serialize(dest, monitor.gap, offset);
            offset += xde_types.xde_vector3f.serialize(dest, monitor.pos1, offset);
            offset += xde_types.xde_vector3f.serialize(dest, monitor.pos2, offset);
            
            return offset - beginOffset;
        }

        public override int Deserialize(byte[] src, XdeDistanceMonitor monitor, int offset)
        {
            var beginOffset = offset;
            
            // Reads the fields back in the order they were written, directly into the monitor's
            // fields.
            offset += xde_types.xde_float.deserialize(src, ref monitor.gap, offset);
            offset += xde_types.xde_vector3f.deserialize(src, ref monitor.pos1, offset);
            offset += xde_types.xde_vector3f.deserialize(src, ref monitor.pos2, offset);

            return offset - beginOffset;
        }
    }
}
