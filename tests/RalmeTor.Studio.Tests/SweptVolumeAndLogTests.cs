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
        // SweptVolumePopup (resolution 0.05) OnCreateBuilder; in Simulation SweptVolumePopupSimulation OnStartRecord, the cube
        // dragged 1 m along x, OnStopRecord, OnGenerateVolume -> the volume's mesh covers the path
        [Fact]
        public void RecordedSweptVolumeGeneratesAMeshAlongThePath()
        {
            Start(Mode.PREPARATION);
            var part = Primitive(PrimitiveType.Cube);
            Physicalize(KinematicsManager.PartType.MOBILE);
            var builder = Open<SweptVolumePopup>("PreparationMenu");
            Field(builder, "Valid/Resolution").text = "0.05";
            builder.OnCreateBuilder();
            builder.ClosePopup();
            StartSimulation();
            var popup = Open<SweptVolumePopupSimulation>("SimulationMenu");
            popup.OnStartRecord();
            Host.Step();
            Drag(part, 20, 0.05f);
            popup.OnStopRecord();
            popup.OnGenerateVolume();
            Host.Step();

            Mesh mesh = part.GetComponent<XdeSweptVolume>().sweptVolumeMeshFilter.sharedMesh;
            Assert.True(mesh.vertexCount > 0);
            Bounds bounds = mesh.bounds; // the path from x = 0 to x = 1, give or take a voxel
            Assert.True(bounds.min.x <= 0 && bounds.max.x >= 1 && bounds.size.x <= 1.1f, bounds.ToString());
        }

        /// <summary>A mobile cube in Simulation, a velocity monitor added on it with SpeedPopup.</summary>
        static Transform MonitoredPart()
        {
            Start(Mode.PREPARATION);
            var part = Primitive(PrimitiveType.Cube);
            Physicalize(KinematicsManager.PartType.MOBILE);
            StartSimulation();
            var speed = Open<SpeedPopup>("SimulationMenu");
            Find<ObjectManager>().SelectTarget(part);
            speed.OnAddRigidBodyVelocityMonitor();
            speed.ClosePopup();
            return part;
        }

        // SpeedPopup OnAddRigidBodyVelocityMonitor on a part in Simulation; the Simulation menu's Stop and Start: the restarted
        // simulation runs the monitor and shows its indicator (VelocityManager), and SpeedDisplayerPopup shows the monitor's
        // velocity (none: the engine stand-in moves no body)
        [Fact]
        public void SpeedDisplayerShowsAMonitorAddedInSimulationOnceItRestarts()
        {
            var part = MonitoredPart();
            var scene = Find<XdeScene>();
            StudioScenes.Click("GUI/SimulationMenu/StopButton");
            Assert.True(Until(() => scene.SimulationState == SIMULATION_STATE.STOP));
            StudioScenes.Click("GUI/SimulationMenu/StartButton");
            Assert.True(Until(() => scene.SimulationState == SIMULATION_STATE.RUNNING, 300), "state: " + scene.SimulationState);

            Assert.NotNull(part.GetComponent<Core.Monitoring.XdeRigidBodyVelocityMonitor>().Component.ClientComponent);
            Assert.NotNull(part.Find(part.name + " Velocity Indicator"));
            var popup = Open<SpeedDisplayerPopup>("SimulationMenu");
            Host.Step();
            string Shown(string path) => Text(popup, "Container/" + path).text;
            Assert.Equal("1/1 " + part.name, Shown("Id") + "/" + Shown("Count") + " " + Shown("Valid/Target/TargetName"));
            Assert.Equal("0.000 0.000 0.000", Shown("Valid/SpeedIndicator/Value") + " " + Shown("Valid/LinearVelocityIndicator/aroundX/Value") + " " + Shown("Valid/AngularVelocityIndicator/aroundZ/Value"));
        }

        // SpeedPopup OnAddRigidBodyVelocityMonitor; LogPopup (main menu): the monitor's row ticked, OnStartRecordingLog, frames,
        // OnStopRecordingLog -> the velocity rows hold the twist's numbers
        [Fact]
        public void LogPopupRecordsTheVelocityMonitorsNumbers()
        {
            var part = MonitoredPart();
            var log = Open<LogPopup>("MainMenu");
            Host.Step();
            Assert.Single(log.GetComponentsInChildren<UnityEngine.UI.Toggle>()).isOn = true;
            log.OnStartRecordingLog();
            Host.Step(2);
            log.OnStopRecordingLog();

            string text = (string)typeof(LogPopup).GetField("log", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(log);
            var rows = text.Split('\n').Where(r => r.Contains(",velocity,")).ToArray();
            Assert.NotEmpty(rows);
            Assert.All(rows, r => Assert.EndsWith(",velocity,(0.000 0.000 0.000) (0.000 0.000 0.000)", r));
        }
    }
}
