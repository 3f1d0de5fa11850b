// Stand-in for Battlehub.RTHandles' transform handles (Battlehub Runtime Editor): BaseHandle, the
// base of the position, rotation and scale handles. No handle is drawn: a handle stands where the
// editor's pivot mode puts it (Pivot: its first target's position; Center: the centre of its
// targets' bounds, those of the renderers under each, a target without one counting as its
// position; Custom: the editor's CustomPivotPosition); an axis of a handle is the segment from that
// point along the world's x, y or z, HandleLength times the camera's distance long, projected with
// the camera of the window the handle sits in. A shown handle whose tool is the editor's current
// one acts on the host's left button pressed over that window, unless the camera is being
// navigated (the editor's Tools.IsViewing): within PickPixels of a projected axis (away from the
// handle's point where they meet) it picks the nearest and begins a drag (BeginDrag; the handle is
// the editor's active tool until the drop); elsewhere it does nothing. Each frame the button is
// held and the camera is not navigated, the pointer's motion projected on that axis (in handle
// lengths) moves, turns or scales every target along it (Drag); the release ends the drag (Drop).
// The handle acts after the frame's updates (LateUpdate), so it sees the navigation of the frame.
using System;
using System.Linq;
using Battlehub.RTCommon;
using UnityEngine;
using UnityEngine.Events;

namespace Battlehub.RTHandles
{
    [Serializable]
    public class BaseHandleUnityEvent : UnityEvent<BaseHandle> { }

    public abstract class BaseHandle : MonoBehaviour
    {
        private const float HandleLength = 0.25f, PickPixels = 8f;
        private static readonly Vector3[] s_axes = { Vector3.right, Vector3.up, Vector3.forward };

        public BaseHandleUnityEvent BeginDrag = new BaseHandleUnityEvent();
        public BaseHandleUnityEvent Drag = new BaseHandleUnityEvent();
        public BaseHandleUnityEvent Drop = new BaseHandleUnityEvent();

        public Transform[] Targets { get; set; } = new Transform[0];
        public bool IsDragging { get; private set; }

        private int m_axis;
        private Vector3 m_pointer;

        /// <summary>The editor tool the handle acts under.</summary>
        protected abstract RuntimeTool Tool { get; }

        /// <summary>Moves, turns or scales p_target by p_lengths handle lengths (p_length metres each) along the world axis p_axis.</summary>
        protected abstract void Apply(Transform p_target, Vector3 p_axis, float p_lengths, float p_length);

        private void LateUpdate()
        {
            IRTE editor = IOC.Resolve<IRTE>();
            RuntimeWindow window = GetComponentInParent<RuntimeWindow>();
            if (editor == null || window == null || window.Camera == null || Targets.Length == 0 || Targets[0] == null)
                return;
            if (!IsDragging)
            {
                if (!Input.GetMouseButtonDown(0) || editor.Tools.IsViewing || !window.IsPointerOver || editor.Tools.Current != Tool || (m_axis = Pick(window.Camera)) < 0)
                    return;
                IsDragging = true;
                editor.Tools.ActiveTool = this;
                m_pointer = Input.mousePosition;
                BeginDrag.Invoke(this);
            }
            else if (Input.GetMouseButton(0))
            {
                Vector2 motion = Input.mousePosition - m_pointer, axis = ScreenAxis(window.Camera, m_axis, out float length);
                m_pointer = Input.mousePosition;
                if (motion == Vector2.zero || editor.Tools.IsViewing)
                    return;
                foreach (Transform target in Targets)
                    Apply(target, s_axes[m_axis], Vector2.Dot(motion, axis) / axis.sqrMagnitude, length);
                Drag.Invoke(this);
            }
            else
            {
                IsDragging = false;
                if (editor.Tools.ActiveTool == (object)this)
                    editor.Tools.ActiveTool = null;
                Drop.Invoke(this);
            }
        }

        /// <summary>The axis whose projected segment passes nearest the pointer, within PickPixels, or -1.</summary>
        private int Pick(Camera p_camera)
        {
            int picked = -1;
            float nearest = PickPixels;
            Vector2 start = p_camera.WorldToScreenPoint(Pivot), pointer = Input.mousePosition;
            for (int i = 0; i < s_axes.Length; i++)
            {
                Vector2 handle = ScreenAxis(p_camera, i, out _);
                float along = Mathf.Clamp01(Vector2.Dot(pointer - start, handle) / handle.sqrMagnitude);
                float distance = Vector2.Distance(pointer, start + handle * along);
                // Near the handle's point (or an axis seen end-on) the axes are not told apart: none.
                if (distance <= nearest && along * handle.magnitude >= PickPixels)
                {
                    nearest = distance;
                    picked = i;
                }
            }
            return picked;
        }

        /// <summary>Where the handle stands under the editor's pivot mode.</summary>
        private Vector3 Pivot
        {
            get
            {
                RuntimeTools tools = IOC.Resolve<IRTE>().Tools;
                if (tools.PivotMode == RuntimePivotMode.Custom)
                    return tools.CustomPivotPosition;
                if (tools.PivotMode == RuntimePivotMode.Pivot)
                    return Targets[0].position;
                Bounds[] parts = Targets.SelectMany(t =>
                {
                    Renderer[] renderers = t.GetComponentsInChildren<Renderer>();
                    return renderers.Length > 0 ? renderers.Select(r => r.bounds) : new[] { new Bounds(t.position, Vector3.zero) };
                }).ToArray();
                Bounds bounds = parts[0];
                foreach (Bounds part in parts)
                    bounds.Encapsulate(part);
                return bounds.center;
            }
        }

        /// <summary>Axis p_index's segment on screen, from the handle's point; p_length its length in metres.</summary>
        private Vector2 ScreenAxis(Camera p_camera, int p_index, out float p_length)
        {
            Vector3 origin = Pivot;
            p_length = HandleLength * Vector3.Distance(p_camera.transform.position, origin);
            return (Vector2)p_camera.WorldToScreenPoint(origin + s_axes[p_index] * p_length) - (Vector2)p_camera.WorldToScreenPoint(origin);
        }
    }

    /// <summary>Moves its targets along the axis.</summary>
    public class PositionHandle : BaseHandle
    {
        protected override RuntimeTool Tool => RuntimeTool.Move;
        protected override void Apply(Transform p_target, Vector3 p_axis, float p_lengths, float p_length) => p_target.position += p_axis * p_lengths * p_length;
    }

    /// <summary>Turns its targets about the axis, a radian per handle length.</summary>
    public class RotationHandle : BaseHandle
    {
        protected override RuntimeTool Tool => RuntimeTool.Rotate;
        protected override void Apply(Transform p_target, Vector3 p_axis, float p_lengths, float p_length) =>
            p_target.rotation = Quaternion.AngleAxis(p_lengths * Mathf.Rad2Deg, p_axis) * p_target.rotation;
    }

    /// <summary>Grows its targets' scale along their own axis of the same name, by one per handle length.</summary>
    public class ScaleHandle : BaseHandle
    {
        protected override RuntimeTool Tool => RuntimeTool.Scale;
        protected override void Apply(Transform p_target, Vector3 p_axis, float p_lengths, float p_length) => p_target.localScale += p_axis * p_lengths;
    }
}
