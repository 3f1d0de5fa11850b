using UnityEngine;
using Zenject;
using RalmeTor.Core.Component;

namespace RalmeTor.Core
{
    /// <summary>
    /// Binds the scene manager (one per scene context) and the core unity components (one per
    /// behaviour), as RobotsInstaller does for the robots.
    /// </summary>
    [AddComponentMenu("XDE/Core/Xde Core Installer")]
    public class XdeCoreInstaller : MonoInstaller
    {
        public override void InstallBindings()
        {
            Container.Bind<XsmSceneManager>().AsSingle();
            Container.Bind<UCRigidBody>().AsTransient();
            Container.Bind<UCJoint>().AsTransient();
        }
    }
}
