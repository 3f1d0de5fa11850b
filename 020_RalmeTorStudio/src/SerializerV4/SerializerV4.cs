/*
 * Converts Unity transforms, meshes, renderers with their material, colliders, LOD groups and
 * Core.XdeRigidBody components to and from flat byte arrays using the xde_* encoders. Each
 * serializer pairs a Size that predicts the byte count with a Serialize that writes at a given
 * offset and returns the bytes written. A Create or Deserialize reads the fields back in the same
 * order and returns the bytes consumed, so a caller advances its own offset by each return value.
 * Size must stay field-for-field in step with Serialize, and Serialize with the reader. Reading
 * relies on shared state in SceneSerializer: Version selects a quaternion swap, oldUidToNewGO maps
 * saved instance ids to rebuilt objects, and postLoadingColliders collects colliders to be added
 * later.
 */
using UnityEngine;
using xde_rpc;
using xde_types;

namespace RalmeTor.Studio.SerializerV4
{
    /// <summary>
    /// Writes a transform as position, rotation and scale, either as local values or as world
    /// values, with no header, so the reader must be given the same localTransform flag the writer
    /// used.
    /// </summary>
    public class TransformSerializer
    {
        // Size of the serialized data in bytes
        public static int Size(Transform tf)
        {
            // The total is the encoded size of two vectors and one quaternion; it is computed from
            // the world position, world rotation and local scale whichever flag Serialize later
            // gets.
            int size = 0;
            Vector3 vec3noscale = tf.position;
            Quaternion qtn = tf.rotation;

            size += xde_vector3f.size(ref vec3noscale);
            size += xde_quaternionf.size(ref qtn);

            Vector3 vec3scale = tf.localScale;
            size += xde_vector3f.size(ref vec3scale);

            return size;
        }
        // Serialize a transform
        // Offset is the current write position within the chunk
        // This function returns the offset at the end of the data written
        public static int Serialize(byte[] dest, Transform tf, int offset, bool localTransform = true)
        {
            // The returned value is offset minus startOffset, the number of bytes written, which a
            // caller adds to the offset it passed in.
            int startOffset = offset;

            if (localTransform)
            {
                offset += xde_vector3f.serialize(dest, tf.localPosition, offset);
                offset += xde_quaternionf.serialize(dest, tf.localRotation, offset);
                offset += xde_vector3f.serialize(dest, tf.localScale, offset);
            }
            else
            {
                // World mode writes lossyScale, the scale as seen in world space, so Deserialize
                // with localTransform false can rebuild a matching local scale under whatever
                // parent the object has then.
                offset += xde_vector3f.serialize(dest, tf.position, offset);
                offset += xde_quaternionf.serialize(dest, tf.rotation, offset);
                offset += xde_vector3f.serialize(dest, tf.lossyScale, offset);
            }
            return offset - startOffset;
        }
        // Deserializes transform data and sets as local or world
        public static int Deserialize(byte[] src, Transform tf, int offset, bool localTransform = true)
        {
            // Reads position, rotation and scale in the writer's order and returns the bytes
            // consumed; the temporaries start at zero and identity but each is overwritten by its
            // read.
            int startOffset = offset;

            Vector3 pos = Vector3.zero;
            Vector3 scale = Vector3.zero;
            Quaternion qtn = Quaternion.identity;

            offset += xde_vector3f.deserialize(src, ref pos, offset);
            offset += xde_quaternionf.deserialize(src, ref qtn, offset);
            // Data from format version 7 or later has its quaternion passed through
            // SceneSerializer.SwapQuaternion before use, older data is used as read; the shared
            // Version must be set for the stream before this runs.
            if (SceneSerializer.Version >= 7)
            {
                SceneSerializer.SwapQuaternion(ref qtn);
            }

            offset += xde_vector3f.deserialize(src, ref scale, offset);

            // In local mode the values go straight to the local properties; in world mode position
            // and rotation are set in world space and the scale is derived below.
            if (localTransform)
            {
                tf.localPosition = pos;
                tf.localRotation = qtn;
                tf.localScale = scale;
            }
            else
            {
                tf.position = pos;
                tf.rotation = qtn;

                // Resetting localScale to one first makes lossyScale reflect only the parents'
                // scale, so dividing the saved world scale by it gives the local scale that
                // reproduces it: a saved scale of (2,2,2) under a parent scale of (4,4,4) yields a
                // local scale of (0.5,0.5,0.5).
                tf.localScale = Vector3.one;
                tf.localScale = new Vector3(scale.x / tf.lossyScale.x, scale.y / tf.lossyScale.y, scale.z / tf.lossyScale.z);
            }
            return offset - startOffset;
        }
    }

    /// <summary>
    /// Writes a MeshFilter's shared mesh as a one-byte presence flag followed by the name and seven
    /// count-prefixed arrays: vertices, normals, 32-bit colors, three UV sets and triangle indices.
    /// Create reads them back into a new Mesh on the target GameObject.
    /// </summary>
    public class MeshSerializer : SerializerV8.ComponentSerializer<MeshFilter>
    {

        public override int Size(MeshFilter mf)
        {
            // Starts with the one-byte presence flag; a MeshFilter with no shared mesh costs only
            // that byte, matching what Serialize writes for it.
            int size = 0;

            // Type
            size += 1;

            Mesh mesh = mf.sharedMesh;
            if (mesh == null)
                return size;

            // Name
            string name = mesh.name;
            size += xde_string.size(ref name);

            // Vertices
            int vertCount = mesh.vertices.Length;
            size += xde_int.size(ref vertCount);
            // Each array costs one int for its count plus the count times the encoded size of its
            // first element; the first element is read only when the count is non-zero, so an
            // empty array adds just its count.
            if (vertCount > 0)
            {
                size += vertCount * xde_vector3f.size(ref mesh.vertices[0]);
            }

            // Normals
            int normCount = mesh.normals.Length;
            size += xde_int.size(ref normCount);
            if (normCount > 0)
            {
                size += normCount * xde_vector3f.size(ref mesh.normals[0]);
            }

            // Colors
            int colorCount = mesh.colors32.Length;
            size += xde_int.size(ref colorCount);
            if (colorCount > 0)
            {
                // Colors use the four-byte Color32 size defined below rather than an xde encoder,
                // matching Serialize and Create.
                size += colorCount * Size(mesh.colors32[0]);
            }

            // UVs #1
            int uvCount = mesh.uv.Length;
            size += xde_int.size(ref uvCount);
            if (uvCount > 0)
            {
                size += uvCount * xde_vector2f.size(ref mesh.uv[0]);
            }

            // UVs #2
            int uv2Count = mesh.uv2.Length;
            size += xde_int.size(ref uv2Count);
            if (uv2Count > 0)
            {
                size += uv2Count * xde_vector2f.size(ref mesh.uv2[0]);
            }

            // UVs #3
            int uv3Count = mesh.uv3.Length;
            size += xde_int.size(ref uv3Count);
            if (uv3Count > 0)
            {
                size += uv3Count * xde_vector2f.size(ref mesh.uv3[0]);
            }

            // Triangles
            int triCount = mesh.triangles.Length;
            size += xde_int.size(ref triCount);
            if (triCount > 0)
            {
                // Triangle indices are written as uint32 values, so their size is taken from a
                // uint; the cast of the first index is used only for sizing.
                uint h = (uint)mesh.triangles[0];
                size += triCount * xde_uint32.size(ref h);
            }

            return size;
        }

        /// <summary>
        /// A Color32 always encodes as four bytes, one per channel.
        /// </summary>
        public static int Size(Color32 c)
        {
            return 4;
        }
        public static int Serialize(byte[] dest, Color32 c, int offset)
        {
            // Channels are stored in a, r, g, b order, and Deserialize below reads them back in
            // that same order.
            dest[offset + 0] = c.a;
            dest[offset + 1] = c.r;
            dest[offset + 2] = c.g;
            dest[offset + 3] = c.b;
            return 4;
        }
        public static int Deserialize(byte[] dest, ref Color32 c, int offset)
        {
            c.a = dest[offset + 0];
            c.r = dest[offset + 1];
            c.g = dest[offset + 2];
            c.b = dest[offset + 3];
            return 4;
        }

        /// <summary>
        /// The layout written here must match Size above field for field, or a buffer allocated
        /// from Size will not fit the data exactly.
        /// </summary>
        public override int Serialize(byte[] dest, MeshFilter mf, int offset)
        {
            int startOffset = offset;
            Mesh mesh = mf.sharedMesh;

            // Type of data: 0=None, 1=Mesh
            dest[offset] = (byte)((mesh == null) ? 0 : 1);
            offset += 1;
            // A null shared mesh writes only the 0 flag and returns 1, which Create treats as no
            // mesh.
            if (mesh == null)
                return offset - startOffset;

            // Mesh name
            string name = mesh.name;
            offset += xde_string.serialize(dest, mesh.name, offset);

            // Vertices
            Vector3[] verts = mesh.vertices;

            // Each mesh array is read once into a local and written as its length followed by its
            // elements, the same count-then-loop layout Create reads back.
            offset += xde_int.serialize(dest, verts.Length, offset);
            for (int _i = 0; _i < verts.Length; ++_i)
            {
                offset += xde_vector3f.serialize(dest, verts[_i], offset);
            }
            // Normals
            Vector3[] normals = mesh.normals;
            offset += xde_int.serialize(dest, normals.Length, offset);
            for (int _i = 0; _i < normals.Length; ++_i)
            {
                offset += xde_vector3f.serialize(dest, normals[_i], offset);
            }

            // Colors
            Color32[] colors = mesh.colors32;
            offset += xde_int.serialize(dest, colors.Length, offset);
            for (int _i = 0; _i < colors.Length; ++_i)
            {
                offset += Serialize(dest, colors[_i], offset);
            }

            //UVs#1
            Vector2[] uvs = mesh.uv;
            offset += xde_int.serialize(dest, uvs.Length, offset);
            for (int _i = 0; _i < uvs.Length; ++_i)
            {
                offset += xde_vector2f.serialize(dest, uvs[_i], offset);
            }
            //UVs#2
            Vector2[] uvs2 = mesh.uv2;
            offset += xde_int.serialize(dest, uvs2.Length, offset);
            for (int _i = 0; _i < uvs2.Length; ++_i)
            {
                offset += xde_vector2f.serialize(dest, uvs2[_i], offset);
            }
            //UVs#3
            Vector2[] uvs3 = mesh.uv3;
            offset += xde_int.serialize(dest, uvs3.Length, offset);
            for (int _i = 0; _i < uvs3.Length; ++_i)
            {
                offset += xde_vector2f.serialize(dest, uvs3[_i], offset);
            }

            // Triangles
            int[] tris = mesh.triangles;
            offset += xde_int.serialize(dest, tris.Length, offset);
            for (int _i = 0; _i < tris.Length; ++_i)
            {
                // Indices are cast to uint for writing; Create casts them back to int.
                offset += xde_uint32.serialize(dest, (uint)tris[_i], offset);
            }
            return offset - startOffset;
        }

        public override int Deserialize(byte[] src, MeshFilter value, int offset)
        {
            return 0;
        }

        /// <summary>
        /// Rejects a count read from the buffer before an array of that size is allocated: a
        /// negative count, or one whose elements would need more bytes than remain after offset,
        /// throws InvalidDataException. The product is taken in long so a large count cannot
        /// overflow int; for example 100 bytes, offset 40, count 6 and element size 12 need 72
        /// bytes against 60 left, so it throws.
        /// </summary>
        private static void CheckCount(byte[] src, int offset, int count, int elementSize)
        {
            if (count < 0 || (long)count * elementSize > (long)src.Length - offset)
                throw new System.IO.InvalidDataException("Invalid element count " + count);
        }
        public override int Create(byte[] src, GameObject value, int offset)
        {
            int startOffset = offset;

            // The first byte is the presence flag Serialize wrote; 0 means no mesh, so only that
            // byte is consumed and the GameObject is left unchanged.
            byte type = src[offset];
            offset++;
            if (type == 0)
            {
                return offset - startOffset;
            }

            Mesh mesh = new Mesh();

            string name = "";
            offset += xde_string.deserialize(src, ref name, offset);
            mesh.name = name;

            // One count variable is reused for every array; each read overwrites it before its
            // check and allocation.
            int count = 0;

            // Element sizes are taken once from zero values and used only by CheckCount to bound
            // each count against the remaining bytes.
            Vector3 v3 = Vector3.zero;
            int v3Size = xde_vector3f.size(ref v3);
            Vector2 v2 = Vector2.zero;
            int v2Size = xde_vector2f.size(ref v2);
            uint u32 = 0;
            int u32Size = xde_uint32.size(ref u32);
            int colorSize = Size(new Color32());

            // Vertices
            offset += xde_int.deserialize(src, ref count, offset);
            CheckCount(src, offset, count, v3Size);
            Vector3[] verts = new Vector3[count];
            for (int i = 0; i < count; ++i)
            {
                offset += xde_vector3f.deserialize(src, ref verts[i], offset);
            }
            // Normals
            offset += xde_int.deserialize(src, ref count, offset);
            CheckCount(src, offset, count, v3Size);
            Vector3[] normals = new Vector3[count];
            for (int i = 0; i < count; ++i)
            {
                offset += xde_vector3f.deserialize(src, ref normals[i], offset);
            }
            // Colors
            offset += xde_int.deserialize(src, ref count, offset);
            CheckCount(src, offset, count, colorSize);
            Color32[] colors = new Color32[count];
            for (int i = 0; i < count; ++i)
            {
                offset += Deserialize(src, ref colors[i], offset);
            }

            //UVs #1
            offset += xde_int.deserialize(src, ref count, offset);
            CheckCount(src, offset, count, v2Size);
            Vector2[] uvs = new Vector2[count];
            for (int i = 0; i < count; ++i)
            {
                offset += xde_vector2f.deserialize(src, ref uvs[i], offset);
            }
            //UVs #2
            offset += xde_int.deserialize(src, ref count, offset);
            CheckCount(src, offset, count, v2Size);
            Vector2[] uvs2 = new Vector2[count];
            for (int i = 0; i < count; ++i)
            {
                offset += xde_vector2f.deserialize(src, ref uvs2[i], offset);
            }
            //UVs #3
            offset += xde_int.deserialize(src, ref count, offset);
            CheckCount(src, offset, count, v2Size);
            Vector2[] uvs3 = new Vector2[count];
            for (int i = 0; i < count; ++i)
            {
                offset += xde_vector2f.deserialize(src, ref uvs3[i], offset);
            }

            // Triangles
            offset += xde_int.deserialize(src, ref count, offset);
            CheckCount(src, offset, count, u32Size);
            int[] tris = new int[count];
            for (int i = 0; i < count; ++i)
            {
                uint idx = 0;
                offset += xde_uint32.deserialize(src, ref idx, offset);
                // Indices come back as uint and are cast to int for the Mesh triangle array.
                tris[i] = (int)idx;
            }

            // Fill
            if (verts.Length > 65535)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // The index format switch just above runs before any array is assigned, so meshes with
            // more than 65535 vertices get 32-bit indices. Vertices are then set before triangles
            // because Unity checks triangle indices against the current vertex count when
            // triangles are assigned.
            mesh.vertices = verts;
            mesh.normals = normals;
            mesh.colors32 = colors;
            mesh.uv = uvs;
            mesh.uv2 = uvs2;
            mesh.uv3 = uvs3;
            mesh.triangles = tris;

            // An existing MeshFilter is reused, otherwise one is added; the new mesh is assigned
            // through mesh, not sharedMesh.
            MeshFilter mf = value.GetComponent<MeshFilter>();
            if (mf == null)
            {
                mf = value.AddComponent<MeshFilter>();
            }
            mf.mesh = mesh;

            return offset - startOffset;
        }
    }
    /// <summary>
    /// Writes a renderer's enabled flag followed by its shared material; Create reads them back
    /// onto an existing or new MeshRenderer.
    /// </summary>
    public class MeshRendererSerializer : SerializerV8.ComponentSerializer<MeshRenderer>
    {
        public override int Size(MeshRenderer rend)
        {
            // The size is the bool flag plus the material's encoded size; there is no presence
            // flag for the material, so sharedMaterial has to exist, because MaterialSerializer
            // reads its name, shader and color.
            int size = 0;
            bool enabled = rend.enabled;
            size += xde_bool.size(ref enabled);

            // Material is NOT optional
            return size + MaterialSerializer.Size(rend.sharedMaterial);
        }

        public override int Serialize(byte[] dest, MeshRenderer rend, int offset)
        {
            int startOffset = offset;

            // Enabled
            offset += xde_bool.serialize(dest, rend.enabled, offset);

            // Serialize material
            offset += MaterialSerializer.Serialize(dest, rend.sharedMaterial, offset);
            return offset - startOffset;
        }

        public override int Deserialize(byte[] src, MeshRenderer value, int offset)
        {
            return 0;
        }
        public override int Create(byte[] src, GameObject value, int offset)
        {
            int startOffset = offset;
            // Reuses a MeshRenderer already on the object or adds one, so it works whether or not
            // the component was created earlier.
            MeshRenderer rend = value.GetComponent<MeshRenderer>();
            if (rend == null)
            {
                rend = value.AddComponent<MeshRenderer>();
            }

            // Enabled
            bool enabled = true;
            // enabled starts true but is always overwritten by the read.
            offset += xde_bool.deserialize(src, ref enabled, offset);
            rend.enabled = enabled;

            // Deserialize material
            int matSize = 0;
            // MaterialSerializer reports the bytes it consumed through matSize, which is added to
            // offset to keep the read position in step.
            Material mat = MaterialSerializer.Deserialize(src, ref matSize, offset);
            offset += matSize;
            if (mat != null)
                rend.sharedMaterial = mat;
            return offset - startOffset;
        }
    }
    /// <summary>
    /// Encodes a material as its name, its shader's name and its main color as four floats in a, r,
    /// g, b order; no other material property is written.
    /// </summary>
    public class MaterialSerializer
    {
        public static int Size(Material mat)
        {
            // Strings are sized by their content, so the result depends on both names; the color
            // adds four float encodings.
            int size = 0;
            string name = mat.name;
            size += xde_string.size(ref name);
            name = mat.shader.name;
            size += xde_string.size(ref name);
            Color c = mat.color;
            size += xde_float.size(ref c.a);
            size += xde_float.size(ref c.r);
            size += xde_float.size(ref c.g);
            size += xde_float.size(ref c.b);
            return size;
        }
        public static int Serialize(byte[] dest, Material mat, int offset)
        {
            int startOffset = offset;
            offset += xde_string.serialize(dest, mat.name, offset);
            Shader shader = mat.shader;
            offset += xde_string.serialize(dest, shader.name, offset);
            Color c = mat.color;
            offset += xde_float.serialize(dest, c.a, offset);
            offset += xde_float.serialize(dest, c.r, offset);
            offset += xde_float.serialize(dest, c.g, offset);
            offset += xde_float.serialize(dest, c.b, offset);
            return offset - startOffset;
        }
        /// <summary>
        /// Reads the fields in Serialize's order and reports the bytes consumed through dsize,
        /// since the return value is the new Material.
        /// </summary>
        public static Material Deserialize(byte[] src, ref int dsize, int offset)
        {
            int startOffset = offset;
            string matName = "", shaderName = "";
            Color c = Color.white;
            offset += xde_string.deserialize(src, ref matName, offset);
            offset += xde_string.deserialize(src, ref shaderName, offset);
            offset += xde_float.deserialize(src, ref c.a, offset);
            offset += xde_float.deserialize(src, ref c.r, offset);
            offset += xde_float.deserialize(src, ref c.g, offset);
            offset += xde_float.deserialize(src, ref c.b, offset);

            // dsize is set from the bytes read before the shader lookup, so it is the same whether
            // or not the named shader is found.
            dsize = offset - startOffset;

            Material mat;
            // The shader is resolved by name at load time; a name with no matching shader logs a
            // message and falls back to Legacy Shaders/Diffuse.
            Shader shader = Shader.Find(shaderName);
            if (shader != null)
            {
                mat = new Material(shader);
            }
            else
            {
                Debug.Log("Could not find shader " + shaderName + ". Using a standard shader instead.");
                mat = new Material(Shader.Find("Legacy Shaders/Diffuse"));
            }
            // Color and name are applied after construction, so they hold for the fallback
            // material as well.
            mat.color = c;
            mat.name = matName;
            return mat;
        }
    }
    /// <summary>
    /// Writes only which kind of collider an object has, as one int, and on load queues the
    /// matching type for later instead of adding a component at once.
    /// </summary>
    public class ColliderSerializer : SerializerV8.ComponentSerializer<Collider>
    {
        /// <summary>
        /// The values are the ints written to the stream, so their order must not change; MAX marks
        /// the end and maps to no type.
        /// </summary>
        private enum ColliderComponent
        {
            MESH = 0,
            BOX,
            SPHERE,
            CAPSULE,
            MAX
        }

        /// <summary>
        /// Maps a stored id back to a collider type; MAX or any id outside the four known kinds
        /// returns null.
        /// </summary>
        private static System.Type GetType(ColliderComponent comp)
        {
            switch(comp)
            {
                case ColliderComponent.MESH: return typeof(MeshCollider);
                case ColliderComponent.BOX: return typeof(BoxCollider);
                case ColliderComponent.SPHERE: return typeof(SphereCollider);
                case ColliderComponent.CAPSULE: return typeof(CapsuleCollider);
            }
            return null;
        }
        private static ColliderComponent GetId(Collider collider)
        {
            // Each check uses Unity's bool conversion of the cast, which is false for a failed
            // cast and for a destroyed object; a collider of any other kind falls back to MESH.
            if ((bool)(collider as MeshCollider)) { return ColliderComponent.MESH; }
            if ((bool)(collider as BoxCollider)) { return ColliderComponent.BOX; }
            if ((bool)(collider as SphereCollider)) { return ColliderComponent.SPHERE; }
            if ((bool)(collider as CapsuleCollider)) { return ColliderComponent.CAPSULE; }
            return ColliderComponent.MESH;
        }

        public override int Size(Collider collider)
        {
            int size = 0;
            // The size is one int encoding of the kind id, the only field Serialize writes.
            int type = (int)GetId(collider);

            size += xde_int.size(ref type);
            return size;
        }

        public override int Serialize(byte[] dest, Collider collider, int offset)
        {
            int startOffset = offset;
            offset += xde_int.serialize(dest, (int)GetId(collider), offset);
            return offset - startOffset;
        }

        public override int Deserialize(byte[] src, Collider value, int offset)
        {
            return 0;
        }
        public override int Create(byte[] src, GameObject go, int offset)
        {
            int startOffset = offset;

            int compId = -1;
            // compId is cast to the enum without a range check, so an unknown id queues a pair
            // whose type is null. The GameObject, the resolved type and its current visibility are
            // added to SceneSerializer.postLoadingColliders, so the component is created by
            // whatever processes that list later.
            offset += xde_int.deserialize(src, ref compId, offset);

            // Get collider type to create
            SceneSerializer.postLoadingColliders.Add(new SceneSerializer.PairGOCollider(go, GetType((ColliderComponent)compId), IsObjectVisible(go.transform)));

            return offset - startOffset;
        }

        /// <summary>
        /// Reports whether the target or any of its children has an enabled MeshRenderer; a null
        /// target or no renderers gives false. GetComponentsInChildren is called without
        /// includeInactive, so renderers on inactive objects are not found, and since Create calls
        /// this during loading, only renderers already rebuilt at that moment count.
        /// </summary>
        static private bool IsObjectVisible(Transform target)
        {
            if (target == null)
            {
                return false;
            }

            // Rendering test
            MeshRenderer[] renderers = target.GetComponentsInChildren<MeshRenderer>();
            if (renderers.Length == 0)
            {
                return false;
            }

            foreach (var renderer in renderers)
            {
                if (renderer.enabled)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Writes an LOD group as its LOD count and, for each LOD, the transition height and its
    /// renderers' GameObject instance ids, with -1 for a missing renderer. Deserialize maps those
    /// ids to rebuilt objects through SceneSerializer.oldUidToNewGO, so the referenced objects must
    /// already be registered there when it runs.
    /// </summary>
    public class LODGroupSerializer : SerializerV8.ComponentSerializer<LODGroup>
    {
        public override int Size(LODGroup lodGroup)
        {
            int size = 0;

            // Number of LODs
            int lodCount = lodGroup.lodCount;
            size += xde_int.size(ref lodCount);

            // Enumerate each of the LODs and add their size to the total
            LOD[] lods = lodGroup.GetLODs();
            // Each LOD adds a float for its height, an int for its renderer count and one int per
            // renderer; two LODs with three and one renderers cost one count int plus two floats
            // and six ints.
            for (int i = 0; i < lods.Length; ++i)
            {
                float height = lods[i].screenRelativeTransitionHeight;
                size += xde_float.size(ref height);

                int rendererCount = lods[i].renderers.Length;
                size += xde_int.size(ref rendererCount);
                for (int j = 0; j < rendererCount; j++)
                {
                    int id = -1;
                    // A null or destroyed renderer still costs one int, because Serialize writes
                    // -1 in its place.
                    if (lods[i].renderers[j])
                    {
                        id = lods[i].renderers[j].gameObject.GetInstanceID();
                    }
                    size += xde_int.size(ref id);
                }

            }

            return size;
        }

        public override int Serialize(byte[] dest, LODGroup lodGroup, int offset)
        {
            int startOffset = offset;

            // Number of LODs
            offset += xde_int.serialize(dest, lodGroup.lodCount, offset);

            LOD[] lods = lodGroup.GetLODs();
            for (int i = 0; i < lods.Length; ++i)
            {
                float height = lods[i].screenRelativeTransitionHeight;
                offset += xde_float.serialize(dest, height, offset);

                int rendererCount = lods[i].renderers.Length;
                offset += xde_int.serialize(dest, rendererCount, offset);
                for (int j = 0; j < rendererCount; j++)
                {
                    // Unity's bool conversion treats destroyed renderers as missing, so they are
                    // saved as -1 like null ones.
                    if (lods[i].renderers[j])
                    {
                        int rendID = lods[i].renderers[j].gameObject.GetInstanceID();
                        offset += xde_int.serialize(dest, rendID, offset);
                    }
                    else
                    {
                        offset += xde_int.serialize(dest, -1, offset);
                    }
                }
            }
            return offset - startOffset;
        }

        /// <summary>
        /// Same bounds check as MeshSerializer's: a negative count or one needing more bytes than
        /// remain throws InvalidDataException before allocation.
        /// </summary>
        private static void CheckCount(byte[] src, int offset, int count, int elementSize)
        {
            if (count < 0 || (long)count * elementSize > (long)src.Length - offset)
                throw new System.IO.InvalidDataException("Invalid element count " + count);
        }

        public override int Deserialize(byte[] src, LODGroup lodGroup, int offset)
        {
            int startOffset = offset;

            float f = 0f;
            int i32 = 0;
            int floatSize = xde_float.size(ref f);
            int intSize = xde_int.size(ref i32);

            // Number of LODs
            int lodLength = 0;
            offset += xde_int.deserialize(src, ref lodLength, offset);
            // Every LOD needs at least a float height and an int renderer count, so floatSize +
            // intSize is the smallest per-LOD cost used to bound lodLength.
            CheckCount(src, offset, lodLength, floatSize + intSize);
            LOD[] lods = new LOD[lodLength];

            for (int i = 0; i < lodLength; ++i)
            {
                float height = 0f;
                offset += xde_float.deserialize(src, ref height, offset);

                int rendLength = 0;
                offset += xde_int.deserialize(src, ref rendLength, offset);
                CheckCount(src, offset, rendLength, intSize);
                Renderer[] rends = new Renderer[rendLength];
                for (int j = 0; j < rendLength; j++)
                {
                    int rendID = 0;
                    offset += xde_int.deserialize(src, ref rendID, offset);
                    // -1 marks a renderer that was missing when saved and stays null; any other id
                    // is looked up in oldUidToNewGO and the Renderer on that GameObject is used,
                    // which is null if it has none.
                    if (rendID != -1)
                    {
                        rends[j] = SceneSerializer.oldUidToNewGO[rendID].GetComponent<Renderer>();
                    }else
                    {
                        rends[j] = null;
                    }
                }

                lods[i] = new LOD(height, rends);
            }

            // The new array replaces the group's LODs, then the bounds are recalculated from the
            // renderers just assigned.
            lodGroup.SetLODs(lods);
            lodGroup.RecalculateBounds();

            return offset - startOffset;
        }
    }

    /// <summary>
    /// Writes a rigid body's mass, weightEnabledOnStart flag, contact material name and its
    /// collision groups, each group as a pair of ints: the instance id of the object whose
    /// additional rules hold it, or -1 for the scene's rule set, then the group's index in that
    /// rule set's first rule.
    /// </summary>
    public class XdeRigidBodySerializer : SerializerV8.ComponentSerializer<Core.XdeRigidBody>
    {
        public override int Size(Core.XdeRigidBody rb)
        {
            int size = 0;

            double mass = rb.mass;
            size += xde_double.size(ref mass);

            bool weightEnabledOnStart = rb.weightEnabledOnStart;
            size += xde_bool.size(ref weightEnabledOnStart);

            // A missing contact material is written as an empty string.
            string contactMaterial = rb.contactMaterial != null ? rb.contactMaterial.name : "";
            size += xde_string.size(ref contactMaterial);

            // Only non-null groups are counted, and the loop below skips nulls the same way, so
            // the count matches the number of pairs that follow.
            int cgSize = rb.collisionGroups.FindAll(g => g != null).Count;
            size += xde_int.size(ref cgSize);

            // The scene's XdeCollisionRuleSet is taken from the first XdeScene found, and group
            // indices are looked up in its first rule.
            var cRules = Object.FindObjectOfType<Core.XdeScene>().GetComponent<Core.Collision.XdeCollisionRuleSet>();
            for (int i = 0; i < rb.collisionGroups.Count; ++i)
            {
                if (rb.collisionGroups[i] == null) continue;
                int id = -1;
                // A group the scene rules lack gets a negative index here; GroupOfAdditionalRules
                // then replaces id and index when some XdeAdditionalRules object holds it,
                // otherwise the pair stays -1 with the negative index, which Deserialize logs and
                // skips.
                int cgrpId = cRules.rules[0].GetGroupIndex(rb.collisionGroups[i]);
                GroupOfAdditionalRules(rb.collisionGroups[i], ref id, ref cgrpId);
                size += xde_int.size(ref id);
                size += xde_int.size(ref cgrpId);
            }

            return size;
        }

        public override int Serialize(byte[] dest, Core.XdeRigidBody rb, int offset)
        {
            int startOffset = offset;

            double mass = rb.mass;
            offset += xde_double.serialize(dest, mass, offset);

            bool weightEnabledOnStart = rb.weightEnabledOnStart;
            offset += xde_bool.serialize(dest, weightEnabledOnStart, offset);

            string contactMaterial = rb.contactMaterial != null ? rb.contactMaterial.name : "";
            offset += xde_string.serialize(dest, contactMaterial, offset);

            int cgSize = rb.collisionGroups.FindAll(g => g != null).Count;
            offset += xde_int.serialize(dest, cgSize, offset);

            // Uses the same lookups as Size so both produce the same pairs; every pair costs two
            // ints whatever its values.
            var cRules = Object.FindObjectOfType<Core.XdeScene>().GetComponent<Core.Collision.XdeCollisionRuleSet>();
            for (int i = 0; i < rb.collisionGroups.Count; ++i)
            {
                if (rb.collisionGroups[i] == null) continue;
                int id = -1;
                int cgrpId = cRules.rules[0].GetGroupIndex(rb.collisionGroups[i]);
                GroupOfAdditionalRules(rb.collisionGroups[i], ref id, ref cgrpId);
                offset += xde_int.serialize(dest, id, offset);
                offset += xde_int.serialize(dest, cgrpId, offset);
            }

            return offset - startOffset;
        }

        /// <summary>
        /// A group missing from the scene rules is written, as Deserialize reads it, by the id of
        /// the object whose additional rules hold it and its index in those rules.
        /// </summary>
        private static void GroupOfAdditionalRules(Core.Collision.XdeCollisionGroup group, ref int id, ref int cgrpId)
        {
            // A non-negative index means the scene rules hold the group and id stays -1. Otherwise
            // the first XdeAdditionalRules in the search whose first rule contains the group
            // supplies its GameObject instance id and index; objects with no rules are passed
            // over.
            if (cgrpId >= 0) return;
            foreach (var aRules in Object.FindObjectsOfType<Core.Collision.XdeAdditionalRules>())
            {
                if (aRules.rules.Count > 0 && aRules.rules[0].GetGroupIndex(group) >= 0)
                {
                    id = aRules.gameObject.GetInstanceID();
                    cgrpId = aRules.rules[0].GetGroupIndex(group);
                    return;
                }
            }
        }

        public override int Deserialize(byte[] src, Core.XdeRigidBody rb, int offset)
        {
            int startOffset = offset;

            // Mass and the weight flag are read straight into the rigid body's fields by
            // reference.
            offset += xde_double.deserialize(src, ref rb.mass, offset);

            offset += xde_bool.deserialize(src, ref rb.weightEnabledOnStart, offset);

            string materialName = "";
            offset += xde_string.deserialize(src, ref materialName, offset);
            // The saved name is passed to ScriptableObjectSerializer.FindOrCreate and its result
            // is assigned as the contact material.
            var contactMaterial = SerializerV8.ScriptableObjectSerializer.FindOrCreate<Core.Collision.XdeContactMaterial>(materialName);
            rb.contactMaterial = contactMaterial;

            int cgSize = 0;
            offset += xde_int.deserialize(src, ref cgSize, offset);
            int i32 = 0;
            int intSize = xde_int.size(ref i32);
            // Each group pair is two ints, so cgSize pairs need cgSize * 2 * intSize bytes; if
            // ints encode as four bytes, three pairs need 24 bytes after offset or the read throws
            // InvalidDataException.
            if (cgSize < 0 || (long)cgSize * 2 * intSize > (long)src.Length - offset)
                throw new System.IO.InvalidDataException("Invalid collision group count " + cgSize);
            for (int i = 0; i < cgSize; ++i)
            {
                int id = 0;
                offset += xde_int.deserialize(src, ref id, offset);
                int cgrpId = 0;
                offset += xde_int.deserialize(src, ref cgrpId, offset);

                // Both ints are read before any skip, so a rejected pair still leaves offset at
                // the next pair.
                if (cgrpId < 0)
                {
                    Debug.Log("There was an invalid collision group index when deserializing XdeRigidBody " + rb.name);
                    continue;
                }

                Core.Collision.XdeCollisionRuleSet cRules = null;
                Core.Collision.XdeAdditionalRules aRules = null;
                // id -1 selects the scene's rule set, found through the XdeScene if there is one;
                // any other id must be a saved instance id present in oldUidToNewGO, whose
                // XdeAdditionalRules are used. If neither rule set is found, the pair adds no
                // group and nothing is logged.
                if (id == -1)
                {
                    cRules = Object.FindObjectOfType<Core.XdeScene>()?.GetComponent<Core.Collision.XdeCollisionRuleSet>();
                }
                else if (SceneSerializer.oldUidToNewGO.ContainsKey(id))
                {
                    aRules = SceneSerializer.oldUidToNewGO[id].GetComponent<Core.Collision.XdeAdditionalRules>();
                }
                else
                {
                    Debug.Log("There was a missing XdeAdditionalRules reference when deserializing XdeRigidBody " + rb.name);
                    continue;
                }

                if (cRules != null)
                {
                    // The first rule's group list is padded with new XdeCollisionGroup instances
                    // until cgrpId is a valid index; with two groups and cgrpId 4, three groups
                    // are added at indices 2, 3 and 4.
                    if (cgrpId >= cRules.rules[0].groups.Count)
                    {
                        for (int j = cRules.rules[0].groups.Count; j <= cgrpId; ++j)
                        {
                            var cgrp = UnityEngine.ScriptableObject.CreateInstance<Core.Collision.XdeCollisionGroup>();
                            cRules.rules[0].groups.Add(cgrp);
                        }
                    }
                    // The group is appended, and groups already on the rigid body are kept, so
                    // reading into a body that has groups adds to them.
                    rb.collisionGroups.Add(cRules.rules[0].groups[cgrpId]);
                }
                else if (aRules != null)
                {
                    // Same padding as for the scene rules, applied to the additional rules' first
                    // rule.
                    if (cgrpId >= aRules.rules[0].groups.Count)
                    {
                        for (int j = aRules.rules[0].groups.Count; j <= cgrpId; ++j)
                        {
                            var cgrp = UnityEngine.ScriptableObject.CreateInstance<Core.Collision.XdeCollisionGroup>();
                            aRules.rules[0].groups.Add(cgrp);
                        }
                    }
                    rb.collisionGroups.Add(aRules.rules[0].groups[cgrpId]);
                }
            }
            return offset - startOffset;
        }
    }
}
