/*
 * Saves a collider's kind, its enabled and trigger flags, and, for a BoxCollider, its center and
 * size. Reading does not rebuild the collider directly. Create reads the version and hands off to
 * DeserializeV0, V1 or V2, each of which adds a SceneSerializer.PairGOCollider to
 * SceneSerializer.postLoadingColliders for later construction. Serialize writes the version 2
 * layout, and Size must add the same fields under the same conditions so the caller's buffer fits.
 * Older layouts lack the enabled flag, so that value is derived from the object's renderers and
 * rigidbody.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using xde_types;
using RalmeTor.Studio;

namespace RalmeTor.Studio.SerializerV7
{
    public class ColliderSerializer : SerializerV8.ComponentSerializer<Collider>
    {
        /// <summary>
        /// Layout that Serialize writes. Create still reads versions 0, 1 and 2.
        /// </summary>
        static int version = 2;
        /// <summary>
        /// The declaration order fixes the int stored for each kind: MESH 0, BOX 1, SPHERE 2,
        /// CAPSULE 3. The readers test component == 1 to detect a box, so reordering would misread
        /// stored data.
        /// </summary>
        private enum ColliderComponent
        {
            MESH,
            BOX,
            SPHERE,
            CAPSULE,
            MAX
        }

        /// <summary>
        /// True only when GameObjectSerializer.serializers holds key 500 and the object has a
        /// Rigidbody. The older readers use it to derive the enabled value.
        /// </summary>
        static bool IsPartOfRigidBody(GameObject go)
        {
            return GameObjectSerializer.serializers.ContainsKey(500) 
                && go.GetComponent<Rigidbody>() != null;
        }

        /// <summary>
        /// True if target or any child has an enabled MeshRenderer. A null target, or one with no
        /// MeshRenderer at all, gives false.
        /// </summary>
        static bool IsObjectVisible(Transform target)
        {
            if(target == null)
            {
                return false;
            }

            MeshRenderer[] renderers = target.GetComponentsInChildren<MeshRenderer>();
            if(renderers.Length == 0)
            {
                return false;
            }
        
            foreach(MeshRenderer renderer in renderers)
            {
                if(renderer.enabled)
                {
                    return true;
                }
            }
            return false;     
        }

        /// <summary>
        /// Maps a stored kind back to a collider type. MAX, or any id outside the enum, yields
        /// null.
        /// </summary>
        static System.Type GetType(ColliderComponent comp)
        {

            switch(comp)
            {
                case ColliderComponent.MESH: return typeof(MeshCollider);
                case ColliderComponent.BOX: return typeof(BoxCollider);
                case ColliderComponent.SPHERE: return  typeof(SphereCollider);
                case ColliderComponent.CAPSULE: return typeof(CapsuleCollider);
                default: return null;
            }
        }

        /// <summary>
        /// Each cast result is tested with Unity's bool conversion, so a failed cast does not match
        /// its branch. A collider of any other type falls through to MESH.
        /// </summary>
        static ColliderComponent GetId(Collider collider)
        {
            if((bool) (collider as MeshCollider))
            {
                return ColliderComponent.MESH;
            }
            else if((bool)(collider as BoxCollider))
            {
                return ColliderComponent.BOX;
            }
            else if((bool)(collider as SphereCollider))
            {
                return ColliderComponent.SPHERE;
            }
            else if((bool)(collider as CapsuleCollider))
            {
                return ColliderComponent.CAPSULE;
            }
            return ColliderComponent.MESH;
        }
        

        /// <summary>
        /// Counts the version, the kind, two bools and, only for a box, two Vector3s. For example,
        /// a SphereCollider adds no vector bytes.
        /// </summary>
        public override int Size(Collider collider)
        {
            int size = 0;
            size += xde_int.size(ref version);

            int id = (int)GetId(collider);
            size += xde_int.size(ref id);

            bool enabled = collider.enabled;
            size += xde_bool.size(ref enabled);

            bool isTrigger = collider.isTrigger;
            size += xde_bool.size(ref isTrigger);

            // The box data is appended only here and in Serialize, and the readers expect it only
            // when the kind is 1.
            BoxCollider boxCollider = collider as BoxCollider;
            if(boxCollider != null)
            {
                Vector3 center = boxCollider.center;
                size += xde_vector3f.size(ref center);
                
                center = boxCollider.size;
                size += xde_vector3f.size(ref center);
            }
            
            return size;
        }

        public override int Serialize(byte[] dest, Collider collider, int offset)
        {
            int startOffset = offset;

            offset += xde_int.serialize(dest, version, offset);
            offset += xde_int.serialize(dest, (int) GetId(collider), offset);
            offset += xde_bool.serialize(dest, collider.enabled, offset);
            offset += xde_bool.serialize(dest, collider.isTrigger, offset);

            BoxCollider boxCollider = collider as BoxCollider;
            if(boxCollider != null)
            {
                offset += xde_vector3f.serialize(dest, boxCollider.center, offset);
                offset += xde_vector3f.serialize(dest, boxCollider.size, offset);
            }

            return (offset - startOffset);
        }

        public override int Deserialize(byte[] src, Collider value, int offset)
        {
            return 0;
        }

        /// <summary>
        /// Reading goes through Create rather than Deserialize, because the collider is queued for
        /// construction instead of being written into an existing component. An unknown version
        /// logs an error and consumes only the version int.
        /// </summary>
        public override int Create(byte[] src, GameObject go, int offset)
        {
            int startOffset = offset;
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);
            if(version == 2)
            {
                offset += DeserializeV2(src, go, offset);
            }
            else if(version == 1)
            {
                offset += DeserializeV1(src, go, offset);
            }
            else if(version == 0)
            {
                offset += DeserializeV0(src, go, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize GameObject : version " + version + " not supported");
            }
            return (offset - startOffset);
        }

        private static int DeserializeV0(byte[] src, GameObject go, int offset)
        {
            int startOffset = offset;
            int component = -1;

            offset += xde_int.deserialize(src, ref component, offset);
            // Version 0 stored only the kind. For the third argument, which V2 fills with the
            // saved enabled flag, this passes true if the object has a visible mesh or qualifies
            // as part of a rigidbody.
            SceneSerializer.postLoadingColliders.Add(
                new SceneSerializer.PairGOCollider(go, GetType((ColliderComponent)component), 
                IsObjectVisible(go.transform) || IsPartOfRigidBody(go)));

            return (offset - startOffset);            
        }

        private static int DeserializeV1(byte[] src, GameObject go, int offset)
        {
            int startOffset = offset;
            int component = -1;
            offset += xde_int.deserialize(src, ref component, offset);
            bool isTrigger = false;
            offset += xde_bool.deserialize(src, ref isTrigger, offset);
            // Kind 1 is BOX, whose center and size follow the trigger flag. Every other kind has
            // no further bytes.
            if(component == 1)
            {
                Vector3 center = new Vector3();
                offset += xde_vector3f.deserialize(src, ref center, offset);
                Vector3 size = new Vector3();
                offset += xde_vector3f.deserialize(src, ref size, offset);
                SceneSerializer.postLoadingColliders.Add(new SceneSerializer.PairGOCollider(go, GetType((ColliderComponent)component), IsObjectVisible(go.transform) || IsPartOfRigidBody(go), isTrigger, center, size));
            }
            else
            {
                SceneSerializer.postLoadingColliders.Add(
                new SceneSerializer.PairGOCollider(go, GetType((ColliderComponent)component), IsObjectVisible(go.transform) || IsPartOfRigidBody(go), isTrigger));
            }
            return (offset - startOffset);
        }

        /// <summary>
        /// Reads in the order Serialize writes: kind, enabled, trigger, then the box vectors for
        /// kind 1. Unlike V0 and V1, it passes on the saved enabled flag unchanged.
        /// </summary>
        private static int DeserializeV2(byte[] src, GameObject go, int offset)
        {
            int startOffset = offset;
            int component = -1;
            offset += xde_int.deserialize(src, ref component, offset);
            bool enabled = true;
            offset += xde_bool.deserialize(src, ref enabled, offset);
            bool isTrigger = false;
            offset += xde_bool.deserialize(src, ref isTrigger, offset);
            if(component == 1)
            {
                Vector3 center = new Vector3();
                offset += xde_vector3f.deserialize(src, ref center, offset);
                Vector3 size = new Vector3();
                offset += xde_vector3f.deserialize(src, ref size, offset);
                SceneSerializer.postLoadingColliders.Add(new SceneSerializer.PairGOCollider(go, GetType((ColliderComponent)component), enabled, isTrigger, center, size));
            }
            else
            {
                SceneSerializer.postLoadingColliders.Add(
                new SceneSerializer.PairGOCollider(go, GetType((ColliderComponent)component), enabled, isTrigger));
            }
            return (offset - startOffset);
        }
    }
}
