using System;
using System.Collections.Generic;
using cysario.unity.math;
using UnityEngine;
using Zenject;
using xde_types;
using RalmeTor.Core.Component;

namespace RalmeTor.Core
{
    /// <summary>
    /// A flexible beam of circular section (a cable, a hose) made of nodes, solved by the engine
    /// from its material and start configuration; attachPoints hold some nodes to rigid bodies.
    /// Each step the node frames come back into nodes and, when keep_rendering_updated, into the
    /// LineRenderer of the object.
    /// </summary>
    [AddComponentMenu("XDE/Bodies/Xde Circular Beam")]
    public class XdeCircularBeam : XdeBehaviour
    {
        public enum DisplayMode { MESH, CIRCLES }

        [Inject] private UCCircularBeam m_component;

        public BeamMaterial beamMaterial;
        public beam_configuration configurationType;
        public int straightBeamNbNodes = 10;
        public Transform referenceStartPosition;
        public Transform referenceEndPosition;
        public Vector3[] referencePositions = new Vector3[0];
        public Displacement[] referenceConfiguration = new Displacement[0];
        public bool customStartConfiguration;
        public Displacement[] startConfiguration = new Displacement[0];
        public Twist[] startVelocities = new Twist[0];
        public double translationAmbientDamping;
        public XdeCircularBeamAttach[] attachPoints = new XdeCircularBeamAttach[0];

        public bool keep_rendering_updated = true;
        public int maxSkip;
        public bool useCompression;
        public float displayScale = 1f;
        public bool displayAttachPoints = true;
        public Color attachColor = Color.red;
        public Color circlesColor = Color.white;
        public Color axisColor = Color.blue;
        public DisplayMode displayMode;
        public bool displayAxis;
        public bool displayNodes;
        public bool showGizmos = true;
        public float angleTolerance = 0.01f;

        /// <summary>The node frames of the last step.</summary>
        [NonSerialized] public List<Displacement> nodes = new List<Displacement>();

        [Inject]
        private void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;
        public UCCircularBeam Component => m_component;

        /// <summary>The start frames: the custom ones, else the reference ones, else a straight line between the two reference ends.</summary>
        public List<Displacement> StartFrames()
        {
            if (customStartConfiguration && startConfiguration.Length > 0)
                return new List<Displacement>(startConfiguration);
            if (referenceConfiguration.Length > 0)
                return new List<Displacement>(referenceConfiguration);
            var frames = new List<Displacement>();
            if (referenceStartPosition == null || referenceEndPosition == null || straightBeamNbNodes < 2)
                return frames;
            Vector3 a = referenceStartPosition.position, b = referenceEndPosition.position;
            Quaternion r = Quaternion.FromToRotation(Vector3.forward, b - a);
            for (int i = 0; i < straightBeamNbNodes; i++)
                frames.Add(new Displacement(Vector3.Lerp(a, b, i / (float)(straightBeamNbNodes - 1)), r));
            return frames;
        }

        /// <summary>Draws the nodes; reset first puts them back in the start configuration (a scenario reset).</summary>
        public void UpdateRendering(bool reset = false)
        {
            if (reset)
                nodes = StartFrames();
            var lr = GetComponent<LineRenderer>();
            if (lr == null)
                return;
            lr.useWorldSpace = true;
            lr.positionCount = nodes.Count;
            for (int i = 0; i < nodes.Count; i++)
                lr.SetPosition(i, nodes[i].position);
        }
    }

    /// <summary>Holds node nodeId of a circular beam to body (mode: how the node is held).</summary>
    [AddComponentMenu("XDE/Bodies/Xde Circular Beam Attach")]
    public class XdeCircularBeamAttach : MonoBehaviour
    {
        public beam_attach_mode mode;
        public int nodeId;
        public XdeRigidBody body;
    }
}

namespace RalmeTor.Core.Component
{
    public class UCCircularBeam : UnityComponent<xde.client.eflexible.CircularBeam, XdeCircularBeam>
    {
        public override void Configure()
        {
            var b = m_behaviour;
            m_icc.p_material = b.beamMaterial;
            m_icc.p_start_configuration = b.StartFrames();
            m_icc.p_start_velocities = new List<Twist>(b.startVelocities);
            m_icc.p_translation_ambient_damping = b.translationAmbientDamping;
            m_icc.p_attaches.Clear();
            foreach (var a in b.attachPoints)
                if (a != null)
                    m_icc.p_attaches.Add((a.nodeId, a.body?.Component?.ClientComponent, (int)a.mode));
            m_icc.nodes = new List<Displacement>(m_icc.p_start_configuration);
        }

        public override void Read()
        {
            var b = m_behaviour;
            m_icc.read_nodes(ref b.nodes);
            if (b.keep_rendering_updated)
                b.UpdateRendering();
        }
    }
}
