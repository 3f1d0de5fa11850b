/*
 * A Unity component that mirrors a simulated wire through an injected client component. When
 * injected it registers itself with that component, then receives wire states through UpdateNodes,
 * copies their node positions into a LineRenderer and raises events when the state switches
 * between broken and intact. Editor helpers check each attach point, add up straight-line
 * distances between consecutive valid points as a minimal rest length, and draw those segments as
 * gizmos. The async methods forward slack, enable, rest length and breaking force changes to the
 * client component, and do nothing while it is null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Core.Component;
using Zenject;

namespace RalmeTor.EFlexible
{
    [AddComponentMenu("XDE/Bodies/Xde Wire")]
    [RequireComponent(typeof(LineRenderer))]
    public class XdeWireInteraction : XdeBehaviour
    {
        [Inject]
        private Component.UCWireInteraction m_component;

        /// <summary>
        /// Assigned in Start, so UpdateNodes and UpdateRendering rely on Start having run first.
        /// </summary>
        private LineRenderer lineRenderer;

        public WirePoint[] points;

        [Tooltip("Wire radius (m)")]
        public double wireRadius;
        [Tooltip("Minimum Breaking Force (N)")]
        [HideInInspector]
        public double minimumBreakingForce;

        [Tooltip("Safe Working Load (N)")]
        [HideInInspector]
        public double safeWorkingLoad;

        [ReadOnly] 
        public double force;

        public bool enabledAtStart = true;
        public int graphicalResolution = 20;

        [Header("Physical Parameters")]
        [Tooltip("Rest length (m)")]
        public double restLength = 1.0;
        [Tooltip("Axial Stiffness (N)")]
        [HideInInspector]
        public double axialStiffness = 1.0;

        public double dampingFactor = 0.015;

        [Header("Gizmo")]
        public bool alwaysVisible = true;
        public Color displayColor = Color.yellow;

        /// <summary>
        /// Reused buffer that grows only when a state carries more positions than it holds and
        /// never shrinks, so entries past the current count can be stale.
        /// </summary>
        private Vector3[] graphicalPositions = new Vector3[]{};

        /// <summary>
        /// Holds the last broken flag seen; while it is true, UpdateNodes skips geometry and force
        /// updates.
        /// </summary>
        private bool broken = false;
        public delegate void BrokenWireListener();
        public event BrokenWireListener onBrokenWire;
        public delegate void RestoredWireListener();
        public event RestoredWireListener OnRestoredWire;


        /// <summary>
        /// Zenject calls this after field injection, so m_component is already set; objects
        /// disabled in the hierarchy never register and so receive no state updates.
        /// </summary>
        [Inject]
        private void Register()
        {
            if (EnabledInHierarchy(this))
            {
                m_component.RegisterBehaviour(this);
            }
        }

        /// <summary>
        /// The Unity editor calls this when the component is added or reset; two slots is the
        /// minimum that ComputeMinimalRestLength and Draw accept.
        /// </summary>
        public void Reset()
        {
            points = new WirePoint[2];
        }

        public void Start()
        {
            lineRenderer = GetComponent<LineRenderer>();
        }

        public xde.client.eflexible.WireInteraction Component
        {
            get { return m_component.ClientComponent; }
        }

        public override IUnityComponent UnityComponent
        {
            get { return m_component; }
        }

        /// <summary>
        /// Example sequence intact, broken, broken, intact: the first broken state still applies
        /// its positions and force and then fires onBrokenWire once, the second is ignored, and the
        /// intact one fires OnRestoredWire and is then applied in the same call.
        /// </summary>
        public void UpdateNodes(ref xde_types.eflexible.wire_state wire_state)
        {
            if (broken && !wire_state.broken)
            {
                broken = false;
                OnRestoredWire?.Invoke();
            }

            if (!broken)
            {
                int pos_count = wire_state.positions.Count;
                if (pos_count > graphicalPositions.Length)
                {
                    graphicalPositions = new Vector3[pos_count];
                }
                for (int i = 0; i < pos_count; ++i)
                {
                    graphicalPositions[i] = wire_state.positions[i];
                }

                force = wire_state.force;

                UpdateRendering(pos_count);

                if (wire_state.broken)
                {
                    broken = true;
                    onBrokenWire?.Invoke();
                }
            }
        }

        public void UpdateRendering(int count)
        {
            // Setting the count first limits the line to the first count entries of the possibly
            // larger buffer.
            lineRenderer.positionCount = count;
            lineRenderer.SetPositions(graphicalPositions);
        }

        /// <summary>
        /// Adds one message per invalid point, telling an unset attach apart from a bad index, and
        /// logs each; it returns true with an empty list only when every point is valid.
        /// </summary>
        public bool CheckValidity(out List<string> errors)
        {
            errors = new List<string>();
            bool valid = true;
            for (int i = 0; i < points.Length; ++i)
            {
                if (points[i].isValid == false)
                {
                    valid = false;

                    string error;
                    if (points[i].attach == null)
                    {
                        error = "XdeWireInteraction '" + this.gameObject.name + "' : attach point " + i + " is not set";
                    }
                    else
                    {
                        error = "XdeWireInteraction '" + this.gameObject.name + "' : attach point " + i + " has a wrong index";
                    }
                    errors.Add(error);
                    Debug.LogError(error);
                }
            }
            return valid;
        }

        /// <summary>
        /// Example: three valid points at 0, 3 and 7 m along one axis give 3 + 4 = 7 m. A pair with
        /// an invalid end adds nothing, so the result can be shorter than the real path.
        /// </summary>
        public float ComputeMinimalRestLength()
        {
            if (points == null)
            {
                throw new System.Exception("No attach points");
            }
            if (points.Length < 2)
            {
                throw new System.Exception("Not enough attach points");
            }

            List<string> errors;
            // Called so that invalid points are logged; the loop below skips them on its own.
            CheckValidity(out errors);

            var length = 0.0f;
            for (int i = 0; i < points.Length - 1; i++)
            {
                var ptA = points[i];
                var ptB = points[i+1];
                if (ptA.isValid && ptB.isValid)
                {
                    var wsPosA = ptA.attach.GetAttachPointInWorldSpace(ptA.pointIdx);
                    var wsPosB = ptB.attach.GetAttachPointInWorldSpace(ptB.pointIdx);
                    length += (wsPosA-wsPosB).magnitude;
                }
            }

            return length;
        }

        /// <summary>
        /// Fire-and-forget form of InitSlackVariableAsync for callers that cannot await.
        /// </summary>
        public async void InitSlackVariable()
        {
            await InitSlackVariableAsync();
        }

        public async Task InitSlackVariableAsync()
        {
            if (m_component.ClientComponent == null)
            {
                return;
            }
            await m_component.ClientComponent.call_initSlackVariableAsync();
        }

        public async Task SetEnabledAsync(bool enable)
        {
            if (m_component.ClientComponent == null)
            {
                return;
            }
            await m_component.ClientComponent.call_setEnabledAsync(enable);
        }

        /// <summary>
        /// Declared async void, so callers cannot await it; it does not update the restLength
        /// field.
        /// </summary>
        public async void SetRestLengthAsync(double value)
        {
            if (m_component.ClientComponent == null)
            {
                return;
            }
            await m_component.ClientComponent.call_setRestLengthAsync(value);
        }

        public async void SetMinimumBreakingForce(double value)
        {
            await SetMinimumBreakingForceAsync(value);
        }

        public async Task SetMinimumBreakingForceAsync(double value)
        {
            if (m_component.ClientComponent == null)
            {
                return;
            }
            await m_component.ClientComponent.call_setMinimumBreakingForceAsync(value);
        }

        /// <summary>
        /// alwaysVisible chooses whether segments are drawn at all times or only while the object
        /// is selected.
        /// </summary>
        public void OnDrawGizmos()
        {
            if (alwaysVisible)
            {
                Draw();
            }
        }

        public void OnDrawGizmosSelected()
        {
            if (!alwaysVisible)
            {
                Draw();
            }
        }

        private void Draw()
        {
            if (points == null)
                return;

            if (points.Length < 2)
                return;

            // The previous gizmo color is restored afterwards so other gizmo drawing keeps its own
            // color.
            Color prevColor = Gizmos.color;
            Gizmos.color = displayColor;
            for (int i = 0; i < points.Length - 1; i++)
            {
                var ptA = points[i];
                var ptB = points[i + 1];
                if (ptA.isValid && ptB.isValid)
                {
                    var wsPosA = ptA.attach.GetAttachPointInWorldSpace(ptA.pointIdx);
                    var wsPosB = ptB.attach.GetAttachPointInWorldSpace(ptB.pointIdx);
                    Gizmos.DrawLine(wsPosA, wsPosB);
                }
            }
            Gizmos.color = prevColor;
        }
    }
}
