/*
 * Converts a MeshRenderer, its materials and a collider's kind to and from a flat byte array using
 * the xde_* helpers, each of which returns the number of bytes it wrote or read. Every method
 * takes an offset, moves a local copy forward as it goes and returns how far it moved, so callers
 * chain calls by adding the results to their own offset. Each record starts with a version int,
 * and Create or Deserialize dispatch on it to a reader for that version, so older streams still
 * load. Colliders are not built here: their type and visibility are queued on
 * SceneSerializer.postLoadingColliders to be set up after the renderers exist.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using xde_types;
using RalmeTor.Core;
using RalmeTor.Core.Collision;
using RalmeTor.Studio.SerializerV8;
namespace RalmeTor.Studio.SerializerV6
{
    public class MeshRendererSerializer : ComponentSerializer<MeshRenderer>
    {
        /// <summary>
        /// Written at the head of every MeshRenderer record. Version 2 stores a count and a null
        /// flag per material, version 1 stores one flagged material, and version 0 stores one
        /// material with no flag.
        /// </summary>
        private static int version = 2; 

        /// <summary>
        /// Follows Serialize field for field so the returned count equals the bytes it writes; a
        /// null material slot costs only its flag.
        /// </summary>
        override public int Size(MeshRenderer rend)
        {
            int sz = 0;

            sz += xde_int.size(ref MeshRendererSerializer.version);

            // enabled
            bool enabled = rend.enabled;
            sz += xde_bool.size(ref enabled);

            // shared materials
            int length = rend.sharedMaterials.Length;
            sz += xde_int.size(ref length);

            for (int i = 0; i < length; i++)
            {
                bool isValidRef = rend.sharedMaterials[i] != null;
                sz += xde_bool.size(ref isValidRef);
                if (isValidRef)
                {
                    // Material records vary with the lengths of the name and shader name, so each
                    // one is measured rather than given a fixed size.
                    sz += MaterialSerializer.Size(rend.sharedMaterials[i]);
                }
            }
           

            return sz;
        }

        /// <summary>
        /// Layout is version, enabled, material count, then for each slot a presence flag followed
        /// by the material record when the flag is true.
        /// </summary>
        override public int Serialize(byte[] dest, MeshRenderer rend, int offset)
        {
            int _offset = offset;
            offset += xde_int.serialize(dest, MeshRendererSerializer.version, offset);

            // enabled
            offset += xde_bool.serialize(dest, rend.enabled, offset);

            // shared materials
            int length = rend.sharedMaterials.Length;
            offset += xde_int.serialize(dest, length, offset);

            for (int i = 0; i < length; i++)
            {
                bool isValidRef = rend.sharedMaterials[i] != null;
                offset += xde_bool.serialize(dest, isValidRef, offset);
                if (isValidRef)
                {
                    offset += MaterialSerializer.Serialize(dest, rend.sharedMaterials[i], offset);
                }
            }
            // Returns the bytes written, not the end position, so the caller adds it to its own
            // offset.
            return offset - _offset;
        }

        override public int Deserialize(byte[] src, MeshRenderer value, int offset)
        {
            return 0;
        }

        /// <summary>
        /// Fills the GameObject's MeshRenderer, adding one if it lacks it, with the reader for the
        /// stored version; for an unknown version only the bytes of the version int are returned.
        /// </summary>
        override public int Create(byte[] src, GameObject value, int offset)
        {
            int _offset = offset;

            int version = -1;
            offset += xde_int.deserialize(src, ref version, offset);

            if (version == 2)
            {
                offset += MeshRendererSerializer.DeserializeV62(src, value, offset);
            }
            else if(version == 1)
            {
                offset += MeshRendererSerializer.DeserializeV61(src, value, offset);
            }
            else if (version == 0)
            {
                offset += MeshRendererSerializer.DeserializeV60(src, value, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize MeshRenderer : version " + version + " not supported");
            }
            return offset - _offset;
        }
        
        /// <summary>
        /// Reads the version 2 layout. An existing MeshRenderer is reused, so calling this twice on
        /// one GameObject never adds a second one.
        /// </summary>
        static public int DeserializeV62(byte[] src, GameObject value, int offset)
        {
            int _offset = offset;

            MeshRenderer rend = value.GetComponent<MeshRenderer>();

            if (rend == null)
            {
                rend = value.AddComponent<MeshRenderer>();
            }

            // enabled
            bool enabled = true;
            offset += xde_bool.deserialize(src, ref enabled, offset);
            rend.enabled = enabled;

            // shared materials
            int length = 0;
            offset += xde_int.deserialize(src, ref length, offset);

            // Rejects a negative count, or one larger than the bytes left, before the array is
            // allocated, so a corrupt count ends in ArgumentOutOfRangeException instead of a huge
            // allocation.
            if (length < 0 || length > src.Length - offset)
            {
                throw new ArgumentOutOfRangeException(nameof(src), "Cannot deserialize MeshRenderer : invalid material count " + length);
            }

            Material[] mats = new Material[length];

            for (int i = 0; i < length; i++)
            {
                bool isValidRef = false;
                offset += xde_bool.deserialize(src, ref isValidRef, offset);

                if (isValidRef)
                {
                    int dsize = 0;
                    // dsize receives the bytes the material record used, version int included, so
                    // offset stays aligned even when the material comes back null.
                    Material mat = MaterialSerializer.Deserialize(src, ref dsize, offset);
                    offset += dsize;
                    if (mat != null)
                    {
                        mats[i] = mat;
                    }
                }
            }
            // Slots whose flag was false, or whose material came back null, stay null, which keeps
            // the array the same length and order as when it was written.
            rend.sharedMaterials = mats;

            return offset - _offset;
        }

        /// <summary>
        /// Version 1 holds one flagged material applied through sharedMaterial; when the flag is
        /// false the renderer keeps whatever material it already had.
        /// </summary>
        static public int DeserializeV61(byte[] src, GameObject value, int offset)
        {
            int _offset = offset;

            MeshRenderer rend = value.GetComponent<MeshRenderer>();

            if (rend == null)
            {
                rend = value.AddComponent<MeshRenderer>();
            }

            // enabled
            bool enabled = true;
            offset += xde_bool.deserialize(src, ref enabled, offset);
            rend.enabled = enabled;

            // shared materials
            {
                bool isValidRef = false;
                offset += xde_bool.deserialize(src, ref isValidRef, offset);

                if (isValidRef)
                {
                    int dsize = 0;
                    Material mat = MaterialSerializer.Deserialize(src, ref dsize, offset);
                    offset += dsize;

                    if (mat != null)
                    {
                        rend.sharedMaterial = mat;
                    }
                }
            }

            return offset - _offset;
        }

        /// <summary>
        /// Version 0 holds one material record with no presence flag in front of it.
        /// </summary>
        static public int DeserializeV60(byte[] src, GameObject value, int offset)
        {
            int _offset = offset;

            MeshRenderer rend = value.GetComponent<MeshRenderer>();

            if (rend == null)
            {
                rend = value.AddComponent<MeshRenderer>();
            }

            // enabled
            bool enabled = true;
            offset += xde_bool.deserialize(src, ref enabled, offset);
            rend.enabled = enabled;

            // shared materials
            {
                int dsize = 0;
                Material mat = MaterialSerializer.Deserialize(src, ref dsize, offset);
                offset += dsize;

                if (mat != null)
                {
                    rend.sharedMaterial = mat;
                }
            }

            return offset - _offset;
        }

    }

    /// <summary>
    /// Writes a material as its name, shader name and colour only; on load a new material is built
    /// from the shader and colour, so other properties are not carried over.
    /// </summary>
    public class MaterialSerializer
    {
        /// <summary>
        /// Never assigned, so it holds the int default 0, which is the only version Deserialize
        /// accepts.
        /// </summary>
        static int version;

        public static int Size(Material mat)
        {
            int sz = 0;

            sz += xde_int.size(ref version);

            string name = mat.name;
            sz += xde_string.size(ref name);

            string shaderName = mat.shader.name;
            sz += xde_string.size(ref shaderName);

            Color color = mat.color;
            // Channels go in a, r, g, b order, the same order Serialize and DeserializeV60 use.
            sz += xde_float.size(ref color.a);
            sz += xde_float.size(ref color.r);
            sz += xde_float.size(ref color.g);
            sz += xde_float.size(ref color.b);

            return sz;
        }

        public static int Serialize(byte[] dest, Material mat, int offset)
        {
            int _offset = offset;
            offset += xde_int.serialize(dest, version, offset);

            // name
            offset += xde_string.serialize(dest, mat.name, offset);

            // shader name
            Shader s = mat.shader;
            offset += xde_string.serialize(dest, s.name, offset);
            
            Color color = mat.color;
            offset += xde_float.serialize(dest, color.a, offset);
            offset += xde_float.serialize(dest, color.r, offset);
            offset += xde_float.serialize(dest, color.g, offset);
            offset += xde_float.serialize(dest, color.b, offset);
            
            return offset - _offset;
        }

        /// <summary>
        /// Returns the material and reports through dsize the total bytes consumed, version int
        /// included. On an unsupported version it returns null, and dsize becomes the incoming
        /// value plus the version bytes, which for callers passing 0 is just the version int.
        /// </summary>
        public static Material Deserialize(byte[] src, ref int dsize, int offset)
        {
            int _offset = offset;

            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);
            int versionOffset = offset - _offset;

            Material material = null;

            if (version == 0)
            {
                material = MaterialSerializer.DeserializeV60(src, ref dsize, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize Material : version " + version + " not supported");
            }

            dsize = dsize + versionOffset;

            return material;
        }

        /// <summary>
        /// All fields are read and dsize is set before the shader lookup, so the byte count is
        /// exact whether or not the shader exists.
        /// </summary>
        static Material DeserializeV60(byte[] src, ref int dsize, int offset)
        {
            int _offset = offset;

            string name = "";
            string shaderName = "";
            Color color = Color.white;

            offset += xde_string.deserialize(src, ref name, offset);
            offset += xde_string.deserialize(src, ref shaderName, offset);
            offset += xde_float.deserialize(src, ref color.a, offset);
            offset += xde_float.deserialize(src, ref color.r, offset);
            offset += xde_float.deserialize(src, ref color.g, offset);
            offset += xde_float.deserialize(src, ref color.b, offset);
            dsize = offset - _offset;

            Material material;
            // Shader.Find looks the shader up by name. When it is not found, the material falls
            // back to Legacy Shaders/Diffuse, and the stored colour and name are still applied.
            Shader shader = Shader.Find(shaderName);

            if (shader != null)
            {
                material = new Material(shader);
            }
            else
            {
                Debug.Log("Could not find shader " + shaderName + ". Using a standard shader instead.");
                material = new Material(Shader.Find("Legacy Shaders/Diffuse"));
            }
            material.color = color;
            material.name = name;

            return material;
        }

    }

    /// <summary>
    /// Stores only which kind of collider a component is, as an int id after the version; shape
    /// parameters are not written.
    /// </summary>
    public class ColliderSerializer : ComponentSerializer<Collider>
    {
        static int version = 0;
        enum ColliderComponent
        {
            MESH = 0,
            BOX = 1,
            SPHERE = 2,
            CAPSULE = 3,
            MAX = 4
        }
        /// <summary>
        /// Maps an id back to a collider type. Any id outside 0 to 3, including MAX or a corrupt
        /// value, yields null.
        /// </summary>
        static Type GetType(ColliderComponent comp)
        {
            switch (comp)
            {
                default: { return null; }
                case ColliderComponent.MESH: { return typeof(MeshCollider); }
                case ColliderComponent.BOX: { return typeof(BoxCollider); }
                case ColliderComponent.SPHERE: { return typeof(SphereCollider); }
                case ColliderComponent.CAPSULE: { return typeof(CapsuleCollider); }
            };
        }
        /// <summary>
        /// Relies on Unity's object-to-bool conversion of each cast; a collider of any other type
        /// is recorded as MESH.
        /// </summary>
        static ColliderComponent GetId(Collider collider)
        {
            if (collider as MeshCollider) { return ColliderComponent.MESH; }
            else if (collider as BoxCollider) { return ColliderComponent.BOX; }
            else if (collider as SphereCollider) { return ColliderComponent.SPHERE; }
            else if (collider as CapsuleCollider) { return ColliderComponent.CAPSULE; }
            return ColliderComponent.MESH;
        }
      
        override public int Size(Collider collider)
        {
            int sz = 0;

            sz += xde_int.size(ref version);
            int comp = (int)GetId(collider);
            sz += xde_int.size(ref comp);

            return sz;
        }

        override public int Serialize(byte[] dest, Collider collider, int offset)
        {
            int _offset = offset;
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_int.serialize(dest, (int)GetId(collider), offset);
            return offset - _offset;
        }

        override public int Deserialize(byte[] src, Collider value, int offset)
        {
            return 0;
        }

        /// <summary>
        /// Version 0 is the only layout read; for any other version only the version int is
        /// consumed.
        /// </summary>
        override public int Create(byte[] src, GameObject go, int offset)
        {
            int _offset = offset;
            int v = 0;
            offset += xde_int.deserialize(src, ref v, offset);
            
            if(v == 0)
            {
                offset += ColliderSerializer.DeserializeV60(src, go, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize GameObject : version " + v + " not supported");
            }

            return offset - _offset;
        }

        /// <summary>
        /// Adds no collider now. It queues the GameObject, the resolved collider type and whether
        /// the object is visible at this moment, so the collider is created later in the load.
        /// </summary>
        static int DeserializeV60(byte[] src, GameObject go, int offset)
        {
            int _offset = offset;

            int comp = -1;
            offset += xde_int.deserialize(src, ref comp, offset);

            // We need to wait until the renderer components are deserialized to set the colliders up
            SceneSerializer.postLoadingColliders.Add(new SceneSerializer.PairGOCollider(go, GetType((ColliderComponent)comp), IsObjectVisible(go.transform)));

            return offset - _offset;
        }

        /// <summary>
        /// Returns true if the target or any descendant has an enabled MeshRenderer; a null target,
        /// or one without any MeshRenderer, gives false. GetComponentsInChildren without
        /// includeInactive skips inactive GameObjects, so their renderers are not counted.
        /// </summary>
        static bool IsObjectVisible(Transform target)
        {
            if (target == null)
            {
                return false;
            }

            MeshRenderer[] meshRenderers = target.GetComponentsInChildren<MeshRenderer>();

            if(meshRenderers.Length == 0)
            {
                return false;
            }

            foreach(MeshRenderer r in meshRenderers)
            {
                if(r.enabled)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
