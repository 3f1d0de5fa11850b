using System.Collections.Generic;
using UnityEngine;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>
    /// A joint or tool gizmo: what it shows (GizmoType), where (Center, Axis and TangentDirection
    /// in Parent's space) and its limits (MinLimit/MaxLimit, used when useMinLimit/useMaxLimit).
    /// </summary>
    public class Gizmo
    {
        public enum GizmoTypes
        {
            Translation,
            Rotation,
            Screw,
            Pivot,
            LIMITEDPLANE,
        }

        public Gizmo() { }

        public Gizmo(GizmoTypes p_type)
        {
            GizmoType = p_type;
        }

        public GizmoTypes GizmoType { get; set; }
        public Transform Parent { get; set; }
        public Vector3 Center { get; set; }
        public Vector3 Axis { get; set; } = Vector3.up;
        public Vector3 TangentDirection { get; set; } = Vector3.right;
        public float MinLimit { get; set; }
        public float MaxLimit { get; set; }
        public bool useMinLimit { get; set; }
        public bool useMaxLimit { get; set; }
        /// <summary>Position along the axis the limits are measured from.</summary>
        public float ReferenceOffset { get; set; }
    }

    /// <summary>Holds the gizmos a tool shows and the colour of their lines.</summary>
    public class GizmoController : MonoBehaviour
    {
        public Color m_lineColor = Color.yellow;

        private readonly List<Gizmo> m_gizmos = new List<Gizmo>();

        public IReadOnlyList<Gizmo> Gizmos => m_gizmos;

        public void DrawGizmo(Gizmo p_gizmo)
        {
            if (p_gizmo != null && !m_gizmos.Contains(p_gizmo))
                m_gizmos.Add(p_gizmo);
        }

        public void RemoveAllGizmos() => m_gizmos.Clear();
    }
}
