/*
 * Holds per-joint PD settings (desired position and velocity, proportional and derived gains,
 * start-up enable flags) sized to the robot's NumDofs, and forwards them to the injected
 * UCRobotPDController. Before the component exists, enable flags are kept in enableOnStart;
 * afterwards they go to controlEnabled and the component. Initialize, Resize and
 * CopyInitialPosition keep the arrays matched to the robot, and the IXdeStateLoader methods
 * restore enable flags from a serialized vector_bool.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using Zenject;
using xde_types;
using RalmeTor.Core;
using RalmeTor.Core.Component;
using RalmeTor.Robots.Component;

namespace RalmeTor.Robots
{
    [AddComponentMenu("XDE/Robots/Xde Robot PD Controller")]
    public class XdeRobotPDController : XdeBehaviour, IXdeStateLoader
    {
        [Inject] UCRobotPDController m_component;
        public XdeRobot robot;

        /// <summary>
        /// All arrays start empty; Resize brings each to NumDofs, keeping leading values and
        /// filling new slots with 0 or false.
        /// </summary>
        public double[] desiredPosition = new double[0];
        public double[] desiredVelocity = new double[0];
        public double[] proportionalGain = new double[0];
        public double[] derivedGain = new double[0];
        public bool[] enableOnStart = new bool[0];
        /// <summary>
        /// Register makes this the same array object as enableOnStart, so until one of them is
        /// replaced, edits through either show in both.
        /// </summary>
        bool[] controlEnabled;

        public override IUnityComponent UnityComponent => m_component;

        [Inject]
        void Register()
        {
            if (EnabledInHierarchy(this))
            {
                m_component.RegisterBehaviour(this);
            }

            controlEnabled = enableOnStart;
        }

        /// <summary>
        /// Without a component this reports enableOnStart, which is why Size works before the
        /// simulation runs.
        /// </summary>
        public bool[] ControlEnabled => !HasComponent ? enableOnStart : controlEnabled;

        /// <summary>
        /// Enables or disables control on individual joints
        /// </summary>
        /// <param name="value">An array containing <see langword="true"/> for the enabled joints and <see langword="false"/> for those disabled.
        /// The array type must be bool[].
        /// The array size must be equal to the number of controlled joints.</param>
        public async void EnableControl(bool[] value)
        {
            await EnableControlAsync(value);
        }

        public async Task EnableControlAsync(bool[] value)
        {
            if (HasComponent)
            {
                // Stored by reference, so later edits by the caller to the same array change
                // controlEnabled too.
                controlEnabled = value;
                await m_component.EnableControl(controlEnabled);
            }
            else
            {
                // With no component the flags become start-up flags and are not sent anywhere now.
                enableOnStart = value;
            }
        }

        /// <summary>
        /// The number of joints controlled by the servo
        /// </summary>
        public int Size => ControlEnabled.Length;

        public void OnEnable()
        {
        }

        private void Reset()
        {
            Initialize(GetComponent<XdeRobot>());
        }

        /// <summary>
        /// robot is assigned even when null; the early return then leaves every array as it was.
        /// </summary>
        public void Initialize(XdeRobot robot)
        {
            this.robot = robot;

            if (robot == null)
            {
                return;
            }

            // Resize runs first so the clone below and the other arrays end up the same length.
            Resize();
            CopyInitialPosition();
        }

        public void Resize()
        {
            if (robot == null)
            {
                return;
            }

            int numDofs = robot.NumDofs;

            if (desiredPosition.Length != numDofs)
            {
                Array.Resize(ref desiredPosition, numDofs);
            }

            if (desiredVelocity.Length != numDofs)
            {
                Array.Resize(ref desiredVelocity, numDofs);
            }

            if (proportionalGain.Length != numDofs)
            {
                Array.Resize(ref  proportionalGain, numDofs);
            }

            if (derivedGain.Length != numDofs)
            {
                Array.Resize(ref derivedGain, numDofs);
            }

            if (enableOnStart.Length != numDofs)
            {
                Array.Resize(ref enableOnStart, numDofs);
            }
        }

        public void CopyInitialPosition()
        {
            if (robot != null)
            {
                // Syncing first makes InitialPosition reflect the joints before it is copied.
                robot.SyncJointInitialPositions();
                // A copy, so that later edits to desiredPosition leave InitialPosition as it is.
                desiredPosition = (double[])robot.InitialPosition.Clone();
            }
        }

        public async void SetGains(double[] proportionalGain, double[] derivedGain)
        {
            await SetGainsAsync(proportionalGain, derivedGain);
        }
        
        public async Task SetGainsAsync(double[] proportionalGain, double[] derivedGain)
        {
            // CopyTo writes into the existing arrays, so a source longer than the destination
            // throws ArgumentException and a shorter one replaces only the leading entries, for
            // example 4 gains into 6 joints leave entries 4 and 5 unchanged.
            proportionalGain.CopyTo(this.proportionalGain, 0);
            derivedGain.CopyTo(this.derivedGain, 0);

            if (HasComponent)
            {
                await m_component.SetGains(this.proportionalGain, this.derivedGain);
            }
        }

        public void Write(double[] desiredPosition, double[] desiredVelocity)
        {
            // References, not copies: the caller's arrays become this controller's arrays.
            this.desiredPosition = desiredPosition;
            this.desiredVelocity = desiredVelocity;

            if (HasComponent)
            {
                m_component.Write();
            }
        }

        public bool HasComponent => m_component != null && m_component.ClientComponent != null;

        public bool ApplyState(object o, bool apply_velocity)
        {
            // Only the exact vector_bool type is accepted; anything else returns false and leaves
            // the flags unchanged, and apply_velocity is not used.
            if (o.GetType() == typeof(vector_bool))
            {
                vector_bool state = (vector_bool)o;
                enableOnStart = state.data.ToArray();

                return true;
            }

            return false;
        }

        public int ApplySerializedState(byte[] src, int offset, bool apply_velocity)
        {
            vector_bool state = new vector_bool();

            // The value from deserialize is returned as is, whether or not ApplyState accepted the
            // state.
            int res = xde_vector_bool.deserialize(src, ref state, offset);

            ApplyState(state, apply_velocity);

            return res;
        }
    }
}
