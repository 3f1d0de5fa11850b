using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;

namespace RalmeTor.Studio {
	/// <summary>
	/// This script serializes/deserializes scene graph transforms.
	/// It is use to record and replay any XDE scene. 
	/// The system supports preliminary/incremental downloading of the replay files stored on a remote web server.
	/// The recorder handles a single file up to ~1.6 Go. The system allows recording several consecutive files, 
	///	each corresponding to a subset of the time-span of the global recording.
	/// </summary>
	public class SceneRecorder : MonoBehaviour {
		private IEnumerator coroutine;
		private bool isSerializing;
		private FileStream serializingFile;
		private long deserializingOffset;
		private long deserializingGlobalDataOffset;
		private long deserializingFrameOffset;
		private long deserializingSize;
		private bool isDeserializing;
		private bool isFetchingFilesFromWeb;
		private float recordBeginTime;
		private float recordTime;
		private float replayBeginTime;
		private float replayTime;
		private float lastFrameTime;
		private bool stopCurrentOperation;
		private bool pauseCurrentOperation;
		private long totalFramesSize;
		private int initFrame;
		private float initFrameTime;

		/// <summary>
		/// Version of the bundle data serializer
		/// </summary>
		public static float Version {
			get { return 8.6f; }
		}

		private Dictionary<System.Type, SerializerV8.IComponentSerializer> GlobalSerializers {
			get {
				var allGlobalSerializers = new Dictionary<System.Type, SerializerV8.IComponentSerializer>();
				if (pluginRecorders.Count == 0) RefreshPlugins();
	
				for (int i = 0; i < pluginRecorders.Count; ++i) {
					if (pluginRecorders [i] != null) {
						foreach (var g in pluginRecorders [i].GlobalRecorders) {
							if (!allGlobalSerializers.ContainsKey (g.Key)) {
								allGlobalSerializers.Add (g.Key, g.Value);
							}
						}
					}
				}
	
				return allGlobalSerializers;
			}
		}

		private Dictionary<System.Type, SerializerV8.IComponentSerializer> FrameSerializers {
			get {
				var allFrameSerializers = new Dictionary<System.Type, SerializerV8.IComponentSerializer>();
				if (pluginRecorders.Count == 0) RefreshPlugins();
	
				for (int i = 0; i < pluginRecorders.Count; ++i) {
					if (pluginRecorders [i] != null) {
						foreach (var f in pluginRecorders [i].FrameRecorders) {
							if (!allFrameSerializers.ContainsKey (f.Key)) {
								allFrameSerializers.Add (f.Key, f.Value);
							}
						}
					}
				}
	
				return allFrameSerializers;
			}
		}

		/// <summary>
		/// Webloader instance
		/// </summary>
		private WebLoader webLoader;
		private WebLoader WebLoaderInstance {
			get {
				if (webLoader == null) webLoader = FindObjectOfType<WebLoader> ();
				return webLoader;
			}
		}

		private SerializerV8.ComponentListSerializer globalSerializer = new SerializerV8.ComponentListSerializer ();
		private List<SerializerV8.ComponentListSerializer> targetRecorders = new List<SerializerV8.ComponentListSerializer> ();

		/// <summary>
		/// The list of target transforms that will be recorded during the replay.
		/// Note : the top-most ancestor (avatar) stands top of the list. It is important that this particular transform remains the same as the one recorded 
		/// in the replay file
		/// </summary>
		public List<GameObject> sceneTargets = new List<GameObject> ();
		public List<GameObject> additionalTargets = new List<GameObject> ();
		/// <summary>
		/// Url path file to record or play
		/// </summary>
		[HideInInspector]
		public string recordPath = "";
		/// <summary>
		/// Temporal resolution of the replay graphs serialization/deserialization
		/// </summary>
		public float recordTimeStep = 0.05f;
		/// <summary>
		/// Added in r6.0. Serializer components contained in these gameObjects implement specific tasks to be executed at record/replay time of particular scene nodes 
		/// </summary>
		[FormerlySerializedAs("customRecorders")]
		public List<PluginSerializer> pluginRecorders = new List<PluginSerializer> ();

		private byte[] serializingFrameData = new byte[0];
		private float deserializedVersion = Version;
		private List<byte[]> deserializingData = new List<byte[]> ();
		private byte[] legacyDeserializingData = new byte[0];
		[Tooltip("Check this to generate several small record files (< 1.6 Go), otherwise generate a unique big record file")]
		public bool recordSmallFiles = true;
		private int recordFileMaxSize = 1600000000;
		private Header header = new Header ();
		private Frame frame = new Frame ();
		private List<GameObject> legacySceneTargets = new List<GameObject> ();
		private List<string> playerNodeNames = new List<string> () { "Devices/RightHand", "Devices/LeftHand", "Devices/HeadPos", "Devices/HumanManager/FullBody", "Ergo" };

		/// <summary>
		/// A delegate that identifies sample events
		/// </summary>
		public delegate void RecordStartedHandler();

		/// <summary>
		/// A delegate that identifies sample events
		/// </summary>
		public delegate void RecordEndedHandler();

		/// <summary>
		/// A delegate that identifies sample events
		/// </summary>
		public delegate void ReplayStartedHandler();
		
		/// <summary>
		/// A delegate that identifies sample events
		/// </summary>
		public delegate void ReplayPausedHandler();
		
		/// <summary>
		/// A delegate that identifies sample events
		/// </summary>
		public delegate void ReplayResumedHandler();
	
		/// <summary>
		/// A delegate that identifies sample events
		/// </summary>
		public delegate void ReplayEndedHandler();
	
		/// <summary>
		/// A delegate that identifies sample events
		/// </summary>
		public delegate void OnNewFrameHandler();
	
		/// <summary>
		/// A delegate that identifies sample events
		/// </summary>
		public delegate void ReplayLoadedHandler();

		/// <summary>
		/// A delegate that identifies sample events
		/// </summary>
		public delegate void FetchingWebFilesStartedHandler();

		/// <summary>
		/// A delegate that identifies sample events
		/// </summary>
		public delegate void FetchingWebFilesEndedHandler(bool success);

		/// <summary>
		/// Represents the kind of State that highlights the serializer
		/// </summary>
		public enum RecorderState {
			/// <summary>
			/// Ready Record or Replay
			/// </summary>
			READY,
			/// <summary>
			/// Ready replay. File is local
			/// </summary>
			READY_FILE,
			/// <summary>
			/// Ready replay. File is on web server
			/// </summary>
			READY_WEB,
			/// <summary>
			/// Busy Record or Replay
			/// </summary>
			BUSY,
			/// <summary>
			/// Error occurs reading file 
			/// </summary>
			ERROR_FILE}

		public class Header {
			public int frameSize;
			public int numFrames;
			public float duration;
			public Metadata.MetadataSet metadata = new Metadata.MetadataSet();
		}

		public class Frame {
			public float timestamp;
			public List<SerializerV8.ComponentListSerializer> serializers = new List<SerializerV8.ComponentListSerializer>();
		}
	
		/// <summary>
		/// A delegate that identifies record started event
		/// </summary>
		public event RecordStartedHandler RecordStarted;
	
		/// <summary>
		/// A delegate that identifies record ended event
		/// </summary>
		public event RecordEndedHandler RecordEnded;
		
		/// <summary>
		/// A delegate that identifies replay started event
		/// </summary>
		public event ReplayStartedHandler ReplayStarted;
		
		/// <summary>
		/// A delegate that identifies replay paused event
		/// </summary>
		public event ReplayPausedHandler ReplayPaused;
		
		/// <summary>
		/// A delegate that identifies replay resumed event
		/// </summary>
		public event ReplayResumedHandler ReplayResumed;
	
		/// <summary>
		/// A delegate that identifies replay ended event
		/// </summary>
		public event ReplayEndedHandler ReplayEnded;
	
		/// <summary>
		/// A delegate that identifies new frame event
		/// </summary>
		public event OnNewFrameHandler OnNewFrame;
	
		/// <summary>
		/// A delegate that identifies replay loaded event
		/// </summary>
		public event ReplayLoadedHandler ReplayLoaded;

		/// <summary>
		/// A delegate that identifies FetchingWebFilesStarted event
		/// </summary>
		public event FetchingWebFilesStartedHandler FetchingWebFilesStarted;

		/// <summary>
		/// A delegate that identifies FetchingWebFilesEnded event
		/// </summary>
		public event FetchingWebFilesEndedHandler FetchingWebFilesEnded;

		/// <summary>
		/// Gets the coroutine.
		/// </summary>
		/// <value>The coroutine.</value>
		public IEnumerator Coroutine {
			get { return coroutine; }
		}
	
		/// <summary>
		/// Is the recorder recording?
		/// </summary>
		/// <value><c>true</c> if this recorder is recording; otherwise, <c>false</c>.</value>
		public bool IsRecording {
			get { return isSerializing; }
		}

		/// <summary>
		/// Gets deserialized data version
		/// </summary>
		/// <value>Deserialized data version</value>
		public float DeserializedVersion {
			get { return deserializedVersion; }
		}

		/// <summary>
		/// Gets the frame count of current replay scene.
		/// </summary>
		/// <value>The frame count.</value>
		public int FrameCount {
			get {
				if (header.frameSize == 0) return 0;
				// Frame count is the byte length after the header and global data divided by the
				// fixed frame size. Example: 1000100 bytes with frames starting at offset 100 and
				// 500-byte frames give 2000 frames. A partial trailing frame is not counted.
				return (int)(Mathf.Max (0, deserializingSize - deserializingFrameOffset) / header.frameSize);
			}
		}
	
		/// <summary>
		/// Is the recorder replaying?
		/// </summary>
		/// <value><c>true</c> if this recorder is replaying; otherwise, <c>false</c>.</value>
		public bool IsReplaying {
			get { return isDeserializing; }
		}
		
		/// <summary>
		/// Is the recorder fetching data from a web server?
		/// </summary>
		/// <value><c>true</c> if this recorder is fetching data; otherwise, <c>false</c>.</value>
		public bool IsFetchingFilesFromWeb {
			get { return isFetchingFilesFromWeb; }
		}
		
		/// <summary>
		/// Gets the record time (in second).
		/// </summary>
		/// <value>The record time.</value>
		public float RecordTime {
			get { return recordTime; }
		}
	
		/// <summary>
		/// Gets the replay time (in second).
		/// </summary>
		/// <value>The replay time.</value>
		public float ReplayTime {
			get { return replayTime; }
		}
	
		/// <summary>
		/// Gets the last frame time (in second).
		/// </summary>
		/// <value>The last frame time.</value>
		public float LastFrameTime {
			get { return lastFrameTime; }
		}
	
		/// <summary>
		/// Determines whether the current operation is paused.
		/// This method concerns only the replay at the moment.
		/// </summary>
		/// <returns><c>true</c> if this instance is paused; otherwise, <c>false</c>.</returns>
		public bool IsPaused {
			get { return pauseCurrentOperation; }
		}
	
		/// <summary>
		/// Determines whether this recorder is operating. This method concerns both the record and the replay
		/// </summary>
		/// <returns><c>true</c> if this instance is operating; otherwise, <c>false</c>.</returns>
		public bool IsOperating {
			get { return isSerializing || isDeserializing || isFetchingFilesFromWeb; }
		}
	
		/// <summary>
		/// Gets the current frame.
		/// </summary>
		/// <value>The current frame.</value>
		public int CurrentFrame {
			get {
				if (IsReplaying) {
					if (header.frameSize == 0) return 0;
					// While replaying, the current frame is derived from the read offset.
					// Otherwise it is the frame chosen for the next replay start.
					return (int)(Mathf.Max (0, deserializingOffset - deserializingFrameOffset) / header.frameSize);
				} else {
					return initFrame;
				}
			}
		}

		/********************* SCENE RECORDER *******************/
		/// <summary>
		/// Checks if the Scene Recorder is busy or not
		/// </summary>
		/// <returns>The state of the recorder.</returns>
		async Task<RecorderState> CheckSceneRecorderAsync(bool useFile = true, bool checkRecordPath = true, bool useWeb = false) {
			if (IsOperating) {
				Debug.Log ("Scene Recorder is already at work. Try later.");
				return RecorderState.BUSY;
			}

			if (useFile && recordPath.Length == 0) {
				Debug.Log ("Scene Recorder file path is not correct.");
				return RecorderState.ERROR_FILE;
			}

			if (useFile && checkRecordPath) {
				if (!useWeb) {
					string sceneFilePath = recordPath;
					// A missing path is retried under the project's SceneFiles folder, first by
					// file name only, then as a relative path. A path found there replaces
					// recordPath.
					if (!File.Exists (sceneFilePath)) 
						sceneFilePath = Application.dataPath + "/SceneFiles/" + Path.GetFileName (recordPath);
					if (!File.Exists (sceneFilePath)) 
						sceneFilePath = Application.dataPath + "/SceneFiles/" + recordPath;
					
					if (File.Exists (sceneFilePath)) {
						recordPath = sceneFilePath;
						return RecorderState.READY_FILE;
					} else {
						Debug.LogWarning ("Scene Recorder file path is not correct.");
						return RecorderState.ERROR_FILE;
					}
				} else {
					// This flag makes IsOperating true during the web check, so other operations
					// are refused until it completes.
					isFetchingFilesFromWeb = true;

					if (FetchingWebFilesStarted != null)
						FetchingWebFilesStarted ();

					// Without a WebLoader in the scene, the web check fails and gives ERROR_FILE.
					bool success = WebLoaderInstance != null ? await WebLoaderInstance.CheckWebRequestAsync (recordPath) : false;
					
					isFetchingFilesFromWeb = false;

					if (FetchingWebFilesEnded != null)
						FetchingWebFilesEnded (success);

					if (success) {
						return RecorderState.READY_WEB;
					} else {
						Debug.Log ("Scene Recorder file path is not correct.");
						return RecorderState.ERROR_FILE;
					}
				}
				
			}

			if (useFile && !Directory.Exists (Path.GetDirectoryName (recordPath))) {
				Debug.Log ("Scene Recorder file path is not correct.");
				return RecorderState.ERROR_FILE;
			}

			return RecorderState.READY;
		}
	
		
		/// <summary>
		/// Refreshes the plugins = record/replay callback scripts embedded in the scene graph.
		/// </summary>
		public void RefreshPlugins () {
			pluginRecorders = SceneSerializer.GetPlugins (gameObject);
		}
	
		/// <summary>
		/// Method for resetting the script. Don't call it directly.
		/// </summary>
		void Reset () {
			RefreshPlugins ();
		}
		
		/// <summary>
		/// Raises the start event.
		/// </summary>
		void Start () 
		{
			LoadReplayScene ();
	    }
	
		/// <summary>
		/// Raises the destroy event.
		/// </summary>
		void OnDestroy () {
			if (isSerializing) {
				serializingFile.Close ();
				isSerializing = false;
				SceneProcessor.UpdateReplayHeader(recordPath);
			}
			StopCurrentOperation ();
		}
	
		/// <summary>
		/// Initializes the recorder, specific to the different SceneSerializer versions.
		/// </summary>
		/// <param name="version">The version of current SceneSerializer</param>
		/// <param name="replay">If set to <c>true</c> the scene serializer is in replay state.</param>
		public void InitRecorder (float version, bool replay)
		{
			// Versions up to 8.5 replay through legacy targets: the root plus named player nodes
			// under the other scene targets. These must match the layout in the file.
			bool isLegacy = version <= 8.5f;
			if (replay && isLegacy) UpdateLegacyTargets ();
			// Versions before 8.4 have no per-target component serializers, so nothing more is set
			// up for them.
			if (version < 8.4f) return;
		
			var allFrameSerializers = new Dictionary<Type, SerializerV8.IComponentSerializer>();
			// Only 8.5 and below, or exactly 8.6, get serializers. Any other version leaves the
			// dictionary empty.
			if (version <= 8.5f) // V8.5 and below
				allFrameSerializers = FrameSerializersV85;
			else if (version == 8.6f) // Latest version			
				allFrameSerializers = FrameSerializers;
			
			targetRecorders.Clear ();
			// The order of recorders must be identical at record and replay time. Scene targets
			// come first, then additional targets, since frames are read back in that sequence.
			for (int i = 0; i < (isLegacy ? legacySceneTargets.Count : sceneTargets.Count); ++i) {
				var ondemandSerializer = new SerializerV8.ComponentListSerializer ();
				if (replay && version >= 8.4f) {
					ondemandSerializer.InitForReplay ((isLegacy ? legacySceneTargets [i] : sceneTargets [i]), allFrameSerializers);
				} else {
					ondemandSerializer.InitForRecord (isLegacy ? legacySceneTargets [i] : sceneTargets [i], allFrameSerializers);
				}
				targetRecorders.Add (ondemandSerializer);
			}
		
			for (int i = 0; i < additionalTargets.Count; ++i) {
				var ondemandSerializer = new SerializerV8.ComponentListSerializer ();
				if (replay && version >= 8.4f) {
					ondemandSerializer.InitForReplay (additionalTargets [i], allFrameSerializers);
				} else {
					ondemandSerializer.InitForRecord (additionalTargets [i], allFrameSerializers);
				}
				targetRecorders.Add (ondemandSerializer);
			}
		
			frame.serializers = targetRecorders;
		
			// First replay serialization
			if (replay && version >= 8.4f) {
				// The first frame is applied in INIT_REPLAY mode so the scene shows the start pose
				// as soon as it is loaded, as long as the file holds at least some frame data.
				if (deserializingFrameOffset >= deserializingSize) return;

				SerializerV8.XrfFrameSerializer.Deserialize (
					deserializingData, frame, deserializingFrameOffset,
					SerializerV8.XrfFrameSerializer.DeserializeMode.INIT_REPLAY,
					!isLegacy, true);
			}
		}
	
		/// <summary>
		/// Records the scene.
		/// </summary>
		public async void RecordScene() {
			await RecordSceneAsync();
		}

		/// <summary>
		/// Records the scene.
		/// </summary>
		public async Task<bool> RecordSceneAsync() {
			// Recording does not require the file to exist, only that its directory exists.
			if (await CheckSceneRecorderAsync (true, false) != RecorderState.READY)
				return false;

			InitRecorder (Version, false);
			isSerializing = true;
			recordBeginTime = Time.realtimeSinceStartup;
			recordTime = recordBeginTime;
			// Frame size is fixed from the recorders just initialized. Every frame must serialize
			// to exactly this many bytes, since replay seeks by multiplying it.
			header.frameSize = SizeFrame ();
			serializingFrameData = new Byte[header.frameSize];

			header.metadata.values.Clear();
			var replayInfos = new SceneProcessor.ReplayInfos();
			// Metadata already stored in an existing file at this path is carried over into the
			// new header before the file is truncated.
			if (await SceneProcessor.GetReplayInfosFromFileAsync(recordPath, replayInfos, false, false, 20000000)) {
				header.metadata = replayInfos.metadata;
			}

			totalFramesSize = 0;
			if (RecordStarted != null)
				RecordStarted ();
	
			// FileMode.Create truncates any previous recording at this path.
			serializingFile = new FileStream(recordPath, FileMode.Create, FileAccess.Write, FileShare.Write);
			Serialize ();

			return true;
		}
	
		/// <summary>
		/// Stops the record.
		/// </summary>
		private void StopRecordScene() {
			if (!isSerializing)
				return;
		 
			// StopCoroutine is called only in play mode.
			if (Application.isPlaying) StopCoroutine (coroutine);
			serializingFile.Close ();
			isSerializing = false;
			stopCurrentOperation = false;
	
			// The header is rewritten after the file is closed, once the final frame data is
			// known.
			SceneProcessor.UpdateReplayHeader(recordPath);
	
			if (RecordEnded != null)
				RecordEnded ();
	
			// After recording, the new file is loaded right away so it can be replayed.
			LoadReplayScene ();
		}
	
		/// <summary>
		/// Loads the replay scene from local (working) directory
		/// </summary>
		public async void LoadReplayScene ()
		{
			await LoadReplaySceneAsync ();
		}

		/// <summary>
		/// Loads the replay scene from local (working) directory and returns success
		/// </summary>
		public async Task<bool> LoadReplaySceneAsync ()
		{
			var state = await CheckSceneRecorderAsync (true, true);
			
			bool success = state == RecorderState.READY_FILE;
			if (success) {
				// A local file is read as a list of byte chunks, so offsets throughout are longs
				// spread across chunks rather than indexes into one array.
				deserializingData = await SceneSerializer.ReadAllBytesAsync (recordPath, 100000000, int.MaxValue);
				PreReplaySceneFromBytes ();
				ReplayLoaded?.Invoke();
			}

			return success;
		}

		/// <summary>
		/// Loads the replay scene from remote web server (www)
		/// </summary>
		public async void LoadReplaySceneFromWeb ()
		{
			await LoadReplaySceneFromWebAsync ();
		}

		/// <summary>
		/// Loads the replay scene from remote web server (www) and returns success
		/// </summary>
		public async Task<bool> LoadReplaySceneFromWebAsync ()
		{
			var state = await CheckSceneRecorderAsync (true, true, true);
			bool success = state == RecorderState.READY_WEB;
			if (success) {
				deserializingData = new List<byte[]> () { WebLoaderInstance.WebData };
				PreReplaySceneFromBytes ();
				ReplayLoaded?.Invoke();
			}

			return success;
		}

		/// <summary>
		/// Preparation stage for both replay scene and load replay scene methods
		/// </summary>
		void PreReplaySceneFromBytes ()
		{
			deserializingOffset = 0;
			deserializingSize = 0;
			for (int i = 0; i < deserializingData.Count; ++i) {
				deserializingSize += deserializingData [i].Length;
			}
			
			// Empty data leaves the previous version, header and recorders unchanged. Only the
			// time fields below are reset.
			if (deserializingSize > 0) {
				deserializedVersion = DeserializeVersion (deserializingData);				
				// Formats before 8.4 are read from one contiguous array, so the chunks are
				// concatenated. This copy is limited to an int-sized length.
				if (deserializedVersion < 8.4f) {
					legacyDeserializingData = new Byte[deserializingSize];
					int offset = 0;
					for (int i = 0; i < deserializingData.Count; ++i) {
						Array.Copy (deserializingData [i], 0, legacyDeserializingData, offset, deserializingData [i].Length);
						offset += deserializingData [i].Length;
					}
				}

				// Order matters. Each step reads from deserializingOffset and advances it. The
				// offsets captured between the steps mark where the global data and the first
				// frame begin.
				DeserializeHeader (deserializingData, deserializedVersion);
				deserializingGlobalDataOffset = deserializingOffset;
				DeserializeGlobalData (deserializingData, deserializedVersion);
				deserializingFrameOffset = deserializingOffset;
				InitRecorder (deserializedVersion, true);
			}
			
			lastFrameTime = GetFrameTime (FrameCount - 1);
			replayTime = 0;
		}
		
		/// <summary>
		/// Replays the scene.
		/// </summary>
		/// <param name="pause">If set to <c>true</c> pause.</param>
		public async void ReplayScene (bool pause = false)
		{
			await ReplaySceneAsync (pause);
		}

		/// <summary>
		/// Replays the scene and returns success.
		/// </summary>
		/// <param name="pause">If set to <c>true</c> pause.</param>
		public async Task<bool> ReplaySceneAsync (bool pause = false)
		{
			if (await CheckSceneRecorderAsync (false) != RecorderState.READY)
				return false;

			// Replay re-parses the already loaded bytes. A recording must be loaded first, or
			// nothing is replayed.
			PreReplaySceneFromBytes ();
			
			isDeserializing = true;
			pauseCurrentOperation = pause;
			
			// Seeks to the frame chosen before starting, which was set by GoToFrame while not
			// replaying. It is reset to 0 when replay stops.
			GoToFrame (initFrame);
			if (ReplayStarted != null)
				ReplayStarted ();
	
			DeserializeFrames (deserializingData);
			return true;
		}
	
		/// <summary>
		/// Stops the replay.
		/// </summary>
		void StopReplayScene() {
			if (!isDeserializing)
				return;
		 
			if (Application.isPlaying) StopCoroutine (coroutine);
			
			isDeserializing = false;
			pauseCurrentOperation = false;
			stopCurrentOperation = false;
	
			// On stop the read offset returns to the first frame, so CurrentFrame-based logic
			// restarts from frame 0.
			deserializingOffset = deserializingFrameOffset;
			initFrame = 0;
			replayTime = 0;
	
			if (ReplayEnded != null)
				ReplayEnded ();
		}
	
		/// <summary>
		/// Stops the current operation.
		/// </summary>
		public void StopCurrentOperation() {
			if (IsOperating)
				stopCurrentOperation = true;
		}
	
		/// <summary>
		/// Pauses the current operation.
		/// The method concerns only the replay at the moment.
		/// </summary>
		public void PauseCurrentOperation () {
			if (isDeserializing && !pauseCurrentOperation) {
				pauseCurrentOperation = true;
				if (ReplayPaused != null)
					ReplayPaused ();
			}
		}
	
		/// <summary>
		/// Resumes the current operation.
		/// The method concerns only a paused replay at the moment.
		/// </summary>
		public void ResumeCurrentOperation () {
			if (isDeserializing && pauseCurrentOperation) {
				// Resuming rebases the replay clock on the current frame's timestamp, so time
				// spent paused is not counted as elapsed.
				initFrameTime = GetFrameTime (CurrentFrame);
				replayTime = initFrameTime;
				replayBeginTime = Time.realtimeSinceStartup;
				pauseCurrentOperation = false;
				if (ReplayResumed != null)
					ReplayResumed ();
			}
		}
	
		/// <summary>
		/// Gets the timestamp of a frame.
		/// </summary>
		/// <returns>The frame time.</returns>
		/// <param name="frameId">Frame identifier.</param>
		private float GetFrameTime (int frameId) {
			if (deserializedVersion < 8.4f) {
				// Files before 8.4 store no timestamps, so a frame's time is derived from the
				// step. Example: frame 40 at 0.05 s gives 2 s.
				return frameId * recordTimeStep;
			} else {
				long offset = GetFrameOffset (frameId);
				// An offset past the data means there are no frames. The time is then reported as
				// 0.
				if (offset >= deserializingSize) return 0;
			
				Frame thisFrame = new Frame ();
				SerializerV8.XrfFrameSerializer.Deserialize (
					deserializingData, thisFrame, offset,
					SerializerV8.XrfFrameSerializer.DeserializeMode.TIMESTAMP,
					true, true);
				return thisFrame.timestamp;
			}
		}
	

		/// <summary>
		/// Gets the offset to a given frame.
		/// </summary>
		/// <returns>The frame offset in bytes.</returns>
		/// <param name="frameId">Frame identifier.</param>
		private long GetFrameOffset (int frameId) {
			// The frame id is clamped to the range 0 to FrameCount - 1. Example: frame 5000 out of
			// 2000 frames maps to the last frame. With no frames, the clamp gives frame 0, which
			// is the frame data start.
			return deserializingFrameOffset + (long)Mathf.Max (0, Mathf.Min (frameId, FrameCount - 1)) * (long)header.frameSize;
		}
	
		/// <summary>
		/// Goes to the frame.
		/// </summary>
		/// <param name="frameId">Frame identifier.</param>
		public void GoToFrame (int frameId)
		{
			if (IsRecording) return;
			// Seeking needs a fixed frame size, which versions before 8.3 do not store.
			if (deserializedVersion < 8.3f) return;

			deserializingOffset = GetFrameOffset (frameId);
			if (deserializingOffset >= deserializingSize) return;

			if (!IsReplaying) {
				initFrame = frameId;
				// When not replaying, seeking starts a paused replay at that frame.
				ReplayScene (true);
				return;
			} else {
				initFrameTime = GetFrameTime (frameId);
				replayTime = initFrameTime;
				replayBeginTime = Time.realtimeSinceStartup;
			
				// While paused the coroutine applies nothing, so the target frame is applied here
				// directly. When running, the coroutine applies it on its next pass.
				if (IsPaused) {
					if (deserializedVersion < 8.4f) {
						DeserializeLegacy (legacyDeserializingData, deserializedVersion);
					} else if (deserializedVersion >= 8.4f) {
						DeserializeFrame (deserializingData);
					}
			   }
			}
		
			if (OnNewFrame != null)
				OnNewFrame ();
		}
	
		/// <summary>
		/// Updates the record file, in-place (no binary copies)
		/// used for making a smaller a posteriori record out from a bigger one 
		/// </summary>
		public void UpdateRecordFile () {
			if (recordPath.Length == 0 || !Directory.Exists (Path.GetDirectoryName (recordPath))) {
				Debug.Log ("Scene Recorder file path is not correct.");
				return;
			}
	
			if (deserializedVersion < 8.4f) return;
			
			int batchId = -1;
			long batchOffset = 0;
			// Finds the chunk and in-chunk position of the first frame, so only frame bytes are
			// copied after a freshly written version, header and global data.
			SceneSerializer.ComputeBatchIds (deserializingData, deserializingFrameOffset, ref batchId, ref batchOffset);
		
			header.metadata.values.Clear();
			var replayInfos = new SceneProcessor.ReplayInfos();
			if (SceneProcessor.GetReplayInfosFromFile(recordPath, replayInfos, false, false, 20000000)) {
				header.metadata = replayInfos.metadata;
			}
	
			serializingFile = new FileStream(recordPath, FileMode.Create, FileAccess.Write, FileShare.Write);	
			PreSerialize(deserializedVersion);
			// The existing loaded bytes are written back, starting at the first frame's position
			// within its chunk, into the truncated file.
			serializingFile.Write (deserializingData [batchId], (int)batchOffset, deserializingData [batchId].Length - (int)batchOffset);
			for (int i = batchId + 1; i < deserializingData.Count; ++i) {
				serializingFile.Write (deserializingData [i], 0, deserializingData [i].Length);
			}
			serializingFile.Close ();
		}
		
		/// <summary>
		/// Pre-serialize procedure on the current version V8.4
		/// </summary>
		private void PreSerialize(float version)
		{
			SerializeVersion(version);
			SerializeHeader ();
			SerializeGlobalData();
		}

		/// <summary>
		/// Serialize procedure on the current version V8.4
		/// </summary>
		private void Serialize () {
			PreSerialize(Version);
			coroutine = SerializeAsync ();
			StartCoroutine (coroutine);
		}

		/// <summary>
		/// Serializes version to file. Invoked once only.
		/// </summary>
		private void SerializeVersion (float version)
		{
			int offset = xde_types.xde_float.serialize (SceneSerializer.batchBuffer, version, 0);
			serializingFile.Write (SceneSerializer.batchBuffer, 0, offset);
		}

		/// <summary>
		/// Serializes header to file. Invoked once only.
		/// </summary>
		private void SerializeHeader () {
			int offset = SerializerV8.XrfHeaderSerializer.Serialize (SceneSerializer.batchBuffer, header, 0);
			serializingFile.Write (SceneSerializer.batchBuffer, 0, offset);
		}
	
		/// <summary>
		/// Serializes global data to file. Invoked once only.
		/// </summary>
		private void SerializeGlobalData()
		{
			globalSerializer.InitForRecord(sceneTargets.Count > 0 ? sceneTargets[0] : null, GlobalSerializers);
			int offset = globalSerializer.Serialize(SceneSerializer.batchBuffer, 0);
			serializingFile.Write(SceneSerializer.batchBuffer, 0, offset);
		}

		/// <summary>
		/// Sizes of the frame binary data.
		/// </summary>
		/// <returns>The frame binary size.</returns>
		private int SizeFrame ()
		{
			return (int)SerializerV8.XrfFrameSerializer.Size (frame);
		}

		private IEnumerator SerializeAsync ()
		{
			while (!stopCurrentOperation) {
				recordTime = Time.realtimeSinceStartup - recordBeginTime;
				// Frame time is measured from here, before the write, so the wait at the end
				// subtracts the time spent serializing and writing the frame.
				float tbegin = Time.realtimeSinceStartup;
				SerializeFrame ();
				totalFramesSize += header.frameSize;
	
				// Split files
				if (recordSmallFiles && totalFramesSize > recordFileMaxSize) {
					serializingFile.Close ();
					StringBuilder sb1 = new StringBuilder ();
					// Each new part's name is built from the current recordPath, which was already
					// renamed by earlier splits, so every further part adds one more suffix to the
					// previous part's name.
					sb1.Append (Path.GetDirectoryName (recordPath)).Append ("/").Append (Path.GetFileNameWithoutExtension (recordPath)).Append ("+.").Append (Path.GetExtension (recordPath));
					recordPath = sb1.ToString ();
					serializingFile = new FileStream (recordPath, FileMode.Create, FileAccess.Write, FileShare.Write);
					totalFramesSize = 0;
					// Each part is written with its own version, header and global data, so any
					// single part can be loaded and replayed alone.
					PreSerialize(Version);
				}
				// Example: with a 0.05 s step and 0.012 s spent writing, the coroutine waits 0.038
				// s. If the write takes longer than the step, remain is negative and the next
				// frame follows without a wait.
				float remain = recordTimeStep - (Time.realtimeSinceStartup - tbegin);
				yield return new WaitForSeconds (remain);
			}
			StopRecordScene ();
		}
	
		/// <summary>
		/// Serialize frame to file. Invoked once per frame.
		/// </summary>
		private void SerializeFrame()
		{
			frame.timestamp = recordTime;
			SerializerV8.XrfFrameSerializer.Serialize(serializingFrameData, frame, 0);
			serializingFile.Write(serializingFrameData, 0, serializingFrameData.Length);
		}

		private void DeserializeFrames(List<byte[]> src) {
			coroutine = DeserializeAsync (src, deserializedVersion);
			StartCoroutine (coroutine);
		}
	
		/// <summary>
		/// Deserializes the version.
		/// </summary>
		/// <returns>The version.</returns>
		/// <param name="src">Source byte array.</param>
		private float DeserializeVersion (List<byte[]> src) {
			int batchId = -1;
			long batchOffset = 0;
			SceneSerializer.ComputeBatchBuffer (src, deserializingOffset, ref batchId, ref batchOffset, ref SceneSerializer.batchBuffer, 3, 0);
			
			float value = 0;
			deserializingOffset += xde_types.xde_float.deserialize (SceneSerializer.batchBuffer, ref value, (int)batchOffset);
			return value;
		}
	
		/// <summary>
		/// Deserializes the header. Invoked once only.
		/// </summary>
		/// <param name="src">Source array</param>
		/// <param name="version">Version</param>
		private void DeserializeHeader (List<byte[]> src, float version) {
			if (version == 8.3f) { // 8.3
				int batchId = -1;
				long batchOffset = 0;
				SceneSerializer.ComputeBatchBuffer (src, deserializingOffset, ref batchId, ref batchOffset, ref SceneSerializer.batchBuffer, 3, 0);
	
				// 8.3 headers hold only the frame size.
				deserializingOffset += xde_types.xde_int.deserialize (SceneSerializer.batchBuffer, ref header.frameSize, (int)batchOffset);
			} else if (version >= 8.4f) { // 8.4 and above
				deserializingOffset += SerializerV8.XrfHeaderSerializer.Deserialize (src, ref header, deserializingOffset);
			} else { // 8.2 and below
				// Versions before 8.3 store no frame size, so it is computed from the recorders
				// built for the current targets.
				InitRecorder (version, true);
				header.frameSize = SizeFrame();
			}
		}
	
		/// <summary>
		/// Deserializes global data. Invoked once only.
		/// </summary>
		/// <param name="src">Source array.</param>
		/// <param name="version">Version.</param>
		private void DeserializeGlobalData (List<byte[]> src, float version) {
			// Only 8.5 and above contain global data. For older versions the offset is not
			// advanced.
			if (version < 8.5f) return; // 8.5 and above
			if (deserializingGlobalDataOffset >= deserializingSize) return;
			
			var initChunk = sceneTargets.Count > 0 ? sceneTargets [0] : null;
			globalSerializer.InitForReplay (initChunk, GlobalSerializers);
			// The last argument selects the 8.6 layout.
			globalSerializer.InitReplay(initChunk, GlobalSerializers, src, deserializingGlobalDataOffset, version >= 8.6f);
			deserializingOffset += globalSerializer.Replay(src, deserializingOffset);
		}
	
		/// <summary>
		/// Asynchronous Deserialization
		/// </summary>
		/// <param name="src">Source byte array.</param>
		/// <param name="version">Version.</param>
		private IEnumerator DeserializeAsync (List<byte[]> src, float version)
		{
			while (!stopCurrentOperation) {
				if (pauseCurrentOperation) {	
					// While paused the coroutine polls once per record time step and leaves
					// deserializingOffset unchanged, so GoToFrame can move it and resume continues
					// from there.
					yield return new WaitForSeconds (recordTimeStep);
					continue;
				}
			
				// Reaching the end of the data ends the loop, which stops the replay as if it had
				// been asked to stop.
				if (deserializingOffset >= deserializingSize) break;
			
				if (version < 8.4f) {//*** LEGACY ***
					float tbegin = Time.realtimeSinceStartup;
					DeserializeLegacy (legacyDeserializingData, version);
					float remain = recordTimeStep - (Time.realtimeSinceStartup - tbegin);
					yield return new WaitForSeconds (remain);
				} else if (version >= 8.4f) { //*** LATEST VERSION ***
					// Elapsed replay time is the timestamp of the frame replay started or resumed
					// from, plus the real time since then. Seeking and resuming reset both values,
					// so frames keep their recorded spacing.
					float elapsed = initFrameTime + Time.realtimeSinceStartup - replayBeginTime;
					float frameTime = DeserializeTimestamp (src);
					// A frame already late against the elapsed time is applied without waiting.
					// Playback then catches up at one frame per Unity frame because of the yield
					// below.
					if (frameTime > elapsed) {
						yield return new WaitForSeconds (frameTime - elapsed);
					}
				
					DeserializeFrame (src);
					replayTime = frameTime;
					// Yielding null here means at most one recorded frame is applied per Unity
					// frame, even when several are overdue.
					yield return null;
				}
			}
			StopReplayScene ();
		}
	
		/// <summary>
		/// Deserialize the frame timestamp.
		/// </summary>
		/// <returns>The frame timestamp</returns>
		/// <param name="src">Source.</param>
		private float DeserializeTimestamp (List<byte[]> src) {
			SerializerV8.XrfFrameSerializer.Deserialize (
				src, frame, deserializingOffset,
				SerializerV8.XrfFrameSerializer.DeserializeMode.TIMESTAMP,
				true, false);
			return frame.timestamp;
		}
	
		/// <summary>
		/// Deserializes a GameObject and its children graph. Invoked once per frame.
		/// </summary>
		/// <param name="src">Source byte array</param>
		private void DeserializeFrame (List<byte[]> src) {
			SerializerV8.XrfFrameSerializer.Deserialize (
				src, frame, deserializingOffset,
				SerializerV8.XrfFrameSerializer.DeserializeMode.REPLAY,
				true, false);

			// Applying a frame advances the offset by exactly one fixed frame size, whatever the
			// serializer read.
			deserializingOffset += header.frameSize;
		}
		
	
		/// <summary>
		/// Updates the legacy targets in case 8.2 or below replay
		/// </summary>
		private void UpdateLegacyTargets () {
			legacySceneTargets.Clear ();
			if (sceneTargets.Count > 0) 
				legacySceneTargets.Add (sceneTargets [0]);
			for (int i = 1; i  < sceneTargets.Count; i ++) {
				for (int j = 0; j < playerNodeNames.Count; ++j) {
					Transform player = sceneTargets [i].transform.Find (playerNodeNames [j]);
					if ((bool)player) {
						legacySceneTargets.Add (player.gameObject);
					}
				}
			}
		}
	
		private Dictionary<System.Type, SerializerV8.IComponentSerializer> FrameSerializersV81 {
			get {
				var allFrameSerializers = new Dictionary<System.Type, SerializerV8.IComponentSerializer>();
				if (pluginRecorders.Count == 0) RefreshPlugins();
	
				for (int i = 0; i < pluginRecorders.Count; ++i) {
					var ps = pluginRecorders [i] as LegacyPluginSerializer;
					if (ps != null) {
						foreach (var f in ps.FrameRecordersV81) {
							if (!allFrameSerializers.ContainsKey (f.Key)) {
								allFrameSerializers.Add (f.Key, f.Value);
							}
						}
					}
				}
	
				return allFrameSerializers;
			}
		}

		private Dictionary<System.Type, SerializerV8.IComponentSerializer> FrameSerializersV82 {
			get {
				var allFrameSerializers = new Dictionary<System.Type, SerializerV8.IComponentSerializer>();
				if (pluginRecorders.Count == 0) RefreshPlugins();
	
				for (int i = 0; i < pluginRecorders.Count; ++i) {
					var ps = pluginRecorders [i] as LegacyPluginSerializer;
					if (ps != null) {
						foreach (var f in ps.FrameRecordersV82) {
							if (!allFrameSerializers.ContainsKey (f.Key)) {
								allFrameSerializers.Add (f.Key, f.Value);
							}
						}
					}
				}
	
				return allFrameSerializers;
			}
		}

		private Dictionary<System.Type, SerializerV8.IComponentSerializer> FrameSerializersV85 {
			get {
				var allFrameSerializers = new Dictionary<System.Type, SerializerV8.IComponentSerializer>();
				if (pluginRecorders.Count == 0) RefreshPlugins();
	
				for (int i = 0; i < pluginRecorders.Count; ++i) {
					var ps = pluginRecorders [i] as LegacyPluginSerializer;
					if (ps != null) {
						foreach (var f in ps.FrameRecordersV85) {
							if (!allFrameSerializers.ContainsKey (f.Key)) {
								allFrameSerializers.Add (f.Key, f.Value);
							}
						}
					}
				}
	
				return allFrameSerializers;
			}
		}

		/// <summary>
		/// Deserializes the legacy V8.2 and below
		/// </summary>
		/// <param name="src">Source byte array.</param>
		/// <param name="version">Version number.</param>
		private void DeserializeLegacy (byte [] src, float version) {
			// Versions above 8.2 keep the serializers set on the previous call.
			if (version == 8.1f) 
				legacyFrameSerializers = FrameSerializersV81;
			else if (version == 8.2f) 
				legacyFrameSerializers = FrameSerializersV82;
			
			for (int i = 0; i < legacySceneTargets.Count; ++i) 
				DeserializeLegacy (src, legacySceneTargets [i], version, false);
		
			for (int i = 0; i < additionalTargets.Count; ++i)
				DeserializeLegacy (src, additionalTargets [i], version, false);
		}
	
		private static List<string> filteredNodeNames = new List<string> () { "BezierLaserBeam(Clone)", "Adjusted Keypoint", "Assembly Ghost", "Asb Guiding Line", "GuidingLineOrigin", "GuidingLineDestination" };
		private Dictionary<System.Type, SerializerV8.IComponentSerializer> legacyFrameSerializers = new Dictionary<Type, SerializerV8.IComponentSerializer>();
		/// <summary>
		/// Deserializes the game object. Invoked once per frame.
		/// </summary>
		/// <param name="src">Source.</param>
		/// <param name="go">Go.</param>
		/// <param name="version">Version.</param>
		/// <param name="localTransform">If set to <c>true</c> archived transform is a local transform, otherwise it's in world space.</param>
		private void DeserializeLegacy (byte[] src, GameObject go, float version, bool localTransform = true) {
			// Nodes with listed names, nodes with a SerializerCuller and DontSave nodes are
			// skipped together with their children. This must match the recording, or later
			// offsets shift.
			if (filteredNodeNames.Contains (go.name) || go.GetComponent<SerializerCuller>() != null) return;
			if ((go.hideFlags & HideFlags.DontSave) == HideFlags.DontSave) return;
			
			// Exact float comparisons pick the reader. A version that matches no branch, and is
			// below 8.1, reads nothing but still walks the children.
			if (version == 4) {
				deserializingOffset += SerializerV4.TransformSerializer.Deserialize (src, go.transform, (int)deserializingOffset, false);
			} else if (version == 5) {
				deserializingOffset += SerializerV5.TransformSerializer.Deserialize (src, go.transform, (int)deserializingOffset, false);
			} else if (version == 6) {
				deserializingOffset += SerializerV6.TransformSerializer.Deserialize (src, go.transform, (int)deserializingOffset, false);
			} else if (version == 7) { // V7.0
				deserializingOffset += SerializerV6.TransformSerializer.Deserialize (src, go.transform, (int)deserializingOffset, localTransform);
			} else if (version == 8) { // V8.0
				deserializingOffset += SerializerV7.TransformSerializer.Deserialize (src, go.transform, (int)deserializingOffset, localTransform);
			} else if (version >= 8.1f) {
				deserializingOffset += SerializerV7.TransformSerializer.Deserialize (src, go.transform, (int)deserializingOffset, localTransform);
				foreach (var recorder in legacyFrameSerializers) {
					Component component = go.GetComponent (recorder.Key);
					if (component != null) {
						deserializingOffset += recorder.Value.Deserialize (src, component, (int)deserializingOffset);
					}
				}
			}
			int childCount = go.transform.childCount;
			for (int i = 0; i < childCount; ++i) {
				GameObject child = go.transform.GetChild (i).gameObject;
				// Children are read depth-first in transform order. They use the default
				// local-space flag, while the roots passed from the loop use world space.
				DeserializeLegacy (src, child, version);
			}
		}
	}		
}
