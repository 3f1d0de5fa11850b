using System;
using System.IO;
using RalmeTor.Studio.UI;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    [Collection("Unity host")]
    public class RecordReplayTests : StudioStart
    {
        // RecordPopup.OnStartRecording -> SceneRecorder.RecordScene, OnStopRecording -> StopCurrentOperation;
        // ReplayPopup (its file dialog loads the replay) and its slider -> OnGoToFrame -> GoToFrame
        [Fact]
        public void RecordedMotionOfAPhysicalPartIsReplayedAtAChosenFrame()
        {
            Start(Mode.PREPARATION);
            var objects = Find<ObjectManager>();
            var part = Primitive(PrimitiveType.Cube);
            Physicalize(KinematicsManager.PartType.MOBILE);
            objects.UnselectTarget();
            StudioScenes.Click("GUI/ApplicationMenu/SimulationButton");
            var recorder = Find<SceneRecorder>();
            var record = Open<RecordPopup>("MainMenu");
            recorder.recordPath = Path.Combine(Dir, "run.xrf"); // the dialog's answer
            record.OnStartRecording();
            Assert.True(Until(() => recorder.IsRecording, 100));
            // the part dragged along x (the stand-in engine moves nothing by itself)
            for (int i = 1; i <= 60; i++) { part.position = new Vector3(i * 0.05f, 0, 0); Host.Step(); }
            bool loaded = false;
            recorder.ReplayLoaded += () => loaded = true;
            record.OnStopRecording();
            Assert.True(Until(() => loaded && !recorder.IsRecording, 500));
            Assert.True(File.Exists(recorder.recordPath));
            part.position = new Vector3(-5, 0, 0);

            var replay = Open<ReplayPopup>("MainMenu");
            loaded = false;
            recorder.LoadReplayScene(); // ReplayPopup.OnReplayFileBrowse, the dialog answering the same file
            Assert.True(Until(() => loaded, 500));
            var slider = replay.transform.Find("ReplaySlider").GetComponent<UnityEngine.UI.Slider>();
            Assert.True(recorder.FrameCount > 2, "frames: " + recorder.FrameCount);
            Assert.Equal(recorder.FrameCount - 1, slider.maxValue);
            slider.value = slider.maxValue;
            replay.OnGoToFrame();
            Assert.True(Until(() => recorder.IsReplaying, 100));
            Host.Step();
            Assert.True(part.position.x > 2.5f, "x: " + part.position.x);
            slider.value = 0;
            replay.OnGoToFrame();
            Host.Step();
            Assert.True(part.position.x < 0.1f, "x: " + part.position.x);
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
