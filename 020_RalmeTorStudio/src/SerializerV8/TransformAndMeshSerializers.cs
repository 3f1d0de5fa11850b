/*
 * Writes Unity transforms, meshes and mesh renderers into a caller-supplied byte buffer as nested
 * MessagePack-style arrays, and reads them back onto GameObjects. Every record is built by a Size
 * method that must add up exactly the same items as its matching Serialize, so a caller can size
 * the buffer first and then write at successive offsets. Each Serialize or Deserialize returns the
 * bytes it consumed, and callers add that to their running offset. The Global, Local, MeshFilter
 * and MeshRenderer serializers restore data in Create and return 0 from Deserialize, while the two
 * recorders restore data in Deserialize.
 */
using System;
using UnityEngine;
using RalmeTor.Studio.Actions;
using msgpack = xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    /// <summary>
    /// Pairs a component serializer with a Type; nothing in this file reads either field.
    /// </summary>
    public class LegacyComponentSerializer {
        public IComponentSerializer serializer;
        public Type type;

        public LegacyComponentSerializer(IComponentSerializer s, Type t) {
            serializer = s;
            type = t;
        }
    }

    /// <summary>
    /// Shared static helpers for one transform record: a 5-item array of version, local flag,
    /// position, rotation and scale, used by every transform serializer below.
    /// </summary>
    public class TransformSerializer {

        ///////  Version  //////////
        private static Int32 version = 0;


        /// <summary>
        /// Must count the same five items that Serialize writes; when useLocalTransform is false,
        /// the record holds world position, world rotation and lossyScale.
        /// </summary>
        public static Int32 Size(Transform value, bool useLocalTransform = true)
        {
            // Header (5 elements), Version, UseLocalTransform?, LocalPosition, LocalRotation, LocalScale
            var size = 0;
            // The 5 matches the array header count written by Serialize: version, flag, position,
            // rotation and scale.
            size += msgpack.xsm_headers.headerSize3(5);
            // The size helpers take their arguments by ref, so the static field and parameter are
            // passed directly, and each value is copied into a local first.
            size += xde_types.xde_int.size(ref version);
            size += xde_types.xde_bool.size(ref useLocalTransform);
            {
                // The same flag chooses between local and world values here and in Serialize, so
                // the computed size matches the bytes actually written.
                var value1 = useLocalTransform ? value.localPosition : value.position;
                size += xde_types.xde_vector3f.size(ref value1);
                var value2 = useLocalTransform ? value.localRotation : value.rotation;
                size += xde_types.xde_quaternionf.size(ref value2);
                var value3 = useLocalTransform ? value.localScale : value.lossyScale;
                size += xde_types.xde_vector3f.size(ref value3);
            }
            return size;
        }


        /// Serialization signature
        public static Int32 Serialize(byte[] dest, Transform value, Int32 offset, bool useLocalTransform = true)
        {
            // Keeps the start offset so the return value is the total bytes written, not the end
            // position.
            var dest_orig = offset;

            // Each write returns its own length, which moves the offset forward; the order here
            // fixes the order DeserializeV0 reads in.
            offset += msgpack.xsm_headers.serializeArrayHeader(dest, 5, offset); // header
            // The version comes right after the header so Deserialize can pick a reader before
            // touching the remaining fields.
            offset += xde_types.xde_int.serialize(dest, version, offset);
            // The flag is stored in the record, so the reader restores local or world values
            // according to the data, whatever the reading serializer would have chosen when
            // writing.
            offset += xde_types.xde_bool.serialize(dest, useLocalTransform, offset);
            offset += xde_types.xde_vector3f.serialize(dest, useLocalTransform ? value.localPosition : value.position, offset);
            offset += xde_types.xde_quaternionf.serialize(dest, useLocalTransform ? value.localRotation : value.rotation, offset);
            offset += xde_types.xde_vector3f.serialize(dest, useLocalTransform ? value.localScale : value.lossyScale, offset);

            // Returns a byte count; for example, starting at offset 40 and ending at 90 returns
            // 50.
            return offset - dest_orig;
        }

        ///////  Deserialization signature  //////////
        public static Int32 Deserialize(byte[] src, Transform value, Int32 offset)
        {

            // Returns bytes consumed, measured from this start offset.
            var src_orig = offset;

            Int32 fieldCount = 0;
            // The header's item count is read into fieldCount to move past the header; the fields
            // are then read in a fixed order.
            offset += msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref fieldCount);

            // Starts at -1 so that only a value actually read as 0 selects the V0 reader.
            Int32 version = -1;
            offset += xde_types.xde_int.deserialize(src, ref version, offset);
            // For any other version only the header and version bytes are counted in the returned
            // size, and the Transform is left unchanged.
            if (version == 0)
            {
                offset += DeserializeV0(src, value, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize Transform : version " + version.ToString() + " not supported");
            }
            return offset - src_orig;
        }

        /// <summary>
        /// Reads the fields that follow the version in the order Serialize wrote them: flag,
        /// position, rotation, scale.
        /// </summary>
        private static Int32 DeserializeV0(byte[] src, Transform value, Int32 offset)
        {
            var src_orig = offset;

            bool useLocalTransform = true;
            // The flag decides whether the three values below are applied as local or world
            // values.
            offset += xde_types.xde_bool.deserialize(src, ref useLocalTransform, offset);
            Vector3 tmpPosition = Vector3.zero;
            Vector3 tmpScale = Vector3.zero;
            Quaternion tmpRot = Quaternion.identity;
            // All three values are read before any is applied, so the offset advances the same way
            // in both branches.
            offset += xde_types.xde_vector3f.deserialize(src, ref tmpPosition, offset);
            offset += xde_types.xde_quaternionf.deserialize(src, ref tmpRot, offset);
            offset += xde_types.xde_vector3f.deserialize(src, ref tmpScale, offset);

            // Local values apply directly because they are relative to the parent, just as they
            // were recorded.
            if (useLocalTransform)
            {
                value.localPosition = tmpPosition;
                value.localRotation = tmpRot;
                value.localScale = tmpScale;
            }
            else
            {
                // World position and rotation have setters, but world scale does not, so it is
                // derived in the next two lines.
                value.position = tmpPosition;
                value.rotation = tmpRot;
                // Resetting local scale to one makes lossyScale report only the parents' scale
                // before the division below.
                value.localScale = Vector3.one;
                // Divides the stored world scale by the parents' scale; for example, a stored
                // world scale of (4,4,4) under a parent at (2,2,2) gives a local scale of (2,2,2).
                // A zero component in the parents' scale yields an infinite or NaN result.
                value.localScale = new Vector3(tmpScale.x / value.lossyScale.x, tmpScale.y / value.lossyScale.y, tmpScale.z / value.lossyScale.z);
            }
            return offset - src_orig;
        }

    }

    //*************************
    public class TransformGlobalSerializer : ComponentSerializer<Transform>
    {
        /// <summary>
        /// Always records world values, whatever the transform's parent.
        /// </summary>
        public override Int32 Size(Transform value)
        {
            return TransformSerializer.Size(value, false);
        }

        /// <summary>
        /// Passes false so that position, rotation and lossyScale are written as world values,
        /// matching Size above.
        /// </summary>
        public override Int32 Serialize(byte[] dest, Transform value, Int32 offset)
        {
            return TransformSerializer.Serialize(dest, value, offset, false);
        }



        /// <summary>
        /// Restores the transform while the GameObject is being built, and returns the bytes read
        /// so the caller can advance its offset.
        /// </summary>
        public override Int32 Create(byte[] src, GameObject value, Int32 offset)
        {
            // Every GameObject already carries a Transform, so the base call finds one and adds
            // nothing; its return of 0 is ignored.
            base.Create(src, value, offset);
            // The record's own flag decides local or world restore, so the flag this class wrote
            // (false) is honoured.
            return TransformSerializer.Deserialize(src, value.GetComponent<Transform>(), offset);
        }

        /// <summary>
        /// Returns 0 and reads nothing, because this serializer's data is consumed in Create.
        /// </summary>
        public override Int32 Deserialize(byte[] src, Transform value, Int32 offset)
        {
            return 0;
        }

    }

    /************************/
    public class TransformLocalSerializer : ComponentSerializer<Transform>
    {

        /// <summary>
        /// Same record layout as the global serializer, but values are relative to the parent.
        /// </summary>
        public override int Size(Transform value)
        {
            return TransformSerializer.Size(value, true);
        }

        /// <summary>
        /// Passes true so that localPosition, localRotation and localScale are written.
        /// </summary>
        public override int Serialize(byte[] dest, Transform value, int offset)
        {
            return TransformSerializer.Serialize(dest, value, offset, true);
        }

        /// <summary>
        /// Restores the transform during creation and returns the bytes read.
        /// </summary>
        public override int Create(byte[] src, GameObject value, int offset)
        {
            base.Create(src, value, offset);
            // Deserialize reads the stored flag, so a local record is restored through the local
            // setters.
            return TransformSerializer.Deserialize(src, value.GetComponent<Transform>(), offset);
        }

        /// <summary>
        /// Returns 0 and consumes no bytes, because the data was already read in Create.
        /// </summary>
        public override int Deserialize(byte[] src, Transform value, int offset)
        {
            return 0;
        }

    }

    /************************/
    public class TransformRecorder : ComponentSerializer<Transform>
    {
        /// <summary>
        /// False makes the base Component overloads fetch the Transform with GetComponent from
        /// whatever component they are handed, instead of casting that component to Transform.
        /// </summary>
        public override bool UseExactType()
        {
            return false;
        }

        /// <summary>
        /// Recorded in world space, so a replayed transform lands in the same place even if its
        /// parent differs.
        /// </summary>
        public override int Size(Transform value)
        {
            return TransformSerializer.Size(value, false);
        }

        /// <summary>
        /// Writes world values, matching the size above.
        /// </summary>
        public override int Serialize(byte[] dest, Transform value, int offset)
        {
            return TransformSerializer.Serialize(dest, value, offset, false);
        }

        /// <summary>
        /// Unlike the global and local serializers, this one applies the data in Deserialize, on an
        /// object that already exists.
        /// </summary>
        public override int Deserialize(byte[] src, Transform value, int offset)
        {
            return TransformSerializer.Deserialize(src, value, offset);
        }

    }

    /************************/
    public class RectTransformRecorder : ComponentSerializer<RectTransform>
    {

        ///////  Version  //////////
        private static Int32 version = 0;

        /// <summary>
        /// The base overloads fetch the RectTransform with GetComponent, so the component handed in
        /// can be of another type on the same object.
        /// </summary>
        public override bool UseExactType()
        {
            return false;
        }

        /// <summary>
        /// Layout is a 3-item array: version, a nested 5-item world transform record, and the
        /// object's own active flag.
        /// </summary>
        public override Int32 Size(RectTransform value)
        {
            // Copied into a local because the size helper takes it by ref; activeSelf ignores the
            // parents' active state.
            var bool_active = value.gameObject.activeSelf;
            var size = 0;
            // The nested transform record counts as a single item of this array, which is why the
            // header says 3.
            size += msgpack.xsm_headers.headerSize3(3);
            size += xde_types.xde_int.size(ref version);
            // The nested record carries its own header and version, so its size comes from
            // TransformSerializer.
            size += TransformSerializer.Size(value, false);
            size += xde_types.xde_bool.size(ref bool_active);
            return size;
        }

        public override Int32 Serialize(byte[] dest, RectTransform value, Int32 offset)
        {
            var dest_orig = offset;

            // Written in the same order that Size counted them, so the bytes match the computed
            // size.
            offset += msgpack.xsm_headers.serializeArrayHeader(dest, 3, offset); // header
            offset += xde_types.xde_int.serialize(dest, version, offset);
            // A RectTransform is a Transform, so the shared world-space writer handles it
            // directly.
            offset += TransformSerializer.Serialize(dest, value, offset, false);
            // The active flag is written last and read back last by DeserializeV0.
            offset += xde_types.xde_bool.serialize(dest, value.gameObject.activeSelf, offset);

            return offset - dest_orig;
        }


        /// <summary>
        /// Reads this wrapper's header and version, then hands the nested record to DeserializeV0.
        /// </summary>
        public override Int32 Deserialize(byte[] src, RectTransform value, Int32 offset)
        {

            var src_orig = offset;

            Int32 fieldCount = 0;
            offset += msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref fieldCount);

            // Starts at -1 so that only a version actually read as 0 takes the V0 path.
            Int32 version = -1;
            offset += xde_types.xde_int.deserialize(src, ref version, offset);
            // For any other version, neither the transform nor the active state is applied, and
            // only the header and version bytes are counted.
            if (version == 0)
            {
                offset += DeserializeV0(src, value, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize GameObject : version " + version.ToString() + " not supported");
            }
            return offset - src_orig;
        }


        /// <summary>
        /// Takes a Transform, which the RectTransform passed by Deserialize satisfies; the nested
        /// record's own flag decides local or world restore.
        /// </summary>
        private static Int32 DeserializeV0(byte[] src, Transform value, Int32 offset)
        {
            var src_orig = offset;
            // The nested record checks its own version separately from the outer one.
            offset += TransformSerializer.Deserialize(src, value, offset);
            bool active = true;
            offset += xde_types.xde_bool.deserialize(src, ref active, offset);
            // Applied after the transform values, once the nested record has been read.
            value.gameObject.SetActive(active);

            return offset - src_orig;
        }
    }

    /************************/
    public class MeshFilterSerializer : ComponentSerializer<MeshFilter>
    {

        ///////  Version  //////////
        private static Int32 version = 0;


        /// <summary>
        /// Layout is a 3-item array: version, a has-mesh flag, then either a mesh record or a nil
        /// placeholder.
        /// </summary>
        public override Int32 Size(MeshFilter value)
        {
            var size = 0;
            size += msgpack.xsm_headers.headerSize3(3);
            size += xde_types.xde_int.size(ref version);
            // Reads sharedMesh, so the asset itself is measured rather than an instanced copy.
            var mesh = value.sharedMesh;
            bool hasMesh = mesh != null;
            size += xde_types.xde_bool.size(ref hasMesh);
            if (hasMesh)
            {
                // The static Mesh overload counts the full mesh record, including every submesh.
                size += MeshFilterSerializer.Size(mesh);
            }
            else
            {
                // The nil keeps the item count at 3 even without a mesh.
                size += msgpack.xmp_nil.size();
            }
            return size;
        }


        /// <summary>
        /// Must match Serialize(dest, Mesh, offset) item for item, because the buffer is sized from
        /// this value.
        /// </summary>
        public static Int32 Size(Mesh value)
        {

            var size = 0;
            // header for value : Name, IndexFormat(32/16), SubMeshCount, Vertices, Normals, VertexColors, UVs, UV2s ,UV3s ,UV4s
            var subMeshCount = value.subMeshCount;
            // Ten fixed items plus one per submesh; for example, a mesh with 2 submeshes gets a
            // header of 12.
            size += msgpack.xsm_headers.headerSize3(10 + subMeshCount);
            {
                // The name is copied into a local because the size helper takes it by ref.
                var valueName = value.name;
                size += xde_types.xde_string.size(ref valueName);
                // The index format is stored as an int and cast back to IndexFormat on read.
                var valueIndexFormat = (int)value.indexFormat;
                size += xde_types.xde_int.size(ref valueIndexFormat);
                // The submesh count is stored as a field as well as folded into the header, and
                // the reader uses the field.
                size += xde_types.xde_int.size(ref subMeshCount);

                // Sizes the seven attribute arrays in the same order Serialize writes them:
                // vertices, normals, colors32, then uv to uv4.
                size += VectorVector3Serializer.Size(value.vertices);
                size += VectorVector3Serializer.Size(value.normals);
                size += VectorColor32Serializer.Size(value.colors32);
                size += VectorVector2Serializer.Size(value.uv);
                size += VectorVector2Serializer.Size(value.uv2);
                size += VectorVector2Serializer.Size(value.uv3);
                size += VectorVector2Serializer.Size(value.uv4);
            }

            // One 2-item submesh record per submesh, in index order.
            for (int i = 0; i < subMeshCount; i++)
            {
                size += MeshFilterSerializer.Size(value, i);
            }

            return size;
        }

        /// <summary>
        /// Each submesh record is a 2-item array: the topology as an int, then its index list or
        /// nil.
        /// </summary>
        public static Int32 Size(Mesh value, int submeshId)
        {
            var size = 0;
            // header (2 elements) : Topology, Triangles / Indices
            size += msgpack.xsm_headers.headerSize3(2);
            // The topology decides which index source is measured, matching the branch in
            // Serialize.
            var topology = value.GetTopology(submeshId);
            var valueTopology = (int)topology;
            size += xde_types.xde_int.size(ref valueTopology);
            // Triangle indices come from GetTriangles.
            if (topology == MeshTopology.Triangles)
            {
                // Export triangles
                var tmp = value.GetTriangles(submeshId);
                // Indices are sized with the fixed-width int vector helper, the same one used to
                // write and read them.
                size += VectorFixedIntSerializer.Size(tmp);
            }
            else if (topology == MeshTopology.Lines)
            {
                // Export Indices
                var tmp = value.GetIndices(submeshId);
                // Line submeshes store their raw index list from GetIndices.
                size += VectorFixedIntSerializer.Size(tmp);
            }
            else
            {
                // For any other topology, such as quads or points, only a nil is stored, so their
                // indices are not kept.
                size += msgpack.xmp_nil.size();
            }
            return size;
        }




        /// <summary>
        /// Writes what Size(MeshFilter) counted: header, version, has-mesh flag, then mesh or nil.
        /// </summary>
        public override Int32 Serialize(byte[] dest, MeshFilter value, Int32 offset)
        {
            var dest_orig = offset;

            offset += msgpack.xsm_headers.serializeArrayHeader(dest, 3, offset); // header
            offset += xde_types.xde_int.serialize(dest, version, offset);
            // Reads sharedMesh, the same mesh Size measured.
            var mesh = value.sharedMesh;
            bool hasMesh = mesh != null;
            // The flag tells the reader whether a mesh record or a nil follows.
            offset += xde_types.xde_bool.serialize(dest, hasMesh, offset);
            if (hasMesh)
            {
                // The nested mesh record includes all of its submesh records.
                offset += MeshFilterSerializer.Serialize(dest, mesh, offset);
            }
            else
            {
                // The nil placeholder keeps the array at 3 items when there is no mesh.
                offset += msgpack.xmp_nil.serialize(dest, offset);
            }
            return offset - dest_orig;
        }



        /// <summary>
        /// Writes name, index format, submesh count and the seven attribute arrays, then one record
        /// per submesh.
        /// </summary>
        public static Int32 Serialize(byte[] dest, Mesh value, Int32 offset)
        {
            var dest_orig = offset;
            var subMeshCount = value.subMeshCount;
            // Header of 10 plus one per submesh, the same count Size(Mesh) used.
            offset += msgpack.xsm_headers.serializeArrayHeader(dest, 10 + subMeshCount, offset); // header
            offset += xde_types.xde_string.serialize(dest, value.name, offset);
            offset += xde_types.xde_int.serialize(dest, (int)value.indexFormat, offset);
            offset += xde_types.xde_int.serialize(dest, subMeshCount, offset);

            /* Write mesh data */
            offset += VectorVector3Serializer.Serialize(dest, value.vertices, offset);
            // Attribute arrays go out in a fixed order that Deserialize(ref Mesh) reads back in
            // the same order.
            offset += VectorVector3Serializer.Serialize(dest, value.normals, offset);
            offset += VectorColor32Serializer.Serialize(dest, value.colors32, offset);
            offset += VectorVector2Serializer.Serialize(dest, value.uv, offset);
            offset += VectorVector2Serializer.Serialize(dest, value.uv2, offset);
            offset += VectorVector2Serializer.Serialize(dest, value.uv3, offset);
            offset += VectorVector2Serializer.Serialize(dest, value.uv4, offset);

            // Submesh records follow all attribute arrays, so the reader has set the vertices
            // before any indices.
            for (int i = 0; i < subMeshCount; i++)
            {
                offset += MeshFilterSerializer.Serialize(dest, value, offset, i);
            }

            return offset - dest_orig;
        }


        /// <summary>
        /// The topology is written first so the reader knows whether an index list or nil follows.
        /// </summary>
        public static Int32 Serialize(byte[] dest, Mesh value, Int32 offset, int submeshId)
        {
            var dest_orig = offset;
            offset += msgpack.xsm_headers.serializeArrayHeader(dest, 2, offset); // header

            // Stored as the int value of MeshTopology.
            var topology = value.GetTopology(submeshId);
            offset += xde_types.xde_int.serialize(dest, (int)topology, offset);
            if (topology == MeshTopology.Triangles)
            {
                // Export triangles
                var tmp = value.GetTriangles(submeshId);
                // Writes the triangle list for this submesh.
                offset += VectorFixedIntSerializer.Serialize(dest, tmp, offset);
            }
            else if (topology == MeshTopology.Lines)
            {
                // Export Indices
                var tmp = value.GetIndices(submeshId);
                // Writes the line index list for this submesh.
                offset += VectorFixedIntSerializer.Serialize(dest, tmp, offset);
            }
            else
            {
                // Other topologies write only a nil, matching the size counted earlier.
                offset += msgpack.xmp_nil.serialize(dest, offset);
            }
            return offset - dest_orig;
        }





        /// <summary>
        /// Returns 0 and reads nothing, because mesh data is consumed in Create.
        /// </summary>
        public override Int32 Deserialize(byte[] src, MeshFilter value, Int32 offset)
        {
            return 0;
        }



        /// <summary>
        /// Reads the MeshFilter record while the GameObject is being built, and returns the bytes
        /// consumed so the caller can advance.
        /// </summary>
        public override Int32 Create(byte[] src, GameObject value, Int32 offset)
        {
            var src_orig = offset;

            Int32 fieldCount = 0;
            // The header count lands in fieldCount, and the fields are then read in a fixed order.
            offset += msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref fieldCount);

            int version = 0;
            offset += xde_types.xde_int.deserialize(src, ref version, offset);
            // For any other version only the error is logged, and the has-mesh flag and mesh data
            // are left unread.
            if (version == 0)
            {
                offset += DeserializeV0(src, value, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize MeshFilter : version " + version.ToString() + " not supported");
            }

            return offset - src_orig;
        }


        /// <summary>
        /// Reuses an existing MeshFilter or adds one, then reads the has-mesh flag and the mesh or
        /// nil.
        /// </summary>
        private static Int32 DeserializeV0(byte[] src, GameObject value, Int32 offset)
        {

            var src_orig = offset;
            MeshFilter meshFilter = value.GetComponent<MeshFilter>();
            if (meshFilter == null)
            {
                meshFilter = value.AddComponent<MeshFilter>();
            }

            bool hasMesh = false;
            offset += xde_types.xde_bool.deserialize(src, ref hasMesh, offset);
            if (hasMesh)
            {
                // A fresh Mesh is built for each record, so meshes are not shared between restored
                // objects.
                Mesh mesh = new Mesh();
                // Passed by ref, but Deserialize fills in this same instance.
                offset += MeshFilterSerializer.Deserialize(src, ref mesh, offset);
                // Assigned through mesh, while Serialize reads sharedMesh.
                meshFilter.mesh = mesh;
            }
            else
            {
                // Moves past the nil placeholder so the offset stays aligned with what Serialize
                // wrote.
                offset += msgpack.xmp_nil.deserialize(src, offset);
            }

            return offset - src_orig;

        }


        /// <summary>
        /// Fills an existing Mesh in the same order Serialize(dest, Mesh) wrote it, and returns the
        /// bytes consumed.
        /// </summary>
        public static Int32 Deserialize(byte[] src, ref Mesh value, Int32 offset)
        {
            var src_orig = offset;

            Int32 fieldCount = 0;
            offset += msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref fieldCount);

            {
                // Each value is read into a local and then assigned to the mesh.
                string name = "";
                offset += xde_types.xde_string.deserialize(src, ref name, offset);
                value.name = name;
                int indexFormat = 0;
                offset += xde_types.xde_int.deserialize(src, ref indexFormat, offset);
                // The index format is set before vertices are assigned, so the index buffer uses
                // the stored format.
                value.indexFormat = (UnityEngine.Rendering.IndexFormat)indexFormat;
                int subMeshCount = 0;
                offset += xde_types.xde_int.deserialize(src, ref subMeshCount, offset);
                // The submesh count is set before the submesh loop, which writes indices by
                // submesh index.
                value.subMeshCount = subMeshCount;

                // Each array starts empty and is replaced by what is read from the buffer.
                Vector3[] vertices = new Vector3[0];
                offset += VectorVector3Serializer.Deserialize(src, ref vertices, offset);
                Vector3[] normals = new Vector3[0];
                offset += VectorVector3Serializer.Deserialize(src, ref normals, offset);
                Color32[] colors32 = new Color32[0];
                offset += VectorColor32Serializer.Deserialize(src, ref colors32, offset);
                Vector2[] uv = new Vector2[0];
                offset += VectorVector2Serializer.Deserialize(src, ref uv, offset);
                Vector2[] uv2 = new Vector2[0];
                offset += VectorVector2Serializer.Deserialize(src, ref uv2, offset);
                Vector2[] uv3 = new Vector2[0];
                offset += VectorVector2Serializer.Deserialize(src, ref uv3, offset);
                Vector2[] uv4 = new Vector2[0];
                offset += VectorVector2Serializer.Deserialize(src, ref uv4, offset);

                // Update
                value.vertices = vertices;
                // Vertices are assigned first, because the other attribute arrays are checked
                // against the vertex count.
                value.normals = normals;
                value.colors32 = colors32;
                value.uv = uv;
                value.uv2 = uv2;
                value.uv3 = uv3;
                value.uv4 = uv4;
                // Submesh indices are read last, after the vertices exist, so each index refers to
                // a vertex that is already set.
                for (int i = 0; i < subMeshCount; i++)
                {
                    offset += MeshFilterSerializer.Deserialize(src, ref value, offset, i);
                }
            }

            return offset - src_orig;
        }



        /// <summary>
        /// Reads one 2-item submesh record: the topology, then an index list or nil.
        /// </summary>
        public static Int32 Deserialize(byte[] src, ref Mesh value, Int32 offset, int submeshId)
        {
            var src_orig = offset;

            Int32 fieldCount = 0;
            offset += msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref fieldCount);

            // Read as a raw int and compared against the MeshTopology values that Serialize wrote.
            int topology = 0;
            offset += xde_types.xde_int.deserialize(src, ref topology, offset);
            // 0 is the value of MeshTopology.Triangles, so this branch restores triangle lists.
            if (topology == 0)
            {
                int[] tmp = new int[0];
                offset += VectorFixedIntSerializer.Deserialize(src, ref tmp, offset);
                // Sets the triangle indices for this submesh.
                value.SetTriangles(tmp, submeshId);
            }
            else if (topology == (int)MeshTopology.Lines)
            {
                int[] tmp = new int[0];
                offset += VectorFixedIntSerializer.Deserialize(src, ref tmp, offset);
                // Restores line indices with an explicit Lines topology.
                value.SetIndices(tmp, MeshTopology.Lines, submeshId);
            }
            else
            {
                // Any other topology carries only a nil, which is skipped so the offset stays
                // aligned.
                offset += msgpack.xmp_nil.deserialize(src, offset);
            }

            return offset - src_orig;
        }

    }


    //////  MeshRenderer serializer  

    public class MeshRendererSerializer : ComponentSerializer<MeshRenderer>
    {

        ///////  Version  //////////
        private static Int32 version = 0;


        /// <summary>
        /// Layout is an array of 3 + n items: version, enabled flag, material count, then one entry
        /// per material; for example, 2 materials gives a header of 5.
        /// </summary>
        public override Int32 Size(MeshRenderer value)
        {
            // 3 + array : version, bool enabled, MaterialLength, Materials
            var skinSize = 0;
            // The material count fixes both the header size and the number of material records
            // that follow.
            int materialLength = value.sharedMaterials.Length;
            skinSize += msgpack.xsm_headers.headerSize3(3 + materialLength);
            skinSize += xde_types.xde_int.size(ref version);
            {
                var enabled = value.enabled;
                skinSize += xde_types.xde_bool.size(ref enabled);
            }
            skinSize += xde_types.xde_int.size(ref materialLength);
            for (int i = 0; i < materialLength; i++)
            {
                // Each material's size comes from MaterialSerializer, in array order.
                skinSize += MaterialSerializer.Size(value.sharedMaterials[i]);
            }
            return skinSize;
        }

        /// Serialization signature
        public override Int32 Serialize(byte[] dest, MeshRenderer value, Int32 offset)
        {
            // Writes in the order Size counted: header, version, enabled, count, then each
            // material.
            var dest_orig = offset;
            int materialLength = value.sharedMaterials.Length;
            offset += msgpack.xsm_headers.serializeArrayHeader(dest, 3 + materialLength, offset); // header
            offset += xde_types.xde_int.serialize(dest, version, offset);
            offset += xde_types.xde_bool.serialize(dest, value.enabled, offset);
            offset += xde_types.xde_int.serialize(dest, materialLength, offset);
            for (int i = 0; i < materialLength; i++)
            {
                // Materials are written in array order, and DeserializeV0 fills slots in the same
                // order.
                offset += MaterialSerializer.Serialize(dest, value.sharedMaterials[i], offset);
            }

            return offset - dest_orig;
        }

        /// <summary>
        /// Returns 0 and reads nothing, because renderer data is consumed in Create.
        /// </summary>
        public override Int32 Deserialize(byte[] src, MeshRenderer value, Int32 offset)
        {
            return 0;
        }


        /// <summary>
        /// Reads the renderer record while the GameObject is being built, and returns the bytes
        /// consumed.
        /// </summary>
        public override Int32 Create(byte[] src, GameObject value, Int32 offset)
        {
            var src_orig = offset;
            Int32 fieldCount = 0;
            offset += msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref fieldCount);

            // Starts at -1 so that only a version actually read as 0 selects the V0 reader.
            Int32 version = -1;
            offset += xde_types.xde_int.deserialize(src, ref version, offset);
            // For any other version the renderer is neither added nor changed, and only the header
            // and version bytes are counted.
            if (version == 0)
            {
                offset += DeserializeV0(src, value, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize MeshRenderer : version " + version.ToString() + " not supported");
            }
            return offset - src_orig;
        }



        /// <summary>
        /// Reuses an existing MeshRenderer or adds one, then restores its enabled state and
        /// material list.
        /// </summary>
        private static Int32 DeserializeV0(byte[] src, GameObject value, Int32 offset)
        {
            var src_orig = offset;
            MeshRenderer meshRenderer = value.GetComponent<MeshRenderer>();
            if (meshRenderer == null)
            {
                meshRenderer = value.AddComponent<MeshRenderer>();
            }
            bool enabled = true;
            offset += xde_types.xde_bool.deserialize(src, ref enabled, offset);
            // Enabled is applied before the materials are read.
            meshRenderer.enabled = enabled;
            int materialLength = 0;

            // The stored count sizes the new material array; a count of 0 leaves the renderer with
            // no materials.
            offset += xde_types.xde_int.deserialize(src, ref materialLength, offset);
            var materials = new Material[materialLength];
            for (int i = 0; i < materialLength; i++)
            {
                Material mat = null;
                // Each material starts as null and is filled in by MaterialSerializer.Deserialize
                // through the ref.
                offset += MaterialSerializer.Deserialize(src, ref mat, offset);
                materials[i] = mat;
            }
            // The whole array is assigned at once, replacing any materials the renderer already
            // had.
            meshRenderer.sharedMaterials = materials;
            return offset - src_orig;
        }

    }
}
