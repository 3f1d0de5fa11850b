using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using Zenject;
using System.IO;
using System.Text;
using System.Reflection;
using Unity.Collections;
using Unity.Jobs;

using cysario.unity.math;
using RalmeTor.Assembly;
using RalmeTor.Core;
using RalmeTor.Core.Utils;

namespace RalmeTor.Studio
{
    /// <summary>
    /// Subclasses can override the protected virtual SerializerMode to act as a PART serializer,
    /// which changes which component serializers are used, the mode written into the header and
    /// where a loaded hierarchy is placed.
    /// </summary>
    public class SceneSerializer : MonoBehaviour
    {
        /// <summary>
        /// One component-list serializer is reused for every save and load. Size() calls
        /// InitForSave and DeserializeV8Async calls InitForLoad before each use, and its
        /// SerializingBatchSize and SerializingOffset drive the write loop in Serialize.
        /// </summary>
        private SerializerV8.ComponentListSerializer serializer = new SerializerV8.ComponentListSerializer();

        /// <summary>
        /// CheckSceneSerializerAsync can overwrite this with the path it actually found under
        /// Application.dataPath/SceneFiles, so after a load check it may differ from what was set
        /// in the inspector.
        /// </summary>
        [HideInInspector]
        public string scenePath = ""; // used only in file mode
        /// <summary>
        /// Root whose hierarchy is written on save and the target under or into which a loaded
        /// stream is rebuilt; the checks report ERROR_PART when it is null and the root check is
        /// requested.
        /// </summary>
        [HideInInspector]
        public GameObject scenePart = null; // used only in file and memory mode
        /// <summary>
        /// FormerlySerializedAs lets Unity fill this list from data saved under the old field name.
        /// The list is filled lazily by RefreshPlugins when it is empty, and it is kept sorted by
        /// Priority.
        /// </summary>
        [FormerlySerializedAs("customSerializers")]
        public List<PluginSerializer> pluginSerializers = new List<PluginSerializer>();
        /// <summary>
        /// Static scratch buffer shared by every SceneSerializer instance and by the static batch
        /// helpers. Writers fill it from index 0 and each step is copied out before the next
        /// overwrites it. SaveScene enlarges it to the size estimate plus one yield step, and
        /// ComputeBatchBuffer enlarges it on load when the joined batches do not fit.
        /// </summary>
        public static byte[] batchBuffer = new byte[500000000];
        /// <summary>
        /// This table and the three below are static and shared by all instances. Within this class
        /// they are only cleared: the uid and material tables at the start of each load, and the
        /// two material CRC sets before the size and write passes of a save.
        /// </summary>
        public static Dictionary<int, GameObject> oldUidToNewGO = new Dictionary<int, GameObject>();
        public static Dictionary<int, Material> materialsCRC = new Dictionary<int, Material>();
        public static HashSet<int> sizedMaterialCRC = new HashSet<int>();
        public static HashSet<int> serializedMaterialCRC = new HashSet<int>();
        /// <summary>
        /// Output of a memory-mode save: version, header, hierarchy and each component batch are
        /// appended as separate exact-size copies, so the list order is the stream order.
        /// </summary>
        private List<byte[]> serializingData = new List<byte[]>();
        /// <summary>
        /// Chooses how the post-load stage builds queued colliders. JOBIFIED_BAKING bakes the
        /// meshes in a parallel job before adding components, MAIN_THREAD only adds them, and
        /// NO_CREATION skips the stage and ends post-loading at once.
        /// </summary>
        public PostLoadingCollidersCreationMode postLoadingCollidersMode = PostLoadingCollidersCreationMode.JOBIFIED_BAKING;

        /// <summary>
        /// Static queue of collider requests read by the coroutine CreateUnityColliders after a
        /// load. LoadSceneFromBytes clears it before reading a stream; this class never adds to it.
        /// </summary>
        public static List<PairGOCollider> postLoadingColliders = new List<PairGOCollider>();


        /// <summary>
        /// Request to put a collider of a given component type on a GameObject after loading. It
        /// stores the enabled and trigger flags, plus center and size, which are used only when the
        /// component turns out to be a BoxCollider.
        /// </summary>
        public class PairGOCollider
        {
            /// <summary>
            /// Without explicit trigger and box values the request is a non-trigger with a zero
            /// center and a unit size of (1, 1, 1).
            /// </summary>
            public PairGOCollider(GameObject g, Type t, bool enable)
            {
                go = g;
                type = t;
                enabled = enable;
                isTrigger = false;
                center = new Vector3();
                size = new Vector3(1, 1, 1);
            }
            public PairGOCollider(GameObject g, Type t, bool enable, bool trigger)
            {
                go = g;
                type = t;
                enabled = enable;
                isTrigger = trigger;
                center = new Vector3();
                size = new Vector3(1, 1, 1);
            }
            /// <summary>
            /// Only this overload sets a box center and size; the other two fall back to zero and
            /// (1, 1, 1).
            /// </summary>
            public PairGOCollider(GameObject g, Type t, bool enable, bool trigger, Vector3 c, Vector3 s)
            {
                go = g;
                type = t;
                enabled = enable;
                isTrigger = trigger;
                center = c;
                size = s;
            }

            public GameObject go;
            public Type type;
            public bool enabled;

            /// <summary>
            /// Besides Collider.isTrigger, this flag also sets MeshCollider.convex in
            /// CreateUnityColliders, so a trigger mesh collider is made convex.
            /// </summary>
            public bool isTrigger;
            public Vector3 center;
            public Vector3 size;
        }

        // file header to be stored in the scene file
        public class Header
        {
            /// <summary>
            /// On save this is taken from SerializerMode. On load it is read from the V8 header or
            /// the V7.2+ mode word, or forced to PART for older formats, and then decides whether
            /// the loaded root gets its own wrapper object.
            /// </summary>
            public SerializationMode serializationMode;
            /// <summary>
            /// When saving into a file, this is replaced by the metadata read from the existing
            /// file at scenePath, so an overwrite keeps it; otherwise it is cleared and saved
            /// empty.
            /// </summary>
            public Metadata.MetadataSet metadata = new Metadata.MetadataSet();
        }
        private Header header = new Header();

        // serialization version
        public static float Version { get { return 8.0f; } }

        /// <summary>
        /// Builds a new Type-to-serializer map on every access, so plugin changes show up at once.
        /// Plugins are taken in ascending Priority order and the first to register a type wins: if
        /// plugins with priority 0 and 5 both serialize type T, the priority-0 serializer is kept.
        /// Null plugin entries are skipped.
        /// </summary>
        private Dictionary<Type, SerializerV8.IComponentSerializer> Serializers
        {
            get
            {
                Dictionary<Type, SerializerV8.IComponentSerializer> _serializers = new Dictionary<Type, SerializerV8.IComponentSerializer>();
                // lazyfetch plugins if not done before
                if (pluginSerializers.Count == 0)
                {
                    // GetPlugins already returns the list sorted, so only an existing list is
                    // re-sorted in the else branch.
                    RefreshPlugins();
                }
                else
                {
                    // sort plugins by priorities
                    pluginSerializers =
                        (from p in pluginSerializers orderby p?.Priority select p).ToList();
                }
                // fill with plugins
                for (int i = 0; i < pluginSerializers.Count; ++i)
                {
                    if (pluginSerializers[i] != null)
                    {
                        // add plugin serializers by priorities
                        foreach (var iter in pluginSerializers[i].Serializers)
                        {
                            if (!_serializers.ContainsKey(iter.Key))
                            {
                                _serializers.Add(iter.Key, iter.Value);
                            }
                        }
                    }
                }
                // In PART mode the scene-level XdeScene and web-service component types are
                // removed from the map, so they are neither saved nor loaded with a part.
                if (SerializerMode == SerializationMode.PART)
                {
                    if (_serializers.ContainsKey(typeof(XdeScene)))
                    {
                        _serializers.Remove(typeof(XdeScene));
                    }
                    if (_serializers.ContainsKey(typeof(XdeWebService)))
                    {
                        _serializers.Remove(typeof(XdeWebService));
                    }
                    if (_serializers.ContainsKey(typeof(XdeWebServiceGet)))
                    {
                        _serializers.Remove(typeof(XdeWebServiceGet));
                    }
                    if (_serializers.ContainsKey(typeof(XdeWebServicePost)))
                    {
                        _serializers.Remove(typeof(XdeWebServicePost));
                    }
                }
                return _serializers;
            }
        }

        /// <summary>
        /// READY means the checks passed without verifying an existing file, READY_FILE means a
        /// local file was found (and scenePath updated), and READY_WEB means the web loader
        /// accepted the path; the ERROR values name the failed check.
        /// </summary>
        public enum SerializerState { READY, READY_FILE, READY_WEB, BUSY, ERROR_PART, ERROR_FILE }

        public enum SerializationMode { SCENE, PART }

        public enum PostLoadingCollidersCreationMode { NO_CREATION, MAIN_THREAD, JOBIFIED_BAKING }

        /// <summary>
        /// Set to scenePart when a load starts, and replaced by a newly created child when a
        /// SCENE-mode serializer reads a PART-mode stream. The post-load stage works on this
        /// object, not on scenePart.
        /// </summary>
        GameObject loadedScenePart = null;
        public GameObject LoadedScenePart { get { return loadedScenePart; } }

        /// <summary>
        /// Finds every plugin serializer type by reflection. Assemblies are gathered from
        /// Assembly-CSharp at UnityAssemblyPath, the assembly holding this class, every
        /// xsm_studio*.dll in Assemblies.Path, and the editor Plugins or player Managed folder.
        /// Each matching type gets its existing scene instance or a new component on a shared
        /// holder object. The result is deduplicated and sorted by Priority.
        /// </summary>
        static public List<PluginSerializer> GetPlugins(GameObject parent)
        {
            List<System.Reflection.Assembly> assemblies = new List<System.Reflection.Assembly>();
            // Assembly.LoadFile throws when the file is missing, so this call needs the compiled
            // Assembly-CSharp at the path built below.
            assemblies.Add(System.Reflection.Assembly.LoadFile(UnityAssemblyPath));
            // Assemblies shipped within Unity
            assemblies.Add(System.Reflection.Assembly.GetAssembly(typeof(SceneSerializer)));
            // Our assemblies
            List<string> fullPaths = new List<string>();
            fullPaths.AddRange(Directory.GetFiles(Core.Utils.Assemblies.Path, "xsm_studio*.dll"));
            StringBuilder sb = new StringBuilder();
            sb.Append(Application.dataPath);
            sb.Append(Path.DirectorySeparatorChar);
            if (Application.isEditor)
            {
                // In the editor, extra plugin DLLs are looked up under Assets/xde_studio/Plugins;
                // in a player, in the Managed folder beside the game assemblies.
                sb.Append("xde_studio").Append(Path.DirectorySeparatorChar).Append("Plugins");
            }
            else
            {
                sb.Append("Managed");
            }
            sb.Append(Path.DirectorySeparatorChar);
            // Only this second folder is tested before listing, so a missing editor or player
            // folder just adds no plugins.
            if (System.IO.Directory.Exists(sb.ToString()))
            {
                fullPaths.AddRange(Directory.GetFiles(sb.ToString(), "xsm_studio*.dll"));
            }
            for (int k = 0; k < fullPaths.Count; ++k)
            {
                assemblies.Add(System.Reflection.Assembly.LoadFile(fullPaths[k]));
            }
            List<PluginSerializer> pluginSerializers = new List<PluginSerializer>();
            GameObject pluginSerializersParent = null;
            for (int i = 0; i < assemblies.Count; ++i)
            {
                Type[] types = assemblies[i].GetTypes();
                for (int j = 0; j < types.Length; ++j)
                {
                    // GetInterfaces also lists interfaces inherited through base classes, so any
                    // subclass of a plugin base type that implements IPluginSerializer matches
                    // here.
                    if (types[j].GetInterfaces().Contains(typeof(IPluginSerializer)))
                    {
                        // The two base classes implement the interface themselves and are skipped,
                        // so only concrete plugin subclasses are instantiated.
                        if (types[j] != typeof(PluginSerializer) && types[j] != typeof(LegacyPluginSerializer))
                        {
                            // An instance already in the loaded scenes is reused, so repeated
                            // refreshes do not stack duplicate plugin components; the as cast
                            // yields null for a matching type that is not a PluginSerializer.
                            PluginSerializer pluginSerializer = FindObjectOfType(types[j]) as PluginSerializer;
                            if (pluginSerializer == null)
                            {
                                // The holder GameObject is created only when the first missing
                                // plugin needs a home, so a scene that already has every plugin
                                // gets no extra object.
                                if (pluginSerializersParent == null)
                                {
                                    pluginSerializersParent = new GameObject("Plugin Serializers");
                                    // A null parent leaves the holder at the scene root; it is
                                    // reset to the origin with no rotation either way.
                                    pluginSerializersParent.transform.parent = parent?.transform;
                                    pluginSerializersParent.transform.position = Vector3.zero;
                                    pluginSerializersParent.transform.rotation = Quaternion.identity;
                                }
                                pluginSerializer = pluginSerializersParent.AddComponent(types[j]) as PluginSerializer;
                            }
                            // FindObjectOfType can return the same instance for more than one
                            // matching type, for example a derived plugin found while looking for
                            // its base type, so each instance is added once.
                            if (!pluginSerializers.Contains(pluginSerializer))
                            {
                                pluginSerializers.Add(pluginSerializer);
                            }
                        }
                    }
                }
            }
            //sort plugins by priorities
            pluginSerializers =
                (from p in pluginSerializers orderby p.Priority select p).ToList();

            return pluginSerializers;
        }

        /// <summary>
        /// Player builds use &lt;dataPath&gt;/Managed/Assembly-CSharp.dll. In the editor the
        /// compiled script assembly sits in &lt;project&gt;/Library/ScriptAssemblies, reached by
        /// going one folder up from Assets.
        /// </summary>
        private static string UnityAssemblyPath
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                if (!Application.isEditor)
                {
                    sb.Append(Application.dataPath);
                    sb.Append(Path.DirectorySeparatorChar);
                    sb.Append("Managed");
                    sb.Append(Path.DirectorySeparatorChar);
                    sb.Append("Assembly-CSharp.dll");
                }
                else
                {
                    sb.Append(Application.dataPath);
                    sb.Append(Path.DirectorySeparatorChar);
                    sb.Append("..");
                    sb.Append(Path.DirectorySeparatorChar);
                    sb.Append("Library");
                    sb.Append(Path.DirectorySeparatorChar);
                    sb.Append("ScriptAssemblies");
                    sb.Append(Path.DirectorySeparatorChar);
                    sb.Append("Assembly-CSharp.dll");
                }
                return sb.ToString();
            }
        }
        /// <summary>
        /// Replaces the plugin list with a fresh reflection scan parented to this object; the
        /// Serializers getters call it lazily when the list is empty.
        /// </summary>
        public void RefreshPlugins()
        {
            pluginSerializers = GetPlugins(this.gameObject);
        }
        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor, so a new
        /// SceneSerializer starts with its plugins already found.
        /// </summary>
        protected virtual void Reset()
        {
            RefreshPlugins();
        }

        WebLoader webLoader = null;
        /// <summary>
        /// The WebLoader is looked up again on every access while none has been found, and cached
        /// once one exists.
        /// </summary>
        private WebLoader WebLoaderInstance
        {
            get
            {
                if (webLoader == null)
                {
                    webLoader = FindObjectOfType<WebLoader>();
                }
                return webLoader;
            }
        }

        /// <summary>
        /// SCENE by default; a PART override filters scene-level serializers, is written into saved
        /// headers and keeps the root's world placement when legacy streams are loaded.
        /// </summary>
        protected virtual SerializationMode SerializerMode
        {
            get { return SerializationMode.SCENE; }
        }


        /// <summary>
        /// One slot shared by the save, load and post-load stages; each Stop method stops whatever
        /// coroutine is stored here, so starting a stage overwrites the previous stage's handle.
        /// </summary>
        IEnumerator coroutine = null; 
        
        // Current coroutine state
        public IEnumerator Coroutine
        {
            get
            {
                return coroutine;
            }
        }

        // Events
        // Loading events
        public event LoadingStartedHandler LoadingStarted;
        public delegate void LoadingStartedHandler();
        public event LoadingEndedHandler LoadingEnded;
        /// <summary>
        /// success is false when a load fails or is stopped. On true, PostLoadScene runs next and
        /// raises PostLoadingStarted.
        /// </summary>
        public delegate void LoadingEndedHandler(bool success);
        // Saving events
        public event SavingStartedHandler SavingStarted;
        public delegate void SavingStartedHandler();
        public event SavingEndedHandler SavingEnded;
        /// <summary>
        /// SaveScene can raise this with false before SavingStarted has fired, when the size
        /// estimate fails.
        /// </summary>
        public delegate void SavingEndedHandler(bool success);
        // Post loading events
        public event PostLoadingStartedHandler PostLoadingStarted;
        public delegate void PostLoadingStartedHandler();
        public event PostLoadingEndedHandler PostLoadingEnded;
        /// <summary>
        /// After a failed or stopped load this is raised without a preceding PostLoadingStarted, so
        /// listeners can treat it as the end of the whole load either way.
        /// </summary>
        public delegate void PostLoadingEndedHandler();
        // Fetching web files 
        public event FetchingWebFilesStartedHandler FetchingWebFilesStarted;
        public delegate void FetchingWebFilesStartedHandler();
        public event FetchingWebFilesEndedHandler FetchingWebFilesEnded;
        /// <summary>
        /// Wraps only the web existence check inside CheckSceneSerializerAsync; the payload is read
        /// from WebLoader.WebData afterwards.
        /// </summary>
        public delegate void FetchingWebFilesEndedHandler(bool success);


        // Saving state
        private long serializingOffset = 0;
        /// <summary>
        /// serializingSize holds the byte count from Size(); serializingOffset is advanced as each
        /// part is written, giving the save progress ratio.
        /// </summary>
        private long serializingSize = 0;
        private bool isSaving = false;
        public bool IsSaving { get { return isSaving; } }
        private FileStream serializingFile;
        /// <summary>
        /// Returns 0 until a size is known, which avoids dividing by zero; for example 250,000
        /// bytes written of 1,000,000 gives 0.25.
        /// </summary>
        public float SavingProgress
        {
            get
            {
                if (serializingSize == 0) return 0.0f;
                return (float)serializingOffset / (float)serializingSize;
            }
        }

        // Loading state
        private long deserializingOffset = 0;
        /// <summary>
        /// Sum of all batch lengths of the stream being loaded; deserializingOffset is the readers'
        /// position in that concatenated stream.
        /// </summary>
        private long deserializingSize = 0;
        private bool isLoading = false;
        public bool IsLoading { get { return isLoading; } }
        private bool isFetchingFilesFromWeb = false;
        public bool IsFetchingFilesFromWeb { get { return isFetchingFilesFromWeb; } }
        /// <summary>
        /// Same ratio as SavingProgress but for loading; legacy readers advance the offset per
        /// record and V8 follows the component serializer's DeserializingOffset.
        /// </summary>
        public float LoadingProgress
        {
            get
            {
                if (deserializingSize == 0) return 0.0f;
                return (float)deserializingOffset / (float)deserializingSize;
            }
        }

        // Post Loading state
        private bool isPostLoading = false;
        public bool IsPostLoading { get { return isPostLoading; } }
        /// <summary>
        /// Set to i / count inside the collider loop, so with 3 queued colliders it reads 0, 1/3
        /// and 2/3 before the stage ends.
        /// </summary>
        private float postLoadingProgress = 0;
        public float PostLoadingProgress { get { return postLoadingProgress; } }

        // Timing state
        private float loadBeginTime = 0;
        /// <summary>
        /// Each timing is a difference of Time.realtimeSinceStartup values taken at a stage's start
        /// and at its Stop method.
        /// </summary>
        private float loadTiming = 0;
        private float saveBeginTime = 0;
        private float saveTiming = 0;
        private float postLoadBeginTime = 0;
        private float postLoadTiming = 0;
        public float LoadTiming { get { return loadTiming; } }
        public float SaveTiming { get { return saveTiming; } }
        public float PostLoadTiming { get { return postLoadTiming; } }
        /// <summary>
        /// Time from load start to the end of post-loading. For example, a load starting at 10 s
        /// whose post-load begins at 14 s and lasts 3 s gives 3 + 14 - 10 = 7 s.
        /// </summary>
        public float TotalLoadTiming { get { return postLoadTiming + postLoadBeginTime - loadBeginTime; } }



        // checks relevant of the scene loader component, performed before loading or saving
        // - Does the part to load / save exist?
        // - use the saving path to check file
        // - use the Web path and try to fetch the file
        protected async Task<SerializerState> CheckSceneSerializerAsync(bool checkSceneRoot = true, bool useFile = true, bool checkScenePath = true, bool useWeb = false)
        {
            // Checks run in a fixed order: busy, missing root, empty path, then the file or web
            // existence check, and the first failure decides the returned state.
            if (IsOperating)
            {
                Debug.Log("Scene Loader is already at work. Try later.");
                return SerializerState.BUSY;
            }
            if (checkSceneRoot && scenePart == null)
            {
                Debug.Log("Scene Loader part is not specified.");
                return SerializerState.ERROR_PART;
            }
            if (useFile && scenePath.Length == 0)
            {
                Debug.Log("Scene Loader file path is not correct.");
                return SerializerState.ERROR_FILE;
            }
            if (useFile && checkScenePath)
            {
                if (!useWeb)
                {
                    string testPath = scenePath;
                    if (!File.Exists(testPath))
                    {
                        testPath = Application.dataPath + "/SceneFiles/" + Path.GetFileName(scenePath);
                    }
                    if (!File.Exists(testPath))
                    {
                        testPath = Application.dataPath + "/SceneFiles/" + scenePath;
                    }
                    if (File.Exists(testPath))
                    {
                        scenePath = testPath;
                        return SerializerState.READY_FILE;
                    }
                    else
                    {
                        Debug.LogWarning("Scene Loader file path is not correct.");
                        return SerializerState.ERROR_FILE;
                    }
                }
                else
                {
                    // The fetching flag is raised around the await so IsOperating reports busy
                    // while the request is pending; with no WebLoader in the scene the check
                    // simply fails.
                    isFetchingFilesFromWeb = true;
                    FetchingWebFilesStarted?.Invoke();
                    bool ret = WebLoaderInstance != null ? await WebLoaderInstance.CheckWebRequestAsync(scenePath) : false;
                    isFetchingFilesFromWeb = false;
                    FetchingWebFilesEnded?.Invoke(ret);
                    if (ret)
                    {
                        return SerializerState.READY_WEB;
                    }
                    else
                    {
                        Debug.Log("Scene Loader file path is not correct.");
                        return SerializerState.ERROR_FILE;
                    }
                }
            }
            else if (useFile && !Directory.Exists(Path.GetDirectoryName(scenePath)))
            {
                Debug.Log("Scene Loader file path is not correct.");
                return SerializerState.ERROR_FILE;
            }
            return SerializerState.READY;
        }

        /// <summary>
        /// Resolves a folder with the same fallbacks as file loading, except that the first
        /// fallback uses the folder's parent name. It lists the files matching "*" plus the
        /// extension, and asks the WebLoader for a remote listing when no local folder exists. An
        /// empty folder string or a failed search returns an empty array.
        /// </summary>
        public async Task<string[]> BrowseFolder(string folder, string extension)
        {
            if (folder.Length == 0) return new string[0];
            string testPath = folder;
            if (!Directory.Exists(testPath))
            {
                testPath = Application.dataPath + "/SceneFiles/" + Path.GetDirectoryName(folder);
            }
            if (!Directory.Exists(testPath))
            {
                testPath = Application.dataPath + "/SceneFiles/" + folder;
            }
            if (Directory.Exists(testPath))
            {
                return Directory.GetFiles(testPath, "*" + extension);
            }
            // file doesn't exist, maybe try network search
            else
            {
                if (WebLoaderInstance != null)
                {
                    // The WebLoader's address is overwritten with the folder string, so later web
                    // calls use this address.
                    WebLoaderInstance.webAddress = folder;
                    if (await WebLoaderInstance.FetchWebFilesAsync(extension))
                    {
                        return WebLoaderInstance.WebFiles.ToArray();
                    }
                }
            }
            return new string[0];
        }

        /// <summary>
        /// A non-empty file name is returned unchanged. Otherwise the first entry of BrowseFolder
        /// is taken in whatever order the directory listing or web list gives, and an empty string
        /// comes back when nothing is found.
        /// </summary>
        public async Task<string> GetFirstFile(string file, string folder, string extension)
        {
            string newFile = file;
            if (newFile.Length == 0)
            {
                string[] files = await BrowseFolder(folder, extension);
                if (files.Length != 0)
                {
                    newFile = files[0];
                }
            }
            return newFile;
        }

        // Serialize scene in a file using a batch process 
        protected async Task<bool> SaveScene(bool saveinFile)
        {
            // With checkScenePath false a passing check returns READY, so any other state aborts.
            // In memory mode only the busy and root checks apply.
            if ((await CheckSceneSerializerAsync(useFile: saveinFile, checkScenePath: false, useWeb: false)) != SerializerState.READY)
            {
                return false;
            }
            // Set before the awaits below so IsOperating already refuses other operations while
            // metadata is being read.
            isSaving = true;

            header.serializationMode = SerializerMode;

            // read scene metadata from file
            header.metadata.values.Clear();
            // The material CRC sets are cleared before the size pass and again before the write
            // pass, so each pass starts empty.
            sizedMaterialCRC.Clear();
            if (saveinFile)
            {
                // Metadata is read from the file about to be overwritten and carried into the new
                // header. A false result leaves the metadata empty, and an exception clears
                // isSaving and is rethrown to the caller.
                SceneProcessor.SceneInfos infos = new SceneProcessor.SceneInfos();
                bool checked_;
                try
                {
                    checked_ = await SceneProcessor.GetSceneInfosFromFileAsync(scenePath, infos, false);
                }
                catch (Exception)
                {
                    isSaving = false;
                    throw;
                }
                if (checked_)
                {
                    header.metadata = infos.metadata;
                }
            }
            // serialization process
            serializingOffset = 0;
            // number of bytes to be serialized and estimated size
            KeyValuePair<long, long> sizeInfos;
            try
            {
                // Size() also initializes the component serializer for this save, so it must run
                // before Serialize starts. Key is the byte count used for progress, and Value is
                // the estimate used to size the buffer.
                sizeInfos = Size();
            }
            catch (Exception e)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Something went wrong in the serialization process: cannot estimate size.").Append("\n");
                sb.Append(e.Message);
                Debug.LogError(sb.ToString());
                isSaving = false;
                SavingEnded?.Invoke(false);
                return false;
            }
            serializingSize = sizeInfos.Key;
            // The buffer must hold the estimate plus one component yield step. The
            // 1,900,000,000-byte cap stays under int.MaxValue (2,147,483,647), and going over it
            // throws OutOfMemoryException to the caller after clearing isSaving.
            long minBufferSize = sizeInfos.Value + SerializerV8.ComponentListSerializer.SerializingYieldStep;
            if (minBufferSize > 1900000000)
            {
                Debug.LogError("SceneSerializer serialization: minBufferSize is too big " + minBufferSize);
                isSaving = false;
                throw new OutOfMemoryException("SceneSerializer serialization: minBufferSize is too big.");
            }
            // The buffer only grows. For example a 600,000,000-byte requirement replaces the
            // initial 500,000,000-byte array, and the larger static array stays for later
            // operations.
            if (minBufferSize > batchBuffer.Length)
            {
                Debug.LogWarning("SceneSerializer serialization: batch buffer is being increased from " + batchBuffer.Length + " to " + minBufferSize);
                batchBuffer = new byte[minBufferSize];
            }
            // activate coroutine
            isSaving = true;
            saveBeginTime = Time.realtimeSinceStartup;
            SavingStarted?.Invoke();
            if (saveinFile)
            {
                try
                {
                    // FileMode.Create truncates an existing file, so the previous scene content is
                    // gone once writing starts; an open failure ends the save through
                    // StopSaveScene(false).
                    serializingFile = new FileStream(scenePath, FileMode.Create, FileAccess.Write, FileShare.Write);
                    if (serializingFile == null)
                    {
                        StopSaveScene(false);
                        return false;
                    }
                }
                catch (Exception)
                {
                    Debug.LogError("Failed opening " + scenePath);
                    StopSaveScene(false);
                    return false;
                }
            }
            else
            {
                // Memory mode empties the list so it holds only this save's batches.
                serializingData.Clear();
            }
            sizedMaterialCRC.Clear();
            serializedMaterialCRC.Clear();
            // SaveScene returns as soon as the coroutine is started; the save finishes over later
            // frames and reports its result through SavingEnded.
            coroutine = Serialize(scenePart, saveinFile);
            StartCoroutine(coroutine);
            return true;
        }
        /// <summary>
        /// async void wrapper for callers that cannot await; an exception from the save is not
        /// returned to them.
        /// </summary>
        public async void SaveSceneInFile()
        {
            await SaveSceneInFileAsync();
        }
        public async Task<bool> SaveSceneInFileAsync()
        {
            return await SaveScene(true);
        }

        /// <summary>
        /// The list is returned right after the coroutine starts, so it fills over later frames and
        /// is complete only after SavingEnded(true). If the checks fail, it comes back as the
        /// previous memory save left it.
        /// </summary>
        protected async Task<List<byte[]>> SaveSceneAsBytes()
        {
            await SaveScene(false);
            return serializingData;
        }

        /// <summary>
        /// Does nothing unless a save is running, so calling it twice raises SavingEnded only once;
        /// it also closes the output file so the written bytes are released.
        /// </summary>
        protected void StopSaveScene(bool success)
        {
            if (!isSaving) return;
            if (coroutine != null) StopCoroutine(coroutine);
            if (serializingFile != null) serializingFile.Close();
            isSaving = false;
            saveTiming = Time.realtimeSinceStartup - saveBeginTime;
            SavingEnded?.Invoke(success);
        }


        // Deserialize scene from a file using a batch process 
        public async void LoadScene()
        {
            // async void wrapper around LoadSceneAsync for callers that cannot await.
            await LoadSceneAsync();
        }
        /// <summary>
        /// true means the file was found and loading was started, not that it finished. The file is
        /// read in 100,000,000-byte batches, and LoadSceneFromBytes runs its own checks and reports
        /// through LoadingEnded.
        /// </summary>
        public async Task<bool> LoadSceneAsync()
        {
            SerializerState state = await CheckSceneSerializerAsync(useFile: true, useWeb: false);
            bool success = state == SerializerState.READY_FILE;
            if (success)
            {
                LoadSceneFromBytes(await ReadAllBytesAsync(scenePath, 100000000));
            }
            return success;
        }

        /// <summary>
        /// Blocks the calling thread until the async read completes by waiting on Task.Run's
        /// Result.
        /// </summary>
        public static List<byte[]> ReadAllBytes(string file, int batchSize = 100000000, int maxBatch = int.MaxValue)
        {
            return Task.Run(async () =>
            {
                return await ReadAllBytesAsync(file, batchSize, maxBatch);
            }).Result;
        }

        /// <summary>
        /// A null, empty or missing path yields an empty list. Each read is copied into an array of
        /// the exact length read. For example a 250 MB file with 100 MB batches gives batches of
        /// 100, 100 and 50 MB, and maxBatch = 2 stops after the first two.
        /// </summary>
        public static async Task<List<byte[]>> ReadAllBytesAsync(string file, int batchSize = 100000000, int maxBatch = int.MaxValue)
        {
            // read all bytes in batched buffers for memory constraints
            List<byte[]> result = new List<byte[]>();
            if (!string.IsNullOrEmpty(file) && File.Exists(file))
            {
                FileStream readFile = new FileStream(file, FileMode.Open, FileAccess.Read);
                byte[] batchData = new byte[batchSize];
                int dataRead = await readFile.ReadAsync(batchData, 0, batchSize);
                while (dataRead != 0 && result.Count < maxBatch)
                {
                    // last read may be less than batch size
                    byte[] newArray = new byte[dataRead];
                    Array.Copy(batchData, newArray, dataRead);
                    result.Add(newArray);
                    // Once maxBatch batches are stored no further read is issued, and the loop
                    // condition ends the loop.
                    if (result.Count < maxBatch)
                    {
                        dataRead = await readFile.ReadAsync(batchData, 0, batchSize);
                    }
                }
                readFile.Close();
            }
            return result;
        }

        /// <summary>
        /// Finds the batch holding offset, then counts batches from it until at least minBatchNum
        /// batches and minBufferSize bytes are covered or the list ends. For example, with four
        /// 100-byte batches, offset 150 and batchId -1, it selects batch 1 with batchOffset 50 and
        /// copies batches 1 to 3 (300 bytes) into the buffer.
        /// </summary>
        public static void ComputeBatchBuffer(List<byte[]> src, long offset, ref int batchId, ref long batchOffset, ref byte[] batchBuffer,
                                                              int minBatchNum = 3, int minBufferSize = 0)
        {
            int batchIdOrigin = batchId;
            ComputeBatchIds(src, offset, ref batchId, ref batchOffset);
            // concatenate packages to meet minimal buffer size
            int concatBufferSize = 0;
            int concatBatchSize = 0;
            while ((concatBatchSize < minBatchNum || concatBufferSize < minBufferSize) && batchId + concatBatchSize < src.Count)
            {
                concatBufferSize += src[batchId + concatBatchSize].Length;
                concatBatchSize++;
            }
            // copy batches if different
            if (batchIdOrigin != batchId || concatBatchSize > minBatchNum)
            {
                ComputeBatchBuffer(src, batchId, ref batchBuffer, concatBatchSize);
            }
        }

        /// <summary>
        /// Walks the batches, adding up their lengths, until a batch ends past offset. With batches
        /// [100, 100, 100], offset 100 lands in batch 1 at offset 0, because a boundary belongs to
        /// the next batch. Offset 350 stops at the last batch with batchOffset 150, beyond that
        /// batch's length.
        /// </summary>
        public static void ComputeBatchIds(List<byte[]> src, long offset, ref int batchId, ref long batchOffset)
        {
            long startOffset = 0;
            long endOffset = 0;
            int selectedBatch = -1;
            while (endOffset <= offset && selectedBatch < src.Count - 1)
            {
                selectedBatch++;
                startOffset = endOffset;
                endOffset += src[selectedBatch].Length;
            }
            batchId = selectedBatch;
            batchOffset = offset - startOffset;
        }

        /// <summary>
        /// Sums the lengths of up to batchNum batches starting at batchId and grows the ref buffer
        /// if it is too small. It then copies the batches back to back from index 0, so
        /// batch-relative offsets from ComputeBatchIds index the buffer directly for the first
        /// batch.
        /// </summary>
        private static void ComputeBatchBuffer(List<byte[]> src, int batchId, ref byte[] batchBuffer, int batchNum = 3)
        {
            int bufferSize = 0;
            for (int i = batchId; i < Mathf.Min(batchId + batchNum, src.Count); ++i)
            {
                bufferSize += src[i].Length;
            }
            // Reassigning the ref parameter replaces the caller's array, which is the static
            // batchBuffer when called from DeserializeVersion.
            if (batchBuffer.Length < bufferSize)
            {
                Debug.LogWarning("SceneSerializer deserialization: batch buffer is being increased from " + batchBuffer.Length + " to " + bufferSize);
                batchBuffer = new byte[bufferSize];
            }
            bufferSize = 0;
            for (int i = batchId; i < Mathf.Min(batchId + batchNum, src.Count); ++i)
            {
                Array.Copy(src[i], 0, batchBuffer, bufferSize, src[i].Length);
                bufferSize += src[i].Length;
            }
        }

        // Deserialize scene from a network file using a batch process and the webLoader 
        public async void LoadSceneFromWeb()
        {
            // async void wrapper around LoadSceneFromWebAsync.
            await LoadSceneFromWebAsync();
        }
        /// <summary>
        /// The web check downloads the data into WebLoader.WebData, which is then loaded as a
        /// single batch; as with files, true only means loading was started.
        /// </summary>
        public async Task<bool> LoadSceneFromWebAsync()
        {
            SerializerState state = await CheckSceneSerializerAsync(useFile: true, useWeb: true);
            bool success = state == SerializerState.READY_WEB;
            if (success)
            {
                byte[] src = WebLoaderInstance.WebData;
                LoadSceneFromBytes(new List<byte[]>() { src });
            }
            return success;
        }
        /// <summary>
        /// async void, so callers cannot await the load; it re-checks with file checks off, which
        /// needs a root and no other running operation, and then starts a coroutine for the
        /// detected version.
        /// </summary>
        protected async void LoadSceneFromBytes(List<byte[]> src)
        {
            if ((await CheckSceneSerializerAsync(useFile: false, useWeb: false)) != SerializerState.READY)
            {
                return;
            }

            // deserializingSize is the total of all batches. Empty input logs a warning and
            // returns before any flag is set or event is raised.
            deserializingOffset = 0;
            deserializingSize = 0;
            foreach(var batch in src)
            {
                deserializingSize += batch.Length;
            }
            if (deserializingSize == 0)
            {
                Debug.LogWarning("Empty data");
                return;
            }
            // activate coroutine
            isLoading = true;
            loadBeginTime = Time.realtimeSinceStartup;
            // Shared lookup tables and the collider queue are reset before any stream data is
            // read, so entries from a previous load cannot leak into this one.
            oldUidToNewGO.Clear();
            materialsCRC.Clear();
            postLoadingColliders.Clear();
            loadedScenePart = scenePart;
            // events
            LoadingStarted?.Invoke();

            // Reading the version advances deserializingOffset past it, so every reader below
            // starts right after the version field.
            float version = DeserializeVersion(src);
            // Legacy readers index a single byte array with int offsets, so all batches are first
            // joined into one array of deserializingSize bytes.
            if (version < 8.0) // deserialize from one memory buffer
            {
                byte[] buffer = new byte[deserializingSize];
                int offset = 0;
                for(int i = 0; i < src.Count; ++i)
                {
                    Array.Copy(src[i], 0, buffer, offset, src[i].Length);
                    offset += src[i].Length;
                }

                // Versions are matched with exact float equality, which works because the version
                // was written and read back as the same float; a file with any other version below
                // 8 is reported as unknown and the load is stopped.
                if (version == 4.0f)
                {
                    // Versions 4 to 6.1 each have their own reader, while 7.0 to 7.3 share
                    // DeserializeV7 with the digit after the point passed as subversion.
                    DeserializeV4(buffer, scenePart);
                } 
                else if(version == 5.0f)
                {
                    DeserializeV5(buffer, scenePart);
                }
                else if (version == 6.0f)
                {
                    DeserializeV6(buffer, scenePart);
                }
                else if (version == 6.1f)
                {
                    DeserializeV61(buffer, scenePart);
                }
                else if (version == 7.0f)
                {
                    DeserializeV7(buffer, scenePart, 0);
                }
                else if (version == 7.1f)
                {
                    DeserializeV7(buffer, scenePart, 1);
                }
                else if (version == 7.2f)
                {
                    DeserializeV7(buffer, scenePart, 2);
                }
                else if (version == 7.3f)
                {
                    DeserializeV7(buffer, scenePart, 3);
                }
                else
                {
                    Debug.Log("Scene serializer: unknown version");
                    StopLoadScene(false);
                }
            }
            else if(version == 8.0f) // deserialize from multiple memory buffers
            {
                // Version 8 reads straight from the batch list through its own serializers, so no
                // joined copy is made.
                DeserializeV8(src, scenePart);
            }
            else
            {
                Debug.Log("Scene serializer: unknown version");
                StopLoadScene(false);
            }
        }

        // stop current loading/saving/post-load process
        protected void StopLoadScene(bool success = true)
        {
            // Does nothing unless a load is running. The legacy readers call it with the default
            // success = true at the end of the stream; success starts the post-load stage, and
            // failure raises only PostLoadingEnded.
            if (!isLoading) return;
            if (coroutine != null) StopCoroutine(coroutine);

            isLoading = false;
            loadTiming = Time.realtimeSinceStartup - loadBeginTime;
            LoadingEnded?.Invoke(success);
            if (success)
            {
                PostLoadScene();
            }
            else
            {
                PostLoadingEnded?.Invoke();
            }
        }

        /// <summary>
        /// Runs after a successful load. It releases unreferenced assets, re-enables asb parts and
        /// waits, restores interactions, and then starts the collider coroutine, which ends the
        /// stage by calling StopPostLoadScene.
        /// </summary>
        protected async void PostLoadScene()
        {
            isPostLoading = true;
            postLoadBeginTime = Time.realtimeSinceStartup;
            PostLoadingStarted?.Invoke();


            // Resources.UnloadUnusedAssets returns an operation that is not awaited here, so the
            // unloading continues while the next steps run.
            Resources.UnloadUnusedAssets();

            await ReenableAsbPartsAsync();

            if (postLoadingCollidersMode == PostLoadingCollidersCreationMode.MAIN_THREAD ||
                postLoadingCollidersMode == PostLoadingCollidersCreationMode.JOBIFIED_BAKING)
            {
                // The collider coroutine is stored in the shared coroutine field so
                // StopCurrentOperation can stop it during post-loading.
                coroutine = CreateUnityColliders(postLoadingCollidersMode == PostLoadingCollidersCreationMode.JOBIFIED_BAKING);
                StartCoroutine(coroutine);
            }
            else
            {
                StopPostLoadScene();
            }
        }

        /// <summary>
        /// Does nothing unless post-loading is active, so an early stop and the coroutine's own end
        /// raise PostLoadingEnded only once.
        /// </summary>
        protected void StopPostLoadScene()
        {
            if (!isPostLoading) return;

            if (coroutine != null) StopCoroutine(coroutine);

            isPostLoading = false;
            postLoadTiming = Time.realtimeSinceStartup - postLoadBeginTime;
            PostLoadingEnded?.Invoke();
        }

        /// <summary>
        /// Includes the web fetch flag, so CheckSceneSerializerAsync reports BUSY while a web check
        /// started by another call is pending.
        /// </summary>
        public bool IsOperating
        {
            get
            {
                return isSaving || isLoading || isPostLoading || IsFetchingFilesFromWeb;
            }
        }
        /// <summary>
        /// Stops at most one stage, with save first, then load, then post-load. Stopping a load
        /// this way passes false, so post-loading does not start; a pending web fetch is not
        /// stopped.
        /// </summary>
        public void StopCurrentOperation()
        {
            if (isSaving)
            {
                StopSaveScene(false);
            }
            else if (isLoading)
            {
                StopLoadScene(false);
            }
            else if (isPostLoading)
            {
                StopPostLoadScene();
            }
        }

        // Estimate scene size
        // NOTE: This function correctly computes size of primitive types.
        // Should there be errors, it's normally from multiple implementation of the static Size() function.
        // If needed, a .... Unit Test may help clarifying the problem
        private KeyValuePair<long, long> Size()
        {
            // Adds the fixed parts (version, header and hierarchy) to the component serializer's
            // two figures, giving the exact byte count as Key and the buffer estimate as Value.
            long result = 0;
            // serializing beginning: 4 bytes
            result += SizeVersion(SceneSerializer.Version);
            // serializing header
            result += SerializerV8.XbfHeaderSerializer.Size(header);
            // then size all objects: Scene object + XdeScene + Components
            result += SerializerV8.HierarchySerializer.Size(scenePart);

            // This also prepares the component serializer for the following Serialize call, which
            // uses it without initializing it again.
            serializer.InitForSave(scenePart, Serializers);
            var sizeInfos = serializer.Size();
            return new KeyValuePair<long, long>(result + sizeInfos.Key, result + sizeInfos.Value);
        }
        // Save scene version
        private int SizeVersion(float version)
        {
            // Byte length of the float version field as the shared float serializer encodes it.
            return xde_types.xde_float.size(ref version);
        }

        /// <summary>
        /// Writes the version at index 0 of batchBuffer and flushes it at once. Later parts also
        /// start at index 0, so each part must be written out before the next one is produced.
        /// </summary>
        private void SerializeVersion(float version, bool serializeInFile)
        {
            // Serialize scene version
            int bytesUsed = xde_types.xde_float.serialize(batchBuffer, version, 0);
            if (serializeInFile)
            {
                serializingFile.Write(batchBuffer, 0, bytesUsed);
            }
            else
            {
                byte[] batch = new byte[bytesUsed];
                Array.Copy(batchBuffer, 0, batch, 0, bytesUsed);
                serializingData.Add(batch);
            }
            serializingOffset += bytesUsed;
        }
        /// <summary>
        /// batchId starts at -1, so the first call always copies up to three batches from the one
        /// holding deserializingOffset into batchBuffer. The float is read at the batch-relative
        /// offset, and the offset is advanced by the bytes consumed.
        /// </summary>
        private float DeserializeVersion(List<byte[]> src)
        {
            int batchId = -1;
            long batchOffset = 0;
            ComputeBatchBuffer(src, deserializingOffset, ref batchId, ref batchOffset, ref batchBuffer, 3, 0);
            float version = 0.0f;
            deserializingOffset += (xde_types.xde_float.deserialize(batchBuffer, ref version, (int)batchOffset));
            return version;
        }

        /// <summary>
        /// Same write-then-flush pattern as the version, applied to the header with its mode and
        /// metadata.
        /// </summary>
        private void SerializeHeader(bool serializeInFile)
        {
            // Serialize scene header
            int bytesUsed = SerializerV8.XbfHeaderSerializer.Serialize(batchBuffer, header, 0);
            if (serializeInFile)
            {
                serializingFile.Write(batchBuffer, 0, bytesUsed);
            }
            else
            {
                byte[] batch = new byte[bytesUsed];
                Array.Copy(batchBuffer, 0, batch, 0, bytesUsed);
                serializingData.Add(batch);
            }
            serializingOffset += bytesUsed;
        }

        /// <summary>
        /// Writes the hierarchy of the given root at index 0 of batchBuffer and flushes it before
        /// components are serialized.
        /// </summary>
        private void SerializeHierarchy(GameObject value, bool serializeInFile)
        {
            // Serialize scene hierarchy
            int bytesUsed = SerializerV8.HierarchySerializer.Serialize(batchBuffer, value, 0);
            if (serializeInFile)
            {
                serializingFile.Write(batchBuffer, 0, bytesUsed);
            }
            else
            {
                byte[] batch = new byte[bytesUsed];
                Array.Copy(batchBuffer, 0, batch, 0, bytesUsed);
                serializingData.Add(batch);
            }
            serializingOffset += bytesUsed;
        }
        /// <summary>
        /// Each stage is wrapped so an exception logs its stage, ends the save through
        /// StopSaveScene(false) and stops the coroutine; a frame is yielded between stages so the
        /// editor or game stays responsive.
        /// </summary>
        private IEnumerator Serialize(GameObject value, bool serializeInFile)
        {

            // serializing beginning
            try
            {
                SerializeVersion(SceneSerializer.Version, serializeInFile);
                SerializeHeader(serializeInFile);
            }
            catch (Exception e)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Something went wrong in the serialization process: version or header.").Append("\n");
                sb.Append(e.Message);
                Debug.LogError(sb.ToString());
                StopSaveScene(false);
                yield break;
            }
            yield return null;
            // serialize hierarchy
            // then size all objects: Scene object + XdeScene + Components
            try
            {
                SerializeHierarchy(value, serializeInFile);
            }
            catch (Exception e)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Something went wrong in the serialization process: hierarchy.").Append("\n");
                sb.Append(e.Message);
                Debug.LogError(sb.ToString());
                StopSaveScene(false);
                yield break;
            }
            yield return null;
            // serialize components in background
            IEnumerator componentsCoroutine;
            try
            {
                // Creating the component coroutine only builds the enumerator. The actual work
                // happens on each MoveNext below, which fills batchBuffer from index 0 with the
                // next batch.
                componentsCoroutine = serializer.SerializeAsync();
            }
            catch (Exception e)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Something went wrong in the serialization process: components startup.").Append("\n");
                sb.Append(e.Message);
                Debug.LogError(sb.ToString());
                StopSaveScene(false);
                yield break;
            }
            // serialize components in foreground, step by step in order to display progress bar
            long startSerializingOffset = serializingOffset;
            int batchSize = serializer.SerializingBatchSize;
            bool next = true;
            int coroutineStepId = 0;
            try
            {
                next = componentsCoroutine.MoveNext();
            }
            catch (Exception e)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Something went wrong in the serialization process: components coroutine step id ").Append(coroutineStepId).Append(".\n");
                sb.Append(e.Message);
                Debug.LogError(sb.ToString());
                StopSaveScene(false);
                yield break;
            }
            finally
            {
                // The catch runs before the finally, so the logged step id is the failing step,
                // counting from 0.
                coroutineStepId++;
            }
            // Each batch is flushed right after MoveNext produces it and before the next MoveNext,
            // because the next step overwrites batchBuffer from index 0 and an unflushed batch
            // would be lost.
            while (next)
            {
                batchSize = serializer.SerializingBatchSize;
                try
                {
                    if (serializeInFile)
                    {
                        serializingFile.Write(batchBuffer, 0, batchSize);
                    }
                    else
                    {
                        byte[] batch = new byte[batchSize];
                        Array.Copy(batchBuffer, 0, batch, 0, batchSize);
                        serializingData.Add(batch);
                    }
                }
                catch (Exception e)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("Something went wrong in the serialization process: components writing.").Append("\n");
                    sb.Append(e.Message);
                    Debug.LogError(sb.ToString());
                    StopSaveScene(false);
                    yield break;
                }
                {
                    serializingOffset = startSerializingOffset + serializer.SerializingOffset;
                    yield return null;
                }
                try
                {
                    next = componentsCoroutine.MoveNext();
                }
                catch (Exception e)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("Something went wrong in the serialization process: components coroutine step id ").Append(coroutineStepId).Append(".\n");
                    sb.Append(e.Message);
                    Debug.LogError(sb.ToString());
                    StopSaveScene(false);
                    yield break;
                }
                finally
                {
                    coroutineStepId++;
                }
            }
            // write remaining batch
            batchSize = serializer.SerializingBatchSize;
            try
            {
                if (serializeInFile)
                {
                    serializingFile.Write(batchBuffer, 0, batchSize);
                }
                else
                {
                    byte[] batch = new byte[batchSize];
                    Array.Copy(batchBuffer, 0, batch, 0, batchSize);
                    serializingData.Add(batch);
                }
            }
            catch (Exception e)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Something went wrong in the serialization process: components writing.").Append("\n");
                sb.Append(e.Message);
                Debug.LogError(sb.ToString());
                StopSaveScene(false);
                yield break;
            }
            serializingOffset = startSerializingOffset + serializer.SerializingOffset;
            yield return null;

            // we're done
            StopSaveScene(true);
        }

        /// <summary>
        /// GetComponentsInChildren without arguments skips inactive GameObjects, so asb parts under
        /// inactive objects are not re-enabled here; each part gets its joint type and parent set
        /// before it is enabled.
        /// </summary>
        private async Task ReenableAsbPartsAsync()
        {
            // reenable asb parts
            XdeAsbPart[] parts = loadedScenePart.GetComponentsInChildren<XdeAsbPart>();
            for (int i = 0; i < parts.Length; ++i)
            {
                parts[i].SetJointTypeAndParent();
                parts[i].enabled = true;
            }
            // some frames to stabilize asb assemblies
            DateTime start = DateTime.Now;
            // Yields for at least one second of wall-clock time before interactions are restored,
            // regardless of frame rate.
            while ((DateTime.Now - start).TotalSeconds < 1.0)
            {
                await Task.Yield();
            }
            await ScenarioManager.RestoreInitialInteractionsAsync(loadedScenePart);
        }
        
        /// <summary>
        /// Pre-bakes the meshes of queued requests when asked, then adds or reuses each requested
        /// component and applies its flags, yielding periodically and ending the post-load stage
        /// when done.
        /// </summary>
        private IEnumerator CreateUnityColliders(bool jobifiedBaking)
        {
            if (jobifiedBaking)
            {
                {
                    int batchCount = 10;

                    // count number of correct meshes
                    int meshCount = 0;
                    // The mesh filter is counted first and collected in a second pass with the
                    // same test, so the NativeArray has exactly the needed length; the two tests
                    // must stay identical or the indexer goes past the end.
                    for (int i = 0; i < postLoadingColliders.Count; i++)
                    {
                        PairGOCollider kvp = postLoadingColliders[i];
                        if (kvp != null && kvp.go != null &&
                            kvp.go.GetComponent<MeshFilter>() != null &&
                            kvp.go.GetComponent<MeshFilter>().sharedMesh != null)
                        {
                            Mesh mesh = kvp.go.GetComponent<MeshFilter>().sharedMesh;
                            if (mesh.subMeshCount > 0)
                            {
                                if (mesh.GetTopology(0) == MeshTopology.Triangles ||
                                    mesh.GetTopology(0) == MeshTopology.Quads)
                                {
                                    meshCount++;
                                }
                            }
                        }
                    }
                    NativeArray<int> meshIndexes = new NativeArray<int>(meshCount, Allocator.TempJob, NativeArrayOptions.ClearMemory);
                    int meshIdx = 0;
                    for (int i = 0; i < postLoadingColliders.Count; i++)
                    {
                        PairGOCollider kvp = postLoadingColliders[i];
                        if (kvp != null && kvp.go != null &&
                            kvp.go.GetComponent<MeshFilter>() != null &&
                            kvp.go.GetComponent<MeshFilter>().sharedMesh != null)
                        {
                            Mesh mesh = kvp.go.GetComponent<MeshFilter>().sharedMesh;
                            if (mesh.subMeshCount > 0)
                            {
                                if (mesh.GetTopology(0) == MeshTopology.Triangles ||
                                    mesh.GetTopology(0) == MeshTopology.Quads)
                                {
                                    // Meshes are passed to the job by instance id because a job
                                    // struct can hold only unmanaged data, not Mesh references.
                                    meshIndexes[meshIdx++] = kvp.go.GetComponent<MeshFilter>().sharedMesh.GetInstanceID();
                                }
                            }
                        }
                    }

                    MeshBakeJob job = new MeshBakeJob(meshIndexes);
                    int arrayLength = meshIndexes.Length;
                    int innerloopBatchCount = batchCount;
                    JobHandle handle = job.Schedule(arrayLength, innerloopBatchCount);
                    // Complete blocks the main thread until every bake has run, and only then can
                    // the TempJob array be disposed.
                    handle.Complete();
                    meshIndexes.Dispose();
                }
            }

            int colliderYieldStep = 100;
            int colliderFormerNum = 0;
            for (int i = 0; i < postLoadingColliders.Count; i++)
            {
                PairGOCollider kvp = postLoadingColliders[i];
                if (kvp != null && kvp.go != null)
                {
                    // An existing component of the requested type is reused, so a collider already
                    // restored by loading is configured rather than duplicated.
                    Component c = kvp.go.GetComponent(kvp.type);
                    if (c == null)
                    {
                        c = kvp.go.AddComponent(kvp.type);
                    }
                    // convex is set before isTrigger because Unity accepts isTrigger only on
                    // convex MeshColliders.
                    if ((c as MeshCollider) != null)
                    {
                        (c as MeshCollider).convex = kvp.isTrigger;
                    }
                    if ((c as Collider) != null)
                    {
                        (c as Collider).enabled = kvp.enabled;
                        (c as Collider).isTrigger = kvp.isTrigger;
                    }
                    if ((c as BoxCollider) != null)
                    {
                        (c as BoxCollider).center = kvp.center;
                        (c as BoxCollider).size = kvp.size;
                    }
                }
                // Progress is measured against the full queue, including entries skipped for a
                // null request or GameObject.
                postLoadingProgress = (float)i / (float)postLoadingColliders.Count;

                // Yields when i exceeds the last yield index by more than 100. Starting from 0
                // that happens at i = 101, then at 202, and so on.
                if (i > colliderFormerNum + colliderYieldStep)
                {
                    colliderFormerNum = i;
                    yield return null;
                }
            }

            StopPostLoadScene();
        }
        
        // creation of scene colliders
        public static void CreateUnityColliders(GameObject root, bool jobifiedBaking = true)
        {
            // Gives a mesh collider to every MeshFilter under root that lacks one, optionally
            // baking the meshes first in a parallel job with the same two-pass count-then-fill
            // array as the coroutine.
            MeshFilter[] meshFilters = root.GetComponentsInChildren<MeshFilter>();
            if (jobifiedBaking)
            {
                {
                    int batchCount = 10;

                    // count number of correct meshes
                    int meshCount = 0;
                    for (int i = 0; i < meshFilters.Length; i++)
                    {
                        if (meshFilters[i] != null && meshFilters[i].sharedMesh != null &&
                            meshFilters[i].sharedMesh.subMeshCount > 0)
                        {
                            if (meshFilters[i].sharedMesh.GetTopology(0) == MeshTopology.Triangles ||
                            meshFilters[i].sharedMesh.GetTopology(0) == MeshTopology.Quads)
                            {
                                meshCount++;
                            }
                        }
                    }
                    NativeArray<int> meshIndexes = new NativeArray<int>(meshCount, Allocator.TempJob, NativeArrayOptions.ClearMemory);
                    int meshIdx = 0;
                    for (int i = 0; i < meshFilters.Length; i++)
                    {
                        if (meshFilters[i] != null && meshFilters[i].sharedMesh != null &&
                            meshFilters[i].sharedMesh.subMeshCount > 0)
                        {
                            if (meshFilters[i].sharedMesh.GetTopology(0) == MeshTopology.Triangles ||
                            meshFilters[i].sharedMesh.GetTopology(0) == MeshTopology.Quads)
                            {
                                meshIndexes[meshIdx++] = meshFilters[i].sharedMesh.GetInstanceID();
                            }
                        }
                    }

                    MeshBakeJob job = new MeshBakeJob(meshIndexes);
                    int arrayLength = meshIndexes.Length;
                    int innerloopBatchCount = batchCount;
                    JobHandle handle = job.Schedule(arrayLength, innerloopBatchCount);
                    handle.Complete();
                    meshIndexes.Dispose();
                }
            }
            int num = 0;
            foreach (MeshFilter mf in meshFilters)
            {
                if (mf.gameObject.GetComponent<MeshCollider>() == null)
                {
                    MeshRenderer mr = mf.gameObject.GetComponent<MeshRenderer>();
                    // Filters that carry an XdeMeshCollider but have no enabled MeshRenderer are
                    // skipped entirely.
                    bool disableDisplay = mf.GetComponent<XdeMeshCollider>() != null && (mr == null || !mr.enabled);
                    if (!disableDisplay)
                    {
                        if (mf.sharedMesh != null && mf.sharedMesh.subMeshCount > 0)
                        {
                            if (mf.sharedMesh.GetTopology(0) == MeshTopology.Triangles ||
                                mf.sharedMesh.GetTopology(0) == MeshTopology.Quads)
                            {
                                mf.gameObject.AddComponent<MeshCollider>();
                            }
                        }
                        // num counts every filter that passes the display check, whether or not
                        // the topology test above added a collider.
                        ++num;
                    }
                }
            }
            Debug.Log("Num MeshCollider created " + num);
        }

        /// <summary>
        /// Parallel job baking one mesh per index; Physics.BakeMesh works from an instance id, and
        /// false requests non-convex baked data.
        /// </summary>
        private struct MeshBakeJob : IJobParallelFor
        {
            NativeArray<int> meshIds;

            public MeshBakeJob(NativeArray<int> meshIds)
            {
                this.meshIds = meshIds;
            }
            public void Execute(int index)
            {
                Physics.BakeMesh(meshIds[index], false);
            }
        }




        // deserializers of the legacy version, to read legacy scenes
        private Dictionary<int, SerializerV8.LegacyComponentSerializer> SerializersV4
        {
            get
            {
                // Int-keyed legacy map built only from LegacyPluginSerializer plugins; the first
                // plugin in list order wins for a key, and unlike Serializers there is no re-sort
                // and no PART filtering.
                Dictionary<int, SerializerV8.LegacyComponentSerializer> _serializers = new Dictionary<int, SerializerV8.LegacyComponentSerializer>();
                // lazyfetch plugins if not done before
                if (pluginSerializers.Count == 0)
                {
                    RefreshPlugins();
                }
                // fill with plugins
                for (int i = 0; i < pluginSerializers.Count; ++i)
                {
                    LegacyPluginSerializer plugin = pluginSerializers[i] as LegacyPluginSerializer;
                    if (plugin != null)
                    {
                        foreach (var iter in plugin.SerializersV4)
                        {
                            if (!_serializers.ContainsKey(iter.Key))
                            {
                                _serializers.Add(iter.Key, iter.Value);
                            }
                        }
                    }
                }
                return _serializers;
            }
        }

        /// <summary>
        /// The legacy object serializer reads its component map from a static field, so that field
        /// is set before the coroutine starts. Forcing PART means a SCENE-mode serializer places
        /// the loaded root under a new child of go.
        /// </summary>
        private void DeserializeV4(byte[] src, GameObject go)
        {
            // deserialize serializers
            SerializerV4.GameObjectSerializer.serializers = SerializersV4;

            // scene mode is always serialization mode
            header.serializationMode = SerializationMode.PART;

            // coroutine invocation, dividing by 1M to permit 8M goes on a 32bits int
            coroutine = DeserializeV4Rec(src, go, 0, 0, 1000000);
            StartCoroutine(coroutine);
        }

        /// <summary>
        /// Reads one object record and its child count, recurses depth-first into newly created
        /// children, and at the root reads configuration records until the stream end. Each child
        /// gets its parent's index plus the child count, so only the root call has index 0 and
        /// creates the wrapper, keeps its placement and reads the tail.
        /// </summary>
        private IEnumerator DeserializeV4Rec(byte[] src, GameObject go, int deserializingHierarchyIndex = 0, int deserializingYieldProgress = 0, int deserializingYieldStep = 1000000)
        {
            GameObject deserializationTarget = go;
            if (deserializingHierarchyIndex == 0 && SerializerMode == SerializationMode.SCENE &&
                header.serializationMode == SerializationMode.PART)
            {
                deserializationTarget = new GameObject();
                deserializationTarget.transform.parent = go.transform;
                loadedScenePart = deserializationTarget;
            }

            // serialize gameobject
            if (deserializingHierarchyIndex == 0 && SerializerMode == SerializationMode.PART)
            {
                // A PART-mode serializer keeps the root at its current world placement by
                // recording it before the record is read and restoring it afterwards.
                Displacement dis = Displacement.FromTransformWorld(deserializationTarget.transform);
                deserializingOffset += SerializerV4.GameObjectSerializer.Deserialize(src, deserializationTarget, (int)deserializingOffset, deserializingHierarchyIndex != 0);
                dis.ToTransformWorld(deserializationTarget.transform);
            }
            else
            {
                deserializingOffset += SerializerV4.GameObjectSerializer.Deserialize(src, deserializationTarget, (int)deserializingOffset, deserializingHierarchyIndex != 0);
            }

            yield return null;

            // serialize children
            int nchildren = 0;
            deserializingOffset += xde_types.xde_int.deserialize(src, ref nchildren, (int)deserializingOffset);

            deserializingHierarchyIndex += nchildren;
            for (int ichild = 0; ichild < nchildren; ++ichild)
            {
                GameObject cgo = new GameObject();
                cgo.transform.parent = deserializationTarget.transform;

                IEnumerator sgoCoroutine = DeserializeV4Rec(src, cgo, deserializingHierarchyIndex, deserializingYieldProgress, deserializingYieldStep);
                // Child coroutines are driven by hand, so their yields only resume this loop. A
                // frame is yielded to Unity only once the offset passes another multiple of the
                // yield step. The counter is a per-level copy: with a step of 1,000,000 the first
                // check yields at any offset above 0, and the next only after 1,000,000.
                while (sgoCoroutine.MoveNext())
                {
                    if (deserializingYieldProgress * deserializingYieldStep < deserializingOffset)
                    {
                        deserializingYieldProgress++;
                        yield return null;
                    }
                }
            }
            deserializingHierarchyIndex -= nchildren;

            // if this is the end of the recursive call,
            // do deserialize components at the end of the stream
            if (deserializingHierarchyIndex == 0)
            {
                // Configuration records are read until the offset equals the total size exactly;
                // the load then ends with success and post-loading starts.
                while (deserializingOffset != deserializingSize)
                {
                    deserializingOffset += SerializerV4.GameObjectSerializer.DeserializeConfiguration(src, (int)deserializingOffset);
                    if (deserializingYieldProgress * deserializingYieldStep < deserializingOffset)
                    {
                        deserializingYieldProgress++;
                        yield return null;
                    }
                }
                StopLoadScene();
            }
        }

        // deserializers of the legacy version, to read legacy scenes
        private Dictionary<int, SerializerV8.LegacyComponentSerializer> SerializersV5
        {
            // Same merge as SerializersV4, taking each legacy plugin's SerializersV5 map.
            get
            {
                Dictionary<int, SerializerV8.LegacyComponentSerializer> _serializers = new Dictionary<int, SerializerV8.LegacyComponentSerializer>();
                // lazyfetch plugins if not done before
                if (pluginSerializers.Count == 0)
                {
                    RefreshPlugins();
                }
                // fill with plugins
                for (int i = 0; i < pluginSerializers.Count; ++i)
                {
                    LegacyPluginSerializer plugin = pluginSerializers[i] as LegacyPluginSerializer;
                    if (plugin != null)
                    {
                        foreach (var iter in plugin.SerializersV5)
                        {
                            if (!_serializers.ContainsKey(iter.Key))
                            {
                                _serializers.Add(iter.Key, iter.Value);
                            }
                        }
                    }
                }
                return _serializers;
            }
        }

        /// <summary>
        /// Same setup as DeserializeV4, using the version 5 object serializer and map.
        /// </summary>
        private void DeserializeV5(byte[] src, GameObject go)
        {
            // deserialize serializers
            SerializerV5.GameObjectSerializer.serializers = SerializersV5;

            // scene mode is always serialization mode
            header.serializationMode = SerializationMode.PART;

            // coroutine invocation, dividing by 1M to permit 8M goes on a 32bits int
            coroutine = DeserializeV5Rec(src, go, 0, 0, 1000000);
            StartCoroutine(coroutine);
        }

        /// <summary>
        /// Same traversal as DeserializeV4Rec, reading records with the version 5 object
        /// serializer.
        /// </summary>
        private IEnumerator DeserializeV5Rec(byte[] src, GameObject go, int deserializingHierarchyIndex = 0, int deserializingYieldProgress = 0, int deserializingYieldStep = 1000000)
        {
            GameObject deserializationTarget = go;
            if (deserializingHierarchyIndex == 0 && SerializerMode == SerializationMode.SCENE &&
                header.serializationMode == SerializationMode.PART)
            {
                deserializationTarget = new GameObject();
                deserializationTarget.transform.parent = go.transform;
                loadedScenePart = deserializationTarget;
            }

            // serialize gameobject
            if (deserializingHierarchyIndex == 0 && SerializerMode == SerializationMode.PART)
            {
                Displacement dis = Displacement.FromTransformWorld(deserializationTarget.transform);
                deserializingOffset += SerializerV5.GameObjectSerializer.Deserialize(src, deserializationTarget, (int)deserializingOffset, deserializingHierarchyIndex != 0);
                dis.ToTransformWorld(deserializationTarget.transform);
            }
            else
            {
                deserializingOffset += SerializerV5.GameObjectSerializer.Deserialize(src, deserializationTarget, (int)deserializingOffset, deserializingHierarchyIndex != 0);
            }

            yield return null;

            // serialize children
            int nchildren = 0;
            deserializingOffset += xde_types.xde_int.deserialize(src, ref nchildren, (int)deserializingOffset);

            deserializingHierarchyIndex += nchildren;
            for (int ichild = 0; ichild < nchildren; ++ichild)
            {
                GameObject cgo = new GameObject();
                cgo.transform.parent = deserializationTarget.transform;

                IEnumerator sgoCoroutine = DeserializeV5Rec(src, cgo, deserializingHierarchyIndex, deserializingYieldProgress, deserializingYieldStep);
                while (sgoCoroutine.MoveNext())
                {
                    if (deserializingYieldProgress * deserializingYieldStep < deserializingOffset)
                    {
                        deserializingYieldProgress++;
                        yield return null;
                    }
                }
            }
            deserializingHierarchyIndex -= nchildren;

            // if this is the end of the recursive call,
            // do deserialize components at the end of the stream
            if (deserializingHierarchyIndex == 0)
            {
                while (deserializingOffset != deserializingSize)
                {
                    deserializingOffset += SerializerV5.GameObjectSerializer.DeserializeConfiguration(src, (int)deserializingOffset);
                    if (deserializingYieldProgress * deserializingYieldStep < deserializingOffset)
                    {
                        deserializingYieldProgress++;
                        yield return null;
                    }
                }
                StopLoadScene();
            }
        }

        // deserializers of the legacy version, to read legacy scenes
        private Dictionary<int, SerializerV8.LegacyComponentSerializer> SerializersV6
        {
            // Same merge as SerializersV4, taking each legacy plugin's SerializersV6 map; versions
            // 6 and 6.1 share it.
            get
            {
                Dictionary<int, SerializerV8.LegacyComponentSerializer> _serializers = new Dictionary<int, SerializerV8.LegacyComponentSerializer>();
                // lazyfetch plugins if not done before
                if (pluginSerializers.Count == 0)
                {
                    RefreshPlugins();
                }
                // fill with plugins
                for (int i = 0; i < pluginSerializers.Count; ++i)
                {
                    LegacyPluginSerializer plugin = pluginSerializers[i] as LegacyPluginSerializer;
                    if (plugin != null)
                    {
                        foreach (var iter in plugin.SerializersV6)
                        {
                            if (!_serializers.ContainsKey(iter.Key))
                            {
                                _serializers.Add(iter.Key, iter.Value);
                            }
                        }
                    }
                }
                return _serializers;
            }
        }


        /// <summary>
        /// Rotates the components left: (x, y, z, w) becomes (y, z, w, x). For example (1, 2, 3, 4)
        /// becomes (2, 3, 4, 1).
        /// </summary>
        static public void SwapQuaternion(ref UnityEngine.Quaternion q)
        {
            float tmp = q.x;
            q.x = q.y;
            q.y = q.z;
            q.z = q.w;
            q.w = tmp;
        }

        /// <summary>
        /// Exchanges position with the rotation's x, y and z while the rotation's w is unchanged.
        /// For example position (1, 2, 3) and rotation (4, 5, 6, 7) become position (4, 5, 6) and
        /// rotation (1, 2, 3, 7).
        /// </summary>
        static public void SwapDisplacement(ref cysario.unity.math.Displacement d)
        {
            UnityEngine.Vector3 tmp = d.position;
            d.position.x = d.rotation.x;
            d.position.y = d.rotation.y;
            d.position.z = d.rotation.z;
            d.rotation.x = tmp.x;
            d.rotation.y = tmp.y;
            d.rotation.z = tmp.z;
        }

        /// <summary>
        /// Version 6 setup; the reader differs from 6.1 only in the configuration reader used for
        /// the stream tail.
        /// </summary>
        private void DeserializeV6(byte[] src, GameObject go)
        {
            // deserialize serializers
            SerializerV6.GameObjectSerializer.serializers = SerializersV6;

            // scene mode is always serialization mode
            header.serializationMode = SerializationMode.PART;

            // coroutine invocation, dividing by 1M to permit 8M goes on a 32bits int
            coroutine = DeserializeV6Rec(src, go, 0, 0, 1000000);
            StartCoroutine(coroutine);
        }

        private IEnumerator DeserializeV6Rec(byte[] src, GameObject go, int deserializingHierarchyIndex = 0, int deserializingYieldProgress = 0, int deserializingYieldStep = 1000000)
        {
            GameObject deserializationTarget = go;
            if (deserializingHierarchyIndex == 0 && SerializerMode == SerializationMode.SCENE &&
                header.serializationMode == SerializationMode.PART)
            {
                deserializationTarget = new GameObject();
                deserializationTarget.transform.parent = go.transform;
                loadedScenePart = deserializationTarget;
            }

            // serialize gameobject
            if (deserializingHierarchyIndex == 0 && SerializerMode == SerializationMode.PART)
            {
                Displacement dis = Displacement.FromTransformWorld(deserializationTarget.transform);
                deserializingOffset += SerializerV6.GameObjectSerializer.Deserialize(src, deserializationTarget, (int)deserializingOffset, deserializingHierarchyIndex != 0);
                dis.ToTransformWorld(deserializationTarget.transform);
            }
            else
            {
                deserializingOffset += SerializerV6.GameObjectSerializer.Deserialize(src, deserializationTarget, (int)deserializingOffset, deserializingHierarchyIndex != 0);
            }

            yield return null;

            // serialize children
            int nchildren = 0;
            deserializingOffset += xde_types.xde_int.deserialize(src, ref nchildren, (int)deserializingOffset);

            deserializingHierarchyIndex += nchildren;
            for (int ichild = 0; ichild < nchildren; ++ichild)
            {
                GameObject cgo = new GameObject();
                cgo.transform.parent = deserializationTarget.transform;

                IEnumerator sgoCoroutine = DeserializeV6Rec(src, cgo, deserializingHierarchyIndex, deserializingYieldProgress, deserializingYieldStep);
                while (sgoCoroutine.MoveNext())
                {
                    if (deserializingYieldProgress * deserializingYieldStep < deserializingOffset)
                    {
                        deserializingYieldProgress++;
                        yield return null;
                    }
                }
            }
            deserializingHierarchyIndex -= nchildren;

            // if this is the end of the recursive call,
            // do deserialize components at the end of the stream
            if (deserializingHierarchyIndex == 0)
            {
                while (deserializingOffset != deserializingSize)
                {
                    // Version 6 tails are read with DeserializeConfigurationV0.
                    deserializingOffset += SerializerV6.GameObjectSerializer.DeserializeConfigurationV0(src, (int)deserializingOffset);
                    if (deserializingYieldProgress * deserializingYieldStep < deserializingOffset)
                    {
                        deserializingYieldProgress++;
                        yield return null;
                    }
                }
                StopLoadScene();
            }
        }
        /// <summary>
        /// Version 6.1 uses the same serializer class and map as version 6.
        /// </summary>
        private void DeserializeV61(byte[] src, GameObject go)
        {
            // deserialize serializers
            SerializerV6.GameObjectSerializer.serializers = SerializersV6;

            // scene mode is always serialization mode
            header.serializationMode = SerializationMode.PART;

            // coroutine invocation, dividing by 1M to permit 8M goes on a 32bits int
            coroutine = DeserializeV61Rec(src, go, 0, 0, 1000000);
            StartCoroutine(coroutine);
        }

        private IEnumerator DeserializeV61Rec(byte[] src, GameObject go, int deserializingHierarchyIndex = 0, int deserializingYieldProgress = 0, int deserializingYieldStep = 1000000)
        {
            GameObject deserializationTarget = go;
            if (deserializingHierarchyIndex == 0 && SerializerMode == SerializationMode.SCENE &&
                header.serializationMode == SerializationMode.PART)
            {
                deserializationTarget = new GameObject();
                deserializationTarget.transform.parent = go.transform;
                loadedScenePart = deserializationTarget;
            }

            // serialize gameobject
            if (deserializingHierarchyIndex == 0 && SerializerMode == SerializationMode.PART)
            {
                Displacement dis = Displacement.FromTransformWorld(deserializationTarget.transform);
                deserializingOffset += SerializerV6.GameObjectSerializer.Deserialize(src, deserializationTarget, (int)deserializingOffset, deserializingHierarchyIndex != 0);
                dis.ToTransformWorld(deserializationTarget.transform);
            }
            else
            {
                deserializingOffset += SerializerV6.GameObjectSerializer.Deserialize(src, deserializationTarget, (int)deserializingOffset, deserializingHierarchyIndex != 0);
            }

            yield return null;

            // serialize children
            int nchildren = 0;
            deserializingOffset += xde_types.xde_int.deserialize(src, ref nchildren, (int)deserializingOffset);

            deserializingHierarchyIndex += nchildren;
            for (int ichild = 0; ichild < nchildren; ++ichild)
            {
                GameObject cgo = new GameObject();
                cgo.transform.parent = deserializationTarget.transform;

                IEnumerator sgoCoroutine = DeserializeV61Rec(src, cgo, deserializingHierarchyIndex, deserializingYieldProgress, deserializingYieldStep);
                while (sgoCoroutine.MoveNext())
                {
                    if (deserializingYieldProgress * deserializingYieldStep < deserializingOffset)
                    {
                        deserializingYieldProgress++;
                        yield return null;
                    }
                }
            }
            deserializingHierarchyIndex -= nchildren;

            // if this is the end of the recursive call,
            // do deserialize components at the end of the stream
            if (deserializingHierarchyIndex == 0)
            {
                while (deserializingOffset != deserializingSize)
                {
                    // Version 6.1 tails are read with DeserializeConfigurationV1, the only
                    // difference from the version 6 reader.
                    deserializingOffset += SerializerV6.GameObjectSerializer.DeserializeConfigurationV1(src, (int)deserializingOffset);
                    if (deserializingYieldProgress * deserializingYieldStep < deserializingOffset)
                    {
                        deserializingYieldProgress++;
                        yield return null;
                    }
                }
                StopLoadScene();
            }
        }

        // deserializers of the legacy version, to read legacy scenes
        private Dictionary<int, SerializerV8.LegacyComponentSerializer> SerializersV7
        {
            // Same merge as SerializersV4, taking each legacy plugin's SerializersV7 map for all
            // 7.x subversions.
            get
            {
                Dictionary<int, SerializerV8.LegacyComponentSerializer> _serializers = new Dictionary<int, SerializerV8.LegacyComponentSerializer>();
                // lazyfetch plugins if not done before
                if (pluginSerializers.Count == 0)
                {
                    RefreshPlugins();
                }
                // fill with plugins
                for (int i = 0; i < pluginSerializers.Count; ++i)
                {
                    LegacyPluginSerializer plugin = pluginSerializers[i] as LegacyPluginSerializer;
                    if (plugin != null)
                    {
                        foreach (var iter in plugin.SerializersV7)
                        {
                            if (!_serializers.ContainsKey(iter.Key))
                            {
                                _serializers.Add(iter.Key, iter.Value);
                            }
                        }
                    }
                }
                return _serializers;
            }
        }

        /// <summary>
        /// Reads an int and casts it to the enum, 0 for SCENE and 1 for PART by declaration order;
        /// the C# cast does not check the range.
        /// </summary>
        private SerializationMode DeserializeModeV7(byte[] src)
        {
            int mode = 0;
            deserializingOffset += xde_types.xde_int.deserialize(src, ref mode, (int)deserializingOffset);
            return (SerializationMode)mode;
        }
        /// <summary>
        /// A bool flag says whether a scene record follows. For PART streams the record is read
        /// with a null target but the offset still advances by what it consumed, so the records
        /// after it stay aligned.
        /// </summary>
        private void DeserializeXdeSceneV7(byte[] src)
        {
            bool b = false;
            deserializingOffset += xde_types.xde_bool.deserialize(src, ref b, (int)deserializingOffset);
            if (b)
            {
                XdeScene xscene = FindObjectOfType<XdeScene>();
                deserializingOffset += SerializerV7.XdeSceneSerializer.Deserialize(src, 
                    header.serializationMode == SerializationMode.PART ? null : xscene, (int)deserializingOffset);
            }
        }

        /// <summary>
        /// After the version, subversion 2+ streams hold the mode word and subversion 3+ streams
        /// then hold the scene flag and record, so both are read in that order before the hierarchy
        /// coroutine starts.
        /// </summary>
        private void DeserializeV7(byte[] src, GameObject go, int subversion)
        {
            // deserialize serializers
            SerializerV7.GameObjectSerializer.serializers = SerializersV7;
            // since subversion 2
            if (subversion >= 2)
            {
                header.serializationMode = DeserializeModeV7(src);
            }
            else
            {
                // scene mode is always serialization mode
                header.serializationMode = SerializationMode.PART;
            }
            // since subversion 3
            if (subversion >= 3)
            {
                DeserializeXdeSceneV7(src);
            }

            // coroutine invocation, dividing by 1M to permit 8M goes on a 32bits int
            coroutine = DeserializeV7Rec(src, go, subversion, 0, 0, 1000000);
            StartCoroutine(coroutine);
        }

        /// <summary>
        /// Same traversal as the other legacy readers, but the subversion is passed down so
        /// configuration records are read in the matching 7.x layout.
        /// </summary>
        private IEnumerator DeserializeV7Rec(byte[] src, GameObject go, int subversion, int deserializingHierarchyIndex = 0, int deserializingYieldProgress = 0, int deserializingYieldStep = 1000000)
        {
            GameObject deserializationTarget = go;
            if (deserializingHierarchyIndex == 0 && SerializerMode == SerializationMode.SCENE &&
                header.serializationMode == SerializationMode.PART)
            {
                deserializationTarget = new GameObject();
                deserializationTarget.transform.parent = go.transform;
                loadedScenePart = deserializationTarget;
            }

            // serialize gameobject
            if (deserializingHierarchyIndex == 0 && SerializerMode == SerializationMode.PART)
            {
                Displacement dis = Displacement.FromTransformWorld(deserializationTarget.transform);
                deserializingOffset += SerializerV7.GameObjectSerializer.Deserialize(src, deserializationTarget, (int)deserializingOffset, deserializingHierarchyIndex != 0);
                dis.ToTransformWorld(deserializationTarget.transform);
            }
            else
            {
                deserializingOffset += SerializerV7.GameObjectSerializer.Deserialize(src, deserializationTarget, (int)deserializingOffset, deserializingHierarchyIndex != 0);
            }

            yield return null;

            // serialize children
            int nchildren = 0;
            deserializingOffset += xde_types.xde_int.deserialize(src, ref nchildren, (int)deserializingOffset);

            deserializingHierarchyIndex += nchildren;
            for (int ichild = 0; ichild < nchildren; ++ichild)
            {
                GameObject cgo = new GameObject();
                cgo.transform.parent = deserializationTarget.transform;

                IEnumerator sgoCoroutine = DeserializeV7Rec(src, cgo, subversion, deserializingHierarchyIndex, deserializingYieldProgress, deserializingYieldStep);
                while (sgoCoroutine.MoveNext())
                {
                    if (deserializingYieldProgress * deserializingYieldStep < deserializingOffset)
                    {
                        deserializingYieldProgress++;
                        yield return null;
                    }
                }
            }
            deserializingHierarchyIndex -= nchildren;

            // if this is the end of the recursive call,
            // do deserialize components at the end of the stream
            if (deserializingHierarchyIndex == 0)
            {
                while (deserializingOffset != deserializingSize)
                {
                    deserializingOffset += SerializerV7.GameObjectSerializer.DeserializeConfiguration(src, (int)deserializingOffset, subversion);
                    if (deserializingYieldProgress * deserializingYieldStep < deserializingOffset)
                    {
                        deserializingYieldProgress++;
                        yield return null;
                    }
                }
                StopLoadScene();
            }
        }

        /// <summary>
        /// Starts the V8 reader as the stored coroutine so StopCurrentOperation can stop it.
        /// </summary>
        private void DeserializeV8(List<byte[]> src, GameObject value)
        {
            coroutine = DeserializeV8Async(src, value);
            StartCoroutine(coroutine);
        }

        /// <summary>
        /// Reads the header across batches, creates a wrapper when a SCENE serializer meets a PART
        /// stream, and rebuilds the hierarchy. It then steps the component reader once per frame
        /// and ends with StopLoadScene(true), which starts post-loading; any stage that throws ends
        /// the load with false.
        /// </summary>
        private IEnumerator DeserializeV8Async(List<byte[]> src, GameObject value)
        {
            // serializing beginning
            try
            {
                deserializingOffset += SerializerV8.XbfHeaderSerializer.Deserialize(src, ref header, deserializingOffset);
            }
            catch (Exception e)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Something went wrong in the deserialization process: header.").Append("\n");
                sb.Append(e.Message);
                Debug.LogError(sb.ToString());
                StopLoadScene(false);
                yield break;
            }
            // The mode just read from the stream decides the target, so a part file loaded into a
            // scene gets its own child root while a scene file is read into value itself.
            SerializationMode deserializedMode = header.serializationMode;
            yield return null;
            // deserialize scene header
            GameObject deserializationTarget = value;
            if (SerializerMode == SerializationMode.SCENE &&
                deserializedMode == SerializationMode.PART)
            {
                deserializationTarget = new GameObject();
                deserializationTarget.transform.parent = value.transform;
                loadedScenePart = deserializationTarget;
            }

            // deserialize scene hierarchy
            // then deserialize all objects: Scene object + XdeScene + Components
            try
            {
                deserializingOffset += SerializerV8.HierarchySerializer.Deserialize(src, deserializationTarget, deserializingOffset);
            }
            catch (Exception e)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Something went wrong in the deserialization process: hierarchy.").Append("\n");
                sb.Append(e.Message);
                Debug.LogError(sb.ToString());
                StopLoadScene(false);
                yield break;
            }
            yield return null;
            // components
            serializer.InitForLoad(scenePart, Serializers);
            IEnumerator componentsCoroutine;
            try
            {
                componentsCoroutine = serializer.DeserializeAsync(src, deserializingOffset);
            }
            catch (Exception e)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Something went wrong in the deserialization process: components startup.").Append("\n");
                sb.Append(e.Message);
                Debug.LogError(sb.ToString());
                StopLoadScene(false);
                yield break;
            }
            // deserialize components in background
            long startDeserializingOffset = deserializingOffset;
            bool next = true;
            int coroutineStepId = 0;
            try
            {
                next = componentsCoroutine.MoveNext();
            }
            catch (Exception e)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Something went wrong in the deserialization process: components coroutine step id ").Append(coroutineStepId).Append(".\n");
                sb.Append(e.Message);
                Debug.LogError(sb.ToString());
                StopLoadScene(false);
                yield break;
            }
            finally
            {
                coroutineStepId++;
            }
            // Unlike saving, nothing is flushed per step; each frame only updates the progress
            // offset from the component reader's position after the starting offset.
            while (next)
            {
                {
                    deserializingOffset = startDeserializingOffset + serializer.DeserializingOffset;
                    yield return null;
                }
                try
                {
                    next = componentsCoroutine.MoveNext();
                }
                catch (Exception e)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("Something went wrong in the deserialization process: components coroutine step id ").Append(coroutineStepId).Append(".\n");
                    sb.Append(e.Message);
                    Debug.LogError(sb.ToString());
                    StopLoadScene(false);
                    yield break;
                }
                finally
                {
                    coroutineStepId++;
                }
            }
            // The final offset is taken after the last MoveNext so LoadingProgress reflects the
            // end of the components before loading is reported as finished.
            deserializingOffset = startDeserializingOffset + serializer.DeserializingOffset;
            yield return null;

            StopLoadScene(true);
        }
    }
}
