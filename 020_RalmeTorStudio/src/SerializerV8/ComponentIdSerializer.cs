/*
 * Stores a component reference as the instance ID of its GameObject, or -1 for null. On load, that
 * ID is mapped through SceneSerializer.oldUidToNewGO to the matching GameObject in the current
 * scene.
 */
using UnityEngine;
using System;
using xde_types;
using RalmeTor.Studio.Serializer;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    public class ComponentIdSerializer
    {
        public static int Size<T>(T value) where T : Component
        {
            int iid = value != null ? value.gameObject.GetInstanceID() : -1;
            int ssize = 0;
            ssize += xde_int.size(ref iid);
            return ssize;
        }
        public static int Serialize<T>(byte[] dest, T value, int offset)  where T : Component
        {
            int iid = value != null ? value.gameObject.GetInstanceID() : -1;
            return xde_int.serialize(dest, iid, offset);
        }
        public static int Deserialize<T>(byte[] src, ref T value, int offset, String errorMessage = null) where T : Component
        {
            int val = 0;
            var r = xde_int.deserialize(src, ref val, offset);
            // A known ID yields GetComponent<T> on the mapped object, which is null if that object
            // has no T; an unknown ID other than -1 is logged, and -1 gives null silently.
            if (SceneSerializer.oldUidToNewGO.ContainsKey(val))
            {

                value = SceneSerializer.oldUidToNewGO[val].GetComponent<T>();
            }
            else if (val != -1)
            {
                value = null;
                Debug.Log(string.IsNullOrEmpty(errorMessage) ? "There was a missing configuration reference during deserialization" : errorMessage);
            }
            else
            {
                value = null;
            }
            return r;
        }
    }
}
