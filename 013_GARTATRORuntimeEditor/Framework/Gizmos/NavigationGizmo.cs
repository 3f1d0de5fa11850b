using System;
using UnityEngine;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>Turns the camera from one rotation to another in p_time seconds.</summary>
    public delegate void GoToRotation(Quaternion p_from, Quaternion p_to, float p_time, Action p_onCompleted);

    /// <summary>
    /// The viewport's orientation gizmo: choosing an axis turns the camera to look along it (via
    /// GoTo, set by the navigation), and its projection button switches orthographic mode.
    /// </summary>
    public class NavigationGizmo : MonoBehaviour
    {
        [SerializeField] private Camera m_camera = null;
        [SerializeField] private float m_turnTime = 0.1f;

        private bool m_isOrthographic;

        public GoToRotation GoTo;
        public Action<bool> SetOrthographicMode;

        public Camera Camera
        {
            get => m_camera;
            set => m_camera = value;
        }

        /// <summary>Looks along p_axis (keeping Y up unless looking straight up or down).</summary>
        public void LookAlong(Vector3 p_axis)
        {
            if (GoTo == null || m_camera == null)
                return;
            Vector3 up = Mathf.Abs(Vector3.Dot(p_axis.normalized, Vector3.up)) > 0.99f ? Vector3.forward : Vector3.up;
            GoTo(m_camera.transform.rotation, Quaternion.LookRotation(p_axis, up), m_turnTime, null);
        }

        public void ToggleOrthographic()
        {
            m_isOrthographic = !m_isOrthographic;
            SetOrthographicMode?.Invoke(m_isOrthographic);
        }
    }
}
