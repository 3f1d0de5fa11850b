// XRTwin's own data-model code, missing from the first commit: the joint geometry the rigid body's
// gizmo (EntityGizmoDrawer) and the joint inspector read from the part through KinematicsManager.
using RalmeTor.Studio;
using UnityEngine;
using xde_types.core;

namespace XRTwin.Data
{
    public partial class RigidBodyHandler
    {
        public ITransformHandler TransformHandler => m_transformHandler;

        /// <summary>The transform the joint's axis and centre are expressed in (null: the part itself).</summary>
        public Transform ReferenceTransform
        {
            get => KinematicsManager.GetPartAxisReferential(Target);
            set => KinematicsManager.SetTargetAxisReferential(Target, value);
        }

        /// <summary>The body the joint hangs from; null for a free part or a joint without a parent body. Setting it is reported as the entity's data updated.</summary>
        public Transform PartParent
        {
            get => KinematicsManager.GetPartParent(Target);
            set
            {
                KinematicsManager.SetTargetParent(Target, value);
                m_manager?.OnEntitiesDataUpdated(m_entity);
            }
        }

        /// <summary>The joint position the limits are measured from.</summary>
        public double ReferencePosition => KinematicsManager.GetPartAxisReferencePosition(Target);

        /// <summary>A mapped joint copying a rotation.</summary>
        public bool IsMimicHinge => PartType == KinematicsManager.PartType.MAPPED && KinematicsManager.GetPartMappingType(Target) == mapped_joint_type.ROTATION;

        /// <summary>A mapped joint copying a translation.</summary>
        public bool IsMimicPrismatic => PartType == KinematicsManager.PartType.MAPPED && KinematicsManager.GetPartMappingType(Target) == mapped_joint_type.TRANSLATION;
    }
}
