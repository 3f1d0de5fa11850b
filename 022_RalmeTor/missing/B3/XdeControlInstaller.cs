using UnityEngine;
using Zenject;
using RalmeTor.Core.Component;

namespace RalmeTor.Core
{
    /// <summary>
    /// Binds the unity components of the controllers, monitors, manipulators and collision
    /// behaviours (one per behaviour), beside XdeCoreInstaller's bodies and joints.
    /// </summary>
    [AddComponentMenu("XDE/Core/Xde Control Installer")]
    public class XdeControlInstaller : MonoInstaller
    {
        public override void InstallBindings()
        {
            Container.Bind<UCUnitJointPDController>().AsTransient();
            Container.Bind<UCCartesianPDcoupling>().AsTransient();
            Container.Bind<UCInternalPDcoupling>().AsTransient();
            Container.Bind<UCRigidBodySlidingVelocity>().AsTransient();
            Container.Bind<UCRigidBodyVelocityMonitor>().AsTransient();
            Container.Bind<UCJointMonitor>().AsTransient();
            Container.Bind<UCPerformancesTimerMonitor>().AsTransient();
            Container.Bind<UCDistanceMonitor>().AsTransient();
            Container.Bind<UCManipulator>().AsTransient();
            Container.Bind<UCSweptVolume>().AsTransient();
            Container.Bind<UCCollisionRuleSet>().AsTransient();
            Container.Bind<UCCollisionGroupsMonitor>().AsTransient();
        }
    }
}
