/*
 * Runs a point-cloud import in two stages: an external encoder turns a source file into a .db
 * database, then the database is loaded into a new scene object. ImportPointCloud starts the
 * encoder and a background thread that reads its output to update ProgressInfo, Progress and the
 * private state. Update polls on the main thread until that thread ends, then loads the database
 * or raises ImportPclCanceled. CancelImport stops the encoder and thread and deletes the partial
 * file. The class also rebuilds mesh colliders for loaded clouds when a part is physicalized, and
 * reloads the databases referenced by a saved scene, searching several folders.
 */
using System.Threading;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace RalmeTor.Studio
{
    public class PclLoader : MonoBehaviour
    {
        /// <summary>
        /// Import phases. The encoder runs while in PREPARING_CREATION, PROCESSING_FILE or
        /// CREATING_DATABASE, and Update and CancelImport test for those three.
        /// </summary>
        private enum STATE
        {
            IDLE,
            PREPARING_CREATION,
            PROCESSING_FILE,
            CREATING_DATABASE,
            IMPORTING_DATABASE
        }

        public delegate void ImportPclStartedHandler();
        public event ImportPclStartedHandler ImportPclStarted;

        public delegate void ImportPclEndedHandler();
        public event ImportPclEndedHandler ImportPclEnded;

        public delegate void ImportPclCanceledHandler(string message);
        public event ImportPclCanceledHandler ImportPclCanceled;

        public GameObject sceneObjects;

        /// <summary>
        /// True in every state except IDLE, including while an existing .db is being loaded.
        /// </summary>
        public bool IsImporting { get => state != STATE.IDLE; }

        public string PclPath { get; private set; }

        public string ProgressInfo { get; private set; }

        public float Progress { get; private set; }

        /// <summary>
        /// These fields are set by ImportPointCloud and read by Update and CancelImport. state and
        /// Progress are also written from the reader thread.
        /// </summary>
        private Thread importingThread;
        private Process encoderProcess;
        /// <summary>
        /// Target database path while encoding. It is cleared to "" after each import attempt
        /// finishes or is refused.
        /// </summary>
        private string pclDbPath;
        private Camera viewCamera;
        private STATE state = STATE.IDLE;
        private string octopclServerPath;

        /// <summary>
        /// Resolved lazily. The four candidate locations under Application.dataPath are tried in
        /// order and the first existing one is cached. If none exists, this logs an error on every
        /// access and returns null, which ImportPointCloud treats as a missing importer.
        /// </summary>
        private string OctopclServerPath
        {
            get
            {
                if (string.IsNullOrEmpty(octopclServerPath))
                {
                    if(System.IO.File.Exists(Application.dataPath + "/INTERACT/00_CORE/XDE/bin/Plugins/x86_64/octopclenc.exe"))
                        octopclServerPath = Application.dataPath + "/INTERACT/00_CORE/XDE/bin/Plugins/x86_64/octopclenc.exe";
                    else if (System.IO.File.Exists(Application.dataPath + "/Plugins/octopclenc.exe"))
                        octopclServerPath = Application.dataPath + "/Plugins/octopclenc.exe";
                    else if (System.IO.File.Exists(Application.dataPath + "/Plugins/x86_64/octopclenc.exe"))
                        octopclServerPath = Application.dataPath + "/Plugins/x86_64/octopclenc.exe";
                    else if (System.IO.File.Exists(Application.dataPath + "/XDE/bin/Plugins/x86_64/octopclenc.exe"))
                        octopclServerPath = Application.dataPath + "/XDE/bin/Plugins/x86_64/octopclenc.exe";
                    else
                        Debug.LogError("Could not find octopclenc.exe");
                }
                return octopclServerPath;
            }
        }


        #region Public functions

        void Awake()
        {
            if (sceneObjects == null)
                Debug.LogWarning("Scene Objects is not defined in PclLoader");

            // The static event keeps a reference to this handler, so OnDestroy must remove it
            // again.
            KinematicsManager.TargetPhysicalized += PhysicalizeOctopclTreeServerInChildren;
        }

        private void OnDestroy()
        {
            KinematicsManager.TargetPhysicalized -= PhysicalizeOctopclTreeServerInChildren;
        }

        /// <summary>
        /// Runs on the background thread and reads encoder output lines until the stream ends,
        /// which happens when the process exits or is killed. The last keyword seen sets the phase,
        /// so Update only accepts the result if a line containing "build" was seen.
        /// </summary>
        void ThreadProc(Process pclToDBProcess, string importedDB)
        {
            string processOutput = "";
            int percent = 0;
            while ((processOutput = pclToDBProcess.StandardOutput.ReadLine()) != null && pclToDBProcess != null)
            {
                if (processOutput.Contains("import"))
                {
                    state = STATE.PROCESSING_FILE;
                    ProgressInfo = "Processing file";
                }
                else if (processOutput.Contains("filtering"))
                {
                    state = STATE.PROCESSING_FILE;
                    ProgressInfo = "Filtering data";
                }
                else if (processOutput.Contains("build"))
                {
                    state = STATE.CREATING_DATABASE;
                    ProgressInfo = "Creating database";
                }

                // The encoder's percentage fills only the first 66% of Progress. For example,
                // "45%" gives 45 / 100 * 0.66 = 0.297. ImportPclDatabase then adds the rest.
                Match match = Regex.Match(processOutput, @"(\d+)%");
                if (match.Success)
                {
                    percent = int.Parse(match.Groups[1].Value);
                    Progress = percent / 100.0f * 0.66f;
                }
            }
            // Only the text is cleared here. state is left at its last phase so that Update can
            // judge the outcome.
            ProgressInfo = "";
        }

        /// <summary>
        /// Any path not ending in ".db" is sent through the encoder. A ".db" path is loaded
        /// immediately on the calling thread. cam defaults to Camera.main.
        /// </summary>
        public void ImportPointCloud(string path, string licenceArgs = "", Camera cam = null)
        {
            PclPath = path;
            viewCamera = (cam != null) ? cam : Camera.main;
            ProgressInfo = "Importing";
            Progress = 0.0f;
            state = STATE.PREPARING_CREATION;

            var timeStamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The Unix-seconds suffix makes each output name unique. For example, "scan.e57" at
            // 1700000000 becomes "scan_1700000000.db". A clash is only possible for two imports of
            // the same name within one second.
            var pclDBName = Path.GetFileNameWithoutExtension(path) + "_" + timeStamp + ".db";
            // Raised before any checks, so listeners can receive Started followed directly by
            // Canceled.
            ImportPclStarted?.Invoke();

            // Directory is created if the directory does not exist
            if (!Directory.Exists(Path.Combine(Application.dataPath, "3DPointClouds")))
            {
                Directory.CreateDirectory(Path.Combine(Application.dataPath, "3DPointClouds"));
            }

            // Run the octopc convertor if needed
            if (!path.EndsWith(".db"))
            {                
                // The database is written to the 3DPointClouds folder created above. If the file
                // already exists, the import is refused with a cancel message and nothing is
                // overwritten.
                pclDbPath = Path.Combine(Application.dataPath, "3DPointClouds/" + pclDBName);

                // Check if file exists
                if (System.IO.File.Exists(pclDbPath))
                {
                    state = STATE.IDLE;
                    pclDbPath = "";
                    ImportPclCanceled?.Invoke("Point Cloud database file already exist. Import the database or change the file name");
                    return;
                }

                // Reading the property here triggers the lazy search for the encoder executable.
                if (string.IsNullOrEmpty(OctopclServerPath))
                {
                    state = STATE.IDLE;
                    pclDbPath = "";
                    ImportPclCanceled?.Invoke("Point Cloud importer not found. Check your installation");
                    return;
                }

                Process pclToDBProcess = new Process();
                pclToDBProcess.StartInfo.FileName = OctopclServerPath; // Exe file
                pclToDBProcess.StartInfo.UseShellExecute = false;
                pclToDBProcess.StartInfo.CreateNoWindow = true;
                pclToDBProcess.StartInfo.RedirectStandardOutput = true;
                // licenceArgs is appended with no separator, so a non-empty value must begin with
                // a space to form separate arguments.
                pclToDBProcess.StartInfo.Arguments = "-i \"" + path + "\" -o \"" + pclDbPath + "\" -b -v";
                pclToDBProcess.StartInfo.Arguments += licenceArgs;
                pclToDBProcess.Start();
                encoderProcess = pclToDBProcess;

                // The thread only reads output. The database is loaded later by Update, because it
                // creates GameObjects, which Unity allows only on the main thread.
                importingThread = new Thread(() => ThreadProc(pclToDBProcess, pclDbPath));
                importingThread.Start();
            }
            else
            {
                // An existing database skips the encoder, so Progress goes 0.1, 0.2, 0.3 and then
                // 1.0 inside ImportPclDatabase.
                ImportPclDatabase(path);
            }
        }

        /// <summary>
        /// Creates a child of sceneObjects holding the tree server and collider, so sceneObjects
        /// must be assigned (Awake only warns). It initializes and loads the database, applies the
        /// default white appearance and raises ImportPclEnded.
        /// </summary>
        private void ImportPclDatabase(string pathDB)
        {
            // Sanity check : file is a database
            if (!pathDB.EndsWith(".db"))
            {
                state = STATE.IDLE;
                pclDbPath = "";
                ImportPclCanceled?.Invoke("Wrong file extension when importing database " + pathDB);
                return;
            }

            state = STATE.IMPORTING_DATABASE;

            GameObject pcldbGo = new GameObject(Path.GetFileNameWithoutExtension(pathDB));
            pcldbGo.transform.SetParent(sceneObjects.transform);
            var pcTreeServer = pcldbGo.AddComponent<global::cysario.unity.OctopclTreeServer>();
            var pcTreeCollider = pcldbGo.AddComponent<global::cysario.unity.OctopclTreeCollider>(); // Adding this at this moment changes nothing in the export file and keeps a clean root transform for this object
            // The appearance component is only fetched, not added, so it is expected to be present
            // once the two components above have been added.
            var pcAppearance = pcldbGo.GetComponent<global::cysario.unity.OctopclAppearance>();

            pcTreeServer.filePath = pathDB;
            pcAppearance.appearance = global::cysario.unity.Appearance.DEFAULT_WHITE;

            // After encoding, Progress is near 0.66, and these steps bring it to about 0.96 before
            // it is set to 1.0.
            Progress += .1f;
            pcTreeServer.Initialize();
            Progress += .1f;
            pcTreeServer.LoadDB();
            Progress += .1f;
            pcAppearance.UpdateMaterial();

            Progress = 1.0f;
            state = STATE.IDLE;
            // The camera chosen in ImportPointCloud is assigned only after loading.
            pcTreeServer.viewCamera = viewCamera;
            pcTreeServer.minProjectedSize = 10;

            ImportPclEnded?.Invoke();
        }

        public void CancelImport()
        {
            // The encoder is stopped and the file deleted only when cancelling while the encoder
            // runs; cancelling in other states only resets the state and raises the event.
            if ((state == STATE.PREPARING_CREATION || state == STATE.PROCESSING_FILE || state == STATE.CREATING_DATABASE) && importingThread != null)
            {
                // Kill and WaitForExit can throw if the process has already been released or
                // cannot be terminated. Those errors are ignored so the thread cleanup below still
                // runs.
                try
                {
                    if (!encoderProcess.HasExited)
                        encoderProcess.Kill();
                    encoderProcess.WaitForExit();
                }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
                // Waiting for the thread to end before deleting the file means the encoder output
                // is no longer being read. Deleting removes the partial database.
                importingThread.Abort();
                importingThread.Join();
                if (System.IO.File.Exists(pclDbPath))
                    System.IO.File.Delete(pclDbPath);
            }

            // Runs in every state, so the cancel event fires even when no import was active.
            state = STATE.IDLE;
            ImportPclCanceled?.Invoke("Import cancelled by the user");
        }

        /// <summary>
        /// Polls once per frame. It only acts once the reader thread has ended, which means the
        /// encoder's output stream has closed.
        /// </summary>
        void Update()
        {
            if (state == STATE.PREPARING_CREATION || state == STATE.PROCESSING_FILE || state == STATE.CREATING_DATABASE)
            {
                if (importingThread != null && !importingThread.IsAlive)
                {
                    importingThread.Join();
                    encoderProcess.WaitForExit();
                    // Success requires all three conditions: the last phase seen was the build
                    // phase, the exit code is 0, and the database file exists. For example, exit
                    // code 0 with no "build" line still counts as a failure.
                    if (state == STATE.CREATING_DATABASE && encoderProcess.ExitCode == 0 && System.IO.File.Exists(pclDbPath))
                        ImportPclDatabase(pclDbPath);
                    else
                        ImportPclCanceled?.Invoke("Point Cloud database creation failed");
                    // Runs after ImportPclDatabase has already set IDLE. It clears the path so a
                    // later cancel cannot delete a finished database.
                    pclDbPath = "";
                    state = STATE.IDLE;
                }
            }
        }

        /// <summary>
        /// Retargets every tree server in the loaded scenes to cam, or Camera.main if cam is null.
        /// </summary>
        public void RefreshCamera(Camera cam = null)
        {
            Camera currCam = (cam != null) ? cam : Camera.main;
            var pcServers = FindObjectsOfType<global::cysario.unity.OctopclTreeServer>();
            foreach (var pc in pcServers)
            {
                pc.viewCamera = currCam;
            }
        }

        /// <summary>
        /// Handler for KinematicsManager.TargetPhysicalized. It applies the new part type to every
        /// tree server under target, including target itself.
        /// </summary>
        private void PhysicalizeOctopclTreeServerInChildren(Transform target, KinematicsManager.PartType type)
        {
            var pcServers = target.GetComponentsInChildren<global::cysario.unity.OctopclTreeServer>();
            foreach (var pc in pcServers)
            {
                PhysicalizeOctopclTreeServer(pc.transform, type);
            }
        }

        /// <summary>
        /// Rebuilds the "pcl-colliders" child from scratch: the old one is removed, and for any
        /// type other than NONE a new one is built with one child per pooled cube that has a mesh.
        /// </summary>
        private void PhysicalizeOctopclTreeServer(Transform target, KinematicsManager.PartType type)
        {
            if (target == null)
                return;

            var pcServer = target.GetComponent<global::cysario.unity.OctopclTreeServer>();
            if (pcServer != null)
            {
                // Destroy the old colliders
                var existingColliders = target.Find("pcl-colliders");
                if (existingColliders != null)
                {
                    // Immediate destruction removes the old child now rather than at the end of
                    // the frame, so two "pcl-colliders" children never coexist.
                    DestroyImmediate(existingColliders.gameObject);
                }

                // If part is not physicalized, don't add new ones
                if (type == KinematicsManager.PartType.NONE)
                    return;

                // Else, reavel all cubes for creating mesh colliders
                List<global::cysario.unity.OctopclPool.Object> cubes = pcServer.pc_pool.pooledObjects;

                // Create new colliders
                GameObject collidersGO = new GameObject("pcl-colliders");
                // Add a culler to enable/disable colliders automatically with the environment
                SerializerCuller culler = collidersGO.AddComponent<SerializerCuller>();
                // The container gets an identity local transform, so each collider child can copy
                // its cube's local transform unchanged.
                existingColliders = collidersGO.transform;
                existingColliders.parent = target;
                existingColliders.localPosition = Vector3.zero;
                existingColliders.localRotation = Quaternion.identity;
                existingColliders.localScale = Vector3.one;
                foreach (var cube in cubes)
                {
                    // Note : important to check if the mesh filter component exists. Otherwise, a component will be added to the child object, thus creating a problem with the XbfSerializer
                    if (cube.go.GetComponent<MeshFilter>() != null)
                    {
                        // Cubes with the same name share one collider child, and the later cube's
                        // transform and mesh replace the earlier one.
                        var cubeCollider = existingColliders.Find(cube.go.name);
                        if (cubeCollider == null)
                        {
                            GameObject cubeColliderGO = new GameObject(cube.go.name);
                            cubeCollider = cubeColliderGO.transform;
                            cubeCollider.parent = existingColliders;
                        }
                        cubeCollider.localPosition = cube.go.transform.localPosition;
                        cubeCollider.localRotation = cube.go.transform.localRotation;
                        cubeCollider.localScale = cube.go.transform.localScale;

                        // Create a new XdeMeshCollider or use the existing one
                        var meshCollider = cubeCollider.GetComponent<RalmeTor.Core.XdeMeshCollider>();
                        if (meshCollider == null)
                        {
                            meshCollider = cubeCollider.gameObject.AddComponent<RalmeTor.Core.XdeMeshCollider>();
                        }
                        // The collider takes the cube's shared mesh, not a copy of it.
                        meshCollider.mesh = cube.go.GetComponent<MeshFilter>().sharedMesh;
                    }
                }
            }
        }

        /// <summary>
        /// For clouds under a rigid body, this waits secs seconds before adding FIXED colliders.
        /// Otherwise it only removes any existing collider child.
        /// </summary>
        private IEnumerator PhysicalizeOctopclTreeServerIfNeeded(Transform target, int secs)
        {
            var rigidBody = target.GetComponentInParent<RalmeTor.Core.XdeRigidBody>();
            if (rigidBody != null)
            {
                yield return new WaitForSeconds(secs);

                PhysicalizeOctopclTreeServer(target, KinematicsManager.PartType.FIXED);
            }
            else
            {
                PhysicalizeOctopclTreeServer(target, KinematicsManager.PartType.NONE);
            }
        }

        /// <summary>
        /// Reloads each tree server under sceneRoot. A stored path is tried first, then the
        /// 3DPointClouds folder under Application.dataPath, then the folder of scenePath.
        /// </summary>
        public void LoadPointcloudDatabases(GameObject sceneRoot, string scenePath, Camera cam = null)
        {
            Camera currCam = (cam != null) ? cam : Camera.main;
            var pointClouds = sceneRoot.GetComponentsInChildren<global::cysario.unity.OctopclTreeServer>();
            for (int i = 0; i < pointClouds.Length; i++)
            {
                // First, try to find the pcl in the same path
                string pclPath = pointClouds[i].filePath;
                string pclFile = Path.GetFileName(pclPath);
                // An empty stored path skips the data-path lookup. Its file name is also empty, so
                // the last lookup points at a folder, fails, and loading is skipped.
                if (!System.IO.File.Exists(pclPath) && pclPath.Length > 0)
                {
                    Debug.Log("Pointcloud database not found at " + pclPath + ". Looking in data path.");
                    pclPath = Application.dataPath + "/3DPointClouds/" + pclFile;
                }

                // Next, try to find it next to the export xbf scene
                if (!System.IO.File.Exists(pclPath))
                {
                    Debug.Log("Pointcloud database not found at " + pclPath + ". Looking next to the xbf file.");
                    // For example, a missing "C:/old/scan_1.db" is next looked for as
                    // "<dataPath>/3DPointClouds/scan_1.db", then as "<scene folder>/scan_1.db".
                    pclPath = Path.GetDirectoryName(scenePath) + "/" + pclFile;
                }

                if (System.IO.File.Exists(pclPath))
                {
                    // The found path is used only for loading. The stored filePath is restored
                    // afterward, so the scene keeps its original reference.
                    string memFilePath = pointClouds[i].filePath;
                    pointClouds[i].filePath = pclPath;
                    pointClouds[i].Initialize();
                    pointClouds[i].LoadDB();
                    pointClouds[i].GetComponent<global::cysario.unity.OctopclAppearance>().UpdateMaterial();
                    pointClouds[i].viewCamera = currCam;
                    pointClouds[i].filePath = memFilePath;
                }
                else
                {
                    Debug.Log("Pointcloud database not found at " + pclPath + ". Skipping database loading.");
                }
                // Started for every cloud, including ones whose database was not found.
                StartCoroutine(PhysicalizeOctopclTreeServerIfNeeded(pointClouds[i].transform, 3));
            }
        }
        #endregion
    }
}
