/*
 * Holds the serializable actuator settings for one entity: a coupling mode, a target position and
 * velocity, and two gains. A new instance starts in POSITION mode with both targets at 0 and both
 * gains at 100. The copy constructor and Copy take all five fields from another instance. Clone
 * builds a fresh instance on the same Feature and then copies into it.
 */
using System;
using UnityEngine;

namespace XRTwin.Data
{
    [Serializable]
    public class ActuatorBehaviour : Behaviour
    {
        public ActuatorHandler.CouplingMode actuatorMode;
        public float position;
        public float proportionalGain;
        public float velocity;
        public float derivedGain;

        public ActuatorBehaviour(Feature p_feature) : base(p_feature)
        {
            actuatorMode = ActuatorHandler.CouplingMode.POSITION;
            position = 0;
            proportionalGain = 100;
            velocity = 0;
            derivedGain = 100;
        }

        public ActuatorBehaviour(ActuatorBehaviour p_behaviour)
            : base(p_behaviour)
        {
            actuatorMode = p_behaviour.actuatorMode;
            position = p_behaviour.position;
            proportionalGain = p_behaviour.proportionalGain;
            velocity = p_behaviour.velocity;
            derivedGain = p_behaviour.derivedGain;
        }

        public override void Copy(Behaviour p_behaviour)
        {
            // A null argument or a behaviour of another type leaves this instance untouched
            // instead of throwing, because `as` yields null in both cases.
            ActuatorBehaviour actuatorBehaviour = p_behaviour as ActuatorBehaviour;
            if (actuatorBehaviour == null)
                return;

            actuatorMode = actuatorBehaviour.actuatorMode;
            position = actuatorBehaviour.position;
            proportionalGain = actuatorBehaviour.proportionalGain;
            velocity = actuatorBehaviour.velocity;
            derivedGain = actuatorBehaviour.derivedGain;
        }

        public override Behaviour Clone()
        {
            // Clone passes only Feature to the new instance and then lets Copy fill the five
            // actuator fields; it does not use the copy constructor.
            ActuatorBehaviour actuatorBehaviour = new ActuatorBehaviour(Feature);
            actuatorBehaviour.Copy(this);
            return actuatorBehaviour;
        }
    }
}
