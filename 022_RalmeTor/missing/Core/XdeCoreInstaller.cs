/*
 * Declares the dependency-injection bindings for the core scene. A single scene manager is shared
 * by everything injected from this container, and each unity component type gets a transient
 * binding, so every behaviour whose field asks for one gets its own instance. Zenject runs
 * InstallBindings when the context starts, before it injects the scene's behaviours.
 */
using UnityEngine;
using Zenject;
using RalmeTor.Core.Component;

namespace RalmeTor.Core
{
    /// <summary>
    /// Binds the scene manager (one per scene context) and the core unity components (one per
    /// behaviour: bodies, joints, controllers, monitors, manipulators and collision), as
    /// RobotsInstaller does for the robots.
    /// </summary>
    [AddComponentMenu("XDE/Core/Xde Core Installer")]
    public class XdeCoreInstaller : MonoInstaller
    {
        public override void InstallBindings()
        {
            Container.Bind<XsmSceneManager>().AsSingle();
            // Transient binding matters because each component keeps per-behaviour state, such as
            // a scale or a contact buffer, and one shared instance would mix behaviours; the two
            // joint monitors, for example, each get their own UCJointMonitor.
            Container.Bind<UCRigidBody>().AsTransient();
            Container.Bind<UCJoint>().AsTransient();
            Container.Bind<UCUnitJointPDController>().AsTransient();
            Container.Bind<UCCartesianPDcoupling>().AsTransient();
            Container.Bind<UCInternalPDcoupling>().AsTransient();
            Container.Bind<UCRigidBodySlidingVelocity>().AsTransient();
            Container.Bind<UCRigidBodyVelocityMonitor>().AsTransient();
            Container.Bind<UCJointMonitor>().AsTransient();
            Container.Bind<UCPerformancesTimerMonitor>().AsTransient();
            Container.Bind<UCDistanceMonitor>().AsTransient();
            Container.Bind<UCManipulator>().AsTransient();
            Container.Bind<UCSkeletonTracker>().AsTransient();
            Container.Bind<UCSweptVolume>().AsTransient();
            Container.Bind<UCCollisionRuleSet>().AsTransient();
            Container.Bind<UCCollisionGroupsMonitor>().AsTransient();
            Container.Bind<UCWebServiceGet>().AsTransient();
            Container.Bind<UCWSExtract>().AsTransient();
            Container.Bind<UCWSToBool>().AsTransient();
            Container.Bind<UCWSToInt>().AsTransient();
            Container.Bind<UCWSToUnitJointController>().AsTransient();
            Container.Bind<UCWSToRigidBodySlidingVelocity>().AsTransient();
            Container.Bind<UCWSToWeldableJoint>().AsTransient();
            Container.Bind<UCWSToGraspManipulator>().AsTransient();
            Container.Bind<UCWSToSetPosition>().AsTransient();
            Container.Bind<UCCircularBeam>().AsTransient();
            // The wire interaction components come from another namespace but are bound in this
            // same container.
            Container.Bind<EFlexible.Component.UCWireInteraction>().AsTransient();
            Container.Bind<EFlexible.Component.UCWireInteractionStretcher>().AsTransient();
        }
    }
}
