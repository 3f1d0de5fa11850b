// Stands in for the XDE engine's generated data types and enums (xde_types, xde_types.core,
// .human, .eflexible, .haptic): fields only. Enum members are the union of the spellings the
// suite's files use; two spellings of one meaning share a value.
using System.Collections.Generic;
using cysario.unity.math;
using UnityEngine;

/// <summary>The engine's list type, reached without a namespace import.</summary>
public class XSMList<T> : List<T>
{
    public XSMList() { }
    public XSMList(int capacity) : base(capacity) { }
}

namespace xde_types
{
    public class vector_double { public XSMList<double> data = new XSMList<double>(); }
    public class vector_int { public XSMList<int> data = new XSMList<int>(); }
    public class vector_bool { public XSMList<bool> data = new XSMList<bool>(); }

    /// <summary>A dense matrix, values row by row.</summary>
    public class matrix_double
    {
        public int rows;
        public int cols;
        public XSMList<double> data = new XSMList<double>();
    }

    public enum openvr_device { vive, tracker, lighthouse }
    public enum openvr_role { any }
    public enum leap_hands { }

    public struct kinect_joint { public Displacement position; }
    public class kinect_body_data { public XSMList<kinect_joint> joints = new XSMList<kinect_joint>(); }

    public enum beam_stiffness_computation_mode { }
    public enum beam_attach_mode { }
    public enum beam_configuration { }

    public class BeamLayer
    {
        public double young;
        public double poissonRatio;
        public double radius;
        public float density;
    }

    public class DiagonalStiffness
    {
        public double torsionalStiffness;
        public double bendingStiffnessY;
        public double bendingStiffnessZ;
        public double axialStiffness;
        public double transverseShearStiffnessY;
        public double transverseShearStiffnessZ;
    }

    public class BeamMaterial : UnityEngine.ScriptableObject // created by XdeCircularBeamSerializer through ScriptableObject.CreateInstance
    {
        public string mat_name = "";
        public float linearMass;
        public float damping;
        public beam_stiffness_computation_mode stiffnessComputationMode;
        public BeamLayer[] composition = new BeamLayer[0];
        public double radius;
        public DiagonalStiffness diagonalStiffness = new DiagonalStiffness();
        public DiagonalStiffness previewStiffness = new DiagonalStiffness();
    }
}

namespace xde_types.core
{
    public enum collision_solver
    {
        LEAST_MOVEMENT_DIRECTION,
        NEW_DISCRETE_SPACE_OCT_TREE,
        VOXMAP_SOLVER = NEW_DISCRETE_SPACE_OCT_TREE,
        PRIMITIVE_SOLVER,
        Accessibility = PRIMITIVE_SOLVER,
        BULLET,
        collision_solver_PQP,
        fcl,
        xde_cpu,
        xde_ncp,
        xde_gpu,
    }

    public enum contact_restitution_mode
    {
        CONTACT_RESTITUTION_PER_FACE,
        Restitution = CONTACT_RESTITUTION_PER_FACE,
        CONTACT_RESTITUTION_PER_POINT,
        PenaltyRestitution = CONTACT_RESTITUTION_PER_POINT,
    }

    public enum collision_mode
    {
        COLLISION_MODE_NONE,
        interaction_mode_none = COLLISION_MODE_NONE,
        interaction_mode_interfere,
        interaction_mode_collide,
        COLLISION_MODE_MASTER_GROUP_B,
    }

    public enum mapped_joint_type
    {
        MAPPED_JOINT_TYPE_GEAR_FAST_TO_SLOW,
        ROTATION = MAPPED_JOINT_TYPE_GEAR_FAST_TO_SLOW,
        MAPPED_JOINT_TYPE_LINEAR,
        TRANSLATION = MAPPED_JOINT_TYPE_LINEAR,
    }

    /// <summary>The controller dropdowns list these in value order.</summary>
    public enum coupling_mode
    {
        POSITION,
        POSITION_CONTROL = POSITION,
        VELOCITY,
        POSITION_VELOCITY,
    }

    public enum monitoring_filter { MONITORING_FILTER_ALL, OnlyCollision }
    public enum monitoring_type { MONITORING_TYPE_INTERFERENCES, Individual }
    public enum ReductionMode { Off, On }
    public enum renderer { }
}

namespace xde_types.human
{
    public enum morpho_parameters_generator { NORMAL, FROM_KINECT }

    public struct morphological_parameters
    {
        public float ankleHeight, hipWidth, hipHeight, kneeHeight, footLength, armSpan,
            shoulderHeight, upperArmLength, forearmLength, handLength, topHead;
    }
}

namespace xde_types.eflexible
{
    public struct wire_state
    {
        public XSMList<Vector3> positions;
        public double force;
        public bool broken;
    }

    public struct stretcher_state
    {
        public XSMList<Vector3> positions;
        public double radius;
    }
}

namespace xde_types.haptic
{
    public enum button_mode { }
    public enum trigger_input { }
}
