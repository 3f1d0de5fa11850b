/*
 * Samples a body's position, rotation and optional velocities into TrajectoryData at a fixed
 * real-time interval, but only while recording is on, not paused, and the simulation is running.
 * Start, pause, resume and stop only change flags and timers. Update does the sampling and asks
 * the displayer to redraw the line after each sample.
 */
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Core.Monitoring;
using XdeNetwork;

namespace RalmeTor.Studio
{
	[RequireComponent(typeof(TrajectoryData))]
	public class TrajectoryRecorder : MonoBehaviour
	{
		/// <summary>
		/// Seconds of real time between samples: 0.05 gives about 20 samples per second at most,
		/// and never more than one per frame.
		/// </summary>
		public float recordTimeStep = 0.05f;
		
		private XdeScene scene;
		
		public Transform body;
		/// <summary>
		/// Optional; when it is unset, the recorded velocities keep their zero default.
		/// </summary>
		public XdeRigidBodyVelocityMonitor velocityMonitor;

		public TrajectoryData data;
		public TrajectoryDisplayer displayer;
		
		private bool isRecording;
		private bool isPaused;
		public bool recordAtStart;

		public bool IsRecording
		{
			get { return isRecording; }
		}

		public bool IsPaused
		{
			get { return isPaused; }
		}
		
		private float previousRecordTime;
		private float recordBeginTime;
		private float pauseBeginTime;
		/// <summary>
		/// Total paused seconds since StartRecording, subtracted from every timestamp.
		/// </summary>
		private float pauseTotalTime;

		private void Reset()
		{
			data = GetComponent<TrajectoryData>();
			displayer = GetComponent<TrajectoryDisplayer>();
			
			scene = FindObjectOfType<XdeScene>();
		}

		private void Awake()
		{
			if (data == null)
			{
				data = GetComponent<TrajectoryData>();
			}
			if (displayer == null)
			{
				displayer = GetComponent<TrajectoryDisplayer>();
			}
			
			if (scene == null)
			{
				scene = FindObjectOfType<XdeScene>();
			}
		}

		private void Update()
		{
			if (isRecording && !isPaused && scene.SimulationState == SIMULATION_STATE.RUNNING)
			{
				// realtimeSinceStartup ignores Time.timeScale, so the interval is measured in
				// wall-clock time.
				float curTime = Time.realtimeSinceStartup;
				if (curTime - previousRecordTime > recordTimeStep)
				{
					RecordBodyState();
					if (displayer != null)
					{
						displayer.UpdateTrajectoryLine();
					}
					previousRecordTime = curTime;
				}
			}
		}

		public void StartRecording()
		{
			if (isRecording)
			{
				return;
			}
			isRecording = true;
			recordBeginTime = Time.realtimeSinceStartup;
			// Existing samples are kept; only ClearRecording empties the data.
			pauseTotalTime = 0f;
		}
		public void StartRecordingIfPossible()
		{
			if (isRecording)
			{
				return;
			}
			if (recordAtStart)
			{
				StartRecording();
			}
		}

		public void PauseRecording()
		{
			if (!isRecording || isPaused)
			{
				return;
			}
			isPaused = true;
			pauseBeginTime = Time.realtimeSinceStartup;
		}

		public void ResumeRecording()
		{
			if (!isRecording || !isPaused)
			{
				return;
			}
			isPaused = false;
			pauseTotalTime += Time.realtimeSinceStartup - pauseBeginTime;
		}

		public void StopRecording()
		{
			if (!isRecording)
			{
				return;
			}
			isRecording = false;
			isPaused = false;
		}

		public void ClearRecording()
		{
			data.Clear();
			if (displayer != null)
			{
				displayer.UpdateTrajectoryLine();
			}
		}
		
		public void AddNewState(TrajectoryData.State newState)
		{
			data.AddState(newState);
		}
		
		private void RecordBodyState()
		{
			TrajectoryData.State state = new TrajectoryData.State();
			// Example: recording started at 10 s and was paused from 12 to 15 s, so pauseTotalTime
			// is 3; a sample taken at 17 s gets time 17 - 10 - 3 = 4.
			state.time = Time.realtimeSinceStartup - recordBeginTime - pauseTotalTime;
			state.position = body.position;
			state.rotation = body.rotation;
			if (velocityMonitor != null)
			{
				state.linearVelocity = velocityMonitor.velocity.linearVelocity;
				state.angularVelocity = velocityMonitor.velocity.angularVelocity;
			}
			
			data.AddState(state);
		}
		
	}
} // end namespace
