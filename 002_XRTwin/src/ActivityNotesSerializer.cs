/*
 * Converts a RecordActivityNotes, with its activities and notes, to and from a MessagePack-style
 * byte layout using the xde_int, xde_string and xsm_headers helpers. Size computes the byte count
 * a buffer needs. Serialize writes at a given offset and returns the bytes written. Deserialize
 * reads the data back, checks the version and refills the object's two lists in place. All three
 * passes walk the fields in the same order: version, activity count, note count, every activity,
 * then every note, with each record as its own nested array.
 */
using System;
using UnityEngine;
using xde_types;
using xsm.serialization.msgpack;

namespace XRTwin
{
	public static class ActivityNotesSerializer
    {
		/// <summary>
		/// Format version written first; Deserialize accepts only 0. It is passed by ref to
		/// xde_int.size, which a const could not be.
		/// </summary>
		static int version = 0;

		#region  Size
		/// <summary>
		/// Sums the outer header, the three leading ints and each nested record, in the same order
		/// Serialize writes them, so a caller can allocate the exact buffer beforehand.
		/// </summary>
		public static int Size(RecordActivityNotes p_value)
		{
			int t_size = 0;

			// m_activities
			var t_count_recordActivities = p_value.m_Activities.Count;
			var t_count_recordNotes = p_value.m_Notes.Count;

			// Header
			t_size += xsm_headers.headerSize3(3 + t_count_recordActivities + t_count_recordNotes);
			t_size += xde_int.size(ref version);
			t_size += xde_int.size(ref t_count_recordActivities);
			t_size += xde_int.size(ref t_count_recordNotes);

			for (int i = 0; i < t_count_recordActivities; ++i)
			{
				t_size += Size(p_value.m_Activities[i]);
			}

			for (int i = 0; i < t_count_recordNotes; ++i)
			{
				t_size += Size(p_value.m_Notes[i]);
			}

			return t_size;
		}

		private static int Size(RecordActivity p_activity)
		{
			int t_size = 0;

			// Header
			t_size += xsm_headers.headerSize3(5);
			// Fields are copied to locals because the size helpers take ref arguments and
			// properties cannot be passed by ref.
			var t_sample = p_activity.startSample;
			t_size += xde_int.size(ref t_sample);
			var t_duration = p_activity.sampleDuration;
			t_size += xde_int.size(ref t_duration);
			var t_index = p_activity.activityColorIndex;
			t_size += xde_int.size(ref t_index);
			var t_label = p_activity.activityLabel;
			t_size += xde_string.size(ref t_label);
			var t_active = p_activity.isActive;
			t_size += xde_int.size(ref t_active);

			return t_size;
		}

		private static int Size(RecordNote p_note)
		{
			int t_size = 0;

			// Header
			t_size += xsm_headers.headerSize3(3);
			var t_sample = p_note.startSample;
			t_size += xde_int.size(ref t_sample);
			var t_noteTypeInt = p_note.noteTypeInt;
			t_size += xde_int.size(ref t_noteTypeInt);
			var t_description = p_note.description;
			t_size += xde_string.size(ref t_description);

			return t_size;
		}
		#endregion

		#region Serialize
		/// <summary>
		/// Writes into p_dest from p_offset onward, so p_dest must already hold at least
		/// Size(p_value) bytes past p_offset. p_offset is advanced as a cursor, and its distance
		/// from the starting value is returned.
		/// </summary>
		public static int Serialize(byte[] p_dest, RecordActivityNotes p_value, int p_offset)
		{
			int t_offset = p_offset;

			//m_activities
			var t_count_recordActivities = p_value.m_Activities.Count;
			var t_count_recordNotes = p_value.m_Notes.Count;
			// Same element count as in Size, written here as 2 + activities + 1 + notes.
			p_offset += xsm_headers.serializeArrayHeader(p_dest, 2 + t_count_recordActivities + 1 + t_count_recordNotes, p_offset);
			p_offset += xde_int.serialize(p_dest, version, p_offset);
			p_offset += xde_int.serialize(p_dest, t_count_recordActivities, p_offset);
			p_offset += xde_int.serialize(p_dest, t_count_recordNotes, p_offset);
			for (int i = 0; i < t_count_recordActivities; ++i)
			{
				p_offset += Serialize(p_dest, p_value.m_Activities[i], p_offset);
			}
			for (int i = 0; i < t_count_recordNotes; ++i)
			{
				p_offset += Serialize(p_dest, p_value.m_Notes[i], p_offset);
			}

			return p_offset - t_offset;
		}

		/// <summary>
		/// Five-element array of start sample, duration, color index, label and active flag, in the
		/// order the RecordActivity reader expects.
		/// </summary>
		public static int Serialize(byte[] p_dest, RecordActivity p_value, int p_offset)
		{
			int t_offset = p_offset;

			p_offset += xsm_headers.serializeArrayHeader(p_dest, 5, p_offset);
			p_offset += xde_int.serialize(p_dest, p_value.startSample, p_offset);
			p_offset += xde_int.serialize(p_dest, p_value.sampleDuration, p_offset);
			p_offset += xde_int.serialize(p_dest, p_value.activityColorIndex, p_offset);
			p_offset += xde_string.serialize(p_dest, p_value.activityLabel, p_offset);
			p_offset += xde_int.serialize(p_dest, p_value.isActive, p_offset);

			return p_offset - t_offset;
		}

		private static int Serialize(byte[] p_dest, RecordNote p_value, int p_offset)
		{
			int t_offset = p_offset;

			p_offset += xsm_headers.serializeArrayHeader(p_dest, 5, p_offset);
			p_offset += xde_int.serialize(p_dest, p_value.startSample, p_offset);
			p_offset += xde_int.serialize(p_dest, p_value.noteTypeInt, p_offset);
			p_offset += xde_string.serialize(p_dest, p_value.description, p_offset);

			return p_offset - t_offset;
		}
		#endregion

		#region Deserialize
		/// <summary>
		/// Reads the outer header and the version, then hands off to the reader for that version.
		/// Any version other than 0 logs an error and leaves p_value untouched, and the returned
		/// count covers only the header and the version.
		/// </summary>
		public static int Deserialize(byte[] p_src, RecordActivityNotes p_value, int p_offset)
		{
			int t_offset = p_offset;

			// Header
			int t_length = 0;
			p_offset += xsm_headers.deserializeArrayHeader(p_src, p_offset, ref t_length);

			// Version
			int t_version = -1;
			p_offset += xde_int.deserialize(p_src, ref t_version, p_offset);

			if (t_version == 0)
			{
				p_offset += DeserializeV0(p_src, p_value, p_offset);
			}
			else
			{
				Debug.LogError($"Cannot deserialize SampleActivities : version {t_version} not supported");
			}

			return p_offset - t_offset;
		}

		/// <summary>
		/// Replaces rather than appends: both lists are cleared before being refilled, so any
		/// earlier contents of p_value are lost. Both counts are read before any record because all
		/// activities precede all notes in the stream.
		/// </summary>
		private static int DeserializeV0(byte[] p_src, RecordActivityNotes p_value, int p_offset)
		{
			int t_offset = p_offset;

			int t_recordActivityCount = 0;
			int t_recordNotesCount = 0;
			p_offset += xde_int.deserialize(p_src, ref t_recordActivityCount, p_offset);
			p_offset += xde_int.deserialize(p_src, ref t_recordNotesCount, p_offset);

			p_value.m_Activities.Clear();
			for (int i = 0; i < t_recordActivityCount; ++i)
			{
				RecordActivity t_sampleActivity;
				p_offset += Deserialize(p_src, out t_sampleActivity, p_offset);
				p_value.m_Activities.Add(t_sampleActivity);
			}

			p_value.m_Notes.Clear();
			for (int i = 0; i < t_recordNotesCount; ++i)
			{
				RecordNote t_sampleNote;
				p_offset += Deserialize(p_src, out t_sampleNote, p_offset);
				p_value.m_Notes.Add(t_sampleNote);
			}

			return p_offset - t_offset;
		}

		/// <summary>
		/// The header's element count is read, then the five fields are read in fixed write order
		/// and passed to the five-argument constructor.
		/// </summary>
		private static int Deserialize(byte[] p_src, out RecordActivity p_value, int p_offset)
		{
			int t_offset = p_offset;

			// Header
			int t_length = 0;
			p_offset += xsm_headers.deserializeArrayHeader(p_src, p_offset, ref t_length);

			int t_sample = 0;
			int t_duration = 0;
			int t_index = 0;
			string t_label = "";
			int t_active = 0;

			p_offset += xde_int.deserialize(p_src, ref t_sample, p_offset);
			p_offset += xde_int.deserialize(p_src, ref t_duration, p_offset);
			p_offset += xde_int.deserialize(p_src, ref t_index, p_offset);
			p_offset += xde_string.deserialize(p_src, ref t_label, p_offset);
			p_offset += xde_int.deserialize(p_src, ref t_active, p_offset);

			p_value = new RecordActivity(t_sample, t_duration, t_index, t_label, t_active);

			return p_offset - t_offset;
		}

		private static int Deserialize(byte[] p_src, out RecordNote p_value, int p_offset)
		{
			int t_offset = p_offset;

			// Header
			int t_length = 0;
			p_offset += xsm_headers.deserializeArrayHeader(p_src, p_offset, ref t_length);

			int t_sample = 0;
			int t_noteType = 0;
			string t_description = "";

			p_offset += xde_int.deserialize(p_src, ref t_sample, p_offset);
			p_offset += xde_int.deserialize(p_src, ref t_noteType, p_offset);
			p_offset += xde_string.deserialize(p_src, ref t_description, p_offset);

			p_value = new RecordNote(t_sample, t_noteType, t_description);

			return p_offset - t_offset;
		}
		#endregion
	}
}
