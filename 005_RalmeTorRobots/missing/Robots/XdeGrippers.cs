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
}
