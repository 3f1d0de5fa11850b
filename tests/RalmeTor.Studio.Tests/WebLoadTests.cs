/*
 * Saves a scene file and a replay record locally, empties the scene, then serves the test folder
 * over HTTP on the loopback address and loads both back through WebLoaderPopup. Folder is a
 * minimal file server. A single background task answers each request with the folder page, a
 * file's bytes or a 404 until Dispose stops the listener. The test types Folder's address,
 * refreshes and checks that only the .xbf and .xrf files are listed. It then follows the scene
 * load through PostLoadingEnded and the record load through ReplayLoaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using RalmeTor.Studio.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    [Collection("Unity host")]
    public class WebLoadTests : StudioStart
    {
        /// <summary>Serves the files of dir under http://127.0.0.1:port/files/ (the folder page links each) until disposed.</summary>
        sealed class Folder : IDisposable
        {
            readonly HttpListener m_Listener = new HttpListener();
            readonly Task m_Serving;
            public readonly string Address;

            public Folder(string dir)
            {
                // Binding a TcpListener to port 0 lets the system choose a free port; it is
                // stopped at once so HttpListener can take that port.
                var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/files";
                probe.Stop();
                // HttpListener prefixes must end with a slash.
                m_Listener.Prefixes.Add(Address + "/");
                m_Listener.Start();
                m_Serving = Task.Run(() =>
                {
                    while (m_Listener.IsListening)
                    {
                        HttpListenerContext context;
                        // GetContext throws once Stop has been called, and returning here ends the
                        // serving task.
                        try { context = m_Listener.GetContext(); } catch (Exception) { return; }
                        // Only the last path segment is used: the address itself, /files, gives
                        // the name files and the folder page, while /files/cell.xbf gives
                        // cell.xbf.
                        string name = Path.GetFileName(context.Request.Url.AbsolutePath);
                        string file = Path.Combine(dir, name);
                        // The folder page links every file by name, notes.txt included, so the
                        // .xbf and .xrf filtering is WebLoader's own.
                        byte[] body = name == "files"
                            ? System.Text.Encoding.UTF8.GetBytes("<html><body>" + string.Concat(Directory.GetFiles(dir).Select(f => "<a href=\"" + Path.GetFileName(f) + "\">" + Path.GetFileName(f) + "</a> ")) + "</body></html>")
                            : File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
                        // An empty body, whether from an unknown file or an empty one, is answered
                        // with 404.
                        context.Response.StatusCode = body.Length > 0 ? 200 : 404;
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
            }

            /// <summary>
            /// Stop makes the pending GetContext throw so the task returns; the wait for it is
            /// bounded at one second.
            /// </summary>
            public void Dispose() { m_Listener.Stop(); m_Serving.Wait(1000); }
        }

        // WebLoaderPopup: the typed address, its refresh button -> OnRefreshWebFiles (WebLoader lists the folder's .xbf and
        // .xrf), its scene's load button -> SceneLoader.LoadSceneObjectsFromWebAsync (the scene loader
        // popup takes over), its record's load button -> SceneRecorder.LoadReplaySceneFromWebAsync
        [Fact]
        public void SceneAndRecordAreListedAndLoadedFromAWebServer()
        {
            // A file of another type sits in the folder, so the test can check that the lists
            // leave it out.
            File.WriteAllText(Path.Combine(Dir, "notes.txt"), "not listed");
            Start(Mode.PREPARATION);
            var objects = Find<ObjectManager>();
            var part = Primitive(PrimitiveType.Cube);
            // The cube is made MOBILE so the web load can be checked to keep its part type.
            Physicalize(KinematicsManager.PartType.MOBILE);
            var loader = Find<SceneLoader>();
            var recorder = Find<SceneRecorder>();
            loader.scenePath = Path.Combine(Dir, "cell.xbf");
            bool saved = false;
            loader.SavingEnded += ok => saved = ok;
            loader.SaveSceneObjects();
            Assert.True(Until(() => saved));
            recorder.recordPath = Path.Combine(Dir, "run.xrf");
            recorder.RecordScene();
            Assert.True(Until(() => recorder.IsRecording, 100));
            // Thirty steps move the cube 0.1 further each time, from 0.1 to 3.0, which gives the
            // record frames to replay.
            for (int i = 1; i <= 30; i++) { part.position = new Vector3(i * 0.1f, 0, 0); Host.Step(); }
            bool replayLoaded = false;
            recorder.ReplayLoaded += () => replayLoaded = true;
            // Stopping the recording loads it as a replay, which ReplayLoaded reports; its
            // FrameCount is kept to compare with the web load.
            recorder.StopCurrentOperation();
            Assert.True(Until(() => replayLoaded && !recorder.IsRecording, 500));
            int frames = recorder.FrameCount;
            // The scene is emptied, so only the web load can bring the cube back.
            StudioScenes.Click("GUI/MainMenu/DeleteAllButton");

            using (var folder = new Folder(Dir))
            {
                var web = Open<WebLoaderPopup>("MainMenu");
                var buttons = web.transform.Find("Buttons").gameObject;
                // The Buttons object shows once a fetch has ended, so the typed address does not
                // race the first fetch.
                Assert.True(Until(() => buttons.activeSelf, 500)); // the first fetch, Settings.xml's address (Awake)
                Type(web, "WebAddress", folder.Address);
                Click(web, "Buttons/RefreshButton");
                Assert.True(Until(() => buttons.activeSelf, 500));
                // Only the scene and the record are listed; notes.txt is not.
                Assert.Equal(new[] { "cell.xbf" }, web.transform.Find("SceneFiles").GetComponent<Dropdown>().options.Select(o => o.text));
                Assert.Equal(new[] { "run.xrf" }, web.transform.Find("RecordFiles").GetComponent<Dropdown>().options.Select(o => o.text));

                int postLoaded = 0;
                loader.PostLoadingEnded += () => postLoaded++;
                Click(web, "Buttons/LoadSceneButton");
                Assert.True(Until(() => postLoaded > 0, 3000));
                // After the scene load, the scene loader popup is open.
                Assert.True(GameObject.Find("GUI/Popups/SceneLoaderPopup").GetComponent<SceneLoaderPopup>().IsOpen);
                Assert.Equal(KinematicsManager.PartType.MOBILE, KinematicsManager.GetPartType(objects.sceneObjects.transform.Find("Cube")));

                // Reopened, the popup is again waited on until its buttons show.
                web = Open<WebLoaderPopup>("MainMenu");
                Assert.True(Until(() => buttons.activeSelf, 500));
                replayLoaded = false;
                Click(web, "Buttons/LoadRecordButton");
                Assert.True(Until(() => replayLoaded, 3000));
                Assert.Equal(frames, recorder.FrameCount);
                // The recorder keeps the record's web address as its path.
                Assert.Equal(folder.Address + "/run.xrf", recorder.recordPath);
            }
        }
    }
}
