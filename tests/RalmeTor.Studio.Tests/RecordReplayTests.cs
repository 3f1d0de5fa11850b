using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace RalmeTor.Studio.Tests
{
    [Collection("Unity host")]
    public class RecordReplayTests : IDisposable
    {
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "studio-rec-" + Guid.NewGuid().ToString("N"));

        public RecordReplayTests() { Host.Reset(); Directory.CreateDirectory(m_Dir); Host.SetPaths(m_Dir); }
        public void Dispose() { Host.Reset(); Directory.Delete(m_Dir, true); }

        // RecordPopup.OnRecord -> SceneRecorder.RecordScene, OnStop -> StopCurrentOperation; ReplayPopup slider -> GoToFrame
        [Fact]
        public void RecordedMotionIsReplayedAtAChosenFrame()
        {
            var scene = new GameObject("Scene");
            // the current format records RectTransforms each frame (UnitySerializer.FrameRecorders)
            var body = new GameObject("Body", typeof(RectTransform));
            body.transform.SetParent(scene.transform);
            var recorder = new GameObject("SceneRecorder").AddComponent<SceneRecorder>();
            recorder.pluginRecorders = new List<PluginSerializer> { new GameObject("Plugins").AddComponent<UnitySerializer>() };
            recorder.sceneTargets = new List<GameObject> { scene };
            recorder.recordPath = Path.Combine(m_Dir, "run.xrf");
            Host.Step();

            bool loaded = false;
            recorder.ReplayLoaded += () => loaded = true;
            Assert.True(FramePump.Run(() => recorder.RecordSceneAsync(), () => recorder.IsRecording));
            for (int i = 1; i <= 60; i++) { body.transform.localPosition = new Vector3(i * 0.1f, 0, 0); Host.Step(); }
            recorder.StopCurrentOperation();
            FramePump.Run(() => System.Threading.Tasks.Task.FromResult(true), () => loaded && !recorder.IsRecording);

            Assert.True(File.Exists(recorder.recordPath));
            int frames = recorder.FrameCount;
            Assert.True(frames > 2, "frames: " + frames);
            body.transform.localPosition = new Vector3(-5, 0, 0);
            recorder.GoToFrame(frames - 1);
            FramePump.Run(() => System.Threading.Tasks.Task.FromResult(true), () => recorder.IsReplaying);
            Assert.True(recorder.IsPaused);
            Assert.True(body.transform.localPosition.x > 0.5f, "x: " + body.transform.localPosition.x);
            float last = body.transform.localPosition.x;
            recorder.GoToFrame(0);
            Assert.True(body.transform.localPosition.x < last, "x: " + body.transform.localPosition.x);
        }

        // CollisionMonitorPopup during a replay: XdeColliderMonitorRecorder's frame (a body in contact) stays after the frame ends
        [Fact]
        public void ReplayedCollisionsOfAColliderMonitorStay()
        {
            new GameObject("Scene").AddComponent<RalmeTor.Core.XdeScene>();
            var monitor = new GameObject("Monitor").AddComponent<RalmeTor.Core.Collision.Monitoring.XdeColliderMonitor>();
            monitor.bodies.Add(new GameObject("Watched").AddComponent<RalmeTor.Core.XdeRigidBody>());
            monitor.InitBodyMonitors();
            monitor.BodyColliders[0].colliders.Add(new GameObject("Other").AddComponent<RalmeTor.Core.XdeRigidBody>());
            var frames = new SerializerV8.XdeColliderMonitorRecorder();
            var frame = new byte[frames.Size(monitor)];
            frames.Serialize(frame, monitor, 0);
            monitor.BodyColliders[0].colliders.Clear();

            frames.Deserialize(frame, monitor, 0);
            Host.Step();

            Assert.Single(monitor.BodyColliders[0].colliders);
        }
    }
}
