/*
 * Stores which rigid bodies an XdeDistanceMonitor measures between: a version, then the length of
 * targetRigidBody1 and its component ids, then the same for targetRigidBody2. Size walks both
 * arrays to count exactly the bytes Serialize will write, so the two must stay in step. On load,
 * DeserializeV0 reads each stored id as an int and looks it up in SceneSerializer.oldUidToNewGO to
 * find a game object, taking that object's XdeRigidBody. Ids with no entry in the map are skipped
 * with a log message, so the restored arrays can be shorter than the stored counts.
 */
using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Core;
using xde_types;

namespace RalmeTor.Studio.SerializerV8
{
    public class XdeDistanceMonitorSerializer : ComponentSerializer<XdeDistanceMonitor>
    {
        static int version = 0; // current serialization version

        public override int Size(XdeDistanceMonitor monitor)
        {
            int size = 0;

            int count1 = monitor.targetRigidBody1.Length;
            int count2 = monitor.targetRigidBody2.Length;

            // The array header counts every element written: the version, the two counts and one
            // id per body. Two bodies in the first list and one in the second give 3 + 2 + 1 = 6.
            size += xsm.serialization.msgpack.xsm_headers.headerSize3(3 + count1 + count2);

            size += xde_int.size(ref version);

            size += xde_int.size(ref count1);
            for (int i = 0; i < count1; i++)
                size += ComponentIdSerializer.Size<XdeRigidBody>(monitor.targetRigidBody1[i]);

            size += xde_int.size(ref count2);
            for (int i = 0; i < count2; i++)
                size += ComponentIdSerializer.Size<XdeRigidBody>(monitor.targetRigidBody2[i]);

            return size;
        }

        public override int Serialize(byte[] dest, XdeDistanceMonitor monitor, int offset)
        {
            int offset0 = offset;

            int c1 = monitor.targetRigidBody1.Length;
            int c2 = monitor.targetRigidBody2.Length;

            // header
            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 3 + c1 + c2, offset);

            offset += xde_int.serialize(dest, version, offset);

            // target rigid body1
            offset += xde_int.serialize(dest, c1, offset);
            for (int i = 0; i < c1; i++)
                offset += ComponentIdSerializer.Serialize<XdeRigidBody>(dest, monitor.targetRigidBody1[i], offset);

            // target rigid body2
            offset += xde_int.serialize(dest, c2, offset);
            for (int i = 0; i < c2; i++)
                offset += ComponentIdSerializer.Serialize<XdeRigidBody>(dest, monitor.targetRigidBody2[i], offset);

            return offset - offset0;
        }

        public override int Deserialize(byte[] src, XdeDistanceMonitor monitor, int offset)
        {
            int offset0 = offset;
            int q = 0; // number of serialized params

            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, out q);

            int v = 0;
            offset += xde_int.deserialize(src, out v, offset);

            if (v == 0)
                offset += DeserializeV0(src, monitor, offset);
            else
                Debug.LogError("Cannot deserialize XdeDistanceMonitor : version " + v + " not supported");

            return offset - offset0;
        }

        private static int DeserializeV0(byte[] src, XdeDistanceMonitor monitor, int offset)
        {
            int offset0 = offset; // initial offset

            // The count is read before the entries; a stored count of 0 leaves the loop unrun and
            // assigns an empty array.
            int c1 = 0;
            offset += xde_int.deserialize(src, out c1, offset);

            var targetList1 = new List<XdeRigidBody>();
            for (int i = 0; i < c1; i++)
            {
                int uid1 = 0;
                offset += xde_int.deserialize(src, out uid1, offset);
                // Each id is read before the lookup, even when it has no match, so the offset
                // stays aligned with the next entry whatever the lookup result.
                if (SceneSerializer.oldUidToNewGO.ContainsKey(uid1))
                    targetList1.Add(SceneSerializer.oldUidToNewGO[uid1].GetComponent<XdeRigidBody>()); // add the rigid body target
                else
                    Debug.Log("There was a missing target1 reference when deserializing XdeDistanceMonitor " + monitor.name);
            }

            // ToArray gives the monitor its own array, which lets the same list be cleared and
            // reused for the second target set below.
            monitor.targetRigidBody1 = targetList1.ToArray();

            int c2 = 0;
            offset += xde_int.deserialize(src, out c2, offset);

            targetList1.Clear();
            for (int i = 0; i < c2; i++)
            {
                int uid2 = 0;
                offset += xde_int.deserialize(src, out uid2, offset);
                if (SceneSerializer.oldUidToNewGO.ContainsKey(uid2))
                    targetList1.Add(SceneSerializer.oldUidToNewGO[uid2].GetComponent<XdeRigidBody>()); // add the rigid body target
                else
                    Debug.Log("There was a missing target2 reference when deserializing XdeDistanceMonitor " + monitor.name);
            }

            monitor.targetRigidBody2 = targetList1.ToArray();

            return offset - offset0;
        }
    }
}
