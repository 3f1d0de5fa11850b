/*
 * Writes a MeshRenderer's enabled flag and shared material slots into a byte buffer after a
 * version number, and rebuilds them on a GameObject. Size walks the same fields in the same order
 * as Serialize, so the two agree byte for byte. Create reads the version and hands the rest to
 * DeserializeV0, which finds or adds the renderer, restores the flag and rebuilds the material
 * array slot by slot through MaterialSerializer.
 */
using UnityEngine;
using RalmeTor.Serialization.LiveSync;
using RalmeTor.Studio.SerializerV8;
using xde_types;

namespace RalmeTor.Studio.SerializerV7
{
	public class MeshRendererSerializer : ComponentSerializer<MeshRenderer>
	{
		/// <summary>
		/// Serialize writes this first, and Create accepts only 0, so any change of layout needs a
		/// new value and a matching reader branch.
		/// </summary>
		static int version = 0;

		public override int Size(MeshRenderer rend)
		{
			int size = 0;
			size += xde_int.size(ref version);
			bool en = rend.enabled;
			size += xde_bool.size(ref en);
			int matsCount = rend.sharedMaterials.Length;
			size += xde_int.size(ref matsCount);
			for (int i = 0; i < matsCount; i++)
			{
				// Each slot costs a presence flag plus, only when the slot is non-null, its
				// material's bytes; this must mirror Serialize exactly.
				bool c = rend.sharedMaterials[i] != null;
				size += xde_bool.size(ref c);
				if (c)
				{
					size += MaterialSerializer.Size(rend.sharedMaterials[i]);
				}
			}

			return size;
		}

		public override int Serialize(byte[] dest, MeshRenderer rend, int offset)
		{
			int start = offset;

			offset += xde_int.serialize(dest, version, offset);
			offset += xde_bool.serialize(dest, rend.enabled, offset);
			int matsCount = rend.sharedMaterials.Length;
			offset += xde_int.serialize(dest, matsCount, offset);
			for (int i = 0; i < matsCount; i++)
			{
				bool c = rend.sharedMaterials[i] != null;
				offset += xde_bool.serialize(dest, c, offset);
				if (c)
				{
					offset += MaterialSerializer.Serialize(dest, rend.sharedMaterials[i], offset);
				}
			}
			// Returns the number of bytes written, not the new offset.
			return offset - start;
		}

		public override int Deserialize(byte[] src, MeshRenderer value, int offset)
		{
			return 0;
		}

		public override int Create(byte[] src, GameObject value, int offset)
		{
			int start = offset;

			int v = -1;
			offset += xde_int.deserialize(src, ref v, offset);
			// Any other version is logged, and only the version field is consumed.
			if (v == 0)
			{
				offset += DeserializeV0(src, value, offset);
			}
			else
			{
				Debug.LogError("Cannot deserialize MeshRenderer : version " + v + " not supported");
			}

			return offset - start;
		}

		public static int DeserializeV0(byte[] src, GameObject value, int offset)
		{
			int start = offset;

			MeshRenderer mr = value.GetComponent<MeshRenderer>();
			if (mr == null)
			{
				mr = value.AddComponent<MeshRenderer>();
			}

			bool en = true;
			offset += xde_bool.deserialize(src, ref en, offset);
			mr.enabled = en;

			int matsCount = 0;
			offset += xde_int.deserialize(src, ref matsCount, offset);
			// The count is validated before the array is allocated, so a corrupt count throws
			// instead of allocating a huge array.
			Material[] mats = new Material[CheckCount(src, matsCount, offset)];
			for (int i = 0; i < matsCount; i++)
			{
				bool c = false;
				offset += xde_bool.deserialize(src, ref c, offset);
				if (c)
				{
					int matLen = 0;
					Material m = MaterialSerializer.Deserialize(src, ref matLen, offset);
					offset += matLen;
					// A slot whose flag is set but whose material comes back null stays null, and
					// offset still advances by matLen so the next slot starts in the right place.
					if (m != null)
					{
						mats[i] = m;
					}
				}
			}
			// Null slots are kept, so each material keeps its index in the array.
			mr.sharedMaterials = mats;
			return offset - start;
		}

		private static int CheckCount(byte[] src, int count, int offset)
		{
			// The check treats each element as taking at least one byte. For example, with a
			// 100-byte buffer, offset 90 and count 20, it throws.
			if (count < 0 || count > src.Length - offset)
			{
				throw new System.IO.InvalidDataException("Invalid element count " + count + " at offset " + offset);
			}
			return count;
		}

	}
}
