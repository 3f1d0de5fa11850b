/*
 * Writes an AsbImage component into a byte buffer as an array: a version, a dependency count, each
 * dependency id, then the display duration, hide flag and scene part. It also reads the component
 * back from such a buffer. Size adds up bytes over exactly the sequence Serialize writes, so the
 * two must change together. Deserialize reads the header and version, then passes the rest to
 * DeserializeV0, which reads the fields in the order they were written.
 */
using UnityEngine;
using RalmeTor.IOController;
using RalmeTor.Studio.SerializerV8;

namespace XRTwin
{
	public class AsbImageSerializer : ComponentSerializer<AsbImage>
	{
		/// <summary>
		/// Version written into every record; Deserialize accepts only 0, so changing this needs a
		/// matching reader branch.
		/// </summary>
		private static int s_version = 0;

		public override int Size(AsbImage p_value)
		{
			int size = 0;

			// Header
			int nb_entries = p_value.dependencies.Count;
			// The element count given to the header is 3 + 1 + nb_entries; with two dependencies
			// that is 6.
			size += xsm.serialization.msgpack.xsm_headers.headerSize3(3 + 1 + nb_entries);

			// Version
			size += xde_types.xde_int.size(ref s_version);

			size += xde_types.xde_int.size(ref nb_entries);
			
			for (int i = 0; i < nb_entries; ++i)
			{
				// Each dependency is sized by ComponentIdSerializer, the same helper that writes
				// and reads it below.
				size += ComponentIdSerializer.Size(p_value.dependencies[i]);
			}

			// Properties are copied into locals because the size helpers take ref arguments, and a
			// property cannot be passed by ref.
			float displayDuration = p_value.DisplayDuration;
			size += xde_types.xde_float.size(ref displayDuration);
			bool hideWhenCompete = p_value.HideWhenCompete;
			size += xde_types.xde_bool.size(ref hideWhenCompete);
			int scenePart = p_value.ScenePart;
			size += xde_types.xde_int.size(ref scenePart);
			return size;
		}

		/// <summary>
		/// Writes starting at p_offset and returns the number of bytes written, so p_dest needs
		/// room for what Size reports.
		/// </summary>
		public override int Serialize(byte[] p_dest, AsbImage p_value, int p_offset)
		{
			int origPOffset = p_offset;

			// Header
			int nb_entries = p_value.dependencies.Count;
			p_offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(p_dest, 3 + 1 + nb_entries, p_offset);

			// Version
			p_offset +=  xde_types.xde_int.serialize(p_dest, s_version, p_offset);
			
			p_offset += xde_types.xde_int.serialize(p_dest, nb_entries, p_offset);
			
			for (int i = 0; i < nb_entries; ++i)
			{
				p_offset += ComponentIdSerializer.Serialize(p_dest, p_value.dependencies[i], p_offset);
			}

			float displayDuration = p_value.DisplayDuration;
			p_offset += xde_types.xde_float.serialize(p_dest, displayDuration, p_offset);
			bool hideWhenCompete = p_value.HideWhenCompete;
			p_offset += xde_types.xde_bool.serialize(p_dest, hideWhenCompete, p_offset);
			int scenePart = p_value.ScenePart;
			p_offset += xde_types.xde_int.serialize(p_dest, scenePart, p_offset);
			return p_offset - origPOffset;
		}

		public override int Create(byte[] p_src, GameObject p_value, int p_offset)
		{
			// Note : For version v8 : Dependency list is serialized but not deserialized when creating the object from scratch, so in the v8 case we do not create the dependencies.
			base.Create(p_src, p_value, p_offset);
			// Reports zero bytes consumed, whatever the base call read.
			return 0;
		}

		public override int Deserialize(byte[] p_src, AsbImage p_value, int p_offset)
		{
			int offset = p_offset;
			int size = 0;

			// Header
			p_offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(p_src, p_offset, out size);

			// Version
			int version = 0;
			p_offset += xde_types.xde_int.deserialize(p_src, out version, p_offset);

			// For any other version, only the header and version bytes are counted and the
			// remaining fields are left unread.
			if (version == 0)
			{
				p_offset += DeserializeV0(p_src, p_value, p_offset);
			}
			else
			{
				Debug.LogError("Cannot deserialize CustomComponent : version " + version + " not supported");
			}

			return p_offset - offset;

		}

		/// <summary>
		/// Expects p_offset just past the version field and returns the bytes consumed from there.
		/// </summary>
		private static int DeserializeV0(byte[] p_src, AsbImage p_value, int p_offset)
		{
			int offset = p_offset;

			int nb_entries;
			p_offset += xde_types.xde_int.deserialize(p_src, out nb_entries, p_offset);
			
			for (int i = 0; i < nb_entries; ++i)
			{
				RalmeTor.Assembly.XdeAsbStep content = null;
				p_offset += ComponentIdSerializer.Deserialize(p_src, ref content, p_offset);
				// Dependencies are appended, so any already in the list are kept.
				p_value.dependencies.Add(content);
			}

			float displayDuration = 0f;
			p_offset += xde_types.xde_float.deserialize(p_src, out displayDuration, p_offset);
			bool hideWhenCompete = false;
			p_offset += xde_types.xde_bool.deserialize(p_src, out hideWhenCompete, p_offset);
			int scenePart = 0;
			p_offset += xde_types.xde_int.deserialize(p_src, out scenePart, p_offset);
			// Every field is read before any of them is assigned to the component.
			p_value.DisplayDuration = displayDuration;
			p_value.HideWhenCompete = hideWhenCompete;
			p_value.ScenePart = scenePart;
			return p_offset - offset;
		}
	}
}
