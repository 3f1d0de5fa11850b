/*
 * Tests the robot components on one two-joint robot: Base, an Arm hinged to it starting at 30
 * degrees, and a Slider on a prismatic joint starting at 0.1 metres. Load builds that hierarchy
 * inside the scene builder and calls BuildFromHierarchy once both joints are attached. It then
 * runs the test's add callback, so added components can reference m_robot. Tests start physics,
 * reach engine clients by reflection, and check the unit conversion in both directions: the hinge
 * is in degrees on the Unity side and radians on the engine side, while the slider stays in
 * metres.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RalmeTor.Core;
using RalmeTor.Robots.Component;
using RalmeTor.Robots.Monitoring;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Zenject;

namespace RalmeTor.Robots.Tests
{
    /// <summary>The robot jobs on a two-joint robot: Base, Arm on a hinge (degrees), Slider on a prismatic joint (metres).</summary>
    [Collection("Unity host")]
    public class RobotJobTests : IDisposable
    {
        private GameObject m_root;
        private XdeScene m_scene;
        /// <summary>
        /// Set by Load's builder and null until a test calls Load.
        /// </summary>
        private XdeRobot m_robot;
        private XdeHingeJoint m_hinge;
        private XdePrismaticJoint m_slider;

        public RobotJobTests() => Host.Reset();

        public void Dispose() => Host.Reset();

        /// <summary>Loads a scene with a SceneContext running XdeCoreInstaller and RobotsInstaller, the robot, and what add puts on it.</summary>
        private void Load(Action add = null)
        {
            Host.RegisterScene("Robots", _ =>
            {
                var context = new GameObject("SceneContext").AddComponent<SceneContext>();
                context.Installers = new MonoInstaller[] { context.gameObject.AddComponent<XdeCoreInstaller>(), context.gameObject.AddComponent<RobotsInstaller>() };
                m_root = new GameObject("Scene");
                m_scene = m_root.AddComponent<XdeScene>();
                var robotGo = new GameObject("Robot");
                robotGo.transform.SetParent(m_root.transform);
                var baseBody = Body("Base", robotGo.transform);
                var arm = Body("Arm", baseBody.transform);
                m_hinge = arm.gameObject.AddComponent<XdeHingeJoint>();
                m_hinge.parentBody = baseBody;
                m_hinge.childBody = arm;
                m_hinge.initialAngle = 30;
                var slider = Body("Slider", arm.transform);
                m_slider = slider.gameObject.AddComponent<XdePrismaticJoint>();
                m_slider.parentBody = arm;
                m_slider.childBody = slider;
                m_slider.initialPosition = 0.1;
                m_robot = robotGo.AddComponent<XdeRobot>();
                // BuildFromHierarchy runs after both joints are attached, and the tests index the
                // hinge as joint 0 and the slider as joint 1.
                m_robot.BuildFromHierarchy();
                // add runs last, so m_robot already exists for whatever it attaches.
                add?.Invoke();
            });
            Host.LoadScene("Robots");
            Host.Step();
        }

        private static XdeRigidBody Body(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            return go.AddComponent<XdeRigidBody>();
        }

        private XdeRobotPDController AddPD()
        {
            var pd = m_robot.gameObject.AddComponent<XdeRobotPDController>();
            // After Initialize, desiredPosition holds the initial joint values 30 and 0.1.
            pd.Initialize(m_robot);
            return pd;
        }

        /// <summary>The engine client behind a behaviour's unity component.</summary>
        private static T Client<T>(XdeBehaviour b) => (T)b.UnityComponent.GetType().GetProperty("ClientComponent").GetValue(b.UnityComponent);

        private void SetJoints(double angleRad, double position)
        {
            // Writes engine-side positions directly, so the hinge value is in radians, not in the
            // degrees used on the Unity side.
            m_hinge.Component.ClientComponent.position = angleRad;
            m_slider.Component.ClientComponent.position = position;
        }

        [Fact]
        public async Task PDControllerEnablesControlAndWritesScaledTargets()
        {
            XdeRobotPDController pd = null;
            Load(() => pd = AddPD());
            // Before physics starts, the desired positions come straight from the initial joint
            // values.
            Assert.Equal(new[] { 30, 0.1 }, pd.desiredPosition);
            // Gains are set before start and must still reach the engine client afterwards.
            await pd.SetGainsAsync(new[] { 1e6, 1e5 }, new[] { 100.0, 10.0 });
            await m_scene.StartPhysicAsync();
            var client = Client<xde.client.robots.RobotPDController>(pd);

            await pd.EnableControlAsync(new[] { true, false });
            // 90 degrees becomes pi/2 and 180 degrees per second becomes pi, while the slider's
            // 0.25 and 0.5 are passed on unscaled.
            pd.Write(new[] { 90.0, 0.25 }, new[] { 180.0, 0.5 });

            Assert.Equal(new[] { true, false }, client.enabled.data);
            Assert.Equal(new[] { 1e6, 1e5 }, client.p_proportional_gain.data);
            Assert.Same(m_robot.Component, client.robot);
            Assert.Equal(Math.PI / 2, client.desired_state.data[0], 9);
            Assert.Equal(0.25, client.desired_state.data[1], 9);
            Assert.Equal(Math.PI, client.desired_velocity.data[0], 9);
            // Writing targets does not change the robot's stored initial position.
            Assert.Equal(30, m_robot.InitialPosition[0]);
        }

        [Fact]
        public async Task SimpleControllerStartsStopsAndLocksTheGripper()
        {
            XdeRobotSimpleController controller = null;
            XdeManualGripperController gripperController = null;
            XdeRobot gripper = null;
            Load(() =>
            {
                var gripperGo = new GameObject("Gripper");
                gripperGo.transform.SetParent(m_root.transform);
                Body("Finger", gripperGo.transform);
                gripper = gripperGo.AddComponent<XdeRobot>();
                gripper.BuildFromHierarchy();
                gripperController = gripperGo.AddComponent<XdeManualGripperController>();
                controller = m_robot.gameObject.AddComponent<XdeRobotSimpleController>();
                controller.core = m_robot;
            });
            // Starting the controller must fail before physics has started.
            Assert.False(await controller.StartControllerAsync());
            await m_scene.StartPhysicAsync();
            var client = Client<xde.client.robots.RobotSimpleController>(controller);

            Assert.True(await controller.SetGripperAsync(gripper));
            Assert.True(await controller.SetGripperControllerAsync(gripperController));
            Assert.True(await controller.StartControllerAsync());
            Assert.True(await controller.LockGripperAsync());

            Assert.Same(m_robot.Component, client.core);
            // The gripper and its controller reach the engine by id, not by reference.
            Assert.Equal(gripper.Component.getId(), client.gripperId);
            Assert.Equal(gripperController.Component.getId(), client.gripperControllerId);
            Assert.True(client.started && client.gripperLocked);
            Assert.True(await controller.UnlockGripperAsync());
            Assert.True(await controller.StopControllerAsync());
            // Unlocking and stopping clear both flags.
            Assert.False(client.started || client.gripperLocked);
        }

        [Fact]
        public async Task MoveJointReturnsAMotionIdOrMinusOneWithoutComponent()
        {
            XdeRobotMove move = null;
            Load(() =>
            {
                move = m_robot.gameObject.AddComponent<XdeRobotMove>();
                move.robots = new[] { m_robot };
            });
            // Created outside the loaded scene; the test expects it to return -1 even after
            // physics starts.
            var uninjected = new GameObject("Loose").AddComponent<XdeRobotMove>();

            // -1 means no motion was issued, because physics has not started yet.
            Assert.Equal(-1, await move.MoveJointAsync(new[] { 45.0, 0.2 }, 1.0));
            await m_scene.StartPhysicAsync();
            // Once physics runs, both argument forms return 0.
            Assert.Equal(0, await move.MoveJointAsync(new[] { 45.0, 0.2 }, 1.0));
            Assert.Equal(0, await move.MoveJointAsync(new[] { 45.0, 0.2 }, 0.5, 0.5));
            Assert.Equal(-1, await uninjected.MoveJointAsync(new[] { 45.0, 0.2 }, 1.0));
            Assert.False(move.IsMoving);
        }

        [Fact]
        public async Task RecordedTrajectorySavedAndLoadedPlaysTheSameKeypoints()
        {
            XdeRobotArticularTrajectoryRecorder recorder = null;
            XdeRobotArticularTrajectoryPlayer player = null;
            Load(() =>
            {
                var pd = AddPD();
                recorder = m_robot.gameObject.AddComponent<XdeRobotArticularTrajectoryRecorder>();
                recorder.recordAtStart = false;
                recorder.saveAtStop = false;
                // Recording is started by hand, so the three steps below give the three keypoints
                // checked later.
                recorder.period = 0.01;
                var playerGo = new GameObject("Player");
                playerGo.transform.SetParent(m_robot.transform);
                player = playerGo.AddComponent<XdeRobotArticularTrajectoryPlayer>();
                player.controller = pd;
                player.enableAtStartup = false;
            });
            // A real temporary file makes saving and loading go through disk, and the finally
            // block removes it.
            string file = Path.GetTempFileName();
            try
            {
                await m_scene.StartPhysicAsync();
                await recorder.StartRecordingAsync(false);
                Assert.Equal(RecordState.Recording, recorder.state);
                for (int i = 0; i < 3; i++)
                {
                    // Steps 0, 1 and 2 put the hinge at 0, 0.1 and 0.2 rad and the slider at 0,
                    // 0.01 and 0.02.
                    SetJoints(0.1 * i, 0.01 * i);
                    Host.Step();
                }
                await recorder.StopRecordingAsync();
                recorder.filename = file;
                Assert.True(await recorder.SaveRecordingAsync());

                Assert.True(await player.LoadTrajectoryAsync(file));
                await player.PlayAsync();

                Assert.Equal(3, player.keypoints.Count);
                // Keypoints keep engine units: 0.2 rad rather than degrees, and 0.02 metres.
                Assert.Equal(new[] { 0.2, 0.02 }, player.keypoints[2].positions);
                // Keypoint 2 was taken two steps after the first, so its timing is 2 * timeStep.
                Assert.Equal(2 * m_scene.timeStep, player.keypoints[2].timing, 9);
                // 10 is the 0.1 change in the first joint divided by 0.01.
                Assert.Equal(10, player.keypoints[1].velocities[0], 6);
                Assert.True(player.isPlaying);
                Host.Step();
                // After one more frame, the player has moved to index 1 of 3.
                Assert.Equal(3, player.total);
                Assert.Equal(1, player.index);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public async Task PositionAndVelocityMonitorsReadEachStep()
        {
            XdeRobotPositionMonitor position = null;
            XdeRobotVelocityMonitor velocity = null;
            Load(() =>
            {
                position = m_robot.gameObject.AddComponent<XdeRobotPositionMonitor>();
                position.robot = m_robot;
                velocity = m_robot.gameObject.AddComponent<XdeRobotVelocityMonitor>();
                velocity.robot = m_robot;
            });
            await m_scene.StartPhysicAsync();
            var positionClient = Client<xde.client.robots.RobotPositionMonitor>(position);
            var velocityClient = Client<xde.client.robots.RobotVelocityMonitor>(velocity);

            // Engine values are written in radians and metres, and the monitors must pick them up
            // on the next step.
            positionClient.position.data.AddRange(new[] { Math.PI / 2, 0.3 });
            velocityClient.velocity.data.AddRange(new[] { Math.PI, 0.1 });
            Host.Step();

            // pi/2 reads back as 90 and pi as 180, while the prismatic values stay as written.
            Assert.Equal(90, position.currentPosition[0], 9);
            Assert.Equal(0.3, position.currentPosition[1], 9);
            Assert.Equal(180, velocity.currentVelocity[0], 9);
            Assert.Equal(0.1, velocity.currentVelocity[1], 9);
        }

        [Fact]
        public async Task JogPanelWritesTheDesiredPositions()
        {
            XdeRobotPDController pd = null;
            Load(() =>
            {
                pd = AddPD();
                // With the jog panel in the scene, edits to desiredPosition must reach the engine
                // on the next step.
                m_root.AddComponent<XdeRobotGUI>();
            });
            await m_scene.StartPhysicAsync();
            var client = Client<xde.client.robots.RobotPDController>(pd);

            pd.desiredPosition[0] = 45;
            pd.desiredPosition[1] = 0.5;
            Host.Step();

            // 45 degrees reaches the engine as pi/4, and 0.5 metres passes through unchanged.
            Assert.Equal(Math.PI / 4, client.desired_state.data[0], 6);
            Assert.Equal(0.5, client.desired_state.data[1], 6);
            // Jogging leaves the robot's initial position of 30 degrees and 0.1 untouched.
            Assert.Equal(new[] { 30, 0.1 }, m_robot.InitialPosition);
        }
    }
}
