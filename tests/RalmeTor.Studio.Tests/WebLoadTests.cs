using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace RalmeTor.Studio.Tests
{
    [Collection("Unity host")]
    public class WebLoadTests : IDisposable
    {
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "studio-web-" + Guid.NewGuid().ToString("N"));

        public WebLoadTests() { Host.Reset(); Directory.CreateDirectory(m_Dir); Host.SetPaths(m_Dir); }
        public void Dispose() { Host.Reset(); Directory.Delete(m_Dir, true); }

        /// <summary>Serves the files of m_Dir under http://127.0.0.1:port/files/ until disposed.</summary>
        sealed class Folder : IDisposable
        {
            readonly HttpListener m_Listener = new HttpListener();
            readonly Task m_Serving;
            public readonly string Address;

            public Folder(string dir)
            {
                var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/files";
                probe.Stop();
                m_Listener.Prefixes.Add(Address + "/");
                m_Listener.Start();
                m_Serving = Task.Run(() =>
                {
                    while (m_Listener.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = m_Listener.GetContext(); } catch (Exception) { return; }
                        string file = Path.Combine(dir, Path.GetFileName(context.Request.Url.AbsolutePath));
                        byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
                        context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
            }

            public void Dispose() { m_Listener.Stop(); m_Serving.Wait(1000); }
        }

        // WebLoaderPopup.OnLoadSceneFile -> SceneLoader.LoadSceneObjectsFromWebAsync;
        // WebLoaderPopup.OnLoadRecordFile -> SceneRecorder.LoadReplaySceneFromWebAsync (WebLoader fetches both)
        [Fact]
        public void SceneAndRecordAreLoadedFromAWebServer()
        {
            var scene = new GameObject("Scene");
            var body = new GameObject("Body", typeof(RectTransform));
            body.transform.SetParent(scene.transform);
            body.AddComponent<CustomComponent>().intParam = 5;
            var plugins = new GameObject("Plugins");
            var loader = new GameObject("SceneLoader").AddComponent<SceneLoader>();
            loader.pluginSerializers = new List<PluginSerializer> { plugins.AddComponent<UnitySerializer>(), plugins.AddComponent<SampleCustomSerializer>() };
            loader.postLoadingCollidersMode = SceneSerializer.PostLoadingCollidersCreationMode.NO_CREATION;
            loader.sceneObjects = scene;
            loader.scenePath = Path.Combine(m_Dir, "cell.xbf");
            var saved = new List<bool>();
            int postLoaded = 0;
            loader.SavingEnded += ok => saved.Add(ok);
            loader.PostLoadingEnded += () => postLoaded++;
            var recorder = new GameObject("SceneRecorder").AddComponent<SceneRecorder>();
            recorder.pluginRecorders = new List<PluginSerializer> { plugins.GetComponent<UnitySerializer>() };
            recorder.sceneTargets = new List<GameObject> { scene };
            recorder.recordPath = Path.Combine(m_Dir, "run.xrf");
            var web = new GameObject("WebLoader").AddComponent<WebLoader>();
            Host.Step();

            Assert.True(FramePump.Run(() => loader.SaveSceneObjectsAsync(), () => saved.Count > 0));
            bool replayLoaded = false;
            recorder.ReplayLoaded += () => replayLoaded = true;
            Assert.True(FramePump.Run(() => recorder.RecordSceneAsync(), () => recorder.IsRecording));
            for (int i = 1; i <= 30; i++) { body.transform.localPosition = new Vector3(i * 0.1f, 0, 0); Host.Step(); }
            recorder.StopCurrentOperation();
            FramePump.Run(() => Task.FromResult(true), () => replayLoaded && !recorder.IsRecording);
            int frames = recorder.FrameCount;

            using (var folder = new Folder(m_Dir))
            {
                var loaded = new GameObject("Loaded");
                loader.sceneObjects = loaded;
                loader.scenePath = folder.Address + "/cell.xbf";
                Assert.True(FramePump.Run(() => loader.LoadSceneObjectsFromWebAsync(), () => postLoaded > 0, 2000));
                Assert.Equal(5, loaded.transform.Find("Body").GetComponent<CustomComponent>().intParam);

                recorder.recordPath = folder.Address + "/run.xrf";
                replayLoaded = false;
                Assert.True(FramePump.Run(() => recorder.LoadReplaySceneFromWebAsync(), () => replayLoaded, 2000));
                Assert.Equal(frames, recorder.FrameCount);
                body.transform.localPosition = new Vector3(-5, 0, 0);
                recorder.GoToFrame(frames - 1);
                FramePump.Run(() => Task.FromResult(true), () => recorder.IsReplaying);
                Assert.True(body.transform.localPosition.x > 0.5f, "x: " + body.transform.localPosition.x);
            }
        }
    }
}
