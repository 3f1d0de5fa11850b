/*
 * Writes a MeshFilter's shared mesh into a byte buffer and builds a new Mesh from it on load. Size
 * computes the byte count Serialize will write, so a buffer can be allocated first, and both walk
 * the same field order. That order is version, a presence byte, index format, sub-mesh count,
 * name, the vertex, normal, color and four UV arrays each behind a count, then one triangle list
 * per sub-mesh. Create reads the version and dispatches to DeserializeV61 for that layout, or to
 * DeserializeV60 for an older one without sub-mesh count, uv4 or per-sub-mesh triangles.
 * CheckCount guards every array allocation, and the Color32 helpers pack a color as four bytes for
 * other serializers too.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace RalmeTor.Studio.SerializerV6
{
    public class MeshSerializer : SerializerV8.ComponentSerializer<MeshFilter>
    {
        /// <summary>
        /// Format version written by Serialize. Create understands 1 and 0.
        /// </summary>
        private static int version = 1;
        //----------------------------------------------------------------
        //                      SERIALIZATION
        //----------------------------------------------------------------
        public override int Size(MeshFilter mf)
        {
            // Version
            int size = 0;
            // Must stay in step with Serialize field by field. A mismatch leaves the buffer too
            // small or with unused bytes at the end.
            size += xde_types.xde_int.size(ref version);

            // Not empty
            size += 1;
            Mesh mesh = mf.sharedMesh;
            // One byte flags whether a mesh follows. With no shared mesh, only the version and
            // this byte are counted.
            if (mesh == null)
            {
                return size;
            }

            // Size of the vertices
            int indexFormat = (int)mesh.indexFormat;
            size += xde_types.xde_int.size(ref indexFormat);
            int subMeshCount = mesh.subMeshCount;
            size += xde_types.xde_int.size(ref subMeshCount);


            // Size of the vertices
            string meshName = mesh.name;
            size += xde_types.xde_string.size(ref meshName);

            // Size of the vertices
            int verticesCount = mesh.vertices.Length;
            size += xde_types.xde_int.size(ref verticesCount);
            if (verticesCount > 0)
            {
                // The size of the first element times the count stands for the whole array; for
                // instance, if one vertex encodes to 12 bytes, 100 vertices add 1200. The count
                // check avoids indexing element 0 of an empty array.
                size += verticesCount * xde_types.xde_vector3f.size(ref mesh.vertices[0]);
            }

            // Size of the normals
            int normalsCount = mesh.normals.Length;
            size += xde_types.xde_int.size(ref normalsCount);
            if (normalsCount > 0)
            {
                size += normalsCount * xde_types.xde_vector3f.size(ref mesh.normals[0]);
            }

            // Size of the colors
            int colorsCount = mesh.colors32.Length;
            size += xde_types.xde_int.size(ref colorsCount);
            if (colorsCount > 0)
            {
                // Colors come from colors32 at four bytes each. A mesh without colors contributes
                // only its zero count.
                size += colorsCount * Size(mesh.colors32[0]);
            }

            // Size of the uv
            int uvCount = mesh.uv.Length;
            size += xde_types.xde_int.size(ref uvCount);
            if (uvCount > 0)
            {
                size += uvCount * xde_types.xde_vector2f.size(ref mesh.uv[0]);
            }

            // Size of the uv2
            int uv2Count = mesh.uv2.Length;
            size += xde_types.xde_int.size(ref uv2Count);
            if (uv2Count > 0)
            {
                size += uv2Count * xde_types.xde_vector2f.size(ref mesh.uv2[0]);
            }

            // Size of the uv3
            int uv3Count = mesh.uv3.Length;
            size += xde_types.xde_int.size(ref uv3Count);
            if (uv3Count > 0)
            {
                size += uv3Count * xde_types.xde_vector2f.size(ref mesh.uv3[0]);
            }

            // Size of the uv4
            int uv4Count = mesh.uv4.Length;
            size += xde_types.xde_int.size(ref uv4Count);
            if (uv4Count > 0)
            {
                size += uv4Count * xde_types.xde_vector2f.size(ref mesh.uv4[0]);
            }

            // The sub-mesh count decides how many triangle lists follow. Each list is fetched
            // through GetTriangles, which is called twice per sub-mesh here.
            for (int i = 0; i < subMeshCount; i++)
            {
                int trisCount = mesh.GetTriangles(i).Length;
                size += xde_types.xde_int.size(ref trisCount);
                if (trisCount > 0)
                {
                    // Indices are cast to uint so their size is taken from the same xde_uint32
                    // encoding that Serialize uses.
                    uint tri = (uint)mesh.GetTriangles(i)[0];
                    size += trisCount * xde_types.xde_uint32.size(ref tri);
                }
            }

            return size;
        }

        /// <summary>
        /// A Color32 always takes four bytes, whatever its value.
        /// </summary>
        public static int Size(Color32 c)
        {
            return 4;
        }

        /// <summary>
        /// Byte order is alpha, red, green, blue. For example, r 10, g 20, b 30, a 255 is written
        /// as 255, 10, 20, 30, and Deserialize reads the same order back.
        /// </summary>
        public static int Serialize(byte[] dest, Color32 c, int offset)
        {
            dest[offset] = c.a;
            dest[offset + 1] = c.r;
            dest[offset + 2] = c.g;
            dest[offset + 3] = c.b;
            return 4;
        }

        /// <summary>
        /// Reads the four bytes in the order Serialize writes them and always returns 4. The
        /// parameter named dest is the source buffer here.
        /// </summary>
        public static int Deserialize(byte[] dest, ref Color32 c, int offset)
        {
            c.a = dest[offset];
            c.r = dest[offset + 1];
            c.g = dest[offset + 2];
            c.b = dest[offset + 3];
            return 4;
        }

        /// <summary>
        /// dest must already be large enough, as computed by Size. Each write advances offset by
        /// the count it returns, and the total written is returned.
        /// </summary>
        public override int Serialize(byte[] dest, MeshFilter mf, int offset)
        {
            int initOffset = offset;

            // The version of the serialization
            offset += xde_types.xde_int.serialize(dest, version, offset);

            Mesh mesh = mf.sharedMesh;

            // If the is not null
            dest[offset] = (byte)(mesh == null ? 0 : 1);
            offset++;
            // A zero presence byte ends the record early, matching the early return in Size.
            if (mesh == null)
            {
                return offset - initOffset;
            }

            // Index format
            int indexFormat = (int)mesh.indexFormat;
            // Index format and sub-mesh count come before the name, and both readers expect the
            // index format first.
            offset += xde_types.xde_int.serialize(dest, indexFormat, offset);

            // The number of sub meshes
            int subMeshCount = mesh.subMeshCount;
            offset += xde_types.xde_int.serialize(dest, subMeshCount, offset);

            // Name
            string n = mesh.name;
            offset += xde_types.xde_string.serialize(dest, mesh.name, offset);

            // The vertices
            Vector3[] vertices = mesh.vertices;
            offset += xde_types.xde_int.serialize(dest, vertices.Length, offset);
            for (int i = 0; i < vertices.Length; i++)
            {
                offset += xde_types.xde_vector3f.serialize(dest, vertices[i], offset);
            }

            // The normals
            Vector3[] normals = mesh.normals;
            offset += xde_types.xde_int.serialize(dest, normals.Length, offset);
            for (int i = 0; i < normals.Length; i++)
            {
                offset += xde_types.xde_vector3f.serialize(dest, normals[i], offset);
            }

            // The colors
            Color32[] colors = mesh.colors32;
            offset += xde_types.xde_int.serialize(dest, colors.Length, offset);
            for (int i = 0; i < colors.Length; i++)
            {
                offset += Serialize(dest, colors[i], offset);
            }

            // The uv
            Vector2[] uv = mesh.uv;
            offset += xde_types.xde_int.serialize(dest, uv.Length, offset);
            for (int i = 0; i < uv.Length; i++)
            {
                offset += xde_types.xde_vector2f.serialize(dest, uv[i], offset);
            }

            // The uv2
            Vector2[] uv2 = mesh.uv2;
            offset += xde_types.xde_int.serialize(dest, uv2.Length, offset);
            for (int i = 0; i < uv2.Length; i++)
            {
                offset += xde_types.xde_vector2f.serialize(dest, uv2[i], offset);
            }

            // The uv3
            Vector2[] uv3 = mesh.uv3;
            offset += xde_types.xde_int.serialize(dest, uv3.Length, offset);
            for (int i = 0; i < uv3.Length; i++)
            {
                offset += xde_types.xde_vector2f.serialize(dest, uv3[i], offset);
            }

            // The uv4
            Vector2[] uv4 = mesh.uv4;
            offset += xde_types.xde_int.serialize(dest, uv4.Length, offset);
            for (int i = 0; i < uv4.Length; i++)
            {
                offset += xde_types.xde_vector2f.serialize(dest, uv4[i], offset);
            }

            // The triangles of each sub mesh
            for (int i = 0; i < subMeshCount; i++)
            {
                // Each sub-mesh gets its own count-prefixed index list, written as uint32 values
                // in GetTriangles order.
                var tris = mesh.GetTriangles(i);
                offset += xde_types.xde_int.serialize(dest, tris.Length, offset);

                for (int j = 0; j < tris.Length; j++)
                {
                    offset += xde_types.xde_uint32.serialize(dest, (uint)tris[j], offset);
                }
            }

            return offset - initOffset;
        }

        //----------------------------------------------------------------
        //                      DESERIALIZATION
        //----------------------------------------------------------------
        public override int Deserialize(byte[] src, MeshFilter value, int offset)
        {
            return 0;
        }

        /// <summary>
        /// Reads the version int and hands the rest of the record to the matching reader. An
        /// unknown version logs an error and only the version bytes count as consumed.
        /// </summary>
        public override int Create(byte[] src, GameObject value, int offset)
        {
            int initOffset = offset;

            int deserializedVersion = 0;
            offset += xde_types.xde_int.deserialize(src, ref deserializedVersion, offset);

            if (deserializedVersion == 1)
            {
                offset += DeserializeV61(src, value, offset);
            }
            else if (deserializedVersion == 0)
            {
                offset += DeserializeV60(src, value, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize MeshFilter : version " + deserializedVersion + " not supported");
            }

            return offset - initOffset;
        }

        /// <summary>
        /// Rejects a negative count, or one whose elements cannot fit in the bytes left after
        /// offset. The product is computed as long so a huge count cannot wrap. For example, 1000
        /// elements of 12 bytes at offset 100 in a 10000-byte buffer need 12000 bytes against 9900
        /// left, so an InvalidDataException is thrown before allocation.
        /// </summary>
        private static void CheckCount(byte[] src, int offset, int count, int elementSize)
        {
            if (count < 0 || (long)count * elementSize > (long)src.Length - offset)
            {
                throw new System.IO.InvalidDataException("Cannot deserialize MeshFilter : invalid element count " + count);
            }
        }

        /// <summary>
        /// Reads the older layout: presence byte, index format, name, vertices, normals, colors,
        /// uv, uv2, uv3, and one triangle list for the whole mesh.
        /// </summary>
        public static int DeserializeV60(byte[] src, GameObject value, int offset)
        {
            int initOffset = offset;

            // Sizes of the serialized elements
            Vector3 v3 = Vector3.zero;
            Vector2 v2 = Vector2.zero;
            uint u32 = 0;
            // Element sizes are measured once from default values for the CheckCount calls.
            // colorSize is always 4.
            int vector3Size = xde_types.xde_vector3f.size(ref v3);
            int vector2Size = xde_types.xde_vector2f.size(ref v2);
            int uint32Size = xde_types.xde_uint32.size(ref u32);
            int colorSize = MeshSerializer.Size(new Color32());

            // We have a mesh to create
            byte exists = src[offset];
            offset++;

            // A zero byte means no mesh was stored, and the GameObject is left untouched.
            if (exists == 0)
            {
                return offset - initOffset;
            }

            Mesh mesh = new Mesh();

            // index format
            int indexFormat = 0;
            offset += xde_types.xde_int.deserialize(src, ref indexFormat, offset);
            // The index format is set before vertices are assigned, so a 32-bit format is already
            // in place when more than 65535 vertices arrive.
            mesh.indexFormat = (IndexFormat)indexFormat;

            // The mesh name
            string name = "";
            offset += xde_types.xde_string.deserialize(src, ref name, offset);
            mesh.name = name;

            // The vertices
            int vertexCount = 0;
            offset += xde_types.xde_int.deserialize(src, ref vertexCount, offset);
            CheckCount(src, offset, vertexCount, vector3Size);
            Vector3[] vertices = new Vector3[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                offset += xde_types.xde_vector3f.deserialize(src, ref vertices[i], offset);
            }

            // The normals
            offset += xde_types.xde_int.deserialize(src, ref vertexCount, offset);
            // vertexCount is reused for every later array, and each array's count is read from the
            // buffer rather than assumed equal to the vertex count.
            CheckCount(src, offset, vertexCount, vector3Size);
            Vector3[] normals = new Vector3[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                offset += xde_types.xde_vector3f.deserialize(src, ref normals[i], offset);
            }

            // The colors
            offset += xde_types.xde_int.deserialize(src, ref vertexCount, offset);
            CheckCount(src, offset, vertexCount, colorSize);
            Color32[] colors32 = new Color32[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                offset += MeshSerializer.Deserialize(src, ref colors32[i], offset);
            }

            // The uv
            offset += xde_types.xde_int.deserialize(src, ref vertexCount, offset);
            CheckCount(src, offset, vertexCount, vector2Size);
            Vector2[] uv0 = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                offset += xde_types.xde_vector2f.deserialize(src, ref uv0[i], offset);
            }

            // The uv2
            offset += xde_types.xde_int.deserialize(src, ref vertexCount, offset);
            CheckCount(src, offset, vertexCount, vector2Size);
            Vector2[] uv1 = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                offset += xde_types.xde_vector2f.deserialize(src, ref uv1[i], offset);
            }

            // The uv3
            offset += xde_types.xde_int.deserialize(src, ref vertexCount, offset);
            CheckCount(src, offset, vertexCount, vector2Size);
            Vector2[] uv2 = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                offset += xde_types.xde_vector2f.deserialize(src, ref uv2[i], offset);
            }

            offset += xde_types.xde_int.deserialize(src, ref vertexCount, offset);
            CheckCount(src, offset, vertexCount, uint32Size);
            int[] tris32 = new int[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                uint tri = 0;
                offset += xde_types.xde_uint32.deserialize(src, ref tri, offset);
                // Indices stored as uint32 are cast back to int for Unity's triangle array.
                tris32[i] = (int)tri;
            }

            // Arrays are assigned only after all reads, vertices first, since Unity checks
            // normals, colors and UVs against the vertex count.
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.colors32 = colors32;
            mesh.uv = uv0;
            mesh.uv2 = uv1;
            mesh.uv3 = uv2;
            // Assigning triangles here gives the mesh a single index list.
            mesh.triangles = tris32;

            // An existing MeshFilter is reused, and one is added only when the object has none.
            var mf = value.GetComponent<MeshFilter>();
            if (mf == null)
            {
                mf = value.AddComponent<MeshFilter>();
            }
            // The new mesh is set through mf.mesh, while saving reads sharedMesh.
            mf.mesh = mesh;
            
            return offset - initOffset;
        }

        /// <summary>
        /// Reads layout version 1, the one Serialize writes. It adds the sub-mesh count after the
        /// index format and a fourth UV set, and reads one triangle list per sub-mesh.
        /// </summary>
        public static int DeserializeV61(byte[] src, GameObject value, int offset)
        {
            int initOffset = offset;

            // Sizes of the serialized elements
            Vector3 v3 = Vector3.zero;
            Vector2 v2 = Vector2.zero;
            uint u32 = 0;
            int i32 = 0;
            int vector3Size = xde_types.xde_vector3f.size(ref v3);
            int vector2Size = xde_types.xde_vector2f.size(ref v2);
            int uint32Size = xde_types.xde_uint32.size(ref u32);
            int intSize = xde_types.xde_int.size(ref i32);
            int colorSize = MeshSerializer.Size(new Color32());

            // We have a mesh to create
            byte exists = src[offset];
            offset++;

            // A zero presence byte returns after one byte, with no mesh created.
            if (exists == 0)
            {
                return offset - initOffset;
            }

            Mesh mesh = new Mesh();

            // index format
            int indexFormat = 0;
            offset += xde_types.xde_int.deserialize(src, ref indexFormat, offset);
            mesh.indexFormat = (IndexFormat)indexFormat;

            // The number of sug meshes
            int subMeshCount = 0;
            offset += xde_types.xde_int.deserialize(src, ref subMeshCount, offset);
            // The sub-mesh count is bounded as if each sub-mesh needed one int of data. It is set
            // on the mesh before triangles so each SetTriangles index exists.
            CheckCount(src, offset, subMeshCount, intSize);
            mesh.subMeshCount = subMeshCount;

            // The mesh name
            string name = "";
            offset += xde_types.xde_string.deserialize(src, ref name, offset);
            mesh.name = name;

            // The vertices
            int vertexCount = 0;
            offset += xde_types.xde_int.deserialize(src, ref vertexCount, offset);
            CheckCount(src, offset, vertexCount, vector3Size);
            Vector3[] vertices = new Vector3[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                offset += xde_types.xde_vector3f.deserialize(src, ref vertices[i], offset);
            }

            // The normals
            offset += xde_types.xde_int.deserialize(src, ref vertexCount, offset);
            CheckCount(src, offset, vertexCount, vector3Size);
            Vector3[] normals = new Vector3[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                offset += xde_types.xde_vector3f.deserialize(src, ref normals[i], offset);
            }

            // The colors
            offset += xde_types.xde_int.deserialize(src, ref vertexCount, offset);
            CheckCount(src, offset, vertexCount, colorSize);
            Color32[] colors32 = new Color32[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                offset += MeshSerializer.Deserialize(src, ref colors32[i], offset);
            }

            // The uv
            offset += xde_types.xde_int.deserialize(src, ref vertexCount, offset);
            CheckCount(src, offset, vertexCount, vector2Size);
            Vector2[] uv0 = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                offset += xde_types.xde_vector2f.deserialize(src, ref uv0[i], offset);
            }

            // The uv2
            offset += xde_types.xde_int.deserialize(src, ref vertexCount, offset);
            CheckCount(src, offset, vertexCount, vector2Size);
            Vector2[] uv1 = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                offset += xde_types.xde_vector2f.deserialize(src, ref uv1[i], offset);
            }

            // The uv3
            offset += xde_types.xde_int.deserialize(src, ref vertexCount, offset);
            CheckCount(src, offset, vertexCount, vector2Size);
            Vector2[] uv2 = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                offset += xde_types.xde_vector2f.deserialize(src, ref uv2[i], offset);
            }

            offset += xde_types.xde_int.deserialize(src, ref vertexCount, offset);
            CheckCount(src, offset, vertexCount, vector2Size);
            Vector2[] uv3 = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                offset += xde_types.xde_vector2f.deserialize(src, ref uv3[i], offset);
            }

            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.colors32 = colors32;
            mesh.uv = uv0;
            mesh.uv2 = uv1;
            mesh.uv3 = uv2;
            // The arrays uv0 to uv3 go to Unity's uv to uv4 channels, in the order they were
            // written.
            mesh.uv4 = uv3;

            // Triangles are set per sub-mesh only after vertices, since SetTriangles checks
            // indices against the vertex count.
            for (int i = 0; i < subMeshCount; i++)
            {
                offset += xde_types.xde_int.deserialize(src, ref vertexCount, offset);
                CheckCount(src, offset, vertexCount, uint32Size);
                int[] tris32 = new int[vertexCount];
                for (int ii = 0; ii < vertexCount; ii++)
                {
                    uint tri = 0;
                    offset += xde_types.xde_uint32.deserialize(src, ref tri, offset);
                    tris32[ii] = (int)tri;
                }
                // Each list replaces the indices of sub-mesh i, in saved order.
                mesh.SetTriangles(tris32, i);
            }

            var mf = value.GetComponent<MeshFilter>();
            if (mf == null)
            {
                mf = value.AddComponent<MeshFilter>();
            }
            mf.mesh = mesh;

            return offset - initOffset;
        }
    }
}
