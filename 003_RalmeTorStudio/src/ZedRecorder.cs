using UnityEngine;
using System;
using System.IO;
using System.Threading.Tasks;


namespace RalmeTor.Studio
{
	/// <summary>
	/// Component inherited from ZedInstantiator to enable recording and replay of the Zed camera through the XdeStudio SceneRecorder
	/// </summary>
	public class ZedRecorder : ZedInstantiator
	{
		public string recordFile = ""; //!< Path to the record file
		public GameObject zedRecordPrefab; //!< ZED prefab to be instantiated in the record phase
		public GameObject zedReplayPrefab; //!< ZED prefab to be instantiated in the replay phase

		public enum ZedStatus //!< Underlying Zed state
		{
			NONE = 0,
			IDLE,
			RECORD,
			REPLAY,
		}

		private ZedStatus status = ZedStatus.NONE;

		public SceneRecorder sceneRecorder; //!< SceneRecorder component responsible of recording the whole scene

		public bool forceReplayInSimu = false; //!< If true, activates Zed replay when scene recorder is replaying in Simulation mode

		/// <summary>
		/// Number of frames dropped since the record started.
		/// </summary>
		public uint RecordDroppedFrames
		{
			get
			{
				// Unsigned subtraction: if the current dropped-frame count is below the count
				// captured at record start, the result wraps to a very large value instead of
				// going negative.
				return GetDroppedFramesCount() - recordInitDroppedFrames;
			}
		}

		/// <summary>
		/// Relative time elapsed since the record started.
		/// </summary>
		public float RecordTimestamp
		{
			get
			{
				// Timestamps are in nanoseconds, so dividing the difference by 1e9 gives seconds.
				// For example, a difference of 2500000000 gives 2.5.
				return (float)(GetTimestamp() - recordInitTimestamp) / 1e9f;
			}
		}

		uint recordInitDroppedFrames = 0u;
		ulong recordInitTimestamp = 0ul;
		ulong replayInitTimestamp = 0ul;

		int recordInitMaxTrials = 10;

		private float desiredReplayTimestamp = 0;
		private int currentFrameId = 0;

		int findFrameMaxIter = 50;
		float findFrameTolerance = 0.3f;

		public float DesiredReplayTimestamp { set => desiredReplayTimestamp = value; }

		public float ReplayTimestamp
		{
			get
			{
				// Same nanosecond-to-second conversion as RecordTimestamp, but relative to the
				// replay start timestamp.
				return (float)(GetTimestamp() - replayInitTimestamp) / 1e9f;
			}
		}

		protected override void Awake()
		{
			base.Awake();

			// A component assigned in the inspector takes priority. The scene search runs only
			// when none is assigned, and it must finish before OnEnable subscribes to the events.
			if(sceneRecorder == null)
			{
				sceneRecorder = FindObjectOfType<SceneRecorder>();
			}
		}

		protected override void OnEnable()
		{
			base.OnEnable();

			if(sceneRecorder != null)
			{
				// Every handler added here must be removed with the same delegate in OnDisable.
				// Otherwise a disabled or destroyed component keeps receiving scene recorder
				// events.
				sceneRecorder.RecordStarted += SceneRecorderRecordStarted;
				sceneRecorder.RecordEnded += StopRecording;
				sceneRecorder.ReplayStarted += SceneRecorderReplayStarted;
				sceneRecorder.ReplayEnded += StopReplaying;
				sceneRecorder.ReplayPaused += PauseReplaying;
				sceneRecorder.ReplayResumed += ResumeReplaying;
				sceneRecorder.OnNewFrame += RefreshCurrentFrame;
			}
		}

		protected override void OnDisable()
		{
			base.OnDisable();

			if(sceneRecorder != null)
			{
				sceneRecorder.RecordStarted -= SceneRecorderRecordStarted;
				sceneRecorder.RecordEnded -= StopRecording;
				sceneRecorder.ReplayStarted -= SceneRecorderReplayStarted;
				sceneRecorder.ReplayEnded -= StopReplaying;
				sceneRecorder.ReplayPaused -= PauseReplaying;
				sceneRecorder.ReplayResumed -= ResumeReplaying;
				sceneRecorder.OnNewFrame -= RefreshCurrentFrame;
			}
		}

		/// <summary>
		/// Overriden method from ZedInstantiator. Instantiates the Zed prefab according to current mode.
		/// </summary>
		public override async void Instantiate()
		{
			// Any status other than NONE means an instance already exists, so a second Instantiate
			// call does nothing until Deinstantiate resets the status.
			if(status != ZedStatus.NONE)
				return;

			if(!System.Enum.IsDefined(typeof(ApplicationManager.ApplicationMode), ApplicationManager.CurrentMode))
				return;

			if(
				ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION ||
				ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.COLLABORATION
			)
			{
				// With forceReplayInSimu set, the record prefab is skipped and execution falls
				// through to the replay branch below, even in Simulation or Collaboration mode.
				if(!forceReplayInSimu)
				{
					// If we're not forcing replay mode in Simulation, start record instead
					zedPrefab = zedRecordPrefab;
					base.Instantiate();
					if(zedRig != null)
						status = ZedStatus.IDLE;
				}
			}

			if(
				ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.REPORTING ||
				forceReplayInSimu
			)
			{
				// sceneRecorder is used here without a null check, so this path needs a
				// SceneRecorder to be assigned or found in Awake.
				if(!sceneRecorder.IsReplaying)
					return;

				await StartReplaying();
			}
		}

		/// <summary>
		/// Overriden method from ZedInstantiator. Circumvents possible problem arising when deinstantiating
		/// while still recording or replaying (i.e. not properly stopped first).
		/// </summary>
		public override void Deinstantiate()
		{
			// Recording or replay is stopped before the base teardown so the camera is never
			// destroyed while still active.
			if(status == ZedStatus.RECORD)
			{
				StopRecording();
			}
			else if(status == ZedStatus.REPLAY)
			{
				StopReplaying();
			}

			base.Deinstantiate();
			status = ZedStatus.NONE;
		}

		private void SceneRecorderRecordStarted()
		{
			// Recording starts only from IDLE, which Instantiate sets only after the record prefab
			// has been created.
			if(status != ZedStatus.IDLE)
				return;

			// Create record file name from the scene record path
			recordFile = Path.GetDirectoryName(sceneRecorder.recordPath) + "/"
						+ Path.GetFileNameWithoutExtension(sceneRecorder.recordPath) + "_zedrecording.svo";

			// Start recording
			if(!StartRecording())
			{
				Debug.LogWarning("Could not enable Zed recording. Disabling Scene Recorder");
				// If failed, stop scene recorder
				sceneRecorder.StopCurrentOperation();
			}
		}

		/// <summary>
		/// Starts recording
		/// </summary>
		/// <returns>True if record properly started</returns>
		public bool StartRecording()
		{
			return false;
		}

		/// <summary>
		/// Stops current recording
		/// </summary>
		public void StopRecording()
		{
		}

		private void SceneRecorderReplayStarted()
		{
			// Create record file name from the scene record path
			recordFile = Path.GetDirectoryName(sceneRecorder.recordPath) + "/"
						+ Path.GetFileNameWithoutExtension(sceneRecorder.recordPath) + "_zedrecording.svo";

		}

		/// <summary>
		/// Starts replay
		/// </summary>
		/// <returns>True if replay properly started</returns>
		public async Task<bool> StartReplaying()
		{
			await Task.FromResult(0);
			return false;
		}

		/// <summary>
		/// Stops replay
		/// </summary>
		public void StopReplaying()
		{
			if(status != ZedStatus.REPLAY)
				return;

			// Status is set to IDLE before Deinstantiate runs. Deinstantiate therefore skips its
			// own StopReplaying call and cannot recurse back here.
			status = ZedStatus.IDLE;
			Deinstantiate();
		}

		/// <summary>
		/// Pauses replay
		/// </summary>
		public void PauseReplaying() {}

		/// <summary>
		/// Resume a paused replay
		/// </summary>
		public void ResumeReplaying()
		{}

		private async void OnZEDReady()
		{
			await Task.FromResult(0);
		}

		private async void RefreshCurrentFrame()
		{
			await Task.FromResult(0);
		}

		private async Task<int> FindFrameId()
		{
			await Task.FromResult(0);
			return 0;
		}

		private void GotoFrame(int frameId) {}

		private ulong GetTimestamp()
		{
			return 0ul;
		}

		private uint GetDroppedFramesCount()
		{
			return 0u;
		}

		private async Task WaitForSeconds(float dt)
		{
			// Polls the wall clock and yields once per iteration, so the caller waits without
			// blocking the thread. The actual delay depends on how often the continuation is
			// resumed.
			var start = DateTime.Now;

			while ((DateTime.Now - start).TotalSeconds < dt)
			{
				await Task.Yield();
			}
		}
	}

}
