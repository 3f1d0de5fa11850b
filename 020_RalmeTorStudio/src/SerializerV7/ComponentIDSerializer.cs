/*
 * Stores a reference to a Unity component as the instance ID of its GameObject, with -1 standing
 * for null. On load it resolves that ID through SceneSerializer.oldUidToNewGO to the object
 * created for it. Loading therefore depends on the referenced object having been registered in
 * that map first.
 */
using UnityEngine;
using xde_types;
using RalmeTor.Core;
using RalmeTor.Core.Collision.Physics;

namespace RalmeTor.Studio.SerializerV7
{
    public class ComponentIdSerializer
    {
        public static int Size<T>(T value) where T : UnityEngine.Component
        {
            int instanceId = value != null ? value.gameObject.GetInstanceID() : -1;
            return xde_int.size(ref instanceId);
        }

        public static int Serialize<T>(byte[] dest, T value, int offset) where T : UnityEngine.Component
        {
            return xde_int.serialize(dest, value != null ? value.gameObject.GetInstanceID() : -1, offset);
        }

        public static int Deserialize<T>(byte[] src, ref T value, int offset, string errorMessage = null) where T : UnityEngine.Component
        {
            int instanceId = 0;
            int val = xde_int.deserialize(src, ref instanceId, offset);

            // A known ID yields that object's component of type T. An unknown ID other than -1
            // logs the given or a default message and leaves value null.
            if (SceneSerializer.oldUidToNewGO.ContainsKey(instanceId))
            {
                value = SceneSerializer.oldUidToNewGO[instanceId].GetComponent<T>();
            }
            else if (instanceId != -1)
            {
                value = null;
                Debug.Log(string.IsNullOrEmpty(errorMessage) ? "There was a missing configuration reference during deserialization" : errorMessage);
            }
            else
            {
                value = null;
            }

            return val;
        }
    }
}
