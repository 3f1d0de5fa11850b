// XRTwin's own data-model code, missing from the first commit: the rigid-body handler's values the
// physics inspector (PhysicsComponent) edits besides the joint's: weight, mass and joint name.
using System;
using RalmeTor.Core;
using RalmeTor.Studio;
using UnityEngine;

namespace XRTwin.Data
{
    public partial class RigidBodyHandler
    {
        private XdeRigidBody Body => Target != null ? Target.GetComponent<XdeRigidBody>() : null;

        public bool EnableGravity
        {
            get => Body != null && Body.weightEnabledOnStart;
            set { if (Body != null) Body.weightEnabledOnStart = value; }
        }

        public float MassValue
        {
            get => Body != null ? (float)Body.mass : 0f;
            set { if (Body != null) Body.mass = value; }
        }

        /// <summary>The joint type by name; a name that is no joint type is ignored.</summary>
        public string JointType
        {
            get => PartType.ToString();
            set { if (Enum.TryParse(value, out KinematicsManager.PartType l_type)) PartType = l_type; }
        }
    }
}
