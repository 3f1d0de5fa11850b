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

        /// <summary>A mobile cube in Simulation, a velocity monitor added on it with SpeedPopup, the simulation restarted (Simulation menu's Stop and Start) to run it.</summary>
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
            var scene = Find<XdeScene>();
            StudioScenes.Click("GUI/SimulationMenu/StopButton");
            Assert.True(Until(() => scene.SimulationState == SIMULATION_STATE.STOP));
            StudioScenes.Click("GUI/SimulationMenu/StartButton");
            Assert.True(Until(() => scene.SimulationState == SIMULATION_STATE.RUNNING, 300), "state: " + scene.SimulationState);
            return part;
        }

        // SpeedPopup OnAddRigidBodyVelocityMonitor on a part in Simulation, the simulation restarted: it runs the monitor and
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

        // SpeedPopup OnAddRigidBodyVelocityMonitor, the simulation restarted; LogPopup (main menu): the monitor's row ticked,
        // OnStartRecordingLog, the part dragged along x at 0.05 m a frame then left still, OnStopRecordingLog -> the velocity
        // rows hold the twist's numbers
        [Fact]
        public void LogPopupRecordsTheVelocityMonitorsNumbers()
        {
            var part = MonitoredPart();
            var log = Open<LogPopup>("MainMenu");
            Host.Step();
            Assert.Single(log.GetComponentsInChildren<UnityEngine.UI.Toggle>()).isOn = true;
            log.OnStartRecordingLog();
            Drag(part, 5, 0.05f);
            Host.Step(2);
            log.OnStopRecordingLog();

            string text = (string)typeof(LogPopup).GetField("log", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(log);
            var rows = text.Split('\n').Where(r => r.Contains(",velocity,")).ToArray();
            Assert.Contains(rows, r => r.EndsWith(",velocity,(0.000 0.000 0.000) (" + (0.05f / Host.DeltaTime).ToString("F3") + " 0.000 0.000)"));
            Assert.EndsWith(",velocity,(0.000 0.000 0.000) (0.000 0.000 0.000)", rows.Last());
        }
    }
}
