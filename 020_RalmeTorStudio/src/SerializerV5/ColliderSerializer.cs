/*
 * Writes a collider as one integer kind code (mesh, box, sphere or capsule) and, on load, turns
 * that code back into a collider type without adding the component itself. Size and Serialize both
 * go through GetId, so they agree on the single int written. Create reads the code and queues the
 * GameObject, the resolved Type and a visibility flag in SceneSerializer.postLoadingColliders.
 */
using System;
using UnityEngine;
using RalmeTor.Studio.SerializerV8;

using xde_types;

namespace RalmeTor.Studio.SerializerV5
{
    public class ColliderSerializer : ComponentSerializer<Collider> {

        public ColliderSerializer() : base() { }

        /// <summary>
        /// The numeric values are the stored format, so reordering or inserting members changes
        /// which type an already saved id maps to. MAX marks the end and maps to no type.
        /// </summary>
        private enum ColliderComponent {
            MESH,
            BOX,
            SPHERE,
            CAPSULE,
            MAX
        }

        /// <summary>
        /// Returns null for MAX or any out-of-range id, so a corrupt id reaches the post-load list
        /// as a null Type rather than throwing here.
        /// </summary>
        private static Type GetType(ColliderComponent comp) {
            switch(comp) {
                case ColliderComponent.MESH:        return typeof(MeshCollider);
                case ColliderComponent.BOX:         return typeof(BoxCollider);
                case ColliderComponent.SPHERE:      return typeof(SphereCollider);
                case ColliderComponent.CAPSULE:     return typeof(CapsuleCollider);
                default: return null;
            }
        }

        private static ColliderComponent GetId(Collider collider) {
            // Unity's bool conversion on each cast is false for null and for destroyed objects, so
            // each test acts as a type check.
            if (collider as MeshCollider) {
                return ColliderComponent.MESH;
            } 
            else if (collider as BoxCollider) {
                return ColliderComponent.BOX;
            } 
            else if (collider as SphereCollider) {
                return ColliderComponent.SPHERE;
            } 
            else if (collider as CapsuleCollider) {
                return ColliderComponent.CAPSULE;
            } 
            
            // Any other Collider subclass, and a null collider, fall back to MESH.
            return ColliderComponent.MESH;
        }

        public override int Size(Collider collider) {
            int size = 0;
            int id = (int)GetId(collider);
            size += xde_int.size(ref id);            
            return size;
        }

        public override int Serialize(byte[] dest, Collider collider, int offset) {
            int initOffset = offset;
            offset += xde_int.serialize(dest, (int)GetId(collider), offset);            
            return offset - initOffset;
        }

        public override int Deserialize(byte[] src, Collider value, int offset) {
            return 0;
        }

        public override int Create(byte[] src, GameObject go, int offset) {
            int initOffset = offset;
            int compId = -1;
            offset += xde_int.deserialize(src, ref compId, offset);

            SceneSerializer.postLoadingColliders.Add(
                new SceneSerializer.PairGOCollider(
                    go, GetType((ColliderComponent)compId), IsObjectVisible(go.transform)
                )
            );
            return offset - initOffset;
        }

        /// <summary>
        /// True when at least one MeshRenderer on the target or its descendants is enabled.
        /// GetComponentsInChildren skips inactive objects by default, and having no renderers
        /// counts as not visible.
        /// </summary>
        private static bool IsObjectVisible(Transform target) {
            if (target == null) { 
                return false;
            }

            MeshRenderer[] rends = target.GetComponentsInChildren<MeshRenderer>();
            if (rends.Length == 0) {
                return false;
            }

            foreach (MeshRenderer r in rends) {
                if (r.enabled) {
                    return true;
                }                
            }
            return false;
        }

    }

}
