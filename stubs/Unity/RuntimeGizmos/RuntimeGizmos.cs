// Stands in for the RuntimeGizmos Unity asset (TransformGizmo: handles to move, rotate and scale
// the selected object), with only what Studio's RuntimeGizmoManager calls. No handle is drawn: a
// handle is the segment from the target along an axis (the world's in Global space, the target's in
// Local space and for Scale), HandleLength times the camera's distance long, projected with the
// camera the gizmo sits on. SelectAxis picks the axis whose projected segment passes within
// PickPixels of the pointer (none elsewhere, nor by the target's point where they meet); once
// TransformSelected has started, each frame the left button is held, the pointer's motion projected
// on that segment (in handle lengths) moves the target along the axis (Move), turns it about the
// axis (Rotate, a radian per length) or grows its scale along the axis (Scale), by steps of the
// type's threshold with useThresholds.
using UnityEngine;

namespace RuntimeGizmos
{
    public enum TransformSpace { Global, Local }
    public enum TransformType { Move, Rotate, Scale }
    public enum Axis { None, X, Y, Z }

    public class TransformGizmo : MonoBehaviour
    {
        private const float HandleLength = 0.25f, PickPixels = 8f;

        public TransformSpace space = TransformSpace.Global;
        public TransformType type = TransformType.Move;
        public bool useThresholds;
        public float moveThreshold, rotateThreshold, scaleThreshold;

        public Transform Target { get; set; }
        public Axis SelectedAxis { get; private set; } = Axis.None;
        public bool IsTransforming { get; private set; }

        private Vector3 lastMousePosition;
        private float pending;

        /// <summary>Picks the handle axis under the pointer, the nearest within PickPixels, or none.</summary>
        public void SelectAxis()
        {
            SelectedAxis = Axis.None;
            if (Target == null)
                return;
            float nearest = PickPixels;
            foreach (Axis axis in new[] { Axis.X, Axis.Y, Axis.Z })
            {
                Vector2 start = OnScreen(Target.position), handle = ScreenAxis(axis), mouse = Input.mousePosition;
                float along = Mathf.Clamp01(Vector2.Dot(mouse - start, handle) / handle.sqrMagnitude);
                float distance = Vector2.Distance(mouse, start + handle * along);
                // Near the target's point (or an axis seen end-on) the axes are not told apart: none.
                if (distance <= nearest && along * handle.magnitude >= PickPixels)
                {
                    nearest = distance;
                    SelectedAxis = axis;
                }
            }
        }

        /// <summary>Starts transforming the target along the selected axis, if one is selected.</summary>
        public void TransformSelected()
        {
            IsTransforming = Target != null && SelectedAxis != Axis.None;
            lastMousePosition = Input.mousePosition;
            pending = 0f;
        }

        public void UnselectAxis()
        {
            SelectedAxis = Axis.None;
            IsTransforming = false;
        }

        private void Update()
        {
            if (!IsTransforming || Target == null || !Input.GetMouseButton(0))
                return;
            Vector2 motion = Input.mousePosition - lastMousePosition, screenAxis = ScreenAxis(SelectedAxis);
            lastMousePosition = Input.mousePosition;
            // In handle lengths, then in the type's unit: metres, degrees, scale.
            float lengths = Vector2.Dot(motion, screenAxis) / screenAxis.sqrMagnitude;
            pending += type == TransformType.Move ? lengths * Length() : type == TransformType.Rotate ? lengths * Mathf.Rad2Deg : lengths;
            float threshold = type == TransformType.Move ? moveThreshold : type == TransformType.Rotate ? rotateThreshold : scaleThreshold;
            float amount = useThresholds && threshold > 0f ? (int)(pending / threshold) * threshold : pending;
            pending -= amount;
            if (type == TransformType.Move)
                Target.position += Direction(SelectedAxis) * amount;
            else if (type == TransformType.Rotate)
                Target.rotation = Quaternion.AngleAxis(amount, Direction(SelectedAxis)) * Target.rotation;
            else
                Target.localScale += Local(SelectedAxis) * amount;
        }

        private static Vector3 Local(Axis axis) => axis == Axis.X ? Vector3.right : axis == Axis.Y ? Vector3.up : Vector3.forward;

        /// <summary>The axis in world space: the world's in Global space, the target's own in Local space and for Scale.</summary>
        private Vector3 Direction(Axis axis) => space == TransformSpace.Global && type != TransformType.Scale ? Local(axis) : Target.TransformDirection(Local(axis)).normalized;

        private float Length() => HandleLength * Vector3.Distance(transform.position, Target.position);

        private Vector2 OnScreen(Vector3 point) => GetComponent<Camera>().WorldToScreenPoint(point);

        /// <summary>The handle's segment on screen, from the target's point to its end.</summary>
        private Vector2 ScreenAxis(Axis axis) => OnScreen(Target.position + Direction(axis) * Length()) - OnScreen(Target.position);
    }
}
