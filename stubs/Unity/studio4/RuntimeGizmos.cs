// Stands in for the RuntimeGizmos Unity asset (TransformGizmo: handles to move, rotate and scale
// the selected object), with only what Studio's RuntimeGizmoManager calls. Plain: no handle is
// drawn and, with no pointer input, SelectAxis picks no axis, so no transform starts.
using UnityEngine;

namespace RuntimeGizmos
{
    public enum TransformSpace { Global, Local }
    public enum TransformType { Move, Rotate, Scale }
    public enum Axis { None, X, Y, Z }

    public class TransformGizmo : MonoBehaviour
    {
        public TransformSpace space = TransformSpace.Global;
        public TransformType type = TransformType.Move;
        public bool useThresholds;
        public float moveThreshold, rotateThreshold, scaleThreshold;

        public Transform Target { get; set; }
        public Axis SelectedAxis { get; private set; } = Axis.None;
        public bool IsTransforming { get; private set; }

        /// <summary>Picks the handle axis under the pointer: none, as the stand-in draws no handle.</summary>
        public void SelectAxis()
        {
            SelectedAxis = Axis.None;
        }

        /// <summary>Starts transforming the target along the selected axis, if one is selected.</summary>
        public void TransformSelected()
        {
            IsTransforming = Target != null && SelectedAxis != Axis.None;
        }

        public void UnselectAxis()
        {
            SelectedAxis = Axis.None;
            IsTransforming = false;
        }
    }
}
