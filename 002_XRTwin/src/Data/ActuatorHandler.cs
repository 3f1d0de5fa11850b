/*
 * Couples the actuator settings stored on a rigid-body entity to the kinematics controller of its
 * transform. Each property reads its live value from KinematicsManager. A setter writes both into
 * the entity's ACTUATOR behaviour and to the controller, so the stored data and the simulation
 * stay alike. CopyMetadataValues overwrites the stored behaviour from another one, then
 * SyncWithData pushes all five values to the controller. Every setter and the sync write through
 * the entity's ACTUATOR behaviour, so the entity must hold one.
 */
using System;
using UnityEngine;
using RalmeTor.Studio;
using xde.dynamics;
using xde.csharp;
using xde.kinematics;
using xde_types.core;

namespace XRTwin.Data
{
    public class ActuatorHandler
    {
        public enum CouplingMode
        {
            POSITION = 0,
            VELOCITY = 1,
            POSITION_VELOCITY = 2
        }

        private RigidBodyEntity m_entity;
        private readonly ITransformHandler m_transformHandler;
        public Action<CouplingMode> CouplingModeChanged;

        /// <summary>
        /// Looked up on every access rather than cached, so it always reflects the behaviour
        /// currently stored on the entity.
        /// </summary>
        private ActuatorBehaviour Behaviour
        {
            get
            {
                m_entity.TryGetBehaviour(Feature.ACTUATOR, out ActuatorBehaviour o);
                return o ;
            }
        }

        public ITransformHandler TransformHandler
        {
            get
            {
                return m_transformHandler;
            }
        }

        public ActuatorHandler(RigidBodyEntity p_entity, ITransformHandler p_transformHandler)
        {
            m_entity = p_entity;
            m_transformHandler = p_transformHandler;
        }

        /// <summary>
        /// The getter reads the controller, not the stored behaviour, so the two can differ until a
        /// setter or SyncWithData runs. Modes are cast to and from the controller's mode by number:
        /// POSITION 0, VELOCITY 1, POSITION_VELOCITY 2.
        /// </summary>
        public CouplingMode ActuatorMode
        {
            get => (CouplingMode)KinematicsManager.GetPartControllerMode(m_transformHandler.Transform);
            set 
            {
                // Listeners are notified before the behaviour and controller change, so a handler
                // that reads ActuatorMode at that moment still sees the old controller mode.
                CouplingModeChanged?.Invoke(value);
                this.Behaviour.actuatorMode = value;
                KinematicsManager.SetTargetControllerMode(m_transformHandler.Transform, (coupling_mode)value);
            }
        }

        /// <summary>
        /// Position, both gains and velocity follow the same pattern: read from the controller, and
        /// on write update the behaviour first and then the controller.
        /// </summary>
        public float Position
        {
            get => (float)KinematicsManager.GetPartControllerDesiredPosition(m_transformHandler.Transform);
            set 
            { 
                this.Behaviour.position = value;
                KinematicsManager.SetTargetControllerDesiredPosition(m_transformHandler.Transform, value);
            }
        }

        public float ProportionalGain
        {
            get => (float)KinematicsManager.GetPartControllerProportionalGain(m_transformHandler.Transform);
            set
            {
                this.Behaviour.proportionalGain = value;
                KinematicsManager.SetTargetControllerProportionalGain(m_transformHandler.Transform, value);
            }
        }

        public float Velocity
        {
            get => (float)KinematicsManager.GetPartControllerDesiredVelocity(m_transformHandler.Transform);
            set 
            {
                this.Behaviour.velocity = value;
                KinematicsManager.SetTargetControllerDesiredVelocity(m_transformHandler.Transform, value);
            }
        }

        public float DerivedGain
        {
            get => (float)KinematicsManager.GetPartControllerDerivedGain(m_transformHandler.Transform);
            set 
            {
                this.Behaviour.derivedGain = value;
                KinematicsManager.SetTargetControllerDerivedGain(m_transformHandler.Transform, value);
            }
        }

        public void CopyMetadataValues(ActuatorBehaviour p_actuatorBehaviour)
        {
            // The stored behaviour is overwritten in place and then pushed to the controller;
            // CouplingModeChanged is not raised on this path.
            this.Behaviour.Copy(p_actuatorBehaviour);
            SyncWithData();
        }

        /// <summary>
        /// Pushes all five stored values to the controller in one pass, mode first, so the
        /// controller matches the behaviour after a copy.
        /// </summary>
        public void SyncWithData()
        {
            KinematicsManager.SetTargetControllerMode(m_transformHandler.Transform, (coupling_mode)this.Behaviour.actuatorMode);
            KinematicsManager.SetTargetControllerDesiredPosition(m_transformHandler.Transform, this.Behaviour.position);
            KinematicsManager.SetTargetControllerProportionalGain(m_transformHandler.Transform, this.Behaviour.proportionalGain);
            KinematicsManager.SetTargetControllerDesiredVelocity(m_transformHandler.Transform, this.Behaviour.velocity);
            KinematicsManager.SetTargetControllerDerivedGain(m_transformHandler.Transform, this.Behaviour.derivedGain);
        }
    }
}
