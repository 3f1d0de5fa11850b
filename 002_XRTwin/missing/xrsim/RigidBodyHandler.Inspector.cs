// XRTwin's own data-model code, missing from the first commit: the rigid-body handler's values the
// physics inspector (PhysicsComponent) edits besides the joint's: weight, mass, joint name, parent
// part, and whether a mapped (mimic) joint follows a hinge or a slider.
using System;
using RalmeTor.Core;
using RalmeTor.Studio;
using xde_types.core;
using UnityEngine;

namespace XRTwin.Data
{
    public partial class RigidBodyHandler
    {
        private XdeRigidBody Body => Target != null ? Target.GetComponent<XdeRigidBody>() : null;

        public ITransformHandler TransformHandler => m_transformHandler;

        /// <summary>The part the center and axis were last expressed in (set when a shape is picked).</summary>
        public Transform ReferenceTransform { get; set; }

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

        public Transform PartParent
        {
            get => KinematicsManager.GetPartParent(Target);
            set => KinematicsManager.SetTargetParent(Target, value);
        }

        public bool IsMimicHinge => PartType == KinematicsManager.PartType.MAPPED && KinematicsManager.GetPartMappingType(Target) == mapped_joint_type.ROTATION;

        public bool IsMimicPrismatic => PartType == KinematicsManager.PartType.MAPPED && KinematicsManager.GetPartMappingType(Target) == mapped_joint_type.TRANSLATION;
    }
}
