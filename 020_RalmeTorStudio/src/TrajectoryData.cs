/*
 * Holds a recorded body trajectory as an ordered list of timestamped states and writes it to, or
 * reads it from, a semicolon-separated text file named by exportFile. AddState and
 * LoadTrajectoryData also fill a parallel list of positions, so the line can be drawn without
 * walking the states. Export writes a title row and then one row per state. Loading skips the
 * first row and parses each later row in that same field order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace RalmeTor.Studio
{
	public class TrajectoryData : MonoBehaviour
	{
		public class State
		{
			public float time;
			public Vector3 position;
			public Quaternion rotation;
			public Vector3 linearVelocity;
			public Vector3 angularVelocity;
		}

		/// <summary>
		/// Serves as the output path for export and the input path for loading; on export, a
		/// missing directory part is created first.
		/// </summary>
		public string exportFile = "";

		
		private string dataDelim = ";";
		/// <summary>
		/// Must hold the same character as dataDelim, because rows are written with the string and
		/// split with this array.
		/// </summary>
		private char[] dataDelimChar = new char[] {';'};

		private List<State> states = new List<State>();
		/// <summary>
		/// Mirrors states one to one: every path here that adds or clears states does the same to
		/// this list, so index i is the same sample in both.
		/// </summary>
		private List<Vector3> positions = new List<Vector3>();

		/// <summary>
		/// Returns the live list, not a copy, so adding to it through this property leaves
		/// Positions unchanged.
		/// </summary>
		public List<State> States
		{
			get { return states; }
		}

		public List<Vector3> Positions
		{
			get { return positions; }
		}
		

		public void Clear()
		{
			states.Clear();
			positions.Clear();
		}
		
		public void AddState(State state)
		{
			states.Add(state);
			positions.Add(state.position);
		}

		public void ExportTrajectoryData()
		{
			if (string.IsNullOrEmpty(exportFile))
			{
				Debug.Log("Export file name is empty.");
				return;
			}
			string exportDirectory = Path.GetDirectoryName(exportFile);
			if (!string.IsNullOrEmpty(exportDirectory) && !Directory.Exists(exportDirectory))
			{
				Directory.CreateDirectory(exportDirectory);
			}

			// A StreamWriter opened with only a path replaces any existing content of the file.
			StreamWriter s = new StreamWriter(exportFile);
			StringBuilder sb = new StringBuilder();
			// The header has 14 columns in the same order as the rows: time, three position, four
			// rotation, three linear velocity and three angular velocity components.
			sb.Append(SingleTitleToString("Time (s)")).Append(VectorTitleToString("Position (m)"))
				.Append(QuaternionTitleToString("Rotation")).Append(VectorTitleToString("Linear Velocity (m/s)"))
				.Append(VectorTitleToString("Angular Velocity (rad/s)"));
			s.WriteLine(sb.ToString());
			for (int i = 0; i < states.Count; ++i)
			{
				State state = states[i];
				sb = new StringBuilder();
				sb.Append(FloatToString(state.time)).Append(VectorToString(state.position)).Append(QuaternionToString(state.rotation))
					.Append(VectorToString(state.linearVelocity)).Append(VectorToString(state.angularVelocity));
				s.WriteLine(sb.ToString());
			}

			s.Close();
		}

		public void LoadTrajectoryData()
		{
			if (string.IsNullOrEmpty(exportFile) || !File.Exists(exportFile))
			{
				Debug.Log("Import file name is not valid.");
				return;
			}

			// Existing samples are dropped only after the path check passes, so a bad path keeps
			// the current data and a good one replaces rather than appends.
			Clear();

			StreamReader s = new StreamReader(exportFile);
			//First line is titles
			if (s.Peek() >= 0)
				s.ReadLine();
			while (s.Peek() >= 0)
			{
				var state = new State();
				// Every field, including the last, is followed by a delimiter, so a row of 14
				// values splits into 15 strings; the empty 15th is never read because parsing
				// stops after index 13.
				string[] data = s.ReadLine().Split(dataDelimChar);
				// currData is the read cursor, and each helper returns the index after the fields
				// it consumed: 0 becomes 1 after time, 4 after position and 8 after rotation.
				int currData = 0;
				currData = StringToFloat(data, currData, ref state.time);
				currData = StringToVector3(data, currData, ref state.position);
				currData = StringToQuaternion(data, currData, ref state.rotation);
				currData = StringToVector3(data, currData, ref state.linearVelocity);
				currData = StringToVector3(data, currData, ref state.angularVelocity);
				states.Add(state);
				positions.Add(state.position);
			}
			s.Close();
		}

		/// <summary>
		/// Each title helper emits one column name per component, each with a trailing delimiter,
		/// so the chained pieces join into a single row.
		/// </summary>
		private string SingleTitleToString(string title)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(title).Append(dataDelim);
			return sb.ToString();
		}

		private string VectorTitleToString(string title)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(title).Append(" x").Append(dataDelim);
			sb.Append(title).Append(" y").Append(dataDelim);
			sb.Append(title).Append(" z").Append(dataDelim);
			return sb.ToString();
		}
		
		private string QuaternionTitleToString(string title)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(title).Append(" qx").Append(dataDelim);
			sb.Append(title).Append(" qy").Append(dataDelim);
			sb.Append(title).Append(" qz").Append(dataDelim);
			sb.Append(title).Append(" qw").Append(dataDelim);
			return sb.ToString();
		}

		/// <summary>
		/// Value helpers use StringBuilder.Append's default float text, which the parse helpers
		/// below read back with float.Parse.
		/// </summary>
		private string FloatToString(float value)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(value).Append(dataDelim);
			return sb.ToString();
		}

		private string VectorToString(Vector3 v)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(v.x).Append(dataDelim);
			sb.Append(v.y).Append(dataDelim);
			sb.Append(v.z).Append(dataDelim);
			return sb.ToString();
		}
		
		private string QuaternionToString(Quaternion q)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(q.x).Append(dataDelim);
			sb.Append(q.y).Append(dataDelim);
			sb.Append(q.z).Append(dataDelim);
			sb.Append(q.w).Append(dataDelim);
			return sb.ToString();
		}

		/// <summary>
		/// Parses the one field at id and returns id + 1.
		/// </summary>
		private int StringToFloat(string[] data, int id, ref float value)
		{
			value = float.Parse(data[id++]);
			return id;
		}
		
		/// <summary>
		/// Reads x, y and z from three consecutive fields and returns id + 3.
		/// </summary>
		private int StringToVector3(string[] data, int id, ref Vector3 v)
		{
			v.x = float.Parse(data[id++]);
			v.y = float.Parse(data[id++]);
			v.z = float.Parse(data[id++]);
			return id;
		}

		/// <summary>
		/// Reads x, y, z and w in export order and returns id + 4; the quaternion is not
		/// normalised.
		/// </summary>
		private int StringToQuaternion(string[] data, int id, ref Quaternion q)
		{
			q.x = float.Parse(data[id++]);
			q.y = float.Parse(data[id++]);
			q.z = float.Parse(data[id++]);
			q.w = float.Parse(data[id++]);
			return id;
		}
	}
} // end namespace
