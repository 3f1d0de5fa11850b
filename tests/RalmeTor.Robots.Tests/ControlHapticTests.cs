/*
 * Exercises the robot safety monitor and the haptic button listener in scenes built with the core,
 * robots, robot control and haptic installers. Each test builds its objects inside Load and starts
 * physics. It then writes values into engine components reached through ClientComponent, steps
 * frames, and checks what the Unity side shows.
 */
using System;
using System.Threading.Tasks;
using RalmeTor.Control;
using RalmeTor.Core;
using RalmeTor.Haptic;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Zenject;

namespace RalmeTor.Robots.Tests
{
    /// <summary>The robot safety monitor and the haptic arm's buttons, through the scene cycle.</summary>
    [Collection("Unity host")]
    public class ControlHapticTests : IDisposable
    {
        private XdeScene m_scene;

        /// <summary>
        /// Host keeps static scene state, so it is reset before and after every test.
        /// </summary>
        public ControlHapticTests() => Host.Reset();

        public void Dispose() => Host.Reset();

        private void Load(Action<GameObject> build)
        {
            Host.RegisterScene("Control", _ =>
            {
                var context = new GameObject("SceneContext").AddComponent<SceneContext>();
                var go = context.gameObject;
                // All four installers run on one context, so components from each of those modules
                // can be injected in the same scene.
                context.Installers = new MonoInstaller[] { go.AddComponent<XdeCoreInstaller>(), go.AddComponent<RobotsInstaller>(), go.AddComponent<RobotControlInstaller>(), go.AddComponent<HapticInstaller>() };
                var root = new GameObject("Scene");
                m_scene = root.AddComponent<XdeScene>();
                build(root);
            });
            Host.LoadScene("Control");
            Host.Step();
        }

        [Fact]
        public async Task RobotMonitorReadsTheEngineValuesAndFlagsDangers()
        {
            XdeControlRobotMonitor monitor = null;
            XdeRigidBody tool = null;
            Load(root =>
            {
                var baseBody = root.AddComponent<XdeRigidBody>();
                tool = new GameObject("Tool").AddComponent<XdeRigidBody>();
                tool.transform.SetParent(root.transform);
                var joint = tool.gameObject.AddComponent<XdeHingeJoint>();
                joint.parentBody = baseBody;
                var model = root.AddComponent<XdeControlModel>();
                model.rootBody = baseBody;
                monitor = root.AddComponent<XdeControlRobotMonitor>();
                monitor.model = model;
                monitor.body = tool;
                // A contact area of 2 turns the effort of 60 set below into a pressure of 30.
                monitor.contactArea = 2;
            });
            await m_scene.StartPhysicAsync();
            // The engine monitor is reached by reflection on the runtime type of UnityComponent.
            var engine = (xde.client.control.RobotMonitor)monitor.UnityComponent.GetType().GetProperty("ClientComponent").GetValue(monitor.UnityComponent);

            // The model rooted at the base also includes the tool hinged to it, which gives two
            // bodies.
            Assert.Equal(2, engine.p_model.p_bodies.Count);
            Assert.Same(tool.Component.ClientComponent, engine.p_body);
            engine.kinetic_energy = 0.2;
            engine.effective_effort = new Vector3(0, 0, 60);
            Host.Step();
            // 60 along z over an area of 2 gives 30, which must be flagged as dangerous, while the
            // effort of 60 and the energy of 0.2 must not be.
            Assert.Equal(30, monitor.effectivePressure, 4);
            Assert.True(monitor.isPressureDangerous);
            Assert.False(monitor.isEffortDangerous || monitor.isEnergyDangerous);
        }

        [Fact]
        public async Task VirtuoseButtonsAttachTheManipulatorAndLockTheGripper()
        {
            XdeVirtuose virtuose = null;
            XdeHapticManipulator manipulator = null;
            XdeRobotSimpleController controller = null;
            Load(root =>
            {
                var body = root.AddComponent<XdeRigidBody>();
                var robot = root.AddComponent<XdeRobot>();
                // The robot is built from the hierarchy before the controller is pointed at it.
                robot.BuildFromHierarchy();
                controller = root.AddComponent<XdeRobotSimpleController>();
                controller.core = robot;
                var arm = new GameObject("Virtuose");
                virtuose = arm.AddComponent<XdeVirtuose>();
                manipulator = arm.AddComponent<XdeHapticManipulator>();
                manipulator.device = virtuose;
                manipulator.targetRigidBody = body;
                // Auto-attach is off, so only the buttons can attach the manipulator.
                manipulator.autoAttach = false;
                var listener = arm.AddComponent<XdeVirtuoseButtonListener>();
                listener.virtuose = virtuose;
                listener.manipulator = manipulator;
                listener.robot = controller;
                listener.lockButtonIndex = 2;
            });
            await m_scene.StartPhysicAsync();
            var simple = (xde.client.robots.RobotSimpleController)controller.UnityComponent.GetType().GetProperty("ClientComponent").GetValue(controller.UnityComponent);

            // With buttons 0 and 2 down, the test expects the manipulator attached and, through
            // lock index 2, the gripper locked.
            virtuose.Component.buttons.data.AddRange(new[] { true, false, true });
            Host.Step(2);
            Assert.True(manipulator.IsAttached);
            Assert.True(simple.gripperLocked);

            // Pressing button 1 and releasing button 2 must detach the manipulator and unlock the
            // gripper, even with button 0 still held.
            virtuose.Component.buttons.data[1] = true;
            virtuose.Component.buttons.data[2] = false;
            Host.Step(2);
            Assert.False(manipulator.IsAttached);
            Assert.False(simple.gripperLocked);
        }
    }
}
