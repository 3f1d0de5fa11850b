using System.IO;
using System.Linq;
using RalmeTor.Core;
using RalmeTor.Studio.UI;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    /// <summary>
    /// Popups set up in Preparation whose panels act in Simulation or Reporting, each opened from
    /// the mode's menu (StudioPopups lists them under every mode their code serves).
    /// </summary>
    [Collection("Unity host")]
    public class ModePanelsTests : StudioStart
    {
        // TrajectoryPopup: its add button on the selected part in Preparation, its line's width and colour typed
        // (OnSetTrajWidth, OnSetTrajColor); under the Simulation menu its record panel's Start and Stop (TrajectoryManager),
        // the line drawn through the recorded positions, then Export to the file the browse dialog gives
        [Fact]
        public void PartTrajectoryRecordedFromStartToStopIsExported()
        {
            Start(Mode.PREPARATION);
            var part = Primitive(PrimitiveType.Cube);
            Physicalize(KinematicsManager.PartType.MOBILE);
            var popup = Open<TrajectoryPopup>("PreparationMenu");
            Click(popup, "None/AddButton");
            Type(popup, "Valid/Trajectory/Width", "0.05");
            foreach (var (channel, value) in new[] { ("R", "0"), ("G", "51"), ("B", "255"), ("A", "255") })
                Type(popup, "Valid/Trajectory/Color" + channel, value);
            var line = part.GetComponent<LineRenderer>();
            Assert.Equal(0.05f, line.startWidth);
            Assert.Equal(new Color(0, 0.2f, 1, 1), line.sharedMaterial.color);
            Click(popup, "CloseButton");
            StartSimulation();

            popup = Open<TrajectoryPopup>("SimulationMenu");
            Assert.True(popup.transform.Find("Valid/Trajectory/Record/StartRecordButton").gameObject.activeSelf);
            int logs = Debug.Logs.Count;
            Click(popup, "Valid/Trajectory/Record/StartRecordButton");
            Drag(part, 20, 0.1f);
            Click(popup, "Valid/Trajectory/Record/StopRecordButton");
            Drag(part, 5, -1f); // after Stop: not recorded
            string file = Path.Combine(Dir, "part.csv");
            part.GetComponent<TrajectoryData>().exportFile = file; // the browse dialog's answer
            Click(popup, "Valid/Trajectory/ExportButton");

            Assert.Empty(Debug.Logs.Skip(logs).Where(l => l.Type == LogType.Exception).Select(l => l.Message));
            var rows = Rows(file);
            Assert.InRange(rows.Length, 5, 10); // a sample per 0.05 s (recordTimeStep) over 20 frames of 1/60 s
            Assert.All(rows, r => Assert.Equal(r[0] * 6, r[1], 3)); // dragged at 0.1 m a frame: x = 6 t
            Assert.Equal(rows.Length, line.positionCount); // the line through the recorded positions
            Assert.All(Enumerable.Range(0, rows.Length), i => Assert.Equal(rows[i][1], line.GetPosition(i).x, 3));
        }

        /// <summary>Player 1 created with PlayerPopup (the HUMAN template).</summary>
        static GameObject Player()
        {
            var players = Open<PlayerPopup>("PreparationMenu");
            Click(players, "Player1/PlayerNone/CreateButton");
            Host.Step();
            Click(players, "CloseButton");
            return Find<PlayerManager>().Player(0);
        }

        // PlayerTrajectoryPopup: a recorder on the player's head and right palm (its create buttons) in Preparation; under the
        // Simulation menu its record panel's Start and Stop (PlayerTrajectoryManager), then Export to the files the browse
        // dialog gives (one per node: the chosen name, the node's parent and name)
        [Fact]
        public void PlayerTrajectoryRecordedFromStartToStopIsExportedPerNode()
        {
            Start(Mode.PREPARATION);
            var player = Player();
            var popup = Open<PlayerTrajectoryPopup>("PreparationMenu");
            Click(popup, "Valid/Create/CreateButton1");
            Click(popup, "Valid/Create/CreateButton2");
            Assert.False(popup.transform.Find("Valid/Create/CreateButton1").gameObject.activeSelf);
            Click(popup, "CloseButton");
            StartSimulation();

            popup = Open<PlayerTrajectoryPopup>("SimulationMenu");
            Assert.True(popup.transform.Find("Valid/Trajectory/Record/StartRecordButton").gameObject.activeSelf);
            int logs = Debug.Logs.Count;
            Click(popup, "Valid/Trajectory/Record/StartRecordButton");
            Drag(player.transform.Find("Devices/HeadPos"), 20, 0.1f);
            Click(popup, "Valid/Trajectory/Record/StopRecordButton");
            Drag(player.transform.Find("Devices/HeadPos"), 5, -1f);
            foreach (var recorder in player.GetComponentsInChildren<TrajectoryRecorder>()) // the browse dialog's answer, run.csv
                recorder.data.exportFile = Path.Combine(Dir, "run_" + recorder.transform.parent.name + "_" + recorder.name + ".csv");
            Click(popup, "Valid/Trajectory/ExportButton");

            Assert.Empty(Debug.Logs.Skip(logs).Where(l => l.Type == LogType.Exception).Select(l => l.Message));
            var head = Rows(Path.Combine(Dir, "run_Devices_HeadPos.csv"));
            Assert.InRange(head.Length, 5, 10);
            Assert.All(head, r => Assert.Equal(r[0] * 6, r[1], 3));
            Assert.Equal(head.Length, Rows(Path.Combine(Dir, "run_RightHand_palm.csv")).Length);
        }

        // PlayerCalibrationPopup: its Mode dropdown switched to FRAME (one world node: its frame panel) and back to POINTS
        // (OnSetCalibToolMode), three parts set as the calibration points (their set buttons) in Preparation; under the
        // Simulation menu the player's tool enabled, the VR rig's tracker laid on each part in turn (the new point button),
        // then Calibrate: the rig moves so that the tracker's points meet the parts
        [Fact]
        public void PlayerCalibrationTakesItsPointsAndCalibratesTheRigInSimulation()
        {
            Start(Mode.PREPARATION);
            var player = Player();
            var parts = new[] { new Vector3(1, 0, 0), new Vector3(2, 0, 0), new Vector3(1, 0, 1) }.Select(p =>
            {
                Find<ObjectManager>().UnselectTarget();
                var part = Primitive(PrimitiveType.Cube);
                part.position = p;
                return part;
            }).ToArray();
            var popup = Open<PlayerCalibrationPopup>("PreparationMenu");
            var frame = popup.transform.Find("Valid/Frame").gameObject;
            foreach (var calibration in new[] { RalmeTor.Core.Utils.XdeCalibrationTool.CalibrationMode.FRAME, RalmeTor.Core.Utils.XdeCalibrationTool.CalibrationMode.POINTS })
            {
                Pick(popup, "Valid/ModePanel/Mode", (int)calibration);
                Assert.Equal(calibration == RalmeTor.Core.Utils.XdeCalibrationTool.CalibrationMode.FRAME, frame.activeSelf);
            }
            for (int i = 0; i < 3; i++)
            {
                Find<ObjectManager>().SelectTarget(parts[i]);
                Click(popup, "Valid/Points/Prepa/SetButton" + (i + 1));
            }
            Assert.Equal(parts[2].name, Text(popup, "Valid/Points/Prepa/WorldNodeName3").text);
            Click(popup, "CloseButton");
            StartSimulation();

            popup = Open<PlayerCalibrationPopup>("SimulationMenu");
            Assert.True(popup.transform.Find("Valid/Points/Simu").gameObject.activeSelf);
            Click(popup, "Valid/EnableButton");
            var rig = player.transform.Find("Devices/HTCVive");
            var tracker = rig.Find("Tracker");
            var offset = new Vector3(0.5f, 0, -0.25f); // the tracking space is turned and off the scene's
            var turn = Quaternion.Euler(0, 90, 0);
            foreach (var part in parts)
            {
                tracker.localPosition = Quaternion.Inverse(turn) * (part.position - offset);
                Host.Step();
                Click(popup, "Valid/Points/Simu/NewPointButton");
            }
            Assert.Equal("3", Text(popup, "Valid/Points/Simu/CalibPointId").text);
            Click(popup, "Valid/CalibrateButton");

            Assert.True((rig.position - offset).magnitude < 1e-4f, "rig at " + rig.position);
            Assert.True(Quaternion.Angle(turn, rig.rotation) < 0.01f, "rig turned " + rig.rotation.eulerAngles);
        }

        // ManipulationPopup: a custom velocity provider manipulator created in Preparation (its create button), its target
        // picked (the part, in secondary selection), then, on the empty slot past it, a keyboard manipulator (its panel
        // showing its keys); under the
        // Simulation menu the first one's attach/detach panel: Detach and Attach
        // (ManipulatorManager) let go of the part's body in the engine and take it again; the typed velocity reaches the engine,
        // and so does the keyboard manipulator's (its one velocity provider) while the right arrow key is held
        [Fact]
        public void ManipulatorAttachesAndDetachesItsPartInSimulation()
        {
            Start(Mode.PREPARATION);
            var objects = Find<ObjectManager>();
            var part = Primitive(PrimitiveType.Cube);
            Physicalize(KinematicsManager.PartType.MOBILE);
            var popup = Open<ManipulationPopup>("PreparationMenu");
            Click(popup, "Manipulator/None/CustomVelocityProviderButton");
            Click(popup, "Manipulator/Valid/Target/Idle/ChooseButton"); // the target is picked
            objects.SelectTarget(part);
            Click(popup, "Manipulator/Valid/Target/Choose/ConfirmButton");
            Assert.Equal(part.name, Text(popup, "Manipulator/Valid/Target/Name").text);
            Click(popup, "Manipulator/ScrollUpButton");
            Click(popup, "Manipulator/None/KeyboardButton");
            Assert.Equal("2", Text(popup, "Manipulator/Valid/Count").text);
            Assert.Equal("UpArrow PageUp", Field(popup, "Manipulator/Valid/Keyboard/Inputs/Up").text + " " + Field(popup, "Manipulator/Valid/Keyboard/Inputs/Front").text);
            Click(popup, "CloseButton");
            StartSimulation();

            popup = Open<ManipulationPopup>("SimulationMenu");
            Assert.True(popup.transform.Find("Manipulator/Valid/AttachDetach").gameObject.activeSelf);
            var manipulator = objects.sceneObjects.GetComponentInChildren<XdeCustomVelocityProvider>().GetComponent<XdeVelocityBasedManipulator>();
            var client = manipulator.Component.ClientComponent;
            Assert.Same(part.GetComponent<XdeRigidBody>().Component.ClientComponent, client.p_body);
            Assert.True(client.attached); // attach at start-up, the popup's default
            Click(popup, "Manipulator/Valid/AttachDetach/DetachButton");
            Assert.True(Until(() => !client.attached));
            Click(popup, "Manipulator/Valid/AttachDetach/AttachButton");
            Assert.True(Until(() => client.attached));
            Type(popup, "Manipulator/Valid/VelocityProvider/Inputs/Linear/ValueX", "0.25"); // the velocity that drives the part
            Assert.True(Until(() => client.device_velocity.linearVelocity.x == 0.25f));
            var keys = objects.sceneObjects.GetComponentInChildren<XdeCustomKeyboard>();
            Assert.Same(Assert.Single(keys.GetComponents<XdeVelocityProvider>()), keys.velocityProvider);
            var keysClient = keys.GetComponent<XdeVelocityBasedManipulator>().Component.ClientComponent;
            Host.KeyDown(KeyCode.RightArrow);
            Assert.True(Until(() => keysClient.device_velocity.linearVelocity == new Vector3(keys.linearSpeed, 0, 0)));
            Host.KeyUp(KeyCode.RightArrow);
        }

        // CameraPopup: three additional cameras created in Preparation (its create button, on the empty slot past the last),
        // named, the first two with their window off (Active); entering Simulation opens the third one's window
        // (CameraOpenGLGenerator, the stereo shaders under the player's StreamingAssets/XDE); under the Simulation menu the
        // popup steps through the simulation's cameras (its + and - buttons), each shown with its settings, and does not step
        // away from the one whose window is open
        [Fact]
        public void CameraPopupStepsThroughTheSimulationsCameras()
        {
            Start(Mode.PREPARATION);
            var popup = Open<CameraPopup>("PreparationMenu");
            foreach (string name in new[] { "Front", "Top", "Side" })
            {
                if (name != "Front") Click(popup, "Cameras/IncrButton");
                Click(popup, "Cameras/None/CreateButton");
                Type(popup, "Cameras/Valid/Name/Value", name);
                if (popup.transform.Find("Cameras/Valid/Active").GetComponent<UnityEngine.UI.Toggle>().isOn != (name == "Side"))
                    Click(popup, "Cameras/Valid/Active");
            }
            Click(popup, "CloseButton");
            int logs = Debug.Logs.Count;
            StartSimulation();
            Assert.Equal("XDE/Stereo", Assert.Single(Object.FindObjectsOfType<XdeStereo.XdeZMQOpenGlWindow>()).shaderPath);

            popup = Open<CameraPopup>("SimulationMenu");
            string Shown() => Text(popup, "Cameras/Id").text + " " + Field(popup, "Cameras/Valid/Name/Value").text;
            Assert.Equal("1 Front", Shown());
            Click(popup, "Cameras/IncrButton");
            Assert.Equal("2 Top", Shown());
            Click(popup, "Cameras/DecrButton");
            Assert.Equal("1 Front", Shown());
            Click(popup, "Cameras/IncrButton");
            Click(popup, "Cameras/IncrButton");
            Assert.Equal("3 Side", Shown());
            Click(popup, "Cameras/IncrButton"); // the last camera: no empty slot in Simulation
            Assert.Equal("3 Side", Shown());
            Click(popup, "Cameras/DecrButton"); // its window is open
            Assert.Equal("3 Side", Shown());
            Assert.Empty(Debug.Logs.Skip(logs).Where(l => l.Type == LogType.Exception).Select(l => l.Message));
        }

        // SafetyZonePopup: a zone on the cell (its create button), its first level (its add button: an area above the cell),
        // the robot part its target (its choose and add buttons); DistancePopup: a monitor (its create button, DistanceManager
        // adds its DistanceDisplayer) between the robot part and the cell. In Simulation the part is recorded (RecordPopup) while
        // dragged into the area; the Simulation menu's popups show the level's collision and the distance outside the area and,
        // once the record has ended and freed the menus it froze, inside (the zone's popup, left open, empties as the part
        // leaves). In Reporting the record is replayed at a frame chosen
        // with the slider (ReplayPopup: a paused replay, the menus frozen) and stopped: the Report menu's popups show that
        // frame's values, at the record's start and at its end
        [Fact]
        public void SafetyZoneAndDistanceShowTheirPartsValuesInSimulationAndInAReplay()
        {
            Start(Mode.PREPARATION);
            var objects = Find<ObjectManager>();
            var cell = Primitive(PrimitiveType.Cube);
            Physicalize(KinematicsManager.PartType.FIXED);
            objects.UnselectTarget();
            var robot = Primitive(PrimitiveType.Cube);
            robot.localScale = Vector3.one * 0.2f;
            robot.position = new Vector3(3, 0.05f, 0);
            Physicalize(KinematicsManager.PartType.MOBILE);
            ClickInView(cell.position);
            int logs = Debug.Logs.Count;
            var zone = Open<SafetyZonePopup>("PreparationMenu");
            Click(zone, "None/CreateButton");
            Click(zone, "Valid/Prepa/AddLevel1");
            Click(zone, "Valid/SafetyTarget/SafetyTargetIdle/ChooseButton");
            objects.SelectTarget(robot);
            Click(zone, "Valid/SafetyTarget/SafetyTargetChoose/AddButton");
            Assert.Equal(robot.name, Text(zone, "Valid/Prepa/CollidersText").text.Trim());
            Click(zone, "CloseButton");
            var distance = Open<DistancePopup>("PreparationMenu");
            Click(distance, "None/CreateButton");
            objects.SelectTarget(robot);
            Click(distance, "Valid/Target/Valid/AddTargets1Button");
            objects.SelectTarget(cell);
            Click(distance, "Valid/Target/Valid/AddTargets2Button");
            Host.Step(3);
            Assert.Equal(2, objects.sceneObjects.GetComponentInChildren<DistanceDisplayer>().GetComponent<LineRenderer>().positionCount);
            Click(distance, "CloseButton");
            objects.UnselectTarget();
            StartSimulation();

            var recorder = Find<SceneRecorder>();
            recorder.recordPath = Path.Combine(Dir, "run.xrf"); // the record dialog's answer
            // the zone's level and the distance, each popup opened from the menu's button (opening the zone closes the distance)
            string Shown(string menu)
            {
                distance = Open<DistancePopup>(menu);
                Host.Step();
                string gap = Text(distance, "Valid/Display/DistanceIndicator/Value").text;
                zone = Open<SafetyZonePopup>(menu);
                Host.Step();
                return Text(zone, "Valid/Simu/LevelText1").text.Trim() + " " + gap;
            }
            Assert.Equal(" 3000", Shown("SimulationMenu")); // outside the area, 3 m from the cell
            var record = Open<RecordPopup>("MainMenu");
            Click(record, "RecorderIdle/RecordButton"); // the menus frozen, their popups closed, while it records
            Assert.True(Until(() => recorder.IsRecording, 100));
            for (int i = 1; i <= 30; i++) { robot.position = new Vector3(3 - i * 0.1f, 0.05f, 0); Host.Step(); } // into the area (0.5 m wide, 0.05 m above the cell)
            Host.Step(5); // at rest there, the record's last frames
            bool loaded = false;
            recorder.ReplayLoaded += () => loaded = true;
            Click(record, "RecorderRecord/StopButton");
            Assert.True(Until(() => loaded && !recorder.IsRecording, 500));
            Assert.Equal(robot.name + " 50", Shown("SimulationMenu"));
            robot.position = new Vector3(3, 0.05f, 0); // out of the area again, the zone's popup open
            Host.Step(2);
            Assert.Equal("", Text(zone, "Valid/Simu/LevelText1").text.Trim());
            StudioScenes.Click("GUI/SimulationMenu/StopButton");
            Assert.True(Until(() => Find<XdeScene>().SimulationState == SIMULATION_STATE.STOP));
            StudioScenes.Click("GUI/ApplicationMenu/ReportingButton");
            Assert.True(Until(() => GameObject.Find("GUI/ReportMenu") != null));

            var replay = Open<ReplayPopup>("MainMenu");
            loaded = false;
            recorder.LoadReplayScene(); // ReplayPopup.OnReplayFileBrowse, the dialog answering the record
            Assert.True(Until(() => loaded, 500));
            var slider = replay.transform.Find("ReplaySlider").GetComponent<UnityEngine.UI.Slider>();
            // the frame chosen with the slider: moved from the start frame (at the start frame it starts nothing), a replay starts
            // paused at the frame it is moved to (the menus frozen), then it is moved to frame; stopped, the replay ends there and
            // the menus are free again
            string ShownAt(int frame)
            {
                Slide(replay, "ReplaySlider", 1);
                Assert.True(Until(() => recorder.IsReplaying, 100));
                Slide(replay, "ReplaySlider", frame);
                Click(replay, "ReplayerPause/StopButton");
                Assert.True(Until(() => !recorder.IsReplaying, 500));
                return Shown("ReportMenu");
            }
            Assert.Equal(robot.name + " 50", ShownAt((int)slider.maxValue)); // in the area at the record's end
            Assert.Equal(" 3000", ShownAt(0)); // outside at its start
            Assert.Empty(Debug.Logs.Skip(logs).Where(l => l.Type == LogType.Exception).Select(l => l.Message));
        }

        // CollisionMonitorPopup and RobotMonitorPopup: two monitors of each made and named in Preparation (a part watched by each
        // collision monitor; the robot monitors rooted on the parts); under the Report menu each popup browses its monitors
        // (its next and previous buttons, no empty slot past the last), showing each one's name (and the robot's root; the
        // collision monitor lists the contacts a replay gives: none, the engine stand-in computes none)
        [Fact]
        public void CollisionAndRobotMonitorsAreBrowsedInReporting()
        {
            Start(Mode.PREPARATION);
            var (part, arm) = HingedParts();
            var watched = new[] { ("Base watch", part.position), ("Arm watch", OnArm(arm)) }; // where each is clicked in the 3D view
            var collision = Open<CollisionMonitorPopup>("PreparationMenu");
            foreach (var (name, seen) in watched)
            {
                Click(collision, "NextButton"); // the empty slot past the last monitor
                Click(collision, "None/CreateButton");
                ClickInView(seen);
                Click(collision, "Valid/Target/Valid/AddTargets1Button");
                Type(collision, "Valid/MonitorName", name);
            }
            var robot = Open<RobotMonitorPopup>("PreparationMenu"); // closes the collision popup
            foreach (var (name, seen) in watched)
            {
                ClickInView(seen);
                Click(robot, "NextButton");
                Click(robot, "None/AddButton");
                Click(robot, "Valid/Prepa/SetRootButton");
                Type(robot, "Valid/MonitorName", name);
            }
            StudioScenes.Click("GUI/ApplicationMenu/ReportingButton");
            Assert.True(Until(() => GameObject.Find("GUI/ReportMenu") != null));

            // each popup opened in turn browses its monitors: the first, next, next again (no slot past the last), previous
            string[] Browse(System.Func<string> shown, System.Action next, System.Action previous)
            {
                string first = shown();
                next();
                string second = shown();
                next();
                string last = shown();
                previous();
                return new[] { first, second, last, shown() };
            }
            collision = Open<CollisionMonitorPopup>("ReportMenu");
            string Collision() => Text(collision, "MonitorId").text + "/" + Text(collision, "Valid/MonitorCount").text + " " + Field(collision, "Valid/MonitorName").text;
            Assert.Equal(new[] { "1/2 Base watch", "2/2 Arm watch", "2/2 Arm watch", "1/2 Base watch" }, Browse(Collision, () => Click(collision, "NextButton"), () => Click(collision, "PreviousButton")));
            robot = Open<RobotMonitorPopup>("ReportMenu");
            string Robot() => Text(robot, "MonitorId").text + "/" + Text(robot, "Valid/MonitorCount").text + " " + Field(robot, "Valid/MonitorName").text + ": " + Text(robot, "Valid/RootName").text;
            Assert.Equal(new[] { "1/2 Base watch: " + part.name, "2/2 Arm watch: " + arm.name, "2/2 Arm watch: " + arm.name, "1/2 Base watch: " + part.name }, Browse(Robot, () => Click(robot, "NextButton"), () => Click(robot, "PreviousButton")));
        }

        /// <summary>The time and x columns of a trajectory file's rows.</summary>
        static float[][] Rows(string file) =>
            File.ReadAllLines(file).Skip(1).Select(l => l.Split(';').Take(2).Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray()).ToArray();
    }
}
