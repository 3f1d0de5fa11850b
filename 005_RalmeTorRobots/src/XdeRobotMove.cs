/*
 * Forwards joint-space move requests for its robots to the injected UCRobotMove: one
 * MoveJointAsync overload takes acceleration and velocity, the other a duration, and both return
 * the component's integer result or -1 when there is no component. IsMoving reads the component's
 * moving flag and is false without a component. The MoveJAsync methods are marked obsolete with
 * error set, so calling code fails to compile.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using Zenject;
using RalmeTor.Core;
using RalmeTor.Core.Component;
using RalmeTor.Robots.Component;

namespace RalmeTor.Robots
{
    [AddComponentMenu("XDE/Robots/Xde Robot Move")]
    public class XdeRobotMove : XdeBehaviour
    {
        [Inject] UCRobotMove m_component;
        public XdeRobot[] robots;

        /// <summary>
        /// Serialized and hidden so existing scenes still load the reference; nothing in this class
        /// reads it.
        /// </summary>
        [SerializeField] [HideInInspector] [Obsolete("The trajectory component is no longer needed and can be removed")]
        public XdeRobotArticularTrajectoryPlayer trajectory;

        [Inject]
        void Register()
        {
            if (EnabledInHierarchy(this))
            {
                m_component.RegisterBehaviour(this);
            }
        }

        public override IUnityComponent UnityComponent => m_component;

        /// <summary>
        /// Unlike the other behaviours, this only checks m_component, not its ClientComponent.
        /// </summary>
        public bool IsMoving => m_component != null && m_component.moving;

        public async Task<int> MoveJointAsync(double[] q, double acc, double vel)
        {
            if (m_component != null)
            {
                return await m_component.MoveJointAsync(q, acc, vel);
            }
            // -1 signals that nothing was forwarded; other values come from the component.
            return -1;
        }

        [Obsolete("Use MoveJointAsync instead", true)]
        public async Task<int> MoveJAsync(double[] q, double acc, double vel)
        {
            Debug.LogWarning("The method MoveJAsync is now obsolete, please use MoveJointAsync instead", this);
            return await MoveJointAsync(q, acc, vel);
        }


        public async Task<int> MoveJointAsync(double[] q, double duration)
        {
            if (m_component != null)
            {
                return await m_component.MoveJointAsync(q, duration);
            }
            return -1;
        }

        [Obsolete("Use MoveJointAsync instead", true)]
        public async Task MoveJAsync(double[] q, double duration)
        {
            Debug.LogWarning("The method MoveJAsync is now obsolete, please use MoveJointAsync instead", this);
            await MoveJointAsync(q, duration);
        }

        public async Task AbortMotionAsync()
        {
            if (m_component != null)
            {
                // Without a component, aborting is a silent no-op.
                await m_component.AbortMotionAsync();
            }
        }
    }
}
