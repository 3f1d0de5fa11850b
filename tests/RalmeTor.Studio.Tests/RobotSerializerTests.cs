using System.Collections.Generic;
using System.Linq;
using RalmeTor.Core;
using RalmeTor.Robots;
using RalmeTor.Studio.SerializerV8;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace RalmeTor.Studio.Tests
{
    /// <summary>A scene with a robot, its controller and monitor saved by the V8 robot serializers and read back into new objects, as ComponentListSerializer does.</summary>
    [Collection("Unity host")]
    public class RobotSerializerTests : StudioStart
    {
        static GameObject Tree(string prefix, out XdeRobot robot, out XdeRigidBody[] bodies)
        {
            var robotGo = new GameObject(prefix + "Robot");
            bodies = new[] { "Base", "Arm" }.Select(n => new GameObject(prefix + n).AddComponent<XdeRigidBody>()).ToArray();
            bodies[1].transform.SetParent(bodies[0].transform);
            bodies[0].transform.SetParent(robotGo.transform);
            robot = robotGo.AddComponent<XdeRobot>();
            return robotGo;
        }

        /// <summary>Size, then write; the size must be the bytes written.</summary>
        static byte[] Save(IComponentSerializer s, Component c)
        {
            var buffer = new byte[s.Size(c)];
            Assert.Equal(buffer.Length, s.Serialize(buffer, c, 0));
            return buffer;
        }

        [Fact]
        public void RobotWithControllerAndMonitorSavesAndLoads()
        {
            Start(ApplicationManager.ApplicationMode.PREPARATION);
            var oldGo = Tree("old", out XdeRobot robot, out XdeRigidBody[] bodies);
            robot.root = bodies[0];
            robot.robotBodies = bodies.Select(b => new XdeRobot.XdeRobotBody { body = b }).ToArray();
            var pd = oldGo.AddComponent<XdeRobotPDController>();
            pd.robot = robot;
            pd.desiredPosition = new[] { 30.0 };
            pd.proportionalGain = new[] { 1e5 };
            pd.enableOnStart = new[] { true };
            var monitor = oldGo.AddComponent<RalmeTor.Robots.Monitoring.XdeRobotPositionMonitor>();
            monitor.robot = robot;
            monitor.currentPosition = new[] { 0.5 };

            // the serializers as the scene's robots plugin registers them
            var plugin = Find<XdeRobotsSerializer>();
            var robotSerializer = plugin.Serializers[typeof(XdeRobot)];
            var pdSerializer = plugin.Serializers[typeof(XdeRobotPDController)];
            var recorder = plugin.FrameRecorders[typeof(RalmeTor.Robots.Monitoring.XdeRobotPositionMonitor)];
            var robotBytes = Save(robotSerializer, robot);
            var pdBytes = Save(pdSerializer, pd);
            var frame = Save(recorder, monitor);

            var newGo = Tree("new", out XdeRobot loaded, out XdeRigidBody[] newBodies);
            SceneSerializer.oldUidToNewGO = new Dictionary<int, GameObject>
            {
                { oldGo.GetInstanceID(), newGo }, { bodies[0].gameObject.GetInstanceID(), newBodies[0].gameObject }, { bodies[1].gameObject.GetInstanceID(), newBodies[1].gameObject },
            };
            pdSerializer.Create(pdBytes, newGo, 0);
            robotSerializer.Deserialize(robotBytes, loaded, 0);
            Assert.Equal(pdBytes.Length, pdSerializer.Deserialize(pdBytes, newGo.GetComponent<XdeRobotPDController>(), 0));
            var newMonitor = newGo.AddComponent<RalmeTor.Robots.Monitoring.XdeRobotPositionMonitor>();
            recorder.Deserialize(frame, newMonitor, 0);

            Assert.Same(newBodies[0], loaded.root);
            Assert.Equal(newBodies, loaded.robotBodies.Select(b => b.body));
            var newPd = newGo.GetComponent<XdeRobotPDController>();
            Assert.Same(loaded, newPd.robot);
            Assert.Equal(new[] { 30.0 }, newPd.desiredPosition);
            Assert.Equal(new[] { 1e5 }, newPd.proportionalGain);
            Assert.Equal(new[] { true }, newPd.enableOnStart);
            Assert.Equal(new[] { 0.5 }, newMonitor.currentPosition);
        }
    }
}
