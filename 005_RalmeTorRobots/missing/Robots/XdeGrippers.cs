using UnityEngine;
using Zenject;
using RalmeTor.Core;
using RalmeTor.Core.Component;
using RalmeTor.Robots.Component;

namespace RalmeTor.Robots
{
    /// <summary>Opens and closes a robot controller's gripper; Component is its engine object, which the controller refers to.</summary>
    public abstract class XdeGripperController : XdeBehaviour
    {
        public abstract xde.client.core.ClientComponent Component { get; }
    }

    /// <summary>A gripper set by hand: currentAngle, between closeAngle and openAngle, is sent every step.</summary>
    [AddComponentMenu("XDE/Robots/Xde Manual Gripper Controller")]
    public class XdeManualGripperController : XdeGripperController
    {
        [Inject] UCManualGripperController m_component;

        public double openAngle = 1;
        public double closeAngle;
        public double currentAngle;

        [Inject]
        void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;

        public override xde.client.core.ClientComponent Component => m_component?.ClientComponent;
    }

    /// <summary>Bridge to a robot's own controller (Cortex); the engine gives up waiting for it after timeout_ms.</summary>
    [AddComponentMenu("XDE/Robots/Xde Cortex Bridge")]
    public class XdeCortexBridge : XdeBehaviour
    {
        [Inject] UCCortexBridge m_component;

        public int timeout_ms = 1000;

        [Inject]
        void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;
    }

    /// <summary>
    /// A robot set up to be driven by a manipulator: the target it follows and the coupling gains
    /// (translation/rotation stiffness kt, kr and damping bt, br) and factors a haptic arm driving
    /// it takes on.
    /// </summary>
    [AddComponentMenu("XDE/Robots/Xde Robot Configuration")]
    public class XdeRobotConfiguration : MonoBehaviour
    {
        public Transform target;
        public double kt = 1000;
        public double kr = 10;
        public double bt = 10;
        public double br = 0.1;
        public double forceFactor = 1;
        public double speedFactor = 1;
    }
}
