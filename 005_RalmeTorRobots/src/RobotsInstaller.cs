/*
 * Zenject installer for the robots module: it registers the robots plugin name with XdeClient,
 * then binds each robot adapter class used by the [Inject] fields of the robot behaviours.
 * AsTransient gives every injection point a fresh instance, so two behaviours of the same kind are
 * never handed the same adapter object.
 */
using xde.client;
using xde.client.robots;
using UnityEngine;
using Zenject;
using RalmeTor.Robots.Component;

namespace RalmeTor.Robots
{
    [AddComponentMenu("XDE/Robots/Xde Robots Installer")]
    public class RobotsInstaller : MonoInstaller
    {
        public override void InstallBindings()
        {
            XdeClient.AddBasePlugin(PluginFactory.pluginName);
            
            Container.Bind<UCRobot>().AsTransient();
            Container.Bind<UCRobotPositionMonitor>().AsTransient();
            Container.Bind<UCRobotVelocityMonitor>().AsTransient();
			Container.Bind<UCRobotPDController>().AsTransient();
            Container.Bind<UCManualGripperController>().AsTransient();
            Container.Bind<UCRobotSimpleController>().AsTransient();
            Container.Bind<UCRobotArticularTrajectoryPlayer>().AsTransient();
            Container.Bind<UCRobotArticularTrajectoryRecorder>().AsTransient();
            Container.Bind<UCRobotMove>().AsTransient();
            Container.Bind<UCCortexBridge>().AsTransient();
        }
    }
}
