using System.Collections.Generic;
using cysario.unity.math;
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Core.Collision.Monitoring;

namespace RalmeTor.Assembly
{
    /// <summary>
    /// Watches an attempt: from the start of retryStep until successStep is completed, a contact
    /// (from the scene's collision monitors) between a manipulated part and a body not to touch
    /// is a failure. A failure shows contactPointRef at the contact, makes the operator's hands
    /// let go, puts the manipulated parts back where they were when retryStep started, and takes
    /// scenario back to retryStep; after nbMaxRetry retries (0: no limit) a failure is only shown.
    /// </summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Fail And Retry")]
    public class XdeAsbFailAndRetry : MonoBehaviour
    {
        public XdeAsbScenario scenario;
        public XdeAsbOperatorHands operatorHands;
        public XdeAsbStep retryStep;
        public XdeAsbStep successStep;
        public XdeAsbPart[] manipulatedParts;
        public XdeRigidBody[] doNotTouchBodies;
        public int nbMaxRetry = 3;
        public GameObject contactPointRef;

        private readonly Dictionary<XdeAsbPart, Displacement> m_start = new Dictionary<XdeAsbPart, Displacement>();
        private bool m_armed;
        private GameObject m_contactPoint;

        public int NbRetry { get; private set; }

        private void FixedUpdate()
        {
            if (scenario == null || retryStep == null || manipulatedParts == null || doNotTouchBodies == null)
                return;
            if (successStep != null ? successStep.IsCompleted : scenario.IsCompleted)
            {
                if (m_contactPoint != null)
                    m_contactPoint.SetActive(false);
                return;
            }
            if (!retryStep.IsActive && !retryStep.IsCompleted)
                return;
            if (!m_armed)
            {
                m_start.Clear();
                foreach (XdeAsbPart part in manipulatedParts)
                    if (part != null)
                        m_start[part] = Displacement.FromTransformWorld(part.transform);
                m_armed = true;
            }
            if (FindContact(out Vector3 point))
                Fail(point);
        }

        private void Fail(Vector3 point)
        {
            if (contactPointRef != null)
            {
                if (m_contactPoint == null)
                    m_contactPoint = Instantiate(contactPointRef);
                m_contactPoint.transform.position = point;
                m_contactPoint.SetActive(true);
            }
            if (nbMaxRetry > 0 && NbRetry >= nbMaxRetry)
                return;
            NbRetry++;
            operatorHands?.Reinit();
            foreach (var pair in m_start)
                if (pair.Key != null)
                    pair.Key.MoveTo(pair.Value);
            scenario.GoBackTo(retryStep);
            m_armed = false;
        }

        private bool FindContact(out Vector3 point)
        {
            var parts = new List<XdeBody>();
            foreach (XdeAsbPart part in manipulatedParts)
                if (part != null && part.GetComponent<XdeRigidBody>() != null)
                    parts.Add(part.GetComponent<XdeRigidBody>());
            var forbidden = new List<XdeBody>(doNotTouchBodies);
            foreach (XdeCollisionGroupsMonitor monitor in FindObjectsOfType<XdeCollisionGroupsMonitor>())
                foreach (XdeContact contact in monitor.contacts)
                    if ((parts.Contains(contact.bodyA) && forbidden.Contains(contact.bodyB)) || (parts.Contains(contact.bodyB) && forbidden.Contains(contact.bodyA)))
                    {
                        point = contact.point;
                        return true;
                    }
            point = Vector3.zero;
            return false;
        }
    }

    /// <summary>The operator's hands: the grasp manipulators below this object.</summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Operator Hands")]
    public class XdeAsbOperatorHands : MonoBehaviour
    {
        /// <summary>The parts the hands hold now.</summary>
        public List<XdeAsbPart> GraspedParts()
        {
            var parts = new List<XdeAsbPart>();
            foreach (XdeAsbOperatorGraspManipulator hand in GetComponentsInChildren<XdeAsbOperatorGraspManipulator>())
                if (hand.GraspedPart != null)
                    parts.Add(hand.GraspedPart);
            return parts;
        }

        /// <summary>Makes the hands let go of what they hold.</summary>
        public void Reinit()
        {
            foreach (XdeAsbOperatorGraspManipulator hand in GetComponentsInChildren<XdeAsbOperatorGraspManipulator>())
                hand.Release();
        }
    }

    /// <summary>A hand: the manipulator beside it grasps assembly parts, those of Parts only.</summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Operator Grasp Manipulator")]
    public class XdeAsbOperatorGraspManipulator : MonoBehaviour
    {
        private XdeManipulator m_manipulator;

        /// <summary>The parts the hand may grasp: the scene's grabbable parts with a rigid body.</summary>
        public List<XdeAsbPart> Parts { get; } = new List<XdeAsbPart>();

        /// <summary>The part held now, if it is one of Parts.</summary>
        public XdeAsbPart GraspedPart
        {
            get
            {
                if (m_manipulator == null || !m_manipulator.IsAttached || m_manipulator.targetRigidBody == null)
                    return null;
                XdeAsbPart part = m_manipulator.targetRigidBody.GetComponent<XdeAsbPart>();
                return Parts.Contains(part) ? part : null;
            }
        }

        private void Awake()
        {
            m_manipulator = GetComponent<XdeManipulator>();
        }

        public void UpdateParts()
        {
            Parts.Clear();
            foreach (XdeAsbPart part in FindObjectsOfType<XdeAsbPart>())
                if (part.Grabbable && part.GetComponent<XdeRigidBody>() != null)
                    Parts.Add(part);
        }

        public void Release()
        {
            if (m_manipulator != null && m_manipulator.IsAttached)
                m_manipulator.DetachAsync();
        }
    }

    /// <summary>Makes manipulator move the part the Scenario's running placing expects.</summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Manipulator Target According Scenario")]
    public class XdeAsbManipulatorTargetAccordingScenario : MonoBehaviour
    {
        public XdeManipulator manipulator;

        public XdeAsbScenario Scenario { get; set; }

        private void Update()
        {
            if (manipulator == null || Scenario == null)
                return;
            foreach (XdeAsbStep step in Scenario.Running())
                if (step is XdeAsbPlacing placing)
                    foreach (XdeAsbInterestPoint point in placing.interestPoints)
                    {
                        XdeRigidBody body = point != null && point.Part != null ? point.Part.GetComponent<XdeRigidBody>() : null;
                        if (body == null)
                            continue;
                        if (manipulator.targetRigidBody != body)
                            manipulator.SetTargetRigidBody(body);
                        return;
                    }
        }
    }
}
