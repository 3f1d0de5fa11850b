/*
 * Container pairing a recording's activity list with its note list, both created empty by the
 * constructor.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace XRTwin
{
	public class RecordActivityNotes
	{
		public List<RecordActivity> m_Activities;

		public List<RecordNote> m_Notes;

		public RecordActivityNotes()
		{
			m_Activities = new List<RecordActivity>();
			m_Notes = new List<RecordNote>();
		}

		public override string ToString()
		{
			// Aggregate throws on an empty sequence, hence the count checks. Entries are joined
			// with " | ", activities on one line and notes on the next.
			string t_str = base.ToString() + "\n";

			if (m_Activities != null && m_Activities.Count > 0)
			{
				t_str += m_Activities.Select(p_activity => p_activity.ToString()).Aggregate((p_current, p_next) => p_current + " | " + p_next) + "\n";
			}

			if (m_Notes != null && m_Notes.Count > 0)
			{
				t_str += m_Notes.Select(p_note => p_note.ToString()).Aggregate((p_current, p_next) => p_current + " | " + p_next);
			}

			return t_str;
		}
	}
}
