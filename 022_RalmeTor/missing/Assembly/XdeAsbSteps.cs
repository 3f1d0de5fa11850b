using System;
using System.Collections.Generic;
using cysario.unity.math;
using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.Assembly
{
    /// <summary>
    /// Places parts: solved when each interest point has reached a keypoint of its own (a keypoint
    /// takes one point). While it runs it stores the state of each of its parts holding none for
    /// it (going back restores it); starting it, with unweldParts, unwelds them. A point reaching
    /// a keypoint raises KeypointReached and is welded there unless the keypoint is Packed or
    /// heldParts (the parts stay held, not welded). A repeatable placing starts watching again
    /// when a placed point leaves its keypoint.
    /// </summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Placing")]
    public class XdeAsbPlacing : XdeAsbStep
    {
        public List<XdeAsbInterestPoint> interestPoints = new List<XdeAsbInterestPoint>();
        public List<XdeAsbKeypoint> keypoints = new List<XdeAsbKeypoint>();
        public bool heldParts;
        public bool unweldParts = true;
        public bool repeatable;

        public event Action<XdeAsbPlacing, XdeAsbInterestPoint, XdeAsbKeypoint> KeypointReached;

        /// <summary>The keypoint each placed interest point reached.</summary>
        protected readonly Dictionary<XdeAsbInterestPoint, XdeAsbKeypoint> placed = new Dictionary<XdeAsbInterestPoint, XdeAsbKeypoint>();

        public override void Activate(bool delayed = false)
        {
            placed.Clear();
            StoreStates();
            if (unweldParts)
                foreach (XdeAsbPart part in Parts())
                    part.Unweld();
            base.Activate(delayed);
        }

        protected override void FixedUpdate()
        {
            if (!isActive || UpdateForbidden)
                return;
            if (isCompleted)
            {
                if (repeatable)
                    Release();
                return;
            }
            StoreStates();
            foreach (XdeAsbInterestPoint point in interestPoints)
            {
                if (point == null || placed.ContainsKey(point))
                    continue;
                foreach (XdeAsbKeypoint keypoint in keypoints)
                {
                    if (keypoint == null || placed.ContainsValue(keypoint) || !keypoint.IsReached(point.transform))
                        continue;
                    Place(point, keypoint);
                    break;
                }
            }
            if (placed.Count > 0 && placed.Count >= Math.Min(interestPoints.Count, keypoints.Count))
                AllPlaced();
        }

        /// <summary>Puts the points not placed yet onto the free keypoints, then solves.</summary>
        public override void Solve()
        {
            StoreStates();
            foreach (XdeAsbInterestPoint point in interestPoints)
            {
                if (point == null || point.Part == null || placed.ContainsKey(point))
                    continue;
                XdeAsbKeypoint keypoint = keypoints.Find(k => k != null && !placed.ContainsValue(k));
                if (keypoint == null)
                    break;
                Displacement pointInPart = Displacement.FromTransformWorld(point.Part.transform).inverse * Displacement.FromTransformWorld(point.transform);
                point.Part.MoveTo(Displacement.FromTransformWorld(keypoint.transform) * pointInPart.inverse);
                Place(point, keypoint);
            }
            base.Solve();
        }

        /// <summary>Puts the parts back as they were stored.</summary>
        public override void Reinitialise()
        {
            foreach (XdeAsbPart part in Parts())
                part.RestoreState(this);
            placed.Clear();
            base.Reinitialise();
        }

        /// <summary>Called once every point is placed.</summary>
        protected virtual void AllPlaced()
        {
            base.Solve();
        }

        /// <summary>Forgets the placed points that left their keypoint; solved placings are watched again.</summary>
        protected void Release()
        {
            foreach (var pair in new List<KeyValuePair<XdeAsbInterestPoint, XdeAsbKeypoint>>(placed))
                if (pair.Key == null || pair.Value == null || !pair.Value.IsReached(pair.Key.transform))
                {
                    placed.Remove(pair.Key);
                    isCompleted = false;
                }
        }

        private void Place(XdeAsbInterestPoint point, XdeAsbKeypoint keypoint)
        {
            placed[point] = keypoint;
            if (!heldParts && keypoint.welding == XdeAsbKeypoint.Welding.Welded && point.Part != null)
                point.Part.Weld(keypoint.parent);
            KeypointReached?.Invoke(this, point, keypoint);
        }

        /// <summary>Stores the state of the parts holding none for this placing (a reset of the parts drops them).</summary>
        private void StoreStates()
        {
            foreach (XdeAsbPart part in Parts())
                if (!part.HasState(this))
                    part.SaveCurrentStateAsync(this, false);
        }

        private IEnumerable<XdeAsbPart> Parts()
        {
            foreach (XdeAsbInterestPoint point in interestPoints)
                if (point != null && point.Part != null)
                    yield return point.Part;
        }
    }

    /// <summary>A placing that never completes: each arrival raises KeypointReached, and a point is watched again once it leaves its keypoint.</summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Endless Placing")]
    public class XdeAsbEndlessPlacing : XdeAsbPlacing
    {
        protected override void AllPlaced()
        {
            Release();
        }
    }

    /// <summary>Waits tempo seconds.</summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Tempo")]
    public class XdeAsbTempo : XdeAsbStep
    {
        public float tempo = 1f;
        private float m_elapsed;

        public override void Activate(bool delayed = false)
        {
            m_elapsed = 0;
            base.Activate(delayed);
        }

        protected override void FixedUpdate()
        {
            if (!isActive || isCompleted)
                return;
            m_elapsed += Time.fixedDeltaTime;
            if (m_elapsed >= tempo)
                Solve();
        }
    }

    /// <summary>
    /// Acts on a scenario when it starts, then is solved: activates, deactivates or resets
    /// scenario, or resets every scenario; STEP_RESET_ASSEMBLY puts every part back at its initial
    /// pose. The other types mark a step for the exported scenario (a question, an error, a movie,
    /// a metadata swap, the current scenario) and are solved at once.
    /// </summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Action Step")]
    public class XdeAsbActionStep : XdeAsbStep
    {
        public enum XdeAsbActionType { Activate, Deactivate, Reset, ResetAll, CURRENT, STEP_QUESTION, STEP_ERROR, STEP_MOVIE, STEP_RESET_ASSEMBLY, SWAP_METADATA }

        public XdeAsbActionType type;
        public XdeAsbScenario scenario;

        public override void Activate(bool delayed = false)
        {
            base.Activate(delayed);
            Solve();
            switch (type)
            {
                case XdeAsbActionType.Activate:
                    scenario?.Activate();
                    break;
                case XdeAsbActionType.Deactivate:
                    scenario?.Deactivate();
                    break;
                case XdeAsbActionType.Reset:
                    scenario?.Reinitialise();
                    break;
                case XdeAsbActionType.ResetAll:
                    foreach (XdeAsbScenario s in FindObjectsOfType<XdeAsbScenario>())
                        s.Reinitialise();
                    break;
                case XdeAsbActionType.STEP_RESET_ASSEMBLY:
                    foreach (XdeAsbPart part in FindObjectsOfType<XdeAsbPart>())
                        part.SetAtInitialPositionAsync();
                    break;
            }
        }
    }

    /// <summary>
    /// Moves a robot's tool through keypoints: the coupling's reference frame (H_ref) goes to each
    /// keypoint in turn at the keypoint's speeds; solved once it is on the last one.
    /// </summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Robot Move")]
    public class XdeAsbRobotMove : XdeAsbStep
    {
        public XdeCartesianPDcoupling robotCoupling;
        public List<XdeAsbRobotKeypoint> keypoints = new List<XdeAsbRobotKeypoint>();
        private int m_index;

        public override void Activate(bool delayed = false)
        {
            m_index = 0;
            base.Activate(delayed);
        }

        protected override void FixedUpdate()
        {
            if (!isActive || isCompleted || UpdateForbidden || robotCoupling == null || robotCoupling.H_ref == null)
                return;
            while (m_index < keypoints.Count && keypoints[m_index] == null)
                m_index++;
            if (m_index >= keypoints.Count)
            {
                Solve();
                return;
            }
            XdeAsbRobotKeypoint target = keypoints[m_index];
            Transform reference = robotCoupling.H_ref;
            float dt = Time.fixedDeltaTime;
            reference.position = Vector3.MoveTowards(reference.position, target.transform.position, target.linearSpeed * dt);
            reference.rotation = Quaternion.RotateTowards(reference.rotation, target.transform.rotation, target.angularSpeed * dt);
            if (robotCoupling.Component?.ClientComponent != null)
                robotCoupling.Component.Write();
            if (reference.position == target.transform.position && Quaternion.Angle(reference.rotation, target.transform.rotation) < 1e-3f)
                m_index++;
        }
    }

    /// <summary>Switches a robot's coupling on or off, then is solved.</summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Robot Step")]
    public class XdeAsbRobotStep : XdeAsbStep
    {
        public enum RobotMode { Enable, Disable }

        public XdeCartesianPDcoupling robotCoupling;
        public RobotMode robotMode;

        public override void Activate(bool delayed = false)
        {
            base.Activate(delayed);
            if (robotCoupling != null)
            {
                robotCoupling.enableOnStart = robotMode == RobotMode.Enable;
                var client = robotCoupling.Component?.ClientComponent;
                if (client != null)
                    client.p_enabled = robotCoupling.enableOnStart;
            }
            Solve();
        }
    }

    /// <summary>Gives a joint controller its targets (joint units); solved once the joint is within 0.5 degree or 1 mm of desiredPosition.</summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Joint Controller Step")]
    public class XdeAsbJointControllerStep : XdeAsbStep
    {
        public XdeUnitJointPDController controller;
        public double desiredPosition;
        public double desiredVelocity;

        public override void Activate(bool delayed = false)
        {
            base.Activate(delayed);
            if (controller == null)
                return;
            controller.desiredPosition = desiredPosition;
            controller.desiredVelocity = desiredVelocity;
            if (controller.Component?.ClientComponent != null)
                controller.Component.Write();
        }

        protected override void FixedUpdate()
        {
            if (!isActive || isCompleted || controller == null || controller.targetJoint?.Component?.ClientComponent == null)
                return;
            if (Math.Abs(controller.targetJoint.Component.Position - desiredPosition) <= (controller.targetJoint.Scale == 1 ? 1e-3 : 0.5))
                Solve();
        }
    }
}
