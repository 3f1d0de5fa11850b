/*
 * Encodes a MeshFilter's shared mesh into a byte buffer after a version number, and builds a new
 * Mesh on a GameObject from such bytes. The fields are index format, submesh count, name,
 * vertices, normals, colors and four UV channels, then per-submesh topology and indices. Size must
 * total exactly the fields Serialize writes, in the same order, including the one-byte presence
 * flag and the early stop when there is no mesh. Create reads the version and dispatches to one of
 * four readers. Serialize always writes version 3, while DeserializeV0, V61 and V62 read layouts
 * that lack the vertex-count gate or the per-submesh topology. Every reader checks array counts
 * with CheckCount before allocating, assigns vertex data before indices, then attaches the mesh to
 * an existing or newly added MeshFilter.
 */
using UnityEngine;
using UnityEngine.Rendering;
using RalmeTor.Serialization.LiveSync;
using RalmeTor.Studio.SerializerV8;
using xde_types;

namespace RalmeTor.Studio.SerializerV7
{
	public class MeshSerializer : ComponentSerializer<MeshFilter>
	{
		/// <summary>
		/// Current layout, which Create hands to DeserializeV63.
		/// </summary>
		static int version = 3;

		public override int Size(MeshFilter mf)
		{
			int size = 0;
			size += xde_int.size(ref version);
			size += 1; // has valid mesh?

			Mesh mesh = mf.sharedMesh;
			// With no mesh, only the version and the presence byte are counted, matching the early
			// return in Serialize.
			if (mesh == null)
			{
				return size;
			}

			int ifmt = (int)(mesh.indexFormat);
			size += xde_int.size(ref ifmt);
			int smc = mesh.subMeshCount;
			size += xde_int.size(ref smc);

			string name = mesh.name;
			size += xde_string.size(ref name);

			Vector3[] vertices = mesh.vertices;
			// Every array is counted as an int length followed by its elements.
			int vec3count = vertices.Length;
			size += xde_int.size(ref vec3count);
			if (vec3count > 0)
			{
				// Multiplying by the first element's size assumes each element encodes to the same
				// length. The count test avoids indexing an empty array.
				size += vec3count * xde_vector3f.size(ref vertices[0]);
			}

			Vector3[] normals = mesh.normals;
			vec3count = normals.Length;
			size += xde_int.size(ref vec3count);
			if (vec3count > 0)
			{
				size += vec3count * xde_vector3f.size(ref normals[0]);
			}

			Color32[] cols = mesh.colors32;
			int color32count = cols.Length;
			size += xde_int.size(ref color32count);
			if (color32count > 0)
			{
				// Colors use the local 4-byte Color32 encoding below, not an xde type.
				size += (color32count * Size(cols[0]));
			}

			Vector2[] uv = mesh.uv;
			int vec2count = uv.Length;
			size += xde_int.size(ref vec2count);
			if (vec2count > 0)
			{
				size += vec2count * xde_vector2f.size(ref uv[0]);
			}

			uv = mesh.uv2;
			vec2count = uv.Length;
			size += xde_int.size(ref vec2count);
			if (vec2count > 0)
			{
				size += (vec2count * xde_vector2f.size(ref uv[0]));
			}

			uv = mesh.uv3;
			vec2count = uv.Length;
			size += xde_int.size(ref vec2count);
			if (vec2count > 0)
			{
				size += vec2count * xde_vector2f.size(ref uv[0]);
			}

			uv = mesh.uv4;
			vec2count = uv.Length;
			size += xde_int.size(ref vec2count);
			if (vec2count > 0)
			{
				size += vec2count * xde_vector2f.size(ref uv[0]);
			}

			int vertCount = mesh.vertexCount;
			size += xde_int.size(ref vertCount);
			// Indices are counted only when the mesh has more than one vertex. Serialize applies
			// the same gate, so a mesh with zero or one vertex ends right after the vertex count.
			if (vertCount > 1)
			{
				// For each submesh this counts the topology as an int, then, for Triangles or
				// Lines only, a count and that many 32-bit indices; other topologies add just the
				// topology int.
				for (int i = 0; i < smc; i++)
				{
					int topology = (int)(mesh.GetTopology(i));
					size += xde_int.size(ref topology);
					if (mesh.GetTopology(i) == MeshTopology.Triangles)
					{
						int[] tris = mesh.GetTriangles(i);
						// The null guard treats a missing index array as count 0.
						int trisCount = tris?.Length ?? 0;
						size += xde_int.size(ref trisCount);
						if (trisCount > 0)
						{
							uint value = (uint)(mesh.GetTriangles(i)[0]);
							// Each index is counted as a uint32, whatever the mesh's index format.
							size += trisCount * xde_uint32.size(ref value);
						}
					}
					else if (mesh.GetTopology(i) == MeshTopology.Lines)
					{
						int[] tris = mesh.GetIndices(i);
						int trisCount = tris?.Length ?? 0;
						size += xde_int.size(ref trisCount);
						if (trisCount > 0)
						{
							uint value = (uint)(mesh.GetIndices(i)[0]);
							size += trisCount * xde_uint32.size(ref value);
						}
					}
				}
			}

			return size;
		}

		/// <summary>
		/// A fixed 4 bytes, one per channel.
		/// </summary>
		public static int Size(Color32 c)
		{
			return 4;
		}

		/// <summary>
		/// Byte order is alpha, red, green, blue, so Color32(10, 20, 30, 255) is written as 255,
		/// 10, 20, 30.
		/// </summary>
		public static int Serialize(byte[] dest, Color32 c, int offset)
		{
			dest[offset + 0] = c.a;
			dest[offset + 1] = c.r;
			dest[offset + 2] = c.g;
			dest[offset + 3] = c.b;
			return 4;
		}

		/// <summary>
		/// Reads the same alpha-first order that Serialize writes; here dest is the buffer being
		/// read.
		/// </summary>
		public static int Deserialize(byte[] dest, ref Color32 c, int offset)
		{
			c.a = dest[offset + 0];
			c.r = dest[offset + 1];
			c.g = dest[offset + 2];
			c.b = dest[offset + 3];
			return 4;
		}

		private static int CheckCount(byte[] src, int count, int offset)
		{
			// Each element is taken to need at least one byte, so a count above the bytes left is
			// rejected before allocation. For example, with a 50-byte buffer, offset 40 and count
			// 12, it throws.
			if (count < 0 || count > src.Length - offset)
			{
				throw new System.IO.InvalidDataException("Invalid element count " + count + " at offset " + offset);
			}
			return count;
		}

		public override int Serialize(byte[] dest, MeshFilter mf, int offset)
		{
			int start = offset;

			offset += xde_int.serialize(dest, version, offset);

			Mesh mesh = mf.sharedMesh;
			// The presence byte is written directly, so it is exactly one byte; this matches the
			// literal 1 in Size and the src[offset++] read in every reader.
			dest[offset] = mesh == null ? (byte)0 : (byte)1;
			offset += 1;
			if (mesh == null)
			{
				return offset - start;
			}

			// Index format and submesh count precede the arrays so a reader can apply them before
			// it assigns any data.
			int ifmt = (int)mesh.indexFormat;
			offset += xde_int.serialize(dest, ifmt, offset);
			int smc = mesh.subMeshCount;
			offset += xde_int.serialize(dest, smc, offset);

			// Nothing is tagged: the readers rely on position alone, so the field order from here
			// must match Size and DeserializeV63 exactly.
			offset += xde_string.serialize(dest, mesh.name, offset);
			{
				Vector3[] v = mesh.vertices;
				// Length prefix, then the elements; an empty array writes only its count.
				offset += xde_int.serialize(dest, v.Length, offset);
				for (int i = 0; i < v.Length; ++i)
				{
					offset += xde_vector3f.serialize(dest, v[i], offset);
				}
			}

			{
				Vector3[] v = mesh.normals;
				offset += xde_int.serialize(dest, v.Length, offset);
				for (int i = 0; i < v.Length; ++i)
				{
					offset += xde_vector3f.serialize(dest, v[i], offset);
				}
			}

			{
				// Colors go through the local 4-byte Color32 writer.
				Color32[] cs = mesh.colors32;
				offset += xde_int.serialize(dest, cs.Length, offset);
				for (int i = 0; i < cs.Length; ++i)
				{
					offset += Serialize(dest, cs[i], offset);
				}
			}

			{
				Vector2[] uv = mesh.uv;
				offset += xde_int.serialize(dest, uv.Length, offset);
				for (int i = 0; i < uv.Length; ++i)
				{
					offset += xde_vector2f.serialize(dest, uv[i], offset);
				}
			}
			{
				Vector2[] uv = mesh.uv2;
				offset += xde_int.serialize(dest, uv.Length, offset);
				for (int i = 0; i < uv.Length; ++i)
				{
					offset += xde_vector2f.serialize(dest, uv[i], offset);
				}
			}
			{
				Vector2[] uv = mesh.uv3;
				offset += xde_int.serialize(dest, uv.Length, offset);
				for (int i = 0; i < uv.Length; ++i)
				{
					offset += xde_vector2f.serialize(dest, uv[i], offset);
				}
			}
			{
				Vector2[] uv = mesh.uv4;
				offset += xde_int.serialize(dest, uv.Length, offset);
				for (int i = 0; i < uv.Length; ++i)
				{
					offset += xde_vector2f.serialize(dest, uv[i], offset);
				}
			}

			// The vertex count is always written, even when it gates out the index section, so a
			// reader knows whether any submesh data follows.
			int vertCount = mesh.vertexCount;
			offset += xde_int.serialize(dest, vertCount, offset);
			if (vertCount > 1)
			{
				for (int i = 0; i < smc; i++)
				{
					MeshTopology topology = mesh.GetTopology(i);
					// The topology travels as its enum integer. DeserializeV63 tests 0 and 3, the
					// values of MeshTopology.Triangles and MeshTopology.Lines.
					offset += xde_int.serialize(dest, (int)topology, offset);
					if (topology == MeshTopology.Triangles)
					{
						int[] tris = mesh.GetTriangles(i);
						offset += xde_int.serialize(dest, tris.Length, offset);
						for (int j = 0; j < tris.Length; ++j)
						{
							// Indices are cast to uint and always written as 32-bit values,
							// whatever the mesh's index format.
							offset += xde_uint32.serialize(dest, (uint)tris[j], offset);
						}
					}
					else if (topology == MeshTopology.Lines)
					{
						// Line submeshes are read with GetIndices, and DeserializeV63 restores
						// them with SetIndices and Lines topology.
						int[] tris = mesh.GetIndices(i);
						offset += xde_int.serialize(dest, tris.Length, offset);
						for (int j = 0; j < tris.Length; ++j)
						{
							offset += xde_uint32.serialize(dest, (uint)tris[j], offset);
						}
					}
				}
			}

			return offset - start;
		}

		public override int Deserialize(byte[] src, MeshFilter value, int offset)
		{
			return 0;
		}

		/// <summary>
		/// Dispatch: version 3 goes to V63, 2 to V62, 1 to V61 and 0 to V0. An unknown version is
		/// logged, and only the version field is consumed.
		/// </summary>
		public override int Create(byte[] src, GameObject value, int offset)
		{
			int start = offset;
			int v = 0;

			offset += xde_int.deserialize(src, ref v, offset);
			if (v == 3)
			{
				offset += DeserializeV63(src, value, offset);
			}
			else if (v == 2)
			{
				offset += DeserializeV62(src, value, offset);
			}
			else if (v == 1)
			{
				offset += DeserializeV61(src, value, offset);
			}
			else if (v == 0)
			{
				offset += DeserializeV0(src, value, offset);
			}
			else
			{
				Debug.LogError("Cannot deserialize MeshFilter : version " + v + " not supported");
			}

			return offset - start;
		}

		/// <summary>
		/// Version 0 layout: after the UV arrays there is no vertex count and no topology. Each
		/// submesh is followed directly by an index count and its indices, all restored as
		/// triangles.
		/// </summary>
		public static int DeserializeV0(byte[] src, GameObject value, int offset)
		{
			int start = offset;

			// A zero presence byte means no mesh was written, and the GameObject is left
			// untouched.
			byte isValid = src[offset++];
			if (isValid == 0)
			{
				return offset - start;
			}

			Mesh mesh = new Mesh();
			{
				int ifmt = 0;
				offset += xde_int.deserialize(src, ref ifmt, offset);
				// Index format and submesh count are set before any data. SetTriangles on submesh
				// i needs i below subMeshCount, and a UInt32 format is needed before assigning
				// more than 65535 vertices.
				mesh.indexFormat = (IndexFormat)ifmt;
				int smc = 0;
				offset += xde_int.deserialize(src, ref smc, offset);
				mesh.subMeshCount = smc;

				string name = "";
				offset += xde_string.deserialize(src, ref name, offset);
				mesh.name = name;

				int vc = 0;
				offset += xde_int.deserialize(src, ref vc, offset);
				// The same vc variable is reused for every array count that follows.
				Vector3[] verts = new Vector3[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector3f.deserialize(src, ref verts[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Vector3[] normals = new Vector3[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector3f.deserialize(src, ref normals[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Color32[] cols = new Color32[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += Deserialize(src, ref cols[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Vector2[] uvs = new Vector2[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector2f.deserialize(src, ref uvs[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Vector2[] uvs2 = new Vector2[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector2f.deserialize(src, ref uvs2[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Vector2[] uvs3 = new Vector2[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector2f.deserialize(src, ref uvs3[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Vector2[] uvs4 = new Vector2[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector2f.deserialize(src, ref uvs4[j], offset);
				}

				// Vertex data is assigned only after all arrays are read, and before any indices,
				// because Unity checks indices against the current vertex count.
				mesh.vertices = verts;
				mesh.normals = normals;
				mesh.colors32 = cols;
				mesh.uv = uvs;
				mesh.uv2 = uvs2;
				mesh.uv3 = uvs3;
				mesh.uv4 = uvs4;

				for (int i = 0; i < smc; i++)
				{
					offset += xde_int.deserialize(src, ref vc, offset);
					// The count is checked against the remaining bytes before each submesh's index
					// array is allocated.
					int[] tris = new int[CheckCount(src, vc, offset)];
					for (int j = 0; j < vc; ++j)
					{
						uint val = 0;
						offset += xde_uint32.deserialize(src, ref val, offset);
						// The stored uint values are cast back to int for SetTriangles.
						tris[j] = (int)val;
					}
					mesh.SetTriangles(tris, i);
				}
			}

			MeshFilter mf = value.GetComponent<MeshFilter>();
			if (mf == null)
			{
				mf = value.AddComponent<MeshFilter>();
			}
			// Assigning mesh replaces whatever mesh the filter already had.
			mf.mesh = mesh;
			return offset - start;
		}

		/// <summary>
		/// Version 1 layout: like version 0, but a vertex count follows the UV arrays, and indices
		/// follow only when that count exceeds 1. There is still no topology field, so every
		/// submesh is read as triangles.
		/// </summary>
		public static int DeserializeV61(byte[] src, GameObject value, int offset)
		{
			int start = offset;

			// With a zero presence byte, only that one byte is consumed.
			byte isValid = src[offset++];
			if (isValid == 0)
			{
				return offset - start;
			}

			Mesh mesh = new Mesh();
			{
				int ifmt = 0;
				offset += xde_int.deserialize(src, ref ifmt, offset);
				// As in the other readers, format and submesh count are set first so that large
				// meshes and submesh indices are accepted.
				mesh.indexFormat = (IndexFormat)ifmt;
				int smc = 0;
				offset += xde_int.deserialize(src, ref smc, offset);
				mesh.subMeshCount = smc;

				string name = "";
				offset += xde_string.deserialize(src, ref name, offset);
				mesh.name = name;

				int vc = 0;
				offset += xde_int.deserialize(src, ref vc, offset);
				Vector3[] verts = new Vector3[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector3f.deserialize(src, ref verts[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Vector3[] normals = new Vector3[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector3f.deserialize(src, ref normals[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Color32[] cols = new Color32[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += Deserialize(src, ref cols[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Vector2[] uvs = new Vector2[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector2f.deserialize(src, ref uvs[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Vector2[] uvs2 = new Vector2[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector2f.deserialize(src, ref uvs2[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Vector2[] uvs3 = new Vector2[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector2f.deserialize(src, ref uvs3[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Vector2[] uvs4 = new Vector2[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector2f.deserialize(src, ref uvs4[j], offset);
				}

				mesh.vertices = verts;
				mesh.normals = normals;
				mesh.colors32 = cols;
				mesh.uv = uvs;
				mesh.uv2 = uvs2;
				mesh.uv3 = uvs3;
				mesh.uv4 = uvs4;

				int vertcount = 0;
				// This is the gate value Serialize writes from mesh.vertexCount.
				offset += xde_int.deserialize(src, ref vertcount, offset);
				// With a count of 0 or 1, no index data follows, and the submeshes stay empty.
				if (vertcount > 1)
				{
					for (int i = 0; i < smc; i++)
					{
						offset += xde_int.deserialize(src, ref vc, offset);
						int[] tris = new int[CheckCount(src, vc, offset)];
						for (int j = 0; j < vc; ++j)
						{
							uint val = 0;
							offset += xde_uint32.deserialize(src, ref val, offset);
							tris[j] = (int)val;
						}
						mesh.SetTriangles(tris, i);
					}
				}
			}

			MeshFilter mf = value.GetComponent<MeshFilter>();
			if (mf == null)
			{
				mf = value.AddComponent<MeshFilter>();
			}
			mf.mesh = mesh;
			return offset - start;
		}

		/// <summary>
		/// Version 2 layout: like version 1, plus a topology int before each submesh's index data.
		/// </summary>
		public static int DeserializeV62(byte[] src, GameObject value, int offset)
		{
			int start = offset;

			byte isValid = src[offset++];
			if (isValid == 0)
			{
				return offset - start;
			}

			// The vertex and UV section is identical to versions 0 and 1.
			Mesh mesh = new Mesh();
			{
				int ifmt = 0;
				offset += xde_int.deserialize(src, ref ifmt, offset);
				mesh.indexFormat = (IndexFormat)ifmt;
				int smc = 0;
				offset += xde_int.deserialize(src, ref smc, offset);
				mesh.subMeshCount = smc;

				string name = "";
				offset += xde_string.deserialize(src, ref name, offset);
				mesh.name = name;

				int vc = 0;
				offset += xde_int.deserialize(src, ref vc, offset);
				Vector3[] verts = new Vector3[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector3f.deserialize(src, ref verts[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Vector3[] normals = new Vector3[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector3f.deserialize(src, ref normals[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Color32[] cols = new Color32[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += Deserialize(src, ref cols[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Vector2[] uvs = new Vector2[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector2f.deserialize(src, ref uvs[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Vector2[] uvs2 = new Vector2[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector2f.deserialize(src, ref uvs2[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Vector2[] uvs3 = new Vector2[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector2f.deserialize(src, ref uvs3[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Vector2[] uvs4 = new Vector2[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector2f.deserialize(src, ref uvs4[j], offset);
				}

				mesh.vertices = verts;
				mesh.normals = normals;
				mesh.colors32 = cols;
				mesh.uv = uvs;
				mesh.uv2 = uvs2;
				mesh.uv3 = uvs3;
				mesh.uv4 = uvs4;

				int vertcount = -1;
				offset += xde_int.deserialize(src, ref vertcount, offset);
				// The gate has the same rule as in Serialize: indices follow only for more than
				// one vertex.
				if (vertcount > 1)
				{
					for (int i = 0; i < smc; i++)
					{
						int type = 0;
						offset += xde_int.deserialize(src, ref type, offset);
						// Only topology 0, MeshTopology.Triangles, is read as indices here; for
						// any other value the loop goes straight on to the next submesh's
						// topology.
						if(type == 0)
						{
							offset += xde_int.deserialize(src, ref vc, offset);
							// Same count check as for the vertex arrays.
							int[] tris = new int[CheckCount(src, vc, offset)];
							for (int j = 0; j < vc; ++j)
							{
								uint val = 0;
								offset += xde_uint32.deserialize(src, ref val, offset);
								tris[j] = (int)val;
							}
							mesh.SetTriangles(tris, i);
						}
					}
				}
			}

			MeshFilter mf = value.GetComponent<MeshFilter>();
			if (mf == null)
			{
				mf = value.AddComponent<MeshFilter>();
			}
			mf.mesh = mesh;
			return offset - start;
		}

		/// <summary>
		/// Current layout as written by Serialize: topology 0 restores triangles and topology 3
		/// restores lines, while other topologies carry no payload and leave that submesh empty.
		/// </summary>
		public static int DeserializeV63(byte[] src, GameObject value, int offset)
		{
			int start = offset;

			// This is the single presence byte that Serialize writes directly.
			byte isValid = src[offset++];
			if (isValid == 0)
			{
				return offset - start;
			}

			Mesh mesh = new Mesh();
			{
				int ifmt = 0;
				offset += xde_int.deserialize(src, ref ifmt, offset);
				mesh.indexFormat = (IndexFormat)ifmt;
				int smc = 0;
				offset += xde_int.deserialize(src, ref smc, offset);
				mesh.subMeshCount = smc;

				string name = "";
				offset += xde_string.deserialize(src, ref name, offset);
				mesh.name = name;

				int vc = 0;
				offset += xde_int.deserialize(src, ref vc, offset);
				Vector3[] verts = new Vector3[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector3f.deserialize(src, ref verts[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Vector3[] normals = new Vector3[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector3f.deserialize(src, ref normals[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Color32[] cols = new Color32[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += Deserialize(src, ref cols[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Vector2[] uvs = new Vector2[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector2f.deserialize(src, ref uvs[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Vector2[] uvs2 = new Vector2[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector2f.deserialize(src, ref uvs2[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Vector2[] uvs3 = new Vector2[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector2f.deserialize(src, ref uvs3[j], offset);
				}

				offset += xde_int.deserialize(src, ref vc, offset);
				Vector2[] uvs4 = new Vector2[CheckCount(src, vc, offset)];
				for (int j = 0; j < vc; ++j)
				{
					offset += xde_vector2f.deserialize(src, ref uvs4[j], offset);
				}

				mesh.vertices = verts;
				mesh.normals = normals;
				mesh.colors32 = cols;
				mesh.uv = uvs;
				mesh.uv2 = uvs2;
				mesh.uv3 = uvs3;
				mesh.uv4 = uvs4;

				int vertcount = -1;
				offset += xde_int.deserialize(src, ref vertcount, offset);
				// For example, with two submeshes (triangles with 6 indices, then lines with 4),
				// the stream after the vertex count holds 0, 6, six uint32 values, 3, 4 and four
				// uint32 values.
				if (vertcount > 1)
				{
					for (int i = 0; i < smc; i++)
					{
						int type = 0;
						offset += xde_int.deserialize(src, ref type, offset);
						if(type == 0)
						{
							offset += xde_int.deserialize(src, ref vc, offset);
							// Each branch validates its own count before allocating.
							int[] tris = new int[CheckCount(src, vc, offset)];
							for (int j = 0; j < vc; ++j)
							{
								uint val = 0;
								offset += xde_uint32.deserialize(src, ref val, offset);
								tris[j] = (int)val;
							}
							mesh.SetTriangles(tris, i);
						}
						else if(type == 3)
						{
							offset += xde_int.deserialize(src, ref vc, offset);
							// Line indices are read the same way as triangle indices.
							int[] tris = new int[CheckCount(src, vc, offset)];
							for (int j = 0; j < vc; ++j)
							{
								uint val = 0;
								offset += xde_uint32.deserialize(src, ref val, offset);
								tris[j] = (int)val;
							}
							// SetIndices with Lines keeps the submesh's topology, which
							// SetTriangles would set to triangles.
							mesh.SetIndices(tris, MeshTopology.Lines, i);
						}
					}
				}
			}

			MeshFilter mf = value.GetComponent<MeshFilter>();
			if (mf == null)
			{
				mf = value.AddComponent<MeshFilter>();
			}
			// The rebuilt mesh goes onto the existing MeshFilter, or onto one added just above.
			mf.mesh = mesh;
			return offset - start;
		}
	}
}
