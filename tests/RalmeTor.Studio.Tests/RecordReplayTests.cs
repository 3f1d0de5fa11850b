using System;
using System.IO;
using System.Linq;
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
        // RecordPopup's record button -> SceneRecorder.RecordScene, its stop button -> StopCurrentOperation;
        // ReplayPopup (its file dialog loads the replay): its play button replays it, its stop button stops it; its slider moved
        // -> OnGoToFrame -> GoToFrame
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
            Click(record, "RecorderIdle/RecordButton");
            Assert.True(Until(() => recorder.IsRecording, 100));
            // the part dragged along x (the stand-in engine moves nothing by itself)
            for (int i = 1; i <= 60; i++) { part.position = new Vector3(i * 0.05f, 0, 0); Host.Step(); }
            bool loaded = false;
            recorder.ReplayLoaded += () => loaded = true;
            Click(record, "RecorderRecord/StopButton");
            Assert.True(Until(() => loaded && !recorder.IsRecording, 500));
            Assert.True(File.Exists(recorder.recordPath));
            part.position = new Vector3(-5, 0, 0);

            var replay = Open<ReplayPopup>("MainMenu");
            loaded = false;
            recorder.LoadReplayScene(); // ReplayPopup.OnReplayFileBrowse, the dialog answering the same file
            Assert.True(Until(() => loaded, 500));
            Click(replay, "ReplayerIdle/PlayButton");
            Assert.True(Until(() => recorder.IsReplaying && part.position.x > 0, 100), "x: " + part.position.x);
            Click(replay, "ReplayerReplay/StopButton");
            Assert.True(Until(() => !recorder.IsReplaying, 500));
            var slider = replay.transform.Find("ReplaySlider").GetComponent<UnityEngine.UI.Slider>();
            Assert.True(recorder.FrameCount > 2, "frames: " + recorder.FrameCount);
            Assert.Equal(recorder.FrameCount - 1, slider.maxValue);
            Slide(replay, "ReplaySlider", slider.maxValue);
            Assert.True(Until(() => recorder.IsReplaying, 100));
            Host.Step();
            Assert.True(part.position.x > 2.5f, "x: " + part.position.x);
            Slide(replay, "ReplaySlider", 0);
            Host.Step();
            Assert.True(part.position.x < 0.1f, "x: " + part.position.x);
        }

        // TrajectoryPopup: a part's trajectory recorded in Simulation past 1023 samples (a sample per 0.05 s), then its
        // ShowTrajFrames and ShowTrajVel toggles -> TrajectoryDisplayer draws the arrows in calls of at most 1023
        [Fact]
        public void LongTrajectoryShowsItsFramesAndVelocities()
        {
            Start(Mode.PREPARATION);
            var part = Primitive(PrimitiveType.Cube);
            var popup = Open<TrajectoryPopup>("PreparationMenu");
            Click(popup, "None/AddButton");
            Click(popup, "CloseButton");
            StartSimulation();
            popup = Open<TrajectoryPopup>("SimulationMenu");
            Click(popup, "Valid/Trajectory/Record/StartRecordButton");
            Drag(part, 4200, 0.001f); // 70 s at 60 frames a second
            Click(popup, "Valid/Trajectory/Record/StopRecordButton");
            Assert.True(part.GetComponent<TrajectoryData>().States.Count > 1023, "samples: " + part.GetComponent<TrajectoryData>().States.Count);
            int logs = Debug.Logs.Count;
            Click(popup, "Valid/Trajectory/ShowTrajFrames");
            Host.Step();
            Click(popup, "Valid/Trajectory/ShowTrajVel");
            Host.Step();
            Assert.Empty(Debug.Logs.Skip(logs).Where(l => l.Type == LogType.Exception).Select(l => l.Message));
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
