using System.Collections.Generic;
using System.Threading.Tasks;
using cysario.unity.math;
using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.Assembly
{
    /// <summary>A point of a part (its own frame) that a placing brings onto a keypoint.</summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Interest Point")]
    public class XdeAsbInterestPoint : MonoBehaviour
    {
        public XdeAsbPart part;
        /// <summary>Take the part from the hierarchy: the first XdeAsbPart at or above this point.</summary>
        public bool setPartFromHierarchy = true;

        public XdeAsbPart Part => part;

        protected virtual void Awake()
        {
            if (setPartFromHierarchy && part == null)
                SetPart(transform);
        }

        /// <summary>The part is the first XdeAsbPart at or above target (none when there is none).</summary>
        public void SetPart(Transform target)
        {
            part = target != null ? target.GetComponentInParent<XdeAsbPart>() : null;
        }
    }

    /// <summary>
    /// A movable part of the assembly, and an interest point at its own frame. It keeps its
    /// initial pose and welding, the pose it had when each step started (to go back), and whether
    /// it is welded, and to what. Welding acts on its XdeWeldableJoint when it has one.
    /// </summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Part")]
    public class XdeAsbPart : XdeAsbInterestPoint
    {
        private struct State
        {
            public Displacement pose;
            public bool welded;
            public Transform weldParent;
        }

        private bool m_grabbable = true;
        private bool m_dismountable = true;
        private State m_init;
        private bool m_hasInit;
        private XdeRigidBody m_mountedOn;
        private readonly Dictionary<XdeAsbStep, State> m_saved = new Dictionary<XdeAsbStep, State>();

        /// <summary>The operator may take the part.</summary>
        public bool Grabbable { get => m_grabbable; set => m_grabbable = value; }
        /// <summary>The part may be taken off once welded.</summary>
        public bool Dismountable { get => m_dismountable; set => m_dismountable = value; }
        public bool IsWelded { get; private set; }
        /// <summary>What the part is welded to; the world when null.</summary>
        public Transform WeldParent { get; private set; }

        protected override void Awake()
        {
            part = this;
        }

        /// <summary>
        /// Sets the part's weldable joint between its body and the body it is mounted on (the first
        /// rigid body above it, the world when none), unless another parent body was set on the
        /// joint (one not derived here last; at the load's call, before the loaded part is enabled,
        /// one not the body it is mounted on); welded as the joint says at start.
        /// </summary>
        public void SetJointTypeAndParent()
        {
            XdeWeldableJoint joint = GetComponent<XdeWeldableJoint>();
            if (joint == null)
                return;
            joint.childBody = GetComponent<XdeRigidBody>();
            XdeRigidBody mountedOn = transform.parent != null ? transform.parent.GetComponentInParent<XdeRigidBody>() : null;
            bool derived = joint.parentBody == null || joint.parentBody == (enabled ? m_mountedOn : mountedOn);
            m_mountedOn = derived ? joint.parentBody = mountedOn : null;
            IsWelded = joint.weldAtStart;
            WeldParent = joint.parentBody != null ? joint.parentBody.transform : null;
        }

        public Task SetCurrentStateAsInitStateAsync()
        {
            m_init = Current();
            m_hasInit = true;
            m_saved.Clear();
            return Task.CompletedTask;
        }

        /// <summary>Moves the part back to its initial pose (its current one when none was stored).</summary>
        public Task SetAtInitialPositionAsync()
        {
            if (m_hasInit)
                MoveTo(m_init.pose);
            m_saved.Clear();
            return Task.CompletedTask;
        }

        /// <summary>Welds or unwelds the part as it was initially. recursive: also the parts below it.</summary>
        public Task RestoreInitialInteractionsAsync(bool recursive)
        {
            foreach (XdeAsbPart p in recursive ? GetComponentsInChildren<XdeAsbPart>() : new[] { this })
                if (p.m_hasInit)
                    p.SetWelding(p.m_init.welded, p.m_init.weldParent);
            return Task.CompletedTask;
        }

        /// <summary>Stores the part's pose and welding under step. recursive: also the parts below it.</summary>
        public Task SaveCurrentStateAsync(XdeAsbStep step, bool recursive)
        {
            foreach (XdeAsbPart p in recursive ? GetComponentsInChildren<XdeAsbPart>() : new[] { this })
                p.m_saved[step] = p.Current();
            return Task.CompletedTask;
        }

        /// <summary>True when a state is stored under step.</summary>
        public bool HasState(XdeAsbStep step) => m_saved.ContainsKey(step);

        /// <summary>Puts the part back as stored under step, and forgets it; false when nothing was stored.</summary>
        public bool RestoreState(XdeAsbStep step)
        {
            if (!m_saved.TryGetValue(step, out State state))
                return false;
            m_saved.Remove(step);
            MoveTo(state.pose);
            SetWelding(state.welded, state.weldParent);
            return true;
        }

        public void Weld(Transform parent) { SetWelding(true, parent); }

        public void Unweld() { SetWelding(false, WeldParent); }

        /// <summary>Moves the part in the world; while simulated, the engine's body too.</summary>
        public void MoveTo(Displacement pose)
        {
            pose.ToTransformWorld(transform);
            GetComponent<XdeRigidBody>()?.Component?.ClientComponent?.write_position(pose, true);
        }

        private State Current()
        {
            return new State { pose = Displacement.FromTransformWorld(transform), welded = IsWelded, weldParent = WeldParent };
        }

        private void SetWelding(bool welded, Transform parent)
        {
            IsWelded = welded;
            WeldParent = parent;
            XdeWeldableJoint joint = GetComponent<XdeWeldableJoint>();
            if (joint == null)
                return;
            joint.parentBody = parent != null ? parent.GetComponentInParent<XdeRigidBody>() : null;
            joint.weldAtStart = welded;
            var client = joint.Component?.ClientComponent;
            if (client != null)
            {
                client.p_parent = joint.parentBody?.Component?.ClientComponent;
                client.p_welded = welded;
            }
        }
    }

    /// <summary>
    /// Where an interest point must be brought. The keypoint is reached when the point is within
    /// distanceTolerance (metres) of it, if the position is aligned, and its axes within the angle
    /// tolerances (degrees) of the keypoint's, as orientationAlignment says: axis 1 is mainAxis,
    /// axis 2 the next one (X, Y, Z in turn). A symmetry on an axis also accepts the opposite
    /// direction. Reaching it welds the part to parent (the world when null) unless welding is Packed.
    /// </summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Keypoint")]
    public class XdeAsbKeypoint : MonoBehaviour
    {
        public enum MainAxis { X, Y, Z }
        public enum PositionAlignment { Position, None }
        public enum OrientationAlignment { Orientation, Axis1, Axis2, None }
        /// <summary>Welded: the part is welded at the keypoint; Packed: it is only put there.</summary>
        public enum Welding { Welded, Packed }
        /// <summary>The alignment of older scenes, in one value; Converted once split into the two alignments.</summary>
        public enum Alignment { PositionAndRotation, Position, PositionAndAxis1, PositionAndAxis2, Rotation, Axis1, Axis2, None, NoWelding, Converted, Custom }

        /// <summary>The part the keypoint sits on, the one the placed part is welded to.</summary>
        public Transform parent;
        /// <summary>Take parent from the hierarchy: the first part above the keypoint.</summary>
        public bool setParentFromHierarchy = true;
        /// <summary>The keypoint is shown as a preview (a ghost of the part) by the application; saved with the scene.</summary>
        public bool showPreview = true;
        public MainAxis mainAxis = MainAxis.Z;

        /// <summary>Shows or hides the preview (XRTwin's scenario builder shows a series' targets).</summary>
        public void SetShowPreview(bool show) => showPreview = show;

        public PositionAlignment positionAlignment = PositionAlignment.Position;
        public OrientationAlignment orientationAlignment = OrientationAlignment.Orientation;
        public OrientationAlignment symmetryAlignment = OrientationAlignment.None;
        public Welding welding = Welding.Welded;
        public Alignment alignment = Alignment.Custom;
        public float distanceTolerance = 0.01f;
        public float angleToleranceAxis1 = 5f;
        public float angleToleranceAxis2 = 5f;
        public bool symmetryToleranceAxis1;
        public bool symmetryToleranceAxis2;

        protected virtual void Awake()
        {
            if (setParentFromHierarchy && parent == null && transform.parent != null)
                parent = transform.parent.GetComponentInParent<XdeAsbPart>()?.transform;
        }

        /// <summary>True when point is on the keypoint within the tolerances.</summary>
        public bool IsReached(Transform point)
        {
            if (positionAlignment == PositionAlignment.Position && Vector3.Distance(point.position, transform.position) > distanceTolerance)
                return false;
            bool axis1 = orientationAlignment == OrientationAlignment.Orientation || orientationAlignment == OrientationAlignment.Axis1;
            bool axis2 = orientationAlignment == OrientationAlignment.Orientation || orientationAlignment == OrientationAlignment.Axis2;
            int i1 = (int)mainAxis, i2 = ((int)mainAxis + 1) % 3;
            return (!axis1 || Aligned(Axis(point, i1), Axis(transform, i1), angleToleranceAxis1, symmetryToleranceAxis1))
                && (!axis2 || Aligned(Axis(point, i2), Axis(transform, i2), angleToleranceAxis2, symmetryToleranceAxis2));
        }

        private static Vector3 Axis(Transform t, int i)
        {
            return i == 0 ? t.right : i == 1 ? t.up : t.forward;
        }

        private static bool Aligned(Vector3 a, Vector3 b, float tolerance, bool symmetric)
        {
            float angle = Vector3.Angle(a, b);
            return angle <= tolerance || (symmetric && 180f - angle <= tolerance);
        }
    }

    /// <summary>A keypoint a robot's tool is moved to, at linearSpeed (m/s) and angularSpeed (degrees/s).</summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Robot Keypoint")]
    public class XdeAsbRobotKeypoint : XdeAsbKeypoint
    {
        public float linearSpeed = 1f;
        public float angularSpeed = 90f;
    }
}
