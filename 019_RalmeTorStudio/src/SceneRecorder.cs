/*
 * Records a chosen set of scene objects to a binary file and plays them back later.
 * RecordSceneAsync builds one component serializer per target through InitRecorder, writes a
 * preamble of version, header and global data, then lets the SerializeAsync coroutine append one
 * fixed-size frame every recordTimeStep until stopCurrentOperation is set. LoadReplaySceneAsync or
 * LoadReplaySceneFromWebAsync loads the bytes as a list of chunks, and PreReplaySceneFromBytes
 * reads the same preamble in the same order, recording where global data and frames begin.
 * ReplaySceneAsync then runs DeserializeAsync, which applies frames when their timestamps come
 * due. The shared cursor deserializingOffset, the offset deserializingFrameOffset and
 * header.frameSize together locate frame i at deserializingFrameOffset + i * frameSize, which
 * drives seeking, frame counts and current-frame reporting. Files below version 8.4 take a
 * separate path through a flat byte array and recursive per-transform reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Serialization;

using xde.core;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio
{
    public class SceneRecorder : MonoBehaviour
    {

        #region delegate
        /// <summary>
        /// Every handler takes no parameters except FetchingWebFilesEndedHandler, which receives
        /// the outcome of the web check.
        /// </summary>
        public delegate void RecordStartedHandler();
        public delegate void RecordEndedHandler();
        public delegate void ReplayStartedHandler();
        public delegate void ReplayPausedHandler();
        public delegate void ReplayResumedHandler();
        public delegate void ReplayEndedHandler();
        public delegate void OnNewFrameHandler();
        public delegate void ReplayLoadedHandler();
        public delegate void FetchingWebFilesStartedHandler();
        public delegate void FetchingWebFilesEndedHandler(bool success);

        /// <summary>
        /// RecordStarted is raised after the metadata has been read but before the output file is
        /// opened. OnNewFrame is raised only by GoToFrame and never by the replay coroutine.
        /// </summary>
        public event RecordStartedHandler RecordStarted;
        public event RecordEndedHandler RecordEnded;
        public event ReplayStartedHandler ReplayStarted;
        public event ReplayPausedHandler ReplayPaused;
        public event ReplayResumedHandler ReplayResumed;
        public event ReplayEndedHandler ReplayEnded;
        public event OnNewFrameHandler OnNewFrame;
        public event ReplayLoadedHandler ReplayLoaded;
        public event FetchingWebFilesStartedHandler FetchingWebFilesStarted;
        public event FetchingWebFilesEndedHandler FetchingWebFilesEnded;
        #endregion

        #region enum types
        /// <summary>
        /// Result of CheckSceneRecorderAsync. READY means no existing file was needed, READY_FILE
        /// means an existing local file was resolved, READY_WEB means the web check passed, BUSY
        /// means another operation is running, and ERROR_FILE means the path failed its check.
        /// </summary>
        public enum RecorderState
        {
            READY,
            READY_FILE,
            READY_WEB,
            BUSY,
            ERROR_FILE
        }
        #endregion


        #region fields member
        /// <summary>
        /// Serializes per-file data taken from the first scene target, written once after the
        /// header and before any frame.
        /// </summary>
        SerializerV8.ComponentListSerializer globalSerializer = new SerializerV8.ComponentListSerializer();
        /// <summary>
        /// Holds one serializer per scene target, or per legacy target, followed by one per
        /// additional target. InitRecorder assigns this same list to frame.serializers, so its
        /// order is the order in which every frame is written and read.
        /// </summary>
        List<SerializerV8.ComponentListSerializer> targetRecorders = new List<SerializerV8.ComponentListSerializer>();
        public List<GameObject> sceneTargets = new List<GameObject>();
        public List<GameObject> additionalTargets = new List<GameObject>();

        /// <summary>
        /// CheckSceneRecorderAsync overwrites this with the path it resolves, and SerializeAsync
        /// overwrites it each time it starts a new split file.
        /// </summary>
        [HideInInspector]
        public string recordPath = "";
        /// <summary>
        /// Target seconds between recorded frames. It is also the fixed step for replays below 8.4
        /// and the polling interval while a replay is paused.
        /// </summary>
        public float recordTimeStep = 0.05f; //s

        /// <summary>
        /// Lets Unity load values that were serialized under the field name customRecorders.
        /// RefreshPlugins fills the list on demand whenever it is empty.
        /// </summary>
        [FormerlySerializedAs("customRecorders")]
        public List<PluginSerializer> pluginRecorders = new List<PluginSerializer>();

        /// <summary>
        /// Filled lazily by WebLoaderInstance.
        /// </summary>
        WebLoader webLoader = null;
        /// <summary>
        /// The running record or replay coroutine, which StopRecordScene and StopReplayScene stop.
        /// </summary>
        private IEnumerator coroutine = null;

        /// <summary>
        /// True from the start of a recording until StopRecordScene or OnDestroy closes the file.
        /// </summary>
        bool isSerializing = false;
        FileStream serializingFile;
        /// <summary>
        /// Reused for every frame. It is sized to header.frameSize once per recording and written
        /// whole each time.
        /// </summary>
        byte[] serializingFrameData = new byte[] { };

        /// <summary>
        /// Read cursor into the logical concatenation of deserializingData. Each deserialize step
        /// advances it by the number of bytes it consumed, and it stays a long so it can span
        /// chunks.
        /// </summary>
        long deserializingOffset = 0;
        /// <summary>
        /// Start of the global data block, captured just after the header is read.
        /// </summary>
        long deserializingGlobalDataOffset = 0;
        /// <summary>
        /// Start of frame 0, captured just after the global data is read. Frame i begins at this
        /// offset plus i * header.frameSize.
        /// </summary>
        long deserializingFrameOffset = 0;
        /// <summary>
        /// Sum of all chunk lengths. Every read is bounded against this value.
        /// </summary>
        long deserializingSize = 0;
        
        /// <summary>
        /// Starts at the current Version, so GetFrameTime and GoToFrame take the modern path until
        /// a file has been parsed.
        /// </summary>
        float deserializedVersion = Version;

        List<byte[]> deserializingData = new List<byte[]>();
        /// <summary>
        /// Flat copy of the loaded bytes, built only for files below 8.4, whose readers take a
        /// single array and int offsets.
        /// </summary>
        byte[] legacyDeserializingData = new byte[] { };

        bool isDeserializing = false;
        bool isFetchingFilesFromWeb = false;

        /// <summary>
        /// The format version written by new recordings. InitRecorder compares it with 8.6 exactly
        /// when choosing serializers.
        /// </summary>
        public static float Version
        {
            get { return 8.6f; }
        }

        /// <summary>
        /// Real time at the start of recording. recordTime is the elapsed time since then and
        /// becomes each frame's timestamp.
        /// </summary>
        private float recordBeginTime = 0;
        private float recordTime = 0;
        /// <summary>
        /// Real time at which playback was last anchored. replayTime is the timestamp of the last
        /// applied or sought frame.
        /// </summary>
        private float replayBeginTime = 0;
        private float replayTime = 0;
        private float lastFrameTime = 0;

        /// <summary>
        /// Polled by both coroutines and cleared by the matching stop method once the coroutine has
        /// exited.
        /// </summary>
        bool stopCurrentOperation = false;
        /// <summary>
        /// Only replay reads this flag. Recording ignores it.
        /// </summary>
        bool pauseCurrentOperation = false;
        #endregion

        #region file
        [Tooltip("Check this to generate several small record files (< 1.6 Go), otherwise generate a unique big record file")]
        public bool recordSmallFiles = true;
        /// <summary>
        /// Threshold on frame bytes only; the preamble is not counted. Once the threshold is
        /// passed, SerializeAsync starts a new file.
        /// </summary>
        private int recordFileMaxSize = 1600000000; //~1.6Go
        private long totalFramesSize;
        #endregion

        #region replay

        /// <summary>
        /// Frame from which the next replay starts. GoToFrame sets it when no replay is running,
        /// StopReplayScene resets it to 0, and CurrentFrame reports it while idle.
        /// </summary>
        private int initFrame = 0;
        /// <summary>
        /// Timestamp the replay clock is anchored to. The coroutine computes the due time as
        /// initFrameTime plus the real time elapsed since replayBeginTime.
        /// </summary>
        private float initFrameTime = 0f;
        #endregion

        /// <summary>
        /// frameSize is one fixed byte count for every frame in a file, which is what makes frames
        /// addressable by index.
        /// </summary>
        public class Header
        {
            public int frameSize = 0;
            public int numFrames = 0;
            public float duration = 0f;
            public Metadata.MetadataSet metadata = new Metadata.MetadataSet();
        }
        Header header = new Header();

        /// <summary>
        /// A single Frame instance is reused for recording, replay and timestamp peeks. Its
        /// serializers list is the targetRecorders list.
        /// </summary>
        public class Frame
        {
            public float timestamp = 0f;
            public List<SerializerV8.ComponentListSerializer> serializers = new List<SerializerV8.ComponentListSerializer>();
        }
        Frame frame = new Frame();

        #region properties
        public bool IsRecording
        {
            get { return isSerializing; }
        }

        public float DeserializedVersion
        {
            get { return deserializedVersion; }
        }

        /// <summary>
        /// Counts whole frames after the frame offset. For example, with 10,000 bytes, a frame
        /// offset of 400 and a frameSize of 320, the result is 9,600 / 320 = 30 frames, and a
        /// trailing partial frame is dropped. A frameSize of 0 returns 0 before the division.
        /// </summary>
        public int FrameCount
        {
            get
            {
                if (header.frameSize == 0)
                    return 0;
                return (int)(Mathf.Max(0, (deserializingSize - deserializingFrameOffset)) / header.frameSize);
            }
        }

        public bool IsReplaying
        {
            get { return isDeserializing; }
        }

        public bool IsFetchingFilesFromWeb
        {
            get { return isFetchingFilesFromWeb; }
        }

        public float RecordTime
        {
            get { return recordTime; }
        }

        public float ReplayTime
        {
            get { return replayTime; }
        }

        public float LastFrameTime
        {
            get { return lastFrameTime; }
        }

        public bool IsPaused
        {
            get { return pauseCurrentOperation; }
        }

        /// <summary>
        /// Covers the web check as well, so the busy test in CheckSceneRecorderAsync also rejects
        /// calls while a fetch is in flight.
        /// </summary>
        public bool IsOperating
        {
            get { return isSerializing || isDeserializing || isFetchingFilesFromWeb; }
        }

        /// <summary>
        /// During replay, the cursor points at the next unread frame. After frame k is applied,
        /// this property therefore reports k + 1.
        /// </summary>
        public int CurrentFrame
        {
            get { if (IsReplaying) return (header.frameSize == 0) ? 0 : (int)(Mathf.Max(0, (deserializingOffset - deserializingFrameOffset)) / header.frameSize); else return initFrame; }
        }

        public IEnumerator Coroutine
        {
            get { return coroutine; }
        }


        #endregion


        #region static element
        /// <summary>
        /// Built by UpdateLegacyTargets and used in place of sceneTargets for replays of files up
        /// to 8.5.
        /// </summary>
        private List<GameObject> legacySceneTargets = new List<GameObject>();
        // Do not record player nodes for v8.0 and sup
        private List<string> playerNodeNames = new List<string>()
        {
            "Devices/RightHand",
            "Devices/LeftHand",
            "Devices/HeadPos",
            "Devices/HumanManager/FullBody",
            "Ergo"
        };
        // Do not record nodes for all versions
        private static List<string> filteredNodeNames = new List<string>()
        {
            "BezierLaserBeam(Clone)",
            "Adjusted Keypoint",
            "Assembly Ghost",
            "Asb Guiding Line",
            "GuidingLineOrigin",
            "GuidingLineDestination"
        };
        #endregion

        #region methods

        /// <summary>
        /// Merges the global serializers of every non-null plugin into a new dictionary on each
        /// access. When two plugins register the same component type, the earlier plugin's entry
        /// wins. An empty plugin list triggers RefreshPlugins first.
        /// </summary>
        private Dictionary<System.Type, SerializerV8.IComponentSerializer> GlobalSerializers
        {
            get
            {
                Dictionary<System.Type, SerializerV8.IComponentSerializer> serializers = new Dictionary<System.Type, SerializerV8.IComponentSerializer>();
                if (pluginRecorders.Count == 0) RefreshPlugins();
                for (int c = 0; c < pluginRecorders.Count; c++)
                    if (pluginRecorders[c] != null)
                        foreach (var kvp in pluginRecorders[c].GlobalRecorders)
                            if (!serializers.ContainsKey(kvp.Key))
                                serializers.Add(kvp.Key, kvp.Value);
                return serializers;
            }
        }

        /// <summary>
        /// Same merge as GlobalSerializers over each plugin's FrameRecorders. This is the set
        /// InitRecorder uses for version 8.6.
        /// </summary>
        private Dictionary<System.Type, SerializerV8.IComponentSerializer> FrameSerializers
        {
            get
            {
                Dictionary<System.Type, SerializerV8.IComponentSerializer> serializers = new Dictionary<System.Type, SerializerV8.IComponentSerializer>();
                if (pluginRecorders.Count == 0) RefreshPlugins();
                for (int c = 0; c < pluginRecorders.Count; c++)
                    if (pluginRecorders[c] != null)
                        foreach (var kvp in pluginRecorders[c].FrameRecorders)
                            if (!serializers.ContainsKey(kvp.Key))
                                serializers.Add(kvp.Key, kvp.Value);
                return serializers;
            }
        }


        /// <summary>
        /// Validates state for the three callers. Recording passes (true, false) and only needs the
        /// parent directory to exist, giving READY. Loading uses the defaults and must resolve an
        /// existing file, giving READY_FILE. Replay passes useFile false, so only the busy check
        /// applies and the result is READY.
        /// </summary>
        private async Task<RecorderState> CheckSceneRecorderAsync(bool useFile = true, bool checkRecordPath = true, bool useWeb = false)
        {
            // The busy check comes first, so overlapping calls get BUSY before any path work
            // starts.
            if (IsOperating)
            {
                Debug.Log("Scene Recorder is already at work. Try later.");
                return RecorderState.BUSY;
            }

            if (useFile && recordPath.Length == 0)
            {
                Debug.Log("Scene Recorder file path is not correct.");
                return RecorderState.ERROR_FILE;
            }

            if(useFile && checkRecordPath)
            {
                // isFetchingFilesFromWeb stays true for the whole await so that IsOperating
                // reports busy. A missing WebLoader counts as a failed check.
                if (useWeb)
                {
                    // check file on web
                    isFetchingFilesFromWeb = true;
                    FetchingWebFilesStarted?.Invoke();
                    bool success = WebLoaderInstance != null ? await WebLoaderInstance.CheckWebRequestAsync(recordPath) : false;
                    isFetchingFilesFromWeb = false;
                    FetchingWebFilesEnded?.Invoke(success);
                    if (success)
                        return RecorderState.READY_WEB;
                    else
                    {
                        Debug.Log("Scene Recorder file path is not correct.");
                        return RecorderState.ERROR_FILE;
                    }
                }

                // Tries recordPath as given, then its file name under
                // Application.dataPath/SceneFiles, then the whole recordPath under that folder.
                // For example, a missing "C:/x/rec.bin" falls back to dataPath +
                // "/SceneFiles/rec.bin".
                string path = recordPath;
                if (!File.Exists(path))
                    path = Application.dataPath + "/SceneFiles/" + Path.GetFileName(recordPath);
                if (!File.Exists(path))
                    path = Application.dataPath + "/SceneFiles/" + recordPath;
                
                if (File.Exists(path))
                {
                    // Stores the resolved path so that the later ReadAllBytesAsync and
                    // UpdateReplayHeader calls use it.
                    recordPath = path;
                    return RecorderState.READY_FILE;
                }
                else
                {
                    Debug.LogWarning("Scene Recorder file path is not correct.");
                    return RecorderState.ERROR_FILE;
                }
            }
            else if (useFile)
            {
                // A new file does not exist yet, so only its parent directory is required.
                if (!Directory.Exists(Path.GetDirectoryName(recordPath)))
                {
                    Debug.Log("Scene Recorder file path is not correct.");
                    return RecorderState.ERROR_FILE;
                }
            }

            return RecorderState.READY;
        }

        public void RefreshPlugins()
        {
            pluginRecorders = SceneSerializer.GetPlugins(gameObject);
        }

        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor, which fills the
        /// plugin list at that point.
        /// </summary>
        private void Reset()
        {
            RefreshPlugins();
        }

        /// <summary>
        /// Loads the file at recordPath for replay if it exists; otherwise the check fails and
        /// nothing is loaded.
        /// </summary>
        void Start()
        {
            LoadReplayScene();
        }

        /// <summary>
        /// A destroyed MonoBehaviour's coroutines stop running, so SerializeAsync would never reach
        /// StopRecordScene. The file is therefore closed and its header updated here, and the stop
        /// flag is then requested.
        /// </summary>
        void OnDestroy()
        {
            if (isSerializing)
            {
                serializingFile.Close();
                isSerializing = false;
                SceneSerializer.ReleaseBatchBuffer();
                SceneProcessor.UpdateReplayHeader(recordPath);
            }
            StopCurrentOperation();
        }

        /// <summary>
        /// Looks up the WebLoader once it exists and caches it. While none exists, each access
        /// searches again.
        /// </summary>
        WebLoader WebLoaderInstance
        {
            get
            {
                if (webLoader == null)
                    webLoader = FindObjectOfType<WebLoader>();
                return webLoader;
            }
        }

        /// <summary>
        /// For replays up to 8.5, the player nodes are first collected as legacy targets. Files
        /// below 8.4 stop there because DeserializeLegacy reads them. Otherwise, versions up to 8.5
        /// use FrameSerializersV85, 8.6 uses FrameSerializers, and any other version gets an empty
        /// dictionary. For example, recording at 8.6 builds sceneTargets plus additionalTargets
        /// with FrameSerializers through InitForRecord.
        /// </summary>
        public void InitRecorder(float version, bool replay)
        {
            bool legacyVersion = version <= 8.5f;
            if (replay && legacyVersion)
                UpdateLegacyTargets();

            if (version < 8.4f)
                return;

            Dictionary<System.Type, SerializerV8.IComponentSerializer> serializers = new Dictionary<System.Type, SerializerV8.IComponentSerializer>();
            if (version <= 8.5f)
                serializers = FrameSerializersV85;
            else if (version == 8.6f)
                serializers = FrameSerializers;

            targetRecorders.Clear();
            for (int t = 0; t < (legacyVersion ? legacySceneTargets.Count : sceneTargets.Count); t++)
            {
                SerializerV8.ComponentListSerializer recorder = new SerializerV8.ComponentListSerializer();
                if (replay && version >= 8.4f)
                    recorder.InitForReplay((legacyVersion ? legacySceneTargets[t] : sceneTargets[t]), serializers);
                else
                    recorder.InitForRecord((legacyVersion ? legacySceneTargets[t] : sceneTargets[t]), serializers);
                targetRecorders.Add(recorder);
            }
            for (int t = 0; t < additionalTargets.Count; t++)
            {
                SerializerV8.ComponentListSerializer recorder = new SerializerV8.ComponentListSerializer();
                if (replay && version >= 8.4f)
                    recorder.InitForReplay(additionalTargets[t], serializers);
                else
                    recorder.InitForRecord(additionalTargets[t], serializers);
                targetRecorders.Add(recorder);
            }
            // frame now shares this list, so SizeFrame, XrfFrameSerializer.Serialize and
            // Deserialize all operate on these recorders.
            frame.serializers = targetRecorders;

            // Runs an INIT_REPLAY pass over frame 0 to prepare the replay recorders. The pass is
            // skipped when the file holds no frame bytes.
            if (replay && version >= 8.4f)
            {
                if (deserializingFrameOffset >= deserializingSize) return;
                XrfFrameSerializer.Deserialize(deserializingData, frame, deserializingFrameOffset, XrfFrameSerializer.DeserializeMode.INIT_REPLAY, !legacyVersion, true);
            }
        }


        #region Record methods
        /// <summary>
        /// Fire-and-forget wrapper for callers that cannot await the result.
        /// </summary>
        public async void RecordScene()
        {
            await RecordSceneAsync();
        }
        /// <summary>
        /// The order matters here. InitRecorder must run before SizeFrame so the frame has its
        /// serializers. The metadata must be read from the existing file before FileMode.Create
        /// truncates it, so a re-recording keeps it. Serialize then writes the preamble and starts
        /// the frame coroutine.
        /// </summary>
        public async Task<bool> RecordSceneAsync()
        {

            if (await CheckSceneRecorderAsync(true, false) != RecorderState.READY)
                return false;

            InitRecorder(Version, false);
            isSerializing = true;

            recordBeginTime = Time.realtimeSinceStartup;
            recordTime = recordBeginTime;

            header.frameSize = SizeFrame();
            serializingFrameData = new byte[header.frameSize];

            // Read Metadata
            header.metadata.values.Clear();
            SceneProcessor.ReplayInfos infos = new SceneProcessor.ReplayInfos();
            if (await SceneProcessor.GetReplayInfosFromFileAsync(recordPath, infos))
            {
                header.metadata = infos.metadata;
            }

            totalFramesSize = 0;

            if (RecordStarted != null)
                RecordStarted();

            // Every preamble write goes through SceneSerializer.batchBuffer, so it is ensured
            // before the first write.
            SceneSerializer.EnsureBatchBuffer(0);
            serializingFile = new FileStream(recordPath, FileMode.Create, FileAccess.Write, FileShare.Write);
            Serialize();

            return true;
        }


        /// <summary>
        /// Called by SerializeAsync after the stop flag is seen. After closing, it updates the
        /// header of recordPath, which is the last split file if splitting occurred, and then
        /// reloads that file for replay.
        /// </summary>
        private void StopRecordScene()
        {
            if (!isSerializing) return;

            if (Application.isPlaying)
                StopCoroutine(coroutine);
            serializingFile.Close();
            isSerializing = false;
            stopCurrentOperation = false;
            SceneSerializer.ReleaseBatchBuffer();

            SceneProcessor.UpdateReplayHeader(recordPath);

            if (RecordEnded != null)
                RecordEnded();

            LoadReplayScene();
        }
        #endregion



        #region Replay methodes

        public async void LoadReplayScene()
        {
            await LoadReplaySceneAsync();
        }

        /// <summary>
        /// Succeeds only when an existing local file was resolved. The file is read as a list of
        /// byte chunks and pre-parsed before ReplayLoaded fires.
        /// </summary>
        public async Task<bool> LoadReplaySceneAsync()
        {
            RecorderState state = await CheckSceneRecorderAsync();
            bool success = (state == RecorderState.READY_FILE);

            if (success)
            {
                deserializingData = await SceneSerializer.ReadAllBytesAsync(recordPath);
                PreReplaySceneFromBytes();
                ReplayLoaded?.Invoke();
            }

            return success;
        }

        public async void LoadReplaySceneFromWeb()
        {
            await LoadReplaySceneFromWebAsync();
        }

        /// <summary>
        /// The downloaded bytes become a single chunk, and parsing then follows the same path as a
        /// local file.
        /// </summary>
        public async Task<bool> LoadReplaySceneFromWebAsync()
        {
            RecorderState state = await CheckSceneRecorderAsync(true, true, true);
            bool success = (state == RecorderState.READY_WEB);
            if (success)
            {
                deserializingData = new List<byte[]>() { WebLoaderInstance.WebData };

                PreReplaySceneFromBytes();
                ReplayLoaded?.Invoke();
            }
            return success;
        }

        /// <summary>
        /// Reads the preamble in the order PreSerialize wrote it: version, then header, then global
        /// data. With no bytes, all parsing is skipped and the earlier header and frame offset stay
        /// in place. replayTime is still reset either way.
        /// </summary>
        private void PreReplaySceneFromBytes()
        {
            deserializingOffset = 0;
            deserializingSize = 0;
            for (int c = 0; c < deserializingData.Count; c++)
                deserializingSize += deserializingData[c].Length;

            if (deserializingSize > 0)
            {
                SceneSerializer.EnsureBatchBuffer(0);

                deserializedVersion = DeserializeVersion(deserializingData);

                // Flattens the chunks for the legacy readers. For example, chunks of 3 and 5 bytes
                // become one 8-byte array with the second chunk starting at index 3.
                if (deserializedVersion < 8.4f)
                {
                    legacyDeserializingData = new byte[deserializingSize];
                    int offset = 0;
                    for (int c = 0; c < deserializingData.Count; c++)
                    {
                        Array.Copy(deserializingData[c], 0, legacyDeserializingData, offset, deserializingData[c].Length);
                        offset += deserializingData[c].Length;
                    }
                }

                DeserializeHeader(deserializingData, deserializedVersion);

                // Captured before DeserializeGlobalData, which passes this offset to InitReplay
                // and then reads forward from the cursor.
                deserializingGlobalDataOffset = deserializingOffset;
                DeserializeGlobalData(deserializingData, deserializedVersion);

                deserializingFrameOffset = deserializingOffset;
                InitRecorder(deserializedVersion, true);
            }

            // Clamping in GetFrameOffset keeps this index valid even when FrameCount is 0.
            lastFrameTime = GetFrameTime(FrameCount - 1);
            replayTime = 0;
        }

        public async void ReplayScene(bool pause = false)
        {
            await ReplaySceneAsync(pause);
        }

        /// <summary>
        /// Only the busy check applies, because the bytes are already loaded. Re-parsing resets the
        /// cursor. isDeserializing is set before GoToFrame so that GoToFrame seeks instead of
        /// starting another replay through ReplayScene.
        /// </summary>
        public async Task<bool> ReplaySceneAsync(bool pause = false)
        {
            if (await CheckSceneRecorderAsync(false) != RecorderState.READY)
                return false;

            PreReplaySceneFromBytes();
            isDeserializing = true;
            pauseCurrentOperation = pause;

            GoToFrame(initFrame);
            if (ReplayStarted != null)
                ReplayStarted();
            DeserializeFrames(deserializingData);

            return true;
        }

        /// <summary>
        /// Rewinds the cursor to frame 0 and clears the start frame, so the next replay begins from
        /// the start unless GoToFrame sets another frame.
        /// </summary>
        private void StopReplayScene()
        {     
            if (!isDeserializing) return;

            if (Application.isPlaying)
                StopCoroutine(coroutine);

            isDeserializing = false;
            pauseCurrentOperation = false;
            stopCurrentOperation = false;
            deserializingOffset = deserializingFrameOffset;
            initFrame = 0;
            replayTime = 0;

            SceneSerializer.ReleaseBatchBuffer();

            if (ReplayEnded != null)
                ReplayEnded();
        }
        #endregion


        /// <summary>
        /// Only raises a request. The running coroutine sees it on its next iteration and calls the
        /// matching stop method, which clears the flag.
        /// </summary>
        public void StopCurrentOperation()
        {
            if (IsOperating)
                stopCurrentOperation = true;
        }

        /// <summary>
        /// Has an effect only during a replay that is not already paused.
        /// </summary>
        public void PauseCurrentOperation()
        {
            if (isDeserializing && !pauseCurrentOperation)
            {
                pauseCurrentOperation = true;
                if (ReplayPaused != null)
                    ReplayPaused();
            }
        }

        /// <summary>
        /// Re-anchors the clock at the current frame's timestamp. Time spent paused therefore does
        /// not count: after a 30-second pause at 12.4 s, due times are measured from 12.4 s again.
        /// </summary>
        public void ResumeCurrentOperation()
        {
            if (isDeserializing && pauseCurrentOperation)
            {
                initFrameTime = GetFrameTime(CurrentFrame);
                replayTime = initFrameTime;
                replayBeginTime = Time.realtimeSinceStartup;
                pauseCurrentOperation = false;
                if (ReplayResumed != null)
                    ReplayResumed();
            }
        }

        /// <summary>
        /// Below 8.4, frames carry no timestamp, so the time is frameId * recordTimeStep, for
        /// example 40 * 0.05 = 2.0 s. Otherwise the timestamp is read into a local Frame so the
        /// shared frame is left untouched. Offsets past the data return 0.
        /// </summary>
        private float GetFrameTime(int frameId)
        {

            if (deserializedVersion < 8.4f)
                return frameId * recordTimeStep;

            long offset = GetFrameOffset(frameId);

            if (offset >= deserializingSize)
                return 0;

            Frame frame = new Frame();
            XrfFrameSerializer.Deserialize(deserializingData, frame, offset, XrfFrameSerializer.DeserializeMode.TIMESTAMP, true, true);

            return frame.timestamp;
        }

        /// <summary>
        /// Clamps the index to 0 through FrameCount - 1. For example, with a frame offset of 400, a
        /// frameSize of 320 and 30 frames, frameId 45 becomes 29, giving 400 + 29 * 320 = 9,680.
        /// </summary>
        private long GetFrameOffset(int frameId)
        {
            return deserializingFrameOffset + ((long)Mathf.Max(0, Mathf.Min(frameId, FrameCount - 1)) * header.frameSize);
        }

        /// <summary>
        /// Does nothing while recording or for files below 8.3. If no replay is running, it stores
        /// the frame and starts a paused replay, which calls back here with isDeserializing already
        /// set.
        /// </summary>
        public void GoToFrame(int frameId)
        {
            if (IsRecording)
                return;

            if (deserializedVersion < 8.3f) // cannot go to frame in this file format
                return;

            deserializingOffset = GetFrameOffset(frameId);

            // The cursor has already moved by the time this returns on an offset past the end.
            if (deserializingOffset >= deserializingSize)
                return;

            if (!IsReplaying)
            {
                initFrame = frameId;
                ReplayScene(true);
                return;
            }

            // Re-anchors the clock so the coroutine's due-time computation continues from the
            // target frame's timestamp.
            initFrameTime = GetFrameTime(frameId);
            replayTime = initFrameTime;
            replayBeginTime = Time.realtimeSinceStartup;

            // While paused, the target frame is applied at once so the scene shows it. This
            // advances the cursor by one frame.
            if (IsPaused)
            {
                if (deserializedVersion < 8.4f)
                    DeserializeLegacy(legacyDeserializingData, deserializedVersion);
                else if (deserializedVersion >= 8.4f)
                {
                    DeserializeFrame(deserializingData);
                }
            }

            OnNewFrame?.Invoke();
        }

        /// <summary>
        /// Rewrites recordPath with a fresh preamble: the loaded version, the current header with
        /// metadata re-read from the file, and global data taken from the current scene. It then
        /// copies the loaded frame bytes verbatim. The metadata is read before FileMode.Create
        /// truncates the file.
        /// </summary>
        public void UpdateRecordFile()
        {

            if (recordPath.Length == 0 || !Directory.Exists(Path.GetDirectoryName(recordPath)))
            {
                Debug.Log("Scene Recorder file path is not correct.");
                return;
            }

            if (deserializedVersion < 8.4f) // cannot update this file format
            {
                return;
            }
            int startingMarker = -1;
            long startingMarkerOffset = 0;
            // Locates the chunk and in-chunk offset of frame 0. The first Write copies the rest of
            // that chunk, and the loop then writes all later chunks whole.
            SceneSerializer.ComputeBatchIds(deserializingData, deserializingFrameOffset, ref startingMarker, ref startingMarkerOffset);

            // Read Metadata
            header.metadata.values.Clear();
            SceneProcessor.ReplayInfos infos = new SceneProcessor.ReplayInfos();
            if (SceneProcessor.GetReplayInfosFromFile(recordPath, infos))
            {
                header.metadata = infos.metadata;
            }

            SceneSerializer.EnsureBatchBuffer(0);
            serializingFile = new FileStream(recordPath, FileMode.Create, FileAccess.Write, FileShare.Write);
            PreSerialize(deserializedVersion);
            serializingFile.Write(deserializingData[startingMarker], (int)startingMarkerOffset, deserializingData[startingMarker].Length - (int)startingMarkerOffset);
            for (int i = startingMarker + 1; i < deserializingData.Count; i++)
            {
                serializingFile.Write(deserializingData[i], 0, deserializingData[i].Length);
            }
            serializingFile.Close();

            SceneSerializer.ReleaseBatchBuffer();
        }

        /// <summary>
        /// This write order is the order PreReplaySceneFromBytes reads back.
        /// </summary>
        private void PreSerialize(float version)
        {
            SerializeVersion(version);
            SerializeHeader();
            SerializeGlobalData();
        }
        /// <summary>
        /// The preamble is written synchronously. Only the frames are written by the coroutine.
        /// </summary>
        private void Serialize()
        {
            PreSerialize(Version);

            coroutine = SerializeAsync();
            StartCoroutine(coroutine);
        }


        /// <summary>
        /// Like the other preamble writers, it serializes into the shared batchBuffer and writes
        /// the bytes it filled, so the buffer must be ensured beforehand.
        /// </summary>
        private void SerializeVersion(float version)
        {
            int size = xde_types.xde_float.serialize(SceneSerializer.batchBuffer, version, 0);
            serializingFile.Write(SceneSerializer.batchBuffer, 0, size);
        }


        private void SerializeHeader()
        {
            int size = XrfHeaderSerializer.Serialize(SceneSerializer.batchBuffer, header);
            serializingFile.Write(SceneSerializer.batchBuffer, 0, size);
        }

        /// <summary>
        /// Uses the first scene target, or null when the list is empty, with the merged plugin
        /// global serializers.
        /// </summary>
        private void SerializeGlobalData()
        {
            globalSerializer.InitForRecord(sceneTargets.Count > 0 ? sceneTargets[0] : null, GlobalSerializers);
            int size = globalSerializer.Serialize(SceneSerializer.batchBuffer);
            serializingFile.Write(SceneSerializer.batchBuffer, 0, size);
        }

        /// <summary>
        /// The byte size of one frame for the current serializers. It is stored as header.frameSize
        /// and fixed for the whole recording.
        /// </summary>
        private int SizeFrame()
        {
            return (int)XrfFrameSerializer.Size(frame);
        }

        /// <summary>
        /// recordTime is measured before each write, so timestamps run from the start of the
        /// recording and keep increasing across split files. The wait subtracts the time the frame
        /// took, so with a 0.05 s step and a 12 ms write, it waits 0.038 s.
        /// </summary>
        IEnumerator SerializeAsync()
        {
            while (!stopCurrentOperation)
            {

                recordTime = Time.realtimeSinceStartup - recordBeginTime;

                float chrono = Time.realtimeSinceStartup;
                SerializeFrame();
                totalFramesSize += header.frameSize;

                // On passing the size threshold, the loop closes the current file and opens one
                // whose name is the current name without its extension, followed by "+" and the
                // extension, so each split adds another "+". It then writes a full preamble so the
                // new file can be loaded on its own.
                if (recordSmallFiles && totalFramesSize > recordFileMaxSize)
                {
                    serializingFile.Close();
                    StringBuilder sb = new StringBuilder();
                    sb.Append(Path.GetDirectoryName(recordPath)).Append("/").Append(Path.GetFileNameWithoutExtension(recordPath)).Append("+.").Append(Path.GetExtension(recordPath));
                    recordPath = sb.ToString();
                    serializingFile = new FileStream(recordPath, FileMode.Create, FileAccess.Write, FileShare.Write);
                    totalFramesSize = 0;

                    PreSerialize(Version);
                }

                float waitTime = recordTimeStep - (Time.realtimeSinceStartup - chrono);

                yield return new WaitForSeconds(waitTime);
            }

            StopRecordScene();
        }

        /// <summary>
        /// Writes the whole buffer every time, so each frame is exactly header.frameSize bytes.
        /// </summary>
        private void SerializeFrame()
        {
            frame.timestamp = recordTime;
            XrfFrameSerializer.Serialize(serializingFrameData, frame);
            serializingFile.Write(serializingFrameData, 0, serializingFrameData.Length);
        }


        /// <summary>
        /// The version is captured when the coroutine starts and does not change during that
        /// replay.
        /// </summary>
        private void DeserializeFrames(List<byte[]> src)
        {
            coroutine = DeserializeAsync(src, deserializedVersion);
            StartCoroutine(coroutine);
        }

        /// <summary>
        /// Gathers the bytes at the cursor into batchBuffer, possibly across chunk boundaries, and
        /// reads the float from the returned in-buffer offset. The cursor advances by the bytes
        /// consumed.
        /// </summary>
        private float DeserializeVersion(List<byte[]> src)
        {
            int startingMarkerId = -1;
            long startingMarkerOffset = 0;

            SceneSerializer.ComputeBatchBuffer(
                src,
                deserializingOffset,
                ref startingMarkerId,
                ref startingMarkerOffset,
                ref SceneSerializer.batchBuffer, 3, 0
                );

            float version = 0;
            deserializingOffset += xde_types.xde_float.deserialize(SceneSerializer.batchBuffer, ref version, (int)startingMarkerOffset);
            return version;
        }


        /// <summary>
        /// Version 8.3 stores only the frame size, and 8.4 and later store the full header
        /// including metadata. Older files store no header, so the frame size is computed by
        /// SizeFrame after InitRecorder refreshes the legacy targets.
        /// </summary>
        private void DeserializeHeader(List<byte[]> src, float version)
        {
            if (version == 8.3f)
            {
                int startingMarkerId = -1;
                long startingMarkerOffset = 0;

                SceneSerializer.ComputeBatchBuffer(
                    src,
                    deserializingOffset,
                    ref startingMarkerId,
                    ref startingMarkerOffset,
                    ref SceneSerializer.batchBuffer, 3, 0
                    );

                deserializingOffset += xde_types.xde_int.deserialize(SceneSerializer.batchBuffer, ref header.frameSize, (int)startingMarkerOffset);
            }
            else if (version >= 8.4f)
            {
                deserializingOffset += XrfHeaderSerializer.Deserialize(src, ref header, deserializingOffset);
            }
            else
            {
                InitRecorder(version, true);
                header.frameSize = SizeFrame();
            }
        }

        /// <summary>
        /// Files below 8.5 carry no global data, and an offset at or past the end also skips the
        /// read. InitReplay is given the block's start offset, and Replay then reads from the
        /// cursor and advances it.
        /// </summary>
        private void DeserializeGlobalData(List<byte[]> src, float version)
        {
            if (version < 8.5f)
                return;

            if (deserializingGlobalDataOffset >= deserializingSize)
                return;

            GameObject target = (sceneTargets.Count > 0) ? sceneTargets[0] : null;
            
            globalSerializer.InitForReplay(target, GlobalSerializers);
            globalSerializer.InitReplay(target, GlobalSerializers, src, deserializingGlobalDataOffset, version >= 8.6f);
            deserializingOffset += globalSerializer.Replay(src, deserializingOffset);
        }


        /// <summary>
        /// Runs until the data ends or a stop is requested, polling every recordTimeStep while
        /// paused. Legacy files apply one frame per fixed step. Newer files peek at the next
        /// timestamp, wait until it is due, apply the frame, then yield one Unity frame.
        /// </summary>
        IEnumerator DeserializeAsync(List<byte[]> src, float version)
        {
            while (!stopCurrentOperation)
            {
                if (!pauseCurrentOperation)
                {
                    if (deserializingOffset >= deserializingSize)
                        break;

                    if (version < 8.4f)
                    {
                        float chrono = Time.realtimeSinceStartup;

                        DeserializeLegacy(legacyDeserializingData, version);

                        float waitTime = recordTimeStep - (Time.realtimeSinceStartup - chrono);
                        yield return new WaitForSeconds(waitTime);
                    }
                    else if (version >= 8.4f)
                    {
                        // For example, with initFrameTime at 2.0 and 0.5 s elapsed, r is 2.5. A
                        // frame stamped 2.55 waits 0.05 s, while a frame already due is applied at
                        // once, at most one per rendered frame.
                        float r = initFrameTime + (Time.realtimeSinceStartup - replayBeginTime);
                        float frameTime = DeserializeTimestamp(src);

                        if (frameTime > r)
                            yield return new WaitForSeconds(frameTime - r);

                        DeserializeFrame(src);
                        replayTime = frameTime;

                        yield return null;
                    }
                }
                else
                    yield return new WaitForSeconds(recordTimeStep);
            }

            StopReplayScene();
        }

        /// <summary>
        /// Reads only the timestamp at the cursor into the shared frame and leaves the cursor where
        /// it is.
        /// </summary>
        private float DeserializeTimestamp(List<byte[]> src)
        {
            XrfFrameSerializer.Deserialize(src, frame, deserializingOffset, XrfFrameSerializer.DeserializeMode.TIMESTAMP, true, false);
            return frame.timestamp;
        }

        /// <summary>
        /// Applies the full frame to the replay recorders and moves the cursor to the next frame
        /// boundary.
        /// </summary>
        private void DeserializeFrame(List<byte[]> src)
        {
            XrfFrameSerializer.Deserialize(src, frame, deserializingOffset, XrfFrameSerializer.DeserializeMode.REPLAY, true, false);
            deserializingOffset += header.frameSize;
        }

        /// <summary>
        /// Keeps the first scene target whole. For each later target, it adds only the player nodes
        /// found at the listed paths and skips any that are absent. For example, a second target
        /// with Devices/RightHand and Devices/HeadPos gives [first target, RightHand, HeadPos].
        /// </summary>
        private void UpdateLegacyTargets()
        {
            legacySceneTargets.Clear();

            if (sceneTargets.Count > 0)
                legacySceneTargets.Add(sceneTargets[0]);

            for (int t = 1; t < sceneTargets.Count; t++)
            {
                for (int n = 0; n < playerNodeNames.Count; n++)
                {
                    Transform nodeTransform = sceneTargets[t].transform.Find(playerNodeNames[n]);
                    if (nodeTransform)
                        legacySceneTargets.Add(nodeTransform.gameObject);
                }
            }
        }


        /// <summary>
        /// Only LegacyPluginSerializer plugins contribute to this dictionary, and the earlier
        /// plugin wins on a duplicate type. DeserializeLegacy uses it for version 8.1.
        /// </summary>
        Dictionary<System.Type, SerializerV8.IComponentSerializer> FrameSerializersV81
        {
            get
            {
                Dictionary<System.Type, SerializerV8.IComponentSerializer> serializers = new Dictionary<System.Type, SerializerV8.IComponentSerializer>();
                    if (pluginRecorders.Count == 0) RefreshPlugins();
                    for (int c = 0; c < pluginRecorders.Count; c++)
                        if (pluginRecorders[c] is LegacyPluginSerializer)
                        {
                            LegacyPluginSerializer lp = pluginRecorders[c] as LegacyPluginSerializer;
                            if(lp != null)
                            {
                                foreach (var kvp in lp.FrameRecordersV81)
                                    if (!serializers.ContainsKey(kvp.Key))
                                        serializers.Add(kvp.Key, kvp.Value);
                            }
                        }
                
                return serializers;
            }
        }

        /// <summary>
        /// Same merge over FrameRecordersV82, used by DeserializeLegacy for version 8.2.
        /// </summary>
        Dictionary<System.Type, SerializerV8.IComponentSerializer> FrameSerializersV82
        {
            get
            {
                Dictionary<System.Type, SerializerV8.IComponentSerializer> serializers = new Dictionary<System.Type, SerializerV8.IComponentSerializer>();
                if (pluginRecorders.Count == 0) RefreshPlugins();
                for (int c = 0; c < pluginRecorders.Count; c++)
                    if (pluginRecorders[c] is LegacyPluginSerializer)
                    {
                        LegacyPluginSerializer lp = pluginRecorders[c] as LegacyPluginSerializer;
                        if(lp != null)
                        {
                            foreach (var kvp in lp.FrameRecordersV82)
                                if (!serializers.ContainsKey(kvp.Key))
                                    serializers.Add(kvp.Key, kvp.Value);
                        }
                    }

                return serializers;
            }
        }

        /// <summary>
        /// Same merge over FrameRecordersV85, used by InitRecorder for versions 8.4 and 8.5.
        /// </summary>
        Dictionary<System.Type, SerializerV8.IComponentSerializer> FrameSerializersV85
        {
            get
            {
                Dictionary<System.Type, SerializerV8.IComponentSerializer> serializers = new Dictionary<System.Type, SerializerV8.IComponentSerializer>();
                    if (pluginRecorders.Count == 0) RefreshPlugins();
                    for (int c = 0; c < pluginRecorders.Count; c++)
                        if (pluginRecorders[c] is LegacyPluginSerializer)
                        {
                            LegacyPluginSerializer lp = pluginRecorders[c] as LegacyPluginSerializer;
                            if(lp != null)
                            {
                                foreach (var kvp in lp.FrameRecordersV85)
                                    if (!serializers.ContainsKey(kvp.Key))
                                        serializers.Add(kvp.Key, kvp.Value);
                            }
                        }

                return serializers;
            }
        }

        /// <summary>
        /// Replaced only for versions 8.1 and 8.2. Any other version keeps the dictionary's earlier
        /// contents.
        /// </summary>
        Dictionary<System.Type, SerializerV8.IComponentSerializer> legacyFrameSerializers = new Dictionary<System.Type, SerializerV8.IComponentSerializer>();

        /// <summary>
        /// Reads one frame by walking the legacy targets and then the additional targets. Each is
        /// read with world transforms at the top level, and its children default to local
        /// transforms.
        /// </summary>
        private void DeserializeLegacy(byte[] src, float version)
        {
            if (version == 8.1f)
                legacyFrameSerializers = FrameSerializersV81;
            else if (version == 8.2f)
                legacyFrameSerializers = FrameSerializersV82;

            for (int t = 0; t < legacySceneTargets.Count; t++)
                DeserializeLegacy(src, legacySceneTargets[t], version, false);

            for (int t = 0; t < additionalTargets.Count; t++)
                DeserializeLegacy(src, additionalTargets[t], version, false);
        }

        private void DeserializeLegacy(byte[] src, GameObject go, float version, bool localTransform = true)
        {
            // Filtered names, objects with a SerializerCuller and DontSave objects return before
            // recursing, so their whole subtree is skipped and the cursor does not move for it.
            if (filteredNodeNames.Contains(go.name) || go.GetComponent<SerializerCuller>() != null)
            {
                return;
            }
            if((go.hideFlags & HideFlags.DontSave) == HideFlags.DontSave)
            {
                return;
            }

            // Chooses the transform reader by exact version. From 8.1 on, after the transform,
            // each plugin serializer reads data for a component only when the object has a
            // component of that type.
            if (version == 4)
            {
                deserializingOffset += SerializerV4.TransformSerializer.Deserialize(src, go.transform, (int)deserializingOffset, false);
            }
            else if (version == 5)
            {
                deserializingOffset += SerializerV5.TransformSerializer.Deserialize(src, go.transform, (int)deserializingOffset, false);
            }
            else if (version == 6)
            {
                deserializingOffset += SerializerV6.TransformSerializer.Deserialize(src, go.transform, (int)deserializingOffset, false);
            }
            else if (version == 7)
            {
                deserializingOffset += SerializerV6.TransformSerializer.Deserialize(src, go.transform, (int)deserializingOffset, localTransform);
            }
            else if (version == 8)
            {
                deserializingOffset += SerializerV7.TransformSerializer.Deserialize(src, go.transform, (int)deserializingOffset, localTransform);
            }
            else if (version >= 8.1f)
            {
                deserializingOffset += SerializerV7.TransformSerializer.Deserialize(src, go.transform, (int)deserializingOffset, localTransform);

                foreach (var kvp in legacyFrameSerializers)
                {
                    Component component = go.GetComponent(kvp.Key);
                    if (component != null)
                    {
                        deserializingOffset += kvp.Value.Deserialize(src, component, (int)deserializingOffset);
                    }
                }
            }

            // Children are read depth-first after their parent's own data.
            int childCount = go.transform.childCount;
            for (int c = 0; c < childCount; c++)
            {
                GameObject child = go.transform.GetChild(c).gameObject;
                DeserializeLegacy(src, child, version);
            }
        }
        #endregion
    }

}
