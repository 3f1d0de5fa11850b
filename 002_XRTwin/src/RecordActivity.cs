/*
 * Serializable timed activity on a recording, stored in sample units, that can be turned into a
 * TimelineActivity scaled to a timeline's width. Only the duration can change after construction,
 * either directly or through Cut.
 */
using GARTATRO.RuntimeEditor;
using UnityEngine;

namespace XRTwin
{
	[System.Serializable]
	public class RecordActivity : IRecordTimed
	{
		private int m_startSample;
		private int m_sampleDuration;
		private int m_activityColorIndex;
		private string m_activityLabel;
		private int m_isActive;

		public int startSample
		{
			get { return m_startSample; }
		}

		public int sampleDuration
		{
			get { return m_sampleDuration; }
			set { m_sampleDuration = value; }
		}

		public int activityColorIndex
		{
			get { return m_activityColorIndex; }
		}

		public string activityLabel
		{
			get { return m_activityLabel; }
		}

		public int isActive
		{
			get { return m_isActive; }
		}

		public RecordActivity() { }

		public RecordActivity(RecordActivity p_activity)
		{
			m_startSample = p_activity.m_startSample;
			m_sampleDuration = p_activity.m_sampleDuration;
			m_activityColorIndex = p_activity.m_activityColorIndex;
			m_activityLabel = p_activity.m_activityLabel;
			m_isActive = p_activity.m_isActive;
		}

		/// <summary>
		/// isActive defaults to 1 when omitted.
		/// </summary>
		public RecordActivity(int p_startSample, int p_sampleDuration, int p_activityColorIndex, string p_activityLabel, int p_isActive = 1)
		{
			m_startSample = p_startSample;
			m_sampleDuration = p_sampleDuration;
			m_activityColorIndex = p_activityColorIndex;
			m_activityLabel = p_activityLabel;
			m_isActive = p_isActive;
		}

		/// <summary>
		/// Same as the five-argument form, but also builds the matching timeline item in the same
		/// call via GetTimelineActivity.
		/// </summary>
		public RecordActivity(int p_startSample, int p_sampleDuration, int p_activityColorIndex, string p_activityLabel, int p_isActive, float p_recordFrameRate, float p_scaleDuration, int p_thickSize, Mesh p_mesh, Material[] p_materials, out TimelineActivity p_timelineActivity)
		{
			m_startSample = p_startSample;
			m_sampleDuration = p_sampleDuration;
			m_activityColorIndex = p_activityColorIndex;
			m_activityLabel = p_activityLabel;
			m_isActive = p_isActive;

			p_timelineActivity = GetTimelineActivity(p_recordFrameRate, p_scaleDuration, p_thickSize, p_mesh, p_materials);
		}

		/// <summary>
		/// Shortens the activity so it ends where the new one begins: start 100 and Cut(250) give a
		/// duration of 150. A cut point before the start yields a negative duration.
		/// </summary>
		public void Cut(int p_newActivityStart)
		{
			m_sampleDuration = p_newActivityStart - startSample;
		}

		/// <summary>
		/// Start and duration go through the same scaling. The color index wraps around the
		/// material array, so index 5 with 3 materials picks materials[2]; an empty array throws on
		/// the modulo.
		/// </summary>
		public TimelineActivity GetTimelineActivity(float p_recordFrameRate, float p_scaleDuration, int p_thickSize, Mesh p_mesh, Material[] p_materials)
		{
			return new TimelineActivity(
				GetTimeFromTimeline(m_startSample, p_recordFrameRate, p_scaleDuration, p_thickSize),
				GetTimeFromTimeline(m_sampleDuration, p_recordFrameRate, p_scaleDuration, p_thickSize),
				p_mesh,
                p_materials[m_activityColorIndex % p_materials.Length],
				m_activityLabel
			);
		}

		private static float GetTimeFromTimeline(int p_sample, float p_frameRate, float p_timelineDuration, int p_thick)
		{
			// Converts samples to seconds, then to a fraction of the timeline, then to timeline
			// units: 300 samples at 30 fps is 10 s, which over a 60 s timeline with thickness 600
			// gives 100.
			return (p_sample / p_frameRate) / p_timelineDuration * p_thick;
		}

		public override string ToString()
		{
			return string.Format("{0} {1} {2} {3} {4}", m_startSample, m_sampleDuration, m_activityColorIndex, m_activityLabel, m_isActive);
		}
	}
}
