// XRTwin's own data-model code, missing from the first commit: the handler of a target (a
// keypoint a part is placed on), editing the keypoint's tolerances.
using RalmeTor.Assembly;
using UnityEngine;

namespace XRTwin.Data
{
    /// <summary>
    /// The tolerances of a target keypoint. They are kept here and, when the target transform
    /// carries an XdeAsbKeypoint, read from and written to it; PreUnfix is the placing step's
    /// unweldParts when there is one.
    /// </summary>
    public class TargetPointHandler
    {
        /// <summary>The plane of the two checked axes; the keypoint's main axis is its normal.</summary>
        public enum Orientation
        {
            XY,
            XZ,
            YZ,
        }

        private readonly XdeAsbStep m_step;
        private Transform m_target;
        private float m_distance = 0.01f;
        private Orientation m_mainAxis = Orientation.XY;
        private float m_angle1 = 5f;
        private float m_angle2 = 5f;
        private bool m_angle1Symmetry;
        private bool m_angle2Symmetry;
        private XdeAsbKeypoint.Alignment m_alignment = XdeAsbKeypoint.Alignment.Custom;
        private XdeAsbKeypoint.Welding m_welding = XdeAsbKeypoint.Welding.Welded;
        private bool m_preUnfix = true;

        private Transform m_partToPlace;

        /// <summary>Raised when the part to place (or the robot) is chosen in a step dialog.</summary>
        public event System.Action<Transform> PartToPlaceChanged;
        /// <summary>Raised when the target keypoint is chosen in a step dialog.</summary>
        public event System.Action<Transform> TargetChanged;

        /// <summary>A new step's values: nothing chosen yet.</summary>
        public TargetPointHandler() : this((Transform)null, null, (XdeAsbStep)null)
        {
        }

        public TargetPointHandler(Transform p_partToPlace, Transform p_target, XdeAsbStep p_step)
        {
            m_partToPlace = p_partToPlace;
            m_step = p_step;
            Target = p_target;
        }

        /// <summary>The keypoint transform; its XdeAsbKeypoint's tolerances become the handler's.</summary>
        public Transform Target
        {
            get => m_target;
            set
            {
                m_target = value;
                TargetChanged?.Invoke(value);
                XdeAsbKeypoint l_keypoint = Keypoint;
                if (l_keypoint == null)
                    return;
                m_distance = l_keypoint.distanceTolerance;
                m_mainAxis = l_keypoint.mainAxis == XdeAsbKeypoint.MainAxis.Z ? Orientation.XY : l_keypoint.mainAxis == XdeAsbKeypoint.MainAxis.Y ? Orientation.XZ : Orientation.YZ;
                m_angle1 = l_keypoint.angleToleranceAxis1;
                m_angle2 = l_keypoint.angleToleranceAxis2;
                m_angle1Symmetry = l_keypoint.symmetryToleranceAxis1;
                m_angle2Symmetry = l_keypoint.symmetryToleranceAxis2;
                m_alignment = l_keypoint.alignment;
                m_welding = l_keypoint.welding;
            }
        }

        /// <summary>The interest point of the part placed on the target.</summary>
        public Transform PartToPlace
        {
            get => m_partToPlace;
            set
            {
                m_partToPlace = value;
                PartToPlaceChanged?.Invoke(value);
            }
        }

        /// <summary>A robot move's target (a robot keypoint) rather than a placing's.</summary>
        public bool IsRobotAction => m_step is XdeAsbRobotMove || Keypoint is XdeAsbRobotKeypoint;

        public float LinearSpeed
        {
            get => Keypoint is XdeAsbRobotKeypoint l_keypoint ? l_keypoint.linearSpeed : 0f;
            set { if (Keypoint is XdeAsbRobotKeypoint l_keypoint) l_keypoint.linearSpeed = value; }
        }

        public float AngularSpeed
        {
            get => Keypoint is XdeAsbRobotKeypoint l_keypoint ? l_keypoint.angularSpeed : 0f;
            set { if (Keypoint is XdeAsbRobotKeypoint l_keypoint) l_keypoint.angularSpeed = value; }
        }

        /// <summary>Whether the part is aligned on the target when it reaches it.</summary>
        public bool SnapToTarget
        {
            get => Alignment != XdeAsbKeypoint.Alignment.None;
            set => Alignment = value ? XdeAsbKeypoint.Alignment.PositionAndRotation : XdeAsbKeypoint.Alignment.None;
        }

        /// <summary>The object the placed part is welded to (the keypoint's parent).</summary>
        public Transform WeldTo
        {
            get => Keypoint != null ? Keypoint.parent : null;
            set { if (Keypoint != null) Keypoint.parent = value; }
        }

        public XdeAsbKeypoint Keypoint => m_target != null ? m_target.GetComponent<XdeAsbKeypoint>() : null;

        public float Distance
        {
            get => m_distance;
            set { m_distance = value; Apply(); }
        }

        public Orientation MainAxis
        {
            get => m_mainAxis;
            set { m_mainAxis = value; Apply(); }
        }

        public float Angle1
        {
            get => m_angle1;
            set { m_angle1 = value; Apply(); }
        }

        public bool Angle1Symmetry
        {
            get => m_angle1Symmetry;
            set { m_angle1Symmetry = value; Apply(); }
        }

        public float Angle2
        {
            get => m_angle2;
            set { m_angle2 = value; Apply(); }
        }

        public bool Angle2Symmetry
        {
            get => m_angle2Symmetry;
            set { m_angle2Symmetry = value; Apply(); }
        }

        public XdeAsbKeypoint.Alignment Alignment
        {
            get => m_alignment;
            set { m_alignment = value; Apply(); }
        }

        public XdeAsbKeypoint.Welding Welding
        {
            get => m_welding;
            set { m_welding = value; Apply(); }
        }

        /// <summary>Whether the placed parts are unwelded before the step runs.</summary>
        public bool PreUnfix
        {
            get => m_step is XdeAsbPlacing l_placing ? l_placing.unweldParts : m_preUnfix;
            set
            {
                m_preUnfix = value;
                if (m_step is XdeAsbPlacing l_placing)
                    l_placing.unweldParts = value;
            }
        }

        /// <summary>Back to a new target's tolerances (as RobotMoveDialog sets a robot target just created), written to the keypoint.</summary>
        public void SetDefaultValues()
        {
            m_distance = 0.01f;
            m_mainAxis = Orientation.XY;
            m_angle1 = m_angle2 = 5f;
            m_angle1Symmetry = m_angle2Symmetry = false;
            m_alignment = XdeAsbKeypoint.Alignment.Custom;
            m_welding = XdeAsbKeypoint.Welding.Welded;
            Apply();
        }

        private void Apply()
        {
            XdeAsbKeypoint l_keypoint = Keypoint;
            if (l_keypoint == null)
                return;
            l_keypoint.distanceTolerance = m_distance;
            l_keypoint.mainAxis = m_mainAxis == Orientation.XY ? XdeAsbKeypoint.MainAxis.Z : m_mainAxis == Orientation.XZ ? XdeAsbKeypoint.MainAxis.Y : XdeAsbKeypoint.MainAxis.X;
            l_keypoint.angleToleranceAxis1 = m_angle1;
            l_keypoint.angleToleranceAxis2 = m_angle2;
            l_keypoint.symmetryToleranceAxis1 = m_angle1Symmetry;
            l_keypoint.symmetryToleranceAxis2 = m_angle2Symmetry;
            l_keypoint.alignment = m_alignment;
            l_keypoint.welding = m_welding;
        }
    }
}
