/*
 * Reads and writes transforms and mesh filters as flat byte records. TransformSerializer stores
 * position, rotation and scale in either local or world space, and the reader must be told the
 * same space the writer used. MeshSerializer writes a one-byte presence flag followed by the index
 * format, the name and seven length-prefixed arrays; its Size must add up exactly the bytes its
 * Serialize writes so the caller can size the buffer. Create reads the same layout back into a new
 * Mesh and attaches it to a MeshFilter on the target object.
 */
using UnityEngine; 
using xde_types;  
using UnityEngine.Rendering; 

namespace RalmeTor.Studio.SerializerV5
{ 
	public class TransformSerializer
	{
		/// <summary>
		/// World position and rotation are read only for their sizes, which do not depend on the
		/// space, so the result matches either Serialize mode.
		/// </summary>
		public static int Size(Transform tf)
		{
			int size = 0;

            Vector3 localPosition = tf.position;
            Quaternion localRotation = tf.rotation;
            Vector3 localScale = tf.localScale;

			size += xde_vector3f.size(ref localPosition);
			size += xde_quaternionf.size(ref localRotation);
			size += xde_vector3f.size(ref localScale);

			return size;
		}

		public static int Serialize(byte[] dest, Transform tf, int offset, bool localTransform = true)
		{
            int offsetEnd = offset;

            if (localTransform)
            {
                offset += xde_vector3f.serialize(dest, tf.localPosition, offset);
                offset += xde_quaternionf.serialize(dest, tf.localRotation, offset);
                offset += xde_vector3f.serialize(dest, tf.localScale, offset);
            }
            else
            {
                offset += xde_vector3f.serialize(dest, tf.position, offset);
                offset += xde_quaternionf.serialize(dest, tf.rotation, offset);
                // lossyScale is the approximate world scale; Deserialize with localTransform false
                // converts it back to a local scale.
                offset += xde_vector3f.serialize(dest, tf.lossyScale, offset);
            }

			return offset - offsetEnd;
		}

		public static int Deserialize(byte[] src, Transform tf, int offset, bool localTransform = true)
		{
			int offsetEnd = offset;

			Vector3 position = Vector3.zero;
			Vector3 localScale = Vector3.zero;
			Quaternion localRotation = Quaternion.identity;

			offset += xde_vector3f.deserialize(src, ref position, offset);
			offset += xde_quaternionf.deserialize(src, ref localRotation, offset);
			// From scene version 7.0 on, the rotation read here is passed through
			// SceneSerializer.SwapQuaternion before use; older files use it as read.
			if (SceneSerializer.Version >= 7.0f)
				SceneSerializer.SwapQuaternion(ref localRotation);
			offset += xde_vector3f.deserialize(src, ref localScale, offset);

            if (localTransform)
            {
                tf.localPosition = position;
                tf.localRotation = localRotation;
                tf.localScale = localScale;
            }
            else
            {
                tf.position = position;
                tf.rotation = localRotation;
                // Resetting the local scale to one first makes lossyScale approximately the
                // parent's scale, and dividing by it gives the local scale that reproduces the
                // stored world scale. For example, a parent scale of 2 and a stored scale of 4
                // give a local scale of 2. A zero parent axis gives an infinite or NaN component.
                tf.localScale = Vector3.one;
                tf.localScale = new Vector3(localScale.x / tf.lossyScale.x, localScale.y / tf.lossyScale.y, localScale.z / tf.lossyScale.z);
            }

			return offset - offsetEnd;
		}
	}

	public class MeshSerializer : SerializerV8.ComponentSerializer<MeshFilter>
	{
		public override int Size(MeshFilter mf)
		{
			int size = 0;
			// One byte for the presence flag, which Serialize writes even when there is no mesh.
			size += 1;

			Mesh mesh = mf.sharedMesh;
			if (mesh == null)
			{
				return size;
			}

			int indexFormat = (int)mesh.indexFormat;
			size += xde_int.size(ref indexFormat);
			string name = mesh.name;
			size += xde_string.size(ref name);

			int verticesCount = mesh.vertices.Length;
			size += xde_int.size(ref verticesCount);
			if (verticesCount > 0)
			{
				// The per-element size is taken from the first element and multiplied by the
				// count, so every element of the type must have the same width.
				size += verticesCount * xde_vector3f.size(ref mesh.vertices[0]);
			}

			int normalsCount = mesh.normals.Length;
			size += xde_int.size(ref normalsCount);
			if (normalsCount > 0)
			{
				size += normalsCount * xde_vector3f.size(ref mesh.normals[0]);
			}

			int colors32Count = mesh.colors32.Length;
			size += xde_int.size(ref colors32Count);
			if (colors32Count > 0)
			{
				size += colors32Count * MeshSerializer.Size(mesh.colors32[0]);
			}

			int uvCount = mesh.uv.Length;
			size += xde_int.size(ref uvCount);
			if (uvCount > 0)
			{
				size += uvCount * xde_vector2f.size(ref mesh.uv[0]);
			}

			int uv2Count = mesh.uv2.Length;
			size += xde_int.size(ref uv2Count);
			if (uv2Count > 0)
			{
				size += uv2Count * xde_vector2f.size(ref mesh.uv2[0]);
			}

			int uv3Count = mesh.uv3.Length;
			size += xde_int.size(ref uv3Count);
			if (uv3Count > 0)
			{
				size += uv3Count * xde_vector2f.size(ref mesh.uv3[0]);
			}

			int trianglesCount = mesh.triangles.Length;
			size += xde_int.size(ref trianglesCount);
			if (trianglesCount > 0)
			{
				// Triangle indices are written as uint32, so the size uses the uint width rather
				// than the int one.
				uint tri = (uint)mesh.triangles[0];
				size += trianglesCount * xde_uint32.size(ref tri);
			}

			return size;
		}

        /// <summary>
        /// Each Color32 is four single-byte channels.
        /// </summary>
        public static int Size(Color32 c)
		{
			return 4;
		}

		public static int Serialize(byte[] dest, Color32 c, int offset)
		{
			// The channel order in the buffer is alpha, red, green, blue; Deserialize reads them
			// back in the same order.
			dest[offset] = c.a;
			dest[offset + 1] = c.r;
			dest[offset + 2] = c.g;
			dest[offset + 3] = c.b;
			return 4;
		}

		public static int Deserialize(byte[] dest, ref Color32 c, int offset)
		{
			c.a = dest[offset];
			c.r = dest[offset + 1];
			c.g = dest[offset + 2];
			c.b = dest[offset + 3];
			return 4;
		}

		public override int Serialize(byte[] dest, MeshFilter mf, int offset)
		{
			int offsetEnd = offset;

			Mesh mesh = mf.sharedMesh;

			// Flag 0 means no mesh and ends the record after this byte; Create tests the same
			// byte.
			dest[offset] = (byte)(mesh == null ? 0 : 1);
			offset += 1;
			if (mesh == null)
			{
				return offset - offsetEnd;
			}

			int indexFormat = (int)mesh.indexFormat;
			offset += xde_int.serialize(dest, indexFormat, offset);
			string name = mesh.name;
			offset += xde_string.serialize(dest, mesh.name, offset);

			Vector3[] vertices = mesh.vertices;
			offset += xde_int.serialize(dest, vertices.Length, offset);
			for (int i = 0; i < vertices.Length; i++)
			{
				offset += xde_vector3f.serialize(dest, vertices[i], offset);
			}

			Vector3[] normals = mesh.normals;
			offset += xde_int.serialize(dest, normals.Length, offset);
			for (int i = 0; i < normals.Length; i++)
			{
				offset += xde_vector3f.serialize(dest, normals[i], offset);
			}

			Color32[] colors32 = mesh.colors32;
			offset += xde_int.serialize(dest, colors32.Length, offset);
			for (int i = 0; i < colors32.Length; i++)
			{
				offset += MeshSerializer.Serialize(dest, colors32[i], offset);
			}

			Vector2[] uv = mesh.uv;
			offset += xde_int.serialize(dest, uv.Length, offset);
			for (int i = 0; i < uv.Length; i++)
			{
				offset += xde_vector2f.serialize(dest, uv[i], offset);
			}

			Vector2[] uv2 = mesh.uv2;
			offset += xde_int.serialize(dest, uv2.Length, offset);
			for (int i = 0; i < uv2.Length; i++)
			{
				offset += xde_vector2f.serialize(dest, uv2[i], offset);
			}

			Vector2[] uv3 = mesh.uv3;
			offset += xde_int.serialize(dest, uv3.Length, offset);
			for (int i = 0; i < uv3.Length; i++)
			{
				offset += xde_vector2f.serialize(dest, uv3[i], offset);
			}

			int[] triangles = mesh.triangles;
			offset += xde_int.serialize(dest, triangles.Length, offset);
			for (int i = 0; i < triangles.Length; i++)
			{
				// Indices are cast to uint here and back to int in Create, so the values
				// round-trip unchanged.
				offset += xde_uint32.serialize(dest, (uint)triangles[i], offset);
			}

			return offset - offsetEnd;
		}

		public override int Deserialize(byte[] src, MeshFilter value, int offset)
		{
			return 0;
		}

		public override int Create(byte[] src, GameObject value, int offset)
		{
			int offsetEnd = offset;

			byte header = src[offset];
			offset++;
			// With no mesh, only the flag byte is consumed and the object gets no MeshFilter.
			if (header == 0)
			{
				return (offset - offsetEnd);
			}


			Mesh unityMesh = new Mesh();
			int indexFormat = 0;
			offset += xde_int.deserialize(src, ref indexFormat, offset);
			// The index format is restored before any data is set, so triangles with 32-bit index
			// values are accepted when they are assigned.
			unityMesh.indexFormat = (IndexFormat)indexFormat;
			string name = "";
			offset += xde_string.deserialize(src, ref name, offset);
			unityMesh.name = name;

			Vector3 vector3Sample = Vector3.zero;
			Vector2 vector2Sample = Vector2.zero;
			uint uintSample = 0;
			// Element widths are measured once from sample values; CheckCount uses them to bound
			// each array against the bytes left.
			int vector3Size = xde_vector3f.size(ref vector3Sample);
			int vector2Size = xde_vector2f.size(ref vector2Sample);
			int uintSize = xde_uint32.size(ref uintSample);

			int verticesCount = 0;
			offset += xde_int.deserialize(src, ref verticesCount, offset);
			// Each count is validated before allocation, so a corrupt count throws
			// InvalidDataException instead of allocating an oversized array or reading past the
			// buffer.
			CheckCount(src, offset, verticesCount, vector3Size);
			Vector3[] vertices = new Vector3[verticesCount];
			for (int i = 0; i < verticesCount; i++)
			{
				offset += xde_vector3f.deserialize(src, ref vertices[i], offset);
			}

			// From here on, verticesCount is reused for each later array's length; it no longer
			// holds the vertex count.
			offset += xde_int.deserialize(src, ref verticesCount, offset);
			CheckCount(src, offset, verticesCount, vector3Size);
			Vector3[] normals = new Vector3[verticesCount];
			for (int i = 0; i < verticesCount; i++)
			{
				offset += xde_vector3f.deserialize(src, ref normals[i], offset);
			}

			offset += xde_int.deserialize(src, ref verticesCount, offset);
			CheckCount(src, offset, verticesCount, MeshSerializer.Size(new Color32()));
			Color32[] colors32 = new Color32[verticesCount];
			for (int i = 0; i < verticesCount; i++)
			{
				offset += MeshSerializer.Deserialize(src, ref colors32[i], offset);
			}

			offset += xde_int.deserialize(src, ref verticesCount, offset);
			CheckCount(src, offset, verticesCount, vector2Size);
			Vector2[] uv = new Vector2[verticesCount];
			for (int i = 0; i < verticesCount; i++)
			{
				offset += xde_vector2f.deserialize(src, ref uv[i], offset);
			}

			offset += xde_int.deserialize(src, ref verticesCount, offset);
			CheckCount(src, offset, verticesCount, vector2Size);
			Vector2[] uv2 = new Vector2[verticesCount];
			for (int i = 0; i < verticesCount; i++)
			{
				offset += xde_vector2f.deserialize(src, ref uv2[i], offset);
			}

			offset += xde_int.deserialize(src, ref verticesCount, offset);
			CheckCount(src, offset, verticesCount, vector2Size);
			Vector2[] uv3 = new Vector2[verticesCount];
			for (int i = 0; i < verticesCount; i++)
			{
				offset += xde_vector2f.deserialize(src, ref uv3[i], offset);
			}

			offset += xde_int.deserialize(src, ref verticesCount, offset);
			CheckCount(src, offset, verticesCount, uintSize);
			int[] triangle = new int[verticesCount];
			for (int i = 0; i < verticesCount; i++)
			{
				uint t = 0;
				offset += xde_uint32.deserialize(src, ref t, offset);
				triangle[i] = (int)t;
			}

			// Vertices are assigned before triangles because Unity checks triangle indices against
			// the current vertex count.
			unityMesh.vertices = vertices;
			unityMesh.normals = normals;
			unityMesh.colors32 = colors32;
			unityMesh.uv = uv;
			unityMesh.uv2 = uv2;
			unityMesh.uv3 = uv3;
			unityMesh.triangles = triangle;

			// An existing MeshFilter is reused, so a repeated Create on the same object replaces
			// its mesh instead of adding a second filter.
			MeshFilter mf = value.GetComponent<MeshFilter>();
			if (mf == null)
			{
				mf = value.AddComponent<MeshFilter>();
			}
			mf.mesh = unityMesh;

			return (offset - offsetEnd);

		}

		private static void CheckCount(byte[] src, int offset, int count, int elementSize)
		{
			// The product is computed in long so that a large count cannot overflow int and pass
			// the test. For example, src.Length 100, offset 40, count 6 and element size 12 need
			// 72 bytes against 60 left, so it throws. Only this one array is checked against the
			// remaining bytes, not the arrays that follow it.
			if (count < 0 || (long)count * elementSize > (long)src.Length - offset)
			{
				throw new System.IO.InvalidDataException("Invalid element count " + count + " in mesh data.");
			}
		}

	}
}
