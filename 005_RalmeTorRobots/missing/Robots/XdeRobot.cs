using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Zenject;
using RalmeTor.Core;
using RalmeTor.Core.Component;
using RalmeTor.Robots.Component;

namespace RalmeTor.Robots
{
    /// <summary>
    /// A robot: the chain of rigid bodies joined from root, listed in robotBodies (root first, each
    /// body after its parent). Its degrees of freedom are the reducible hinge and prismatic joints
    /// of those bodies, in body order; InitialPosition holds their initial values (degrees or
    /// metres). A robot can carry other robots (a gripper on an arm) through semanticLayer.
    /// </summary>
    [AddComponentMenu("XDE/Robots/Xde Robot")]
    public class XdeRobot : XdeBehaviour
    {
        [Serializable]
        public class XdeRobotBody
        {
            public XdeRigidBody body;
        }

        /// <summary>A robot mounted on this one while the simulation runs (a tool or a gripper).</summary>
        [Serializable]
        public class RuntimeConnection
        {
            public XdeRobot childRobot;
        }

        [Serializable]
        public class SemanticLayer
        {
            public RuntimeConnection[] runtimeConnections = new RuntimeConnection[0];
        }

        [Inject] UCRobot m_component;

        public XdeRigidBody root;
        public XdeRobotBody[] robotBodies = new XdeRobotBody[0];
        public SemanticLayer semanticLayer = new SemanticLayer();
        [SerializeField] double[] initialPosition = new double[0];

        [Inject]
        void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;

        /// <summary>The engine's robot, while the simulation runs.</summary>
        public xde.client.robots.Robot Component => m_component?.ClientComponent;

        /// <summary>The joints of the degrees of freedom, in body order.</summary>
        public List<XdeUnitJoint> DofJoints
        {
            get
            {
                var joints = new List<XdeUnitJoint>();
                foreach (var rb in robotBodies ?? new XdeRobotBody[0])
                {
                    var j = rb?.body != null ? rb.body.GetComponent<XdeUnitJoint>() : null;
                    if (j != null && j.CanBeReduced && (j is XdeHingeJoint || j is XdePrismaticJoint))
                        joints.Add(j);
                }
                return joints;
            }
        }

        public int NumDofs => DofJoints.Count;

        /// <summary>Initial joint values; setting them also sets the joints' initial values.</summary>
        public double[] InitialPosition
        {
            get => initialPosition;
            set
            {
                initialPosition = value;
                var joints = DofJoints;
                for (int i = 0; i < joints.Count && i < value.Length; i++)
                    SetInitialValue(joints[i], value[i]);
            }
        }

        /// <summary>The maximum torque (or force) of each degree of freedom, 0 when not given.</summary>
        public double[] JointMaxTorques => DofJoints.Select(j => j.GetComponent<XdeUnitJointAdditionalParameters>()?.maxTorque ?? 0).ToArray();

        /// <summary>Takes InitialPosition from the joints' initial values.</summary>
        public void SyncJointInitialPositions()
        {
            initialPosition = DofJoints.Select(j => j.InitialValue).ToArray();
        }

        /// <summary>Current joint values (degrees or metres); the initial ones when the robot is not simulated.</summary>
        public Task<double[]> GetJointPositionsAsync()
        {
            return Task.FromResult(DofJoints.Select(j => j.Component?.ClientComponent != null ? j.Component.Position : j.InitialValue).ToArray());
        }

        /// <summary>
        /// Lists the bodies joined to root (the first rigid body below the robot whose joint has no
        /// parent body, when root is not set), each after its parent, and takes the initial position
        /// from their joints.
        /// </summary>
        public void BuildFromHierarchy()
        {
            var bodies = GetComponentsInChildren<XdeRigidBody>(true);
            if (root == null)
                root = bodies.FirstOrDefault(b => b.GetComponent<XdeJoint>()?.parentBody == null);
            var list = new List<XdeRigidBody>();
            if (root != null)
                list.Add(root);
            for (int i = 0; i < list.Count; i++)
                foreach (var b in bodies)
                {
                    var j = b.GetComponent<XdeJoint>();
                    if (j != null && j.parentBody == list[i] && !list.Contains(b))
                        list.Add(b);
                }
            robotBodies = list.Select(b => new XdeRobotBody { body = b }).ToArray();
            SyncJointInitialPositions();
        }

        private static void SetInitialValue(XdeUnitJoint joint, double value)
        {
            if (joint is XdeHingeJoint h)
                h.initialAngle = value;
            else if (joint is XdePrismaticJoint p)
                p.initialPosition = value;
        }
    }

    public enum RecordState
    {
        NotRecording,
        Recording,
        RECORDING = Recording,
    }
}

namespace RalmeTor.Robots.Component
{
    /// <summary>Engine side of an XdeRobot: its dof joints; JointScales converts engine joint values (radians, metres) to the robot's units.</summary>
    public class UCRobot : UnityComponent<xde.client.robots.Robot, XdeRobot>
    {
        /// <summary>The scale of each degree of freedom, in order.</summary>
        public List<double> JointScales => m_behaviour != null ? m_behaviour.DofJoints.Select(j => j.Scale).ToList() : new List<double>();

        /// <summary>Gives the engine the joints of the degrees of freedom (the monitors read them).</summary>
        public override void Configure()
        {
            m_icc.p_joints = m_behaviour.DofJoints.Select(j => j.Component?.ClientComponent).ToList();
        }
    }
}
