/*
 * Writes a Unity collider as a six-element array: format version, the matched collider type, the
 * enabled and trigger flags, then a center and a size that hold real values only for box
 * colliders. Size computes the byte count through the same steps as Serialize, so a caller can
 * size the buffer first. Loading goes through Create, which reads the version and hands version 0
 * records to CreateV0. CreateV0 adds no component; it queues the values on
 * SceneSerializer.postLoadingColliders together with the target GameObject.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using xsm.serialization.msgpack;
using xde_types;

namespace RalmeTor.Studio.SerializerV8
{

    public class ColliderSerializer : ComponentSerializer<Collider>
    {
        /// <summary>
        /// Version written into every record; Create accepts only 0.
        /// </summary>
        private static int version = 0;


        /// <summary>
        /// The listed collider kinds, checked in order against the component's own type.
        /// </summary>
        private List<Type> colliderTypes = new List<Type>(){
            typeof(UnityEngine.MeshCollider),
            typeof(UnityEngine.BoxCollider),
            typeof(UnityEngine.SphereCollider),
            typeof(UnityEngine.CapsuleCollider)
        };
        /// <summary>
        /// This looks for the collider kind of this component only,
        /// and returns null when none of the listed kinds is found.
        /// </summary>
        private Type GetColliderType(Collider value)
        {
            // List order decides the result when several entries match, since the first type the
            // component is an instance of wins; any other Collider subclass yields null, which is
            // passed on to SystemTypeSerializer as it is.
            for (int i = 0; i < colliderTypes.Count; i++)
            {
                if (colliderTypes[i].IsInstanceOfType(value))
                {
                    return colliderTypes[i];
                }
            }

            return null;
        }

        public override int Size(Collider collider)
        {
            int size = 0;

            // Must match the element count given to serializeArrayHeader in Serialize.
            size += xsm_headers.headerSize3(6);
            size += xde_int.size(ref version);

            Type colliderType = GetColliderType(collider);
            size += SystemTypeSerializer.Size(colliderType);

            bool enabled = collider.enabled;
            size += xde_bool.size(ref enabled);
            bool isTrigger = collider.isTrigger;
            size += xde_bool.size(ref isTrigger);

            // Non-box colliders still write both vectors, filled with zero and one, so every
            // record has the same layout.
            BoxCollider boxCollider = collider as BoxCollider;
            Vector3 center = boxCollider != null ? boxCollider.center : Vector3.zero;
            Vector3 size_2 = boxCollider != null ? boxCollider.size : Vector3.one;
            size += xde_vector3f.size(ref center);
            size += xde_vector3f.size(ref size_2);

            return size;
        }

        public override int Serialize(byte[] dest, Collider collider, int offset)
        {
            int ori = offset;

            offset += xsm_headers.serializeArrayHeader(dest, 6, offset);
            offset += xde_int.serialize(dest, version, offset);

            Type colliderType = GetColliderType(collider);
            offset += SystemTypeSerializer.Serialize(dest, colliderType, offset);

            offset += xde_bool.serialize(dest, collider.enabled, offset);
            offset += xde_bool.serialize(dest, collider.isTrigger, offset);

            BoxCollider boxCollider = collider as BoxCollider;

            Vector3 center = boxCollider != null ? boxCollider.center : Vector3.zero;
            Vector3 size = boxCollider != null ? boxCollider.size : Vector3.one;
            offset += xde_vector3f.serialize(dest, center, offset);
            offset += xde_vector3f.serialize(dest, size, offset);

            // Returns the number of bytes written, which equals Size for the same unchanged
            // collider because both walk the same fields.
            return offset - ori;
        }
        public override int Deserialize(byte[] src, Collider value, int offset)
        {
            return 0;
        }

        public override int Create(byte[] src, GameObject go, int offset)
        {
            int ori = offset;

            int array_size = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref array_size);
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);
            // For any other version only the header and version are consumed, so the returned
            // count does not cover the rest of the record.
            if (version == 0)
            {
                offset += CreateV0(src, go, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize Collider : version " + version + " not supported");
            }

            return offset - ori;
        }

        private static int CreateV0(byte[] src, GameObject go, int offset)
        {
            int ori = offset;

            // Fields are read in the order Serialize wrote them; the initial values are replaced
            // by the stream's.
            Type colliderType = null;
            offset += SystemTypeSerializer.Deserialize(src, ref colliderType, offset);
            bool enabled = true;
            offset += xde_bool.deserialize(src, ref enabled, offset);
            bool trigger = false;
            offset += xde_bool.deserialize(src, ref trigger, offset);

            Vector3 center = Vector3.zero;
            offset += xde_vector3f.deserialize(src, ref center, offset);
            Vector3 size = Vector3.zero;
            offset += xde_vector3f.deserialize(src, ref size, offset);

            // No collider is added here; the queued pair carries the GameObject, type, flags,
            // center and size for SceneSerializer to apply later.
            SceneSerializer.postLoadingColliders.Add(new SceneSerializer.PairGOCollider(go, colliderType, enabled, trigger, center, size));

            return offset - ori;
        }
    }
}
