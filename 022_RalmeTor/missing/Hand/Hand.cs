using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using cysario.unity.math;
using UnityEngine;
using Zenject;
using xde_types;
using RalmeTor.Core;
using RalmeTor.Core.Component;

namespace RalmeTor.Hand
{
    /// <summary>
    /// Couples a skeleton (a hand or a whole human) to its tracking device while attached. Only a
    /// simulated tracker can attach; the smart-attach behaviours decide when.
    /// </summary>
    [AddComponentMenu("XDE/Hand/Xde Skeleton Tracker")]
    public class XdeSkeletonTracker : XdeBehaviour
    {
        [Inject] private UCSkeletonTracker m_component;

        [Inject]
        private void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;

        public bool IsAttached => m_component?.ClientComponent != null && m_component.ClientComponent.attached;

        /// <summary>True when the engine coupled the skeleton to its device; false when not simulated.</summary>
        public Task<bool> AttachAsync() => m_component?.ClientComponent?.call_attachAsync() ?? Task.FromResult(false);

        /// <summary>True when the tracker was attached.</summary>
        public Task<bool> DetachAsync() => m_component?.ClientComponent?.call_detachAsync() ?? Task.FromResult(false);
    }

    /// <summary>The skeleton tracker of a hand.</summary>
    [AddComponentMenu("XDE/Hand/Xde Hand Tracker")]
    public class XdeHandTracker : XdeSkeletonTracker
    {
        /// <summary>Detaches without waiting for the engine.</summary>
        public async void Detach()
        {
            await DetachAsync();
        }
    }

    /// <summary>The hand skeleton a Leap Motion sensor (deviceId) tracks, of one side.</summary>
    [AddComponentMenu("XDE/Hand/Xde Leap Skeleton Device")]
    public class XdeLeapSkeletonDevice : MonoBehaviour
    {
        public int deviceId = 1;
        public leap_hands handSide;
    }

    /// <summary>A hand model built from its parameters.</summary>
    [AddComponentMenu("XDE/Hand/Xde Parametric Hand")]
    public class XdeParametricHand : MonoBehaviour
    {
        [Serializable]
        public class HandParameters
        {
            public bool isLeft;
        }

        public HandParameters parameters = new HandParameters();
    }
}

namespace RalmeTor.Hand.Device
{
    /// <summary>The hand sides each Leap Motion sensor (by device id) sees, refreshed every frame.</summary>
    public class LeapMotionManager : MonoBehaviour
    {
        public Dictionary<int, List<leap_hands>> HandIds { get; } = new Dictionary<int, List<leap_hands>>();

        private void Update()
        {
            xde.client.devices.LeapMotion.read_hands(HandIds);
        }
    }

    /// <summary>Moves its transform with the palm of a hand a Leap Motion sensor (deviceId) tracks, placed in baseFrame (the world when null).</summary>
    public class LeapMotionTransform : MonoBehaviour
    {
        public int deviceId = 1;
        public leap_hands handSide;
        public Transform baseFrame;

        private void Update()
        {
            var pose = Displacement.identity;
            if (!xde.client.devices.LeapMotion.read_palm_pose(deviceId, handSide, ref pose))
                return;
            if (baseFrame != null)
                pose = Displacement.FromTransformWorld(baseFrame) * pose;
            pose.ToTransformWorld(transform);
        }
    }
}

namespace RalmeTor.Core.Component
{
    /// <summary>Engine side of the skeleton trackers.</summary>
    public class UCSkeletonTracker : UnityComponent<xde.client.core.SkeletonTracker, Hand.XdeSkeletonTracker>
    {
    }
}
