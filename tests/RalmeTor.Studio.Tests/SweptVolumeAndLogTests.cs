using System.Linq;
using System.Reflection;
using RalmeTor.Core;
using RalmeTor.Studio.UI;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    /// <summary>What the Simulation shows of parts made in the Studio: a recorded swept volume, their speed, the log's velocity rows.</summary>
    [Collection("Unity host")]
    public class SweptVolumeAndLogTests : StudioStart
    {
        // SweptVolumePopup (resolution 0.05 typed) its create button; in Simulation SweptVolumePopupSimulation's record button,
        // the cube dragged 1 m along x, its stop and compute buttons -> the volume's mesh covers the path
        [Fact]
        public void RecordedSweptVolumeGeneratesAMeshAlongThePath()
        {
            Start(Mode.PREPARATION);
            var part = Primitive(PrimitiveType.Cube);
            Physicalize(KinematicsManager.PartType.MOBILE);
            var builder = Open<SweptVolumePopup>("PreparationMenu");
            Type(builder, "Valid/Resolution", "0.05");
            Click(builder, "Valid/CreateBuilderButton");
            Click(builder, "CloseButton");
            StartSimulation();
            var popup = Open<SweptVolumePopupSimulation>("SimulationMenu");
            Click(popup, "Container/Valid/TrajectoryRecordButton");
            Host.Step();
            Drag(part, 20, 0.05f);
            Click(popup, "Container/Valid/TrajectoryStopRecordButton");
            Click(popup, "Container/Valid/TrajectoryComputeButton");
            Host.Step();

            Mesh mesh = part.GetComponent<XdeSweptVolume>().sweptVolumeMeshFilter.sharedMesh;
            Assert.True(mesh.vertexCount > 0);
            Bounds bounds = mesh.bounds; // the path from x = 0 to x = 1, give or take a voxel
            Assert.True(bounds.min.x <= 0 && bounds.max.x >= 1 && bounds.size.x <= 1.1f, bounds.ToString());
        }

        /// <summary>A mobile cube in Simulation, a velocity monitor added on it with SpeedPopup, the simulation restarted (Simulation menu's Stop and Start) to run it.</summary>
        static Transform MonitoredPart()
        {
            Start(Mode.PREPARATION);
            var part = Primitive(PrimitiveType.Cube);
            Physicalize(KinematicsManager.PartType.MOBILE);
            StartSimulation();
            var speed = Open<SpeedPopup>("SimulationMenu");
            Find<ObjectManager>().SelectTarget(part);
            Click(speed, "None/AddButton");
            Click(speed, "CloseButton");
            var scene = Find<XdeScene>();
            StudioScenes.Click("GUI/SimulationMenu/StopButton");
            Assert.True(Until(() => scene.SimulationState == SIMULATION_STATE.STOP));
            StudioScenes.Click("GUI/SimulationMenu/StartButton");
            Assert.True(Until(() => scene.SimulationState == SIMULATION_STATE.RUNNING, 300), "state: " + scene.SimulationState);
            return part;
        }

        // SpeedPopup's add button on a part in Simulation, the simulation restarted: it runs the monitor and
        // shows its indicator (VelocityManager), and SpeedDisplayerPopup shows the monitor's velocity: the part's dragged
        // along x at 0.05 m a frame, then 0 once it is left still
        [Fact]
        public void SpeedDisplayerShowsAMonitorAddedInSimulationOnceItRestarts()
        {
            var part = MonitoredPart();
            Assert.NotNull(part.GetComponent<Core.Monitoring.XdeRigidBodyVelocityMonitor>().Component.ClientComponent);
            Assert.NotNull(part.Find(part.name + " Velocity Indicator"));
            var popup = Open<SpeedDisplayerPopup>("SimulationMenu");
            Host.Step();
            string Shown(string path) => Text(popup, "Container/" + path).text;
            Assert.Equal("1/1 " + part.name, Shown("Id") + "/" + Shown("Count") + " " + Shown("Valid/Target/TargetName"));
            string Speeds() => Shown("Valid/SpeedIndicator/Value") + " " + Shown("Valid/LinearVelocityIndicator/aroundX/Value") + " " + Shown("Valid/AngularVelocityIndicator/aroundZ/Value");
            Drag(part, 10, 0.05f);
            string speed = (0.05f / Host.DeltaTime).ToString("F3");
            Assert.Equal(speed + " " + speed + " 0.000", Speeds());
            Host.Step(2);
            Assert.Equal("0.000 0.000 0.000", Speeds());
        }

        // SpeedPopup's add button, the simulation restarted; LogPopup (main menu): the monitor's row ticked, its start
        // button, the part dragged along x at 0.05 m a frame then left still, its stop button -> the velocity rows hold the
        // twist's numbers
        [Fact]
        public void LogPopupRecordsTheVelocityMonitorsNumbers()
        {
            var part = MonitoredPart();
            var log = Open<LogPopup>("MainMenu");
            Host.Step();
            StudioScenes.Click(Assert.Single(log.GetComponentsInChildren<UnityEngine.UI.Toggle>()).gameObject);
            Click(log, "Valid/StartRecordingButton");
            Drag(part, 5, 0.05f);
            Host.Step(2);
            Click(log, "Valid/StopRecordingButton");

            string text = (string)typeof(LogPopup).GetField("log", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(log);
            var rows = text.Split('\n').Where(r => r.Contains(",velocity,")).ToArray();
            Assert.Contains(rows, r => r.EndsWith(",velocity,(0.000 0.000 0.000) (" + (0.05f / Host.DeltaTime).ToString("F3") + " 0.000 0.000)"));
            Assert.EndsWith(",velocity,(0.000 0.000 0.000) (0.000 0.000 0.000)", rows.Last());
        }

        // LogPopup: the monitor's row ticked, start, stop, start again (the list rebuilt, its row unticked), the row ticked
        // again -> a velocity row a frame, the monitor's type then its name in the type and name columns
        [Fact]
        public void LogPopupLogsATickedMonitorOnceAFrameUnderItsTypeAndName()
        {
            var part = MonitoredPart();
            var log = Open<LogPopup>("MainMenu");
            Host.Step();
            StudioScenes.Click(Assert.Single(log.GetComponentsInChildren<UnityEngine.UI.Toggle>()).gameObject);
            Click(log, "Valid/StartRecordingButton");
            Click(log, "Valid/StopRecordingButton");
            Click(log, "Valid/StartRecordingButton");
            Host.Step(2);
            StudioScenes.Click(Assert.Single(log.GetComponentsInChildren<UnityEngine.UI.Toggle>()).gameObject);
            Host.Step(3);
            Click(log, "Valid/StopRecordingButton");

            string text = (string)typeof(LogPopup).GetField("log", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(log);
            var rows = text.Split('\n').Where(r => r.Contains(",velocity,")).ToArray();
            string monitor = part.GetComponent<Core.Monitoring.XdeRigidBodyVelocityMonitor>().GetType() + "," + part.name;
            Assert.All(rows, r => Assert.Equal(monitor, string.Join(",", r.Split(',').Skip(1).Take(2))));
            Assert.Equal(rows.Length, rows.Select(r => r.Split(',')[0]).Distinct().Count());
        }
    }
}
