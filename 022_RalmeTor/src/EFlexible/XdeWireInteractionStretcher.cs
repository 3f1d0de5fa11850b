/*
 * A Unity component that shows a stretcher belonging to a wire. When injected it registers with
 * its client component, and each stretcher state it receives has its node positions copied into a
 * LineRenderer whose start and end widths follow the state's radius. Reset looks up the owning
 * wire in the object's parents at edit time.
 */
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Core.Component;
using Zenject;

namespace RalmeTor.EFlexible
{
    [AddComponentMenu("XDE/Bodies/Xde Wire Interaction Stretcher")]
    [RequireComponent(typeof(LineRenderer))]
    public class XdeWireInteractionStretcher : XdeBehaviour
    {
        [Inject]
        private Component.UCWireInteractionStretcher m_component;

        private LineRenderer lineRenderer;

        public XdeWireInteraction wire;

        public double restLength = 0.0;
        public double elongationAtBreak = 0.0;
        public double radiusAtRest = 0.0;
        public double radiusAtBreak = 0.0;
        [ReadOnly] public double radius = 0.0;

        public double axialForceLawLinearParam = 1.0;
        public double axialForceLawQuadraticParam = 1.0;

        /// <summary>
        /// Grows only when a state carries more positions than it holds and never shrinks; the line
        /// renderer count limits drawing to the current positions.
        /// </summary>
        private Vector3[] graphicalPositions = new Vector3[] { };

        [Inject]
        private void Register()
        {
            if (EnabledInHierarchy(this))
            { 
                m_component.RegisterBehaviour(this);
            }
        }

        public void Reset()
        {
            // Searches this object and then its parents; wire stays null if none has an
            // XdeWireInteraction.
            wire = GetComponentInParent<XdeWireInteraction>();
        }

        public void Start()
        {
            lineRenderer = GetComponent<LineRenderer>();
        }

        public xde.client.eflexible.WireInteractionStretcher Component
        {
            get { return m_component.ClientComponent; }
        }

        public override IUnityComponent UnityComponent
        {
            get { return m_component; }
        }

        public void UpdateNodes(ref xde_types.eflexible.stretcher_state stretcher_state)
        {
            int pos_count = stretcher_state.positions.Count;
            if (pos_count > graphicalPositions.Length)
            {
                graphicalPositions = new Vector3[pos_count];
            }
            for (int i = 0; i < pos_count; ++i)
            {
                graphicalPositions[i] = stretcher_state.positions[i];
            }

            // Stored before rendering because UpdateRendering reads radius for the line widths.
            radius = stretcher_state.radius;

            UpdateRendering(pos_count);
        }

        public void UpdateRendering(int count)
        {
            lineRenderer.positionCount = count;
            lineRenderer.SetPositions(graphicalPositions);
            // The radius is used as the width as is, narrowed from double to float.
            lineRenderer.startWidth = (float)radius;
            lineRenderer.endWidth = (float)radius;
        }
    }
}
